/*
 * Keeps a human who is killed by a vampire NPC alive at 1 hp, runs a timed choice between the
 * client and the server, and then lets the death happen or ends the hold. On the client,
 * TryIntercept reports the kill as VG_EmbraceKilled. OnOffer opens the panel, Choose sends
 * VG_EmbraceChoice, and OnResult applies the verdict, while Update enforces the timeouts. The
 * Harmony prefixes below read the shared static phase to block damage, input, items, interaction
 * and logout. On the server, OnKilled books the offer, OnChoice settles it, and Tick expires
 * offers and queues players who left so they die once back online. Raid music and two plain raid
 * records follow.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    // The client side of the NPC embrace: a human killed by a vampire NPC is held at
    // 1 hp, frozen, and shown a timed choice; the server's verdict ends or finishes it.
    internal static class NpcEmbraceClient
    {
        /// <summary>
        /// Seconds the client waits in Requesting for the server's offer before letting the player
        /// die.
        /// </summary>
        private const float RequestTimeout = 8f;
        /// <summary>
        /// Grace seconds after the choice deadline, and the whole lifetime of the key written while
        /// still in Requesting.
        /// </summary>
        private const float VerdictTimeout = 10f;
        /// <summary>
        /// Shared client state that every member below reads; None means no embrace is in progress.
        /// </summary>
        private static Phase _phase;
        /// <summary>
        /// Time.time when the current phase began; only the Requesting timeout reads it.
        /// </summary>
        private static float _phaseSince;
        /// <summary>
        /// Time.time deadline of the choice, taken from the seconds the server sent in its offer.
        /// </summary>
        private static float _until;
        /// <summary>
        /// One-shot flag set by Die just before health drops to 0, so the next TryIntercept lets
        /// that death through instead of catching it again.
        /// </summary>
        private static bool _dieNow;
        /// <summary>
        /// Set when a death verdict arrives while no local player exists; Update carries it out
        /// once a living player is back.
        /// </summary>
        private static bool _dieOnSpawn;
        private static GUIStyle _box;
        internal const string LogoutRefusedText = "$vg_msg_nembrace_no_logout";
        internal const string DieOnReturnText = "$vg_msg_nembrace_died_away";

        /// <summary>
        /// Turns false as soon as the local player is dead, even if _phase has not been cleared
        /// yet.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return _phase != Phase.None && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead();
            }
        }

        internal static bool PanelOpen
        {
            get
            {
                return Active && (_phase == Phase.Choosing || _phase == Phase.Answered);
            }
        }

        internal static bool Locked
        {
            get
            {
                return Active;
            }
        }

        /// <summary>
        /// A failed status query counts as still connected; the final decision comes from
        /// NpcEmbraceRules.LogoutBlocked, given Active and whether the connection is lost.
        /// </summary>
        internal static bool LogoutBlocked
        {
            get
            {
                bool disconnected;
                try
                {
                    ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
                    disconnected = ZNet.m_loadError
                        || status != ZNet.ConnectionStatus.Connected && status != ZNet.ConnectionStatus.Connecting;
                }
                catch
                {
                    disconnected = false;
                }
                return NpcEmbraceRules.LogoutBlocked(Active, disconnected);
            }
        }

        /// <summary>
        /// Returns true when the caller must cancel the logout or quit, and then shows the refusal
        /// text. If reading LogoutBlocked throws, the logout is allowed.
        /// </summary>
        internal static bool RefuseLogout()
        {
            bool blocked;
            try
            {
                blocked = LogoutBlocked;
            }
            catch
            {
                blocked = false;
            }
            if (!blocked)
            {
                return false;
            }
            Player player = Player.m_localPlayer;
            player?.Message(MessageHud.MessageType.Center, LogoutRefusedText, 0, null, false);
            return true;
        }

        /// <summary>
        /// Returns true to cancel the pending death. The order matters: the _dieNow pass comes
        /// first so a death started by Die goes through, then an already held player is simply
        /// reset to 1 hp, and a player downed by ReviveAllies is left to that mod. Only then is the
        /// attacker checked for a fresh offer.
        /// </summary>
        internal static bool TryIntercept(Player p)
        {
            if (_dieNow)
            {
                _dieNow = false;
                return false;
            }
            if (Active)
            {
                p.SetHealth(1f);
                return true;
            }
            if (Compat9Revive(p))
            {
                return false;
            }
            Character attacker = p.m_lastHit != null ? p.m_lastHit.GetAttacker() : null;
            bool byNpcVampire = attacker != null && VgRaidNpc.IsNpcVampire(attacker);
            bool dyingAnyway = VgClient.ForcedDeath || VgClient.AshesInProgress;
            if (!NpcEmbraceRules.ShouldOffer(VgState.IsVampire(p) || VgState.VampirizmVampire(VgState.Zdo(p)), byNpcVampire, false, dyingAnyway))
            {
                return false;
            }
            // State is set before the network call and the cosmetic steps. The channel cancel and
            // emote are each wrapped, so if one of them fails the hold is still in place.
            p.SetHealth(1f);
            _phase = Phase.Requesting;
            _phaseSince = Time.time;
            // Keeps the key valid for VerdictTimeout (10 s) while the client waits for the
            // server's answer.
            WriteKey(p, VerdictTimeout);
            VgNet.ToServer("VG_EmbraceKilled", VgNet.Pkg(new object[] { attacker.GetZDOID() }));
            try
            {
                VgClient.CancelChannel("$vg_reason_nembrace_fell", true);
            }
            catch
            {
            }
            try
            {
                p.StartEmote("rest", false);
            }
            catch
            {
            }
            VgClient.Show("$vg_msg_nembrace_dying");
            return true;
        }

        private static bool Compat9Revive(Player p)
        {
            try
            {
                return ReviveAllies.Loaded && ReviveAllies.IsDowned(p);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The NPC id is read only to advance the package. Offers that arrive outside Requesting,
        /// such as duplicates or late ones, are dropped.
        /// </summary>
        internal static void OnOffer(long sender, ZPackage pkg)
        {
            pkg.ReadZDOID();
            float seconds = pkg.ReadSingle();
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _phase != Phase.Requesting)
            {
                return;
            }
            _phase = Phase.Choosing;
            _phaseSince = Time.time;
            // For example, seconds = 30 at Time.time 100 gives _until = 130 and a key that lasts
            // 40 s.
            _until = Time.time + seconds;
            WriteKey(player, seconds + VerdictTimeout);
        }

        /// <summary>
        /// With no local player, a non-embrace verdict is only remembered for the next spawn.
        /// </summary>
        internal static void OnResult(long sender, ZPackage pkg)
        {
            bool embraced = pkg.ReadBool();
            string message = pkg.ReadString();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                if (!embraced)
                {
                    _dieOnSpawn = true;
                }
                return;
            }
            if (embraced)
            {
                End(player);
                if (!string.IsNullOrEmpty(message))
                {
                    VgClient.Show(message);
                }
                return;
            }
            // Death verdicts are ignored when no embrace is running, except for a pending spawn
            // death or the died-away text. The server sends that text after a reconnect, when
            // _phase is already None.
            if (_phase == Phase.None && !_dieOnSpawn && message != DieOnReturnText)
            {
                return;
            }
            Die(player, message);
        }

        /// <summary>
        /// Only the first click counts. Moving to Answered disables both buttons and ignores any
        /// second click.
        /// </summary>
        private static void Choose(bool accept)
        {
            if (_phase != Phase.Choosing)
            {
                return;
            }
            _phase = Phase.Answered;
            VgNet.ToServer("VG_EmbraceChoice", VgNet.Pkg(new object[] { accept }));
        }

        /// <summary>
        /// End runs first so Active is false. Then _dieNow lets the CheckDeath prefix pass the zero
        /// health through. A player who is already dead is left alone.
        /// </summary>
        private static void Die(Player p, string message)
        {
            End(p);
            if (!string.IsNullOrEmpty(message))
            {
                VgClient.Show(message);
            }
            if (p.IsDead())
            {
                return;
            }
            _dieNow = true;
            p.SetHealth(0f);
        }

        private static void End(Player p)
        {
            _phase = Phase.None;
            _dieOnSpawn = false;
            WriteKey(p, -1f);
        }

        /// <summary>
        /// Only the owner of the network view writes the key. The value is in ticks of 100 ns: 10 s
        /// gives now + 100,000,000, and a negative value clears the key to 0.
        /// </summary>
        private static void WriteKey(Player p, float seconds)
        {
            ZDO zdo = VgState.Zdo(p);
            if (zdo == null || p.m_nview == null || !p.m_nview.IsOwner())
            {
                return;
            }
            zdo.Set("vg_embrace_choice_until", seconds < 0f ? 0L : VgState.NowTicks() + (long)(seconds * 1e+07f));
        }

        /// <summary>
        /// A pending spawn death is carried out as soon as the player is alive. Otherwise, while a
        /// phase is active, health is pinned at 1 and the two timeouts are checked.
        /// </summary>
        internal static void Update(Player p)
        {
            if (_dieOnSpawn && !p.IsDead())
            {
                _dieOnSpawn = false;
                _phase = Phase.Answered;
                Die(p, DieOnReturnText);
                return;
            }
            if (_phase == Phase.None)
            {
                return;
            }
            // A dead player has left the hold some other way, so the phase is simply dropped
            // without a message.
            if (p.IsDead())
            {
                _phase = Phase.None;
                return;
            }
            if (p.GetHealth() < 1f)
            {
                p.SetHealth(1f);
            }
            if (_phase == Phase.Requesting && Time.time - _phaseSince > RequestTimeout)
            {
                Die(p, "");
                return;
            }
            // For example, an offer of 30 s received at t = 100 kills the player once Time.time
            // passes 140 with no verdict.
            if (_phase == Phase.Choosing || _phase == Phase.Answered)
            {
                if (Time.time > _until + VerdictTimeout)
                {
                    Die(p, "");
                    return;
                }
            }
        }

        internal static void OnGUI()
        {
            if (!PanelOpen)
            {
                return;
            }
            // The style is built once, on the first draw, because GUI.skin can only be read inside
            // OnGUI.
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.UpperCenter, wordWrap = true };
            }
            Rect panel = new Rect(Screen.width / 2f - 210f, Screen.height / 2f - 100f, 420f, 200f);
            float left = Mathf.Max(0f, _until - Time.time);
            GUI.Box(panel, VgText.L("$vg_ui_nembrace_offer", new object[] { VgText.ModName, left.ToString("0") }), _box);
            // In Answered the panel stays visible with both buttons greyed out until the verdict
            // arrives.
            GUI.enabled = _phase == Phase.Choosing;
            if (GUI.Button(new Rect(panel.x + 40f, panel.y + 70f, 340f, 40f), VgText.L("$vg_ui_nembrace_accept", Array.Empty<object>())))
            {
                Choose(true);
            }
            if (GUI.Button(new Rect(panel.x + 40f, panel.y + 125f, 340f, 40f), VgText.L("$vg_ui_nembrace_decline", Array.Empty<object>())))
            {
                Choose(false);
            }
            GUI.enabled = true;
        }

        internal static void Reset()
        {
            _phase = Phase.None;
            _dieNow = false;
            _dieOnSpawn = false;
        }

        private enum Phase
        {
            None = 0,
            Requesting = 1,
            Choosing = 2,
            Answered = 3,
        }
    }

    /// <summary>
    /// Runs early, at high priority and before the revive mod, so the embrace decides first whether
    /// a death is caught.
    /// </summary>
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    [HarmonyBefore(new string[] { "com.example.reviveallies" })]
    internal static class NpcEmbraceDeathPatch
    {
        [HarmonyPriority(900)]
        private static bool Prefix(Character __instance)
        {
            Player player = __instance as Player;
            // Only acts on the living local player whose health has reached 0 or below. Returning
            // false from the prefix skips the game's CheckDeath.
            if ((object)player == null || player != Player.m_localPlayer || player.IsDead() || player.GetHealth() > 0f)
            {
                return true;
            }
            try
            {
                return !NpcEmbraceClient.TryIntercept(player);
            }
            catch (Exception e)
            {
                ManualLogSource log = Plugin.Log;
                log.LogError("NPC Embrace death hook failed: " + e?.ToString());
                return true;
            }
        }
    }

    /// <summary>
    /// Skips damage to the local player while the hold is active, so no further hit can finish
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class NpcEmbraceDamagePatch
    {
        [HarmonyPriority(800)]
        private static bool Prefix(Character __instance)
        {
            return !(__instance is Player) || !(__instance == Player.m_localPlayer) || !NpcEmbraceClient.Locked;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class NpcEmbraceControlsPatch
    {
        /// <summary>
        /// Priority 0 makes this prefix run after the others, so it has the last word and zeroes
        /// all movement and action inputs.
        /// </summary>
        [HarmonyPriority(0)]
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer || !NpcEmbraceClient.Locked)
            {
                return;
            }
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    /// <summary>
    /// Blocks item use by the held local player.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class NpcEmbraceUseItemPatch
    {
        [HarmonyPriority(800)]
        private static bool Prefix(Humanoid __instance)
        {
            return !(__instance == Player.m_localPlayer) || !NpcEmbraceClient.Locked;
        }
    }

    /// <summary>
    /// Blocks interaction by the held local player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class NpcEmbraceInteractPatch
    {
        [HarmonyPriority(800)]
        private static bool Prefix(Player __instance)
        {
            return !(__instance == Player.m_localPlayer) || !NpcEmbraceClient.Locked;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class NpcEmbraceCursorPatch
    {
        /// <summary>
        /// Runs after the camera's own cursor logic and frees the cursor while the panel is open,
        /// so the buttons can be clicked.
        /// </summary>
        private static void Postfix()
        {
            if (!NpcEmbraceClient.PanelOpen)
            {
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    /// <summary>
    /// This prefix and the four menu prefixes below all defer to RefuseLogout; returning false
    /// cancels the logout or quit.
    /// </summary>
    [HarmonyPatch(typeof(global::Game), "Logout")]
    internal static class NpcEmbraceLogoutPatch
    {
        private static bool Prefix()
        {
            return !NpcEmbraceClient.RefuseLogout();
        }
    }

    [HarmonyPatch(typeof(Menu), "OnLogout")]
    internal static class ChoiceMenuLogoutPatch
    {
        private static bool Prefix()
        {
            return !NpcEmbraceClient.RefuseLogout();
        }
    }

    [HarmonyPatch(typeof(Menu), "OnLogoutYes")]
    internal static class ChoiceMenuLogoutYesPatch
    {
        private static bool Prefix()
        {
            return !NpcEmbraceClient.RefuseLogout();
        }
    }

    [HarmonyPatch(typeof(Menu), "OnQuit")]
    internal static class ChoiceMenuQuitPatch
    {
        private static bool Prefix()
        {
            return !NpcEmbraceClient.RefuseLogout();
        }
    }

    [HarmonyPatch(typeof(Menu), "OnQuitYes")]
    internal static class ChoiceMenuQuitYesPatch
    {
        private static bool Prefix()
        {
            return !NpcEmbraceClient.RefuseLogout();
        }
    }

    // The server side of the NPC embrace: checks the kill report, books the offer,
    // settles the answer, and makes a player who left mid-choice die on return.
    internal static class NpcEmbraceServer
    {
        /// <summary>
        /// Seconds a queued player must stay online before the died-away verdict is sent.
        /// </summary>
        private const float ReturnDelay = 5f;

        internal static bool IsChoosing(long playerId)
        {
            return Book.Has(playerId);
        }

        /// <summary>
        /// Real time since startup, used for every timestamp given to the offer book.
        /// </summary>
        private static double Now
        {
            get
            {
                return Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Maps a peer id to its online entry, or null when the sender is unknown.
        /// </summary>
        private static VgServer.ModuleOnline BySender(long uid)
        {
            return VgServer.OnlineForModules().FirstOrDefault(o => o.Uid == uid);
        }

        /// <summary>
        /// Unknown senders and players who already have an offer are ignored, so a repeated kill
        /// report cannot book a second offer.
        /// </summary>
        internal static void OnKilled(long sender, ZPackage pkg)
        {
            ZDOID npcId = pkg.ReadZDOID();
            GenerationRegister register = VgServer.RegisterForModules;
            VgServer.ModuleOnline online = BySender(sender);
            if (online == null)
            {
                return;
            }
            if (Book.Has(online.PlayerId))
            {
                return;
            }
            PlayerRecord record = register?.Get(online.PlayerId);
            ZDO npc = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(npcId) : null;
            string kind = npc != null ? RaidRules.NormalizeKind(npc.GetString("vg_npc_kind", "")) : "";
            // Distance is -1 when either the NPC or the player's ZDO is missing.
            float distance = npc != null && online.Zdo != null ? Vector3.Distance(npc.GetPosition(), online.Zdo.GetPosition()) : -1f;
            bool isVampire = record != null && record.IsVampire || VgState.VampirizmVampire(online.Zdo);
            // A refusal sends a non-embrace result, so the held client dies as a normal human.
            if (!NpcEmbraceRules.ServerAccepts(record != null, isVampire, false, npc != null, kind, distance, false))
            {
                VgNet.ToPeer(sender, "VG_EmbraceResult", VgNet.Pkg(new object[] { false, "" }));
                Plugin.Log.LogInfo(string.Format("NPC Embrace: kill report by {0} refused (npc {1}, distance {2:0.#}); normal death.", online.Name, npc != null ? kind : "missing", distance));
                return;
            }
            // An NPC without a stored generation falls back to the configured NPC vampire
            // generation.
            int generation = npc.GetInt("vg_npc_generation", VgConfig12.NpcVampireGeneration.Value);
            string bloodline = npc.GetString("vg_npc_bloodline", "");
            float seconds = VgConfig12.EmbraceChoiceSeconds.Value;
            NpcEmbraceOffer offer = Book.Offer(online.PlayerId, sender, generation, bloodline, Now, seconds);
            VgNet.ToPeer(sender, "VG_EmbraceOffer", VgNet.Pkg(new object[] { npcId, seconds }));
            VgServer.LogForModules(string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}\tnpc_embrace_offer\t{1}({2})\tnpc generation {3}\t{4}", DateTime.UtcNow, online.Name, online.PlayerId, offer.NpcGeneration, offer.NpcBloodline));
            Plugin.Log.LogInfo(string.Format("NPC Embrace offered to {0}: NPC generation {1}, bloodline {2}, {3:0} s.", online.Name, offer.NpcGeneration, offer.NpcBloodline, seconds));
        }

        /// <summary>
        /// The offer book turns the answer into a verdict. Unknown senders and players without an
        /// offer get no reply.
        /// </summary>
        internal static void OnChoice(long sender, ZPackage pkg)
        {
            bool accept = pkg.ReadBool();
            VgServer.ModuleOnline online = BySender(sender);
            if (online == null)
            {
                return;
            }
            NpcEmbraceOffer offer;
            NpcEmbraceVerdict verdict = Book.Choose(online.PlayerId, accept, Now, out offer);
            if (verdict == NpcEmbraceVerdict.NoOffer)
            {
                return;
            }
            // A Die verdict that carries accept = true is logged as a late answer, and one with
            // false as chosen death.
            if (verdict == NpcEmbraceVerdict.Die)
            {
                VgNet.ToPeer(sender, "VG_EmbraceResult", VgNet.Pkg(new object[] { false, "" }));
                VgServer.LogForModules(string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}\tnpc_embrace_declined\t{1}({2})\t{3}", DateTime.UtcNow, online.Name, online.PlayerId, accept ? "late" : "die"));
                Plugin.Log.LogInfo("NPC Embrace: " + online.Name + " dies as a human (" + (accept ? "answer too late" : "chose death") + ").");
                return;
            }
            string message;
            // The embrace result and its message go back unchanged. A failed embrace reaches the
            // client as embraced = false, which kills the held player there.
            bool embraced = VgServer.EmbraceByNpc(online.PlayerId, offer.NpcGeneration, offer.NpcBloodline, out message);
            VgNet.ToPeer(sender, "VG_EmbraceResult", VgNet.Pkg(new object[] { embraced, message }));
        }

        /// <summary>
        /// Server only. First it settles expired offers, then offers whose player went offline,
        /// then it handles queued players who have come back.
        /// </summary>
        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            double now = Now;
            List<VgServer.ModuleOnline> online = VgServer.OnlineForModules().ToList();
            foreach (NpcEmbraceOffer offer in Book.Expire(now))
            {
                VgServer.ModuleOnline player = online.FirstOrDefault(x => x.PlayerId == offer.PlayerId);
                // The verdict is sent directly only to the same peer that got the offer. A
                // different peer id means a reconnect, so the player is queued instead.
                if (player != null && player.Uid == offer.Uid)
                {
                    VgNet.ToPeer(player.Uid, "VG_EmbraceResult", VgNet.Pkg(new object[] { false, "" }));
                }
                else
                {
                    DieOnReturn.Add(offer.PlayerId);
                }
                Plugin.Log.LogInfo(string.Format("NPC Embrace: no answer from player {0} in time; normal death.", offer.PlayerId));
            }
            // Works on a copy of the book because Remove changes it during the loop.
            foreach (NpcEmbraceOffer offer in Book.All.ToList())
            {
                if (!online.Any(x => x.PlayerId == offer.PlayerId && x.Uid == offer.Uid))
                {
                    Book.Remove(offer.PlayerId);
                    DieOnReturn.Add(offer.PlayerId);
                    Plugin.Log.LogInfo(string.Format("NPC Embrace: player {0} left during the choice; they die when they return.", offer.PlayerId));
                }
            }
            // With nobody queued, old sighting times are dropped.
            if (DieOnReturn.Count == 0)
            {
                SeenOnline.Clear();
                return;
            }
            float time = Time.realtimeSinceStartup;
            foreach (VgServer.ModuleOnline player in online)
            {
                if (!DieOnReturn.Contains(player.PlayerId))
                {
                    SeenOnline.Remove(player.PlayerId);
                }
                else
                {
                    float seen;
                    // The first sighting starts the clock. For example, a player seen at 200.0
                    // gets the verdict on the first tick at or after 205.0, since 5 is not below
                    // ReturnDelay.
                    if (!SeenOnline.TryGetValue(player.PlayerId, out seen))
                    {
                        SeenOnline[player.PlayerId] = time;
                    }
                    else if (!(time - seen < ReturnDelay))
                    {
                        DieOnReturn.Remove(player.PlayerId);
                        SeenOnline.Remove(player.PlayerId);
                        PlayerRecord record = VgServer.RegisterForModules?.Get(player.PlayerId);
                        // A player the register now lists as a vampire is taken off the queue
                        // without a death.
                        if (record == null || !record.IsVampire)
                        {
                            VgNet.ToPeer(player.Uid, "VG_EmbraceResult", VgNet.Pkg(new object[] { false, "$vg_msg_nembrace_died_away" }));
                        }
                    }
                }
            }
        }

        internal static void Reset()
        {
            Book.Clear();
            DieOnReturn.Clear();
            SeenOnline.Clear();
        }

        /// <summary>
        /// Open offers, keyed by player id.
        /// </summary>
        private static readonly NpcEmbraceBook Book = new NpcEmbraceBook();
        /// <summary>
        /// Player ids that must die as humans when they are next online.
        /// </summary>
        private static readonly HashSet<long> DieOnReturn = new HashSet<long>();
        /// <summary>
        /// Real time at which each queued player was first seen online again.
        /// </summary>
        private static readonly Dictionary<long, float> SeenOnline = new Dictionary<long, float>();
    }

    // Combat music near a running raid, through one silent random event per raid kind.
    internal static class RaidMusic
    {
        /// <summary>
        /// Names of this mod's events start with this prefix, and IsOurs tests for it.
        /// </summary>
        internal const string EventPrefix = "vg_raid_";
        internal const string Music = "CombatEventL3";

        internal static bool Wanted { get; private set; }

        internal static string WantedKind { get; private set; }

        /// <summary>
        /// Called with the local player. WantedKind keeps the raid kind only while the player is
        /// near a running raid.
        /// </summary>
        internal static void ClientUpdate(Player p)
        {
            string kind;
            Wanted = p != null && RaidClient.NearRunningRaid(out kind);
            WantedKind = Wanted ? RaidClient.LastKind : null;
        }

        internal static string EventName(string kind)
        {
            return EventPrefix + kind;
        }

        internal static bool IsOurs(RandomEvent ev)
        {
            return ev != null && ev.m_name != null && ev.m_name.StartsWith(EventPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds one event per raid kind, with no spawns, no duration and no random start, whose
        /// only effect is the forced combat music. Names already in the list are skipped, so
        /// repeated Awake calls add no duplicates.
        /// </summary>
        internal static void AddEvents(RandEventSystem sys)
        {
            if (sys == null)
            {
                return;
            }
            foreach (string kind in RaidRules.KindIds)
            {
                string name = EventName(kind);
                if (!sys.m_events.Exists(e => e != null && e.m_name == name))
                {
                    sys.m_events.Add(new RandomEvent
                    {
                        m_name = name,
                        m_enabled = true,
                        m_random = false,
                        m_duration = 0f,
                        m_nearBaseOnly = false,
                        m_pauseIfNoPlayerInArea = false,
                        m_biome = Heightmap.Biome.None,
                        m_spawn = new List<SpawnSystem.SpawnData>(),
                        m_forceMusic = Music,
                        m_startMessage = "",
                        m_endMessage = ""
                    });
                }
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    internal static class RaidMusicEventsPatch
    {
        private static void Postfix(RandEventSystem __instance)
        {
            RaidMusic.AddEvents(__instance);
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "GetForcedEvent")]
    internal static class RaidMusicForcedPatch
    {
        /// <summary>
        /// An event the game already forces takes precedence. Only when there is none does the
        /// wanted raid kind supply its silent music event.
        /// </summary>
        private static void Postfix(ref string __result)
        {
            if (__result != null || !RaidMusic.Wanted || string.IsNullOrEmpty(RaidMusic.WantedKind))
            {
                return;
            }
            __result = RaidMusic.EventName(RaidMusic.WantedKind);
        }
    }

    /// <summary>
    /// Plain data for one raid target: the peer and player ids, the player's position, an anchor
    /// position, vampire status and name.
    /// </summary>
    internal sealed class RaidTarget
    {
        public long Uid;
        public long PlayerId;
        public Vector3 PlayerPos;
        public Vector3 AnchorPos;
        public bool IsVampire;
        public string Name = "";
    }

    /// <summary>
    /// Plain data for one raid: its id, base position and key, target, size, seed, start times,
    /// ending state, optional origin, kind and the ZDOIDs of its NPCs.
    /// </summary>
    internal sealed class RaidInstance
    {
        public long Id;
        public Vector3 BasePos;
        public long TargetUid;
        public long TargetPlayerId;
        public int Size;
        public int Seed;
        public long StartedUtc;
        public float StartedTime;
        public bool SpawnReported;
        public bool Ending;
        public bool HasOrigin;
        public Vector3 Origin;
        public float EndingSince;
        public bool City;
        public string Kind = "";
        public string BaseKey = "";
        public string TargetName = "";
        public readonly List<ZDOID> Npcs = new List<ZDOID>();
    }
}
