using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Hunts;
using Vampirizm.Items;
using Vampirizm.Networking;
using ZaltaVel.Logic.Hunts73;

namespace ZaltaVel.Game.Hunts73
{
    /// <summary>P-VAMP-73: the generation's drink limit, on the drinker's client (prefix, Vampirizm's state):
    /// the item's kind from Vampirizm.Items.BloodEssences.TryGetKind; the count is Vampirizm.Core.VampireController
    /// .Local.State.Essences.Count. The cap is the player's generation (ZDO key, 0 = none = the first tier), or the
    /// seat holder's limit when the seat key is set. A drink past the limit is refused with a message. The Vampirizm
    /// names are used in their own no-inline methods, so a missing name switches the limit off.</summary>
    internal static class Hunts73Client
    {
        /// <summary>
        /// Set once and never cleared. After one failure, the generation limit is off for the rest
        /// of the session.
        /// </summary>
        private static bool _off;
        private static float _nextMessage;

        internal static Type[] Patches { get { return new Type[] { typeof(EssenceCanConsumePatch73), typeof(EssenceConsumePatch73), typeof(HuntDeathPatch73) }; } }

        /// <summary>true when this drink is over the generation's limit. Errors switch the limit off for the session.</summary>
        internal static bool Blocks(Player p, ItemDrop.ItemData item)
        {
            // Only the local player's drinks are judged. Anyone else's pass straight through to
            // Vampirizm.
            if (_off || p == null || item == null || p != Player.m_localPlayer || !Config73Hunts.LimitOn) return false;
            try { return BlocksCore(p, item); }
            catch (Exception e)
            {
                _off = true;
                Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): Vampirizm's blood essence names could not be used (" + e.GetBaseException().Message + "); the jar limit by generation is off (Vampirizm's own limit stays).");
                return false;
            }
        }

        /// <summary>
        /// Keeping every Vampirizm reference inside this non-inlined method makes a missing type or
        /// member fail when the method is compiled. That failure happens inside the try in Blocks,
        /// which turns the limit off instead of breaking the patch.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool BlocksCore(Player p, ItemDrop.ItemData item)
        {
            BloodEssenceKind kind = default(BloodEssenceKind);
            if (!BloodEssences.TryGetKind(item, ref kind)) return false;      // not a blood essence jar
            ZDO zdo = VgState.Zdo(p);
            int generation = VgState.Generation(zdo);
            // A non-empty vg_seat string marks a seat holder, who gets the seat limit instead of
            // the generation's.
            bool seat = zdo != null && !string.IsNullOrEmpty(zdo.GetString("vg_seat", ""));
            int limit = EssenceLimits73.LimitFor(generation, seat, Config73Hunts.Table());
            if (limit < 0) return false;                                      // Vampirizm's own rule stands
            BloodEssenceProgression essences = VampireController.Local?.State?.Essences;
            // When Vampirizm's local state is not there yet, the count published over the network
            // is used.
            int count = essences != null ? essences.Count(kind) : VampireNetwork.EssenceCount(p, kind);
            if (EssenceLimits73.MayDrink(count, limit)) return false;
            // The refusal holds on every call. Only the message is throttled, to one per 1.5
            // seconds of game time.
            if (Time.time >= _nextMessage)
            {
                _nextMessage = Time.time + 1.5f;
                string name = Ids73Hunts.KindToken((int)kind);
                p.Message(MessageHud.MessageType.Center, seat ? VgText.L("$vg_l73hunts_limit_seat", name, limit) : VgText.L("$vg_l73hunts_limit", name, generation, limit));
            }
            return true;
        }

        /// <summary>RPC take-back (P-VAMP-73, server to client: the jar of the kind is over the limit): the count is
        /// settled down to the limit, as the server settled it. Package: kind, keep, the server's count.</summary>
        internal static void OnTakeBack(long sender, ZPackage pkg)
        {
            // The read order is kind, keep, then the server's count. It must match the order the
            // server writes.
            int kind = pkg.ReadInt();
            int keep = pkg.ReadInt();
            int was = pkg.ReadInt();
            Player player = Player.m_localPlayer;
            // Rejects a negative keep and kinds outside 0 to 15. TakeBackCore also checks the kind
            // against the real array length.
            if (player == null || keep < 0 || kind < 0 || kind > 15) return;
            try
            {
                if (TakeBackCore(kind, keep))
                {
                    player.Message(MessageHud.MessageType.Center, VgText.L("$vg_l73hunts_take_back", Ids73Hunts.KindToken(kind), keep));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): the jar past the limit (" + was + ") could not be taken back: " + e.GetBaseException().Message);
            }
        }

        /// <summary>The take-back: only the count of that kind is lowered to the limit; Vampirizm's store is saved and
        /// its counts are published again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TakeBackCore(int kind, int keep)
        {
            VampireController controller = VampireController.Local;
            BloodEssenceProgression essences = controller?.State?.Essences;
            int[] counts = essences?._counts;
            // Returns false when the count is already at or below keep, so no message is shown and
            // nothing is saved.
            if (counts == null || kind >= counts.Length || counts[kind] <= keep) return false;
            Plugin.Log.LogInfo("Blood Hunts: the server took back " + (counts[kind] - keep) + " " + (BloodEssenceKind)kind + " jar(s) drunk past the generation limit (now " + keep + ").");
            counts[kind] = keep;
            // Saving and publishing have separate try blocks, so one failing does not skip the
            // other. The lowered count stays in memory either way.
            try { controller.SaveState(); }
            catch (Exception e) { Plugin.Log.LogWarning("Blood Hunts: Vampirizm's state not saved after the take-back: " + e.Message); }
            try { if (controller._view != null) VampireNetwork.Publish(controller._view, controller.State, controller.Level); }
            catch (Exception e) { Plugin.Log.LogWarning("Blood Hunts: Vampirizm's counts not published after the take-back: " + e.Message); }
            return true;
        }
    }

    /// <summary>The check (Player.CanConsumeItem) and the to-mouth act (Player.ConsumeItem), both at the start: false
    /// when the drink is over the limit. Priority 800.</summary>
    [HarmonyPatch(typeof(Player), "CanConsumeItem")]
    internal static class EssenceCanConsumePatch73
    {
        /// <summary>
        /// Runs before other prefixes, so a refusal here stops the drink before they act.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Hunts73Client.Blocks(__instance, item)) return true;
            // Returning false skips the original method. __result false reports the item as not
            // consumable.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class EssenceConsumePatch73
    {
        /// <summary>
        /// The same limit is checked again at the act itself, not only at the CanConsumeItem check.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Hunts73Client.Blocks(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>P-VAMP-73: a Blood Hunt target's death, for the season points (BloodHuntServer.Death(long, ZDOID,
    /// string)). Prefix while the target is still recorded and its position in hand; Postfix when the hunt stepped
    /// toward done (Kills went up or the target is killed). Server only. The method is found by name, so a missing
    /// name only switches the points off.</summary>
    [HarmonyPatch]
    internal static class HuntDeathPatch73
    {
        private static MethodBase _target;
        private static bool _warned;

        /// <summary>
        /// Returning false makes Harmony skip this patch. The warning is logged only once.
        /// </summary>
        private static bool Prepare()
        {
            _target = Find();
            if (_target == null && !_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): Vampirizm.Hunts.BloodHuntServer.Death(long, ZDOID, string) not found by name; Blood Hunt kills give no season points.");
            }
            return _target != null;
        }

        internal static MethodBase Find()
        {
            System.Type type = Game.Shared.VgReflect.TypeByName("Vampirizm.Hunts.BloodHuntServer");
            return type == null ? null : AccessTools.Method(type, "Death", new System.Type[] { typeof(long), typeof(ZDOID), typeof(string) });
        }

        private static MethodBase TargetMethod() { return _target ?? Find(); }

        /// <summary>
        /// Harmony fills id by matching the name of Death's ZDOID parameter.
        /// </summary>
        private static void Prefix(ZDOID id, out State __state)
        {
            __state = null;
            // A null state makes the Postfix do nothing. This covers clients, PointsOn off, and
            // any read that failed.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Config73Hunts.PointsOn) return;
            try { __state = Before(id); }
            catch { __state = null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static State Before(ZDOID id)
        {
            var rounds = BloodHuntServer.Rounds;
            if (rounds == null || id.IsNone()) return null;
            foreach (var round in rounds.Values)
            {
                if (round == null || round.Targets == null || round.State == null) continue;
                foreach (var target in round.Targets)
                {
                    // Targets already killed are skipped, so a repeated Death call for the same
                    // target credits nothing.
                    if (target == null || target.Killed || target.Id != id) continue;
                    ZDO at = ZDOMan.instance?.GetZDO(id);
                    // When the target's ZDO is gone, the round's centre stands in as the kill
                    // position for the range check.
                    return new State { Round = round, Target = target, KillsBefore = round.State.Kills, Where = at != null ? at.GetPosition() : round.State.Center };
                }
            }
            return null;
        }

        /// <summary>Our read never throws.</summary>
        private static void Postfix(State __state)
        {
            if (__state == null) return;
            try
            {
                // A kill is counted when the target is now marked killed or the round's Kills rose
                // past the snapshot.
                if (!__state.Target.Killed && __state.Round.State.Kills <= __state.KillsBefore) return;  // no kill counted
                VgServer.OnHuntKill73(__state.Round.Hunter, __state.Round.State.Type, __state.Where);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood Hunts (P-VAMP-73): hunt kill not read: " + e.GetBaseException().Message);
            }
        }

        internal sealed class State
        {
            internal Vampirizm.Hunts.HuntRound Round;
            internal Vampirizm.Hunts.HuntTarget Target;
            internal int KillsBefore;
            internal Vector3 Where;
        }
    }
}
