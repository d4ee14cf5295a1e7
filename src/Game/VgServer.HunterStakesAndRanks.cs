/*
 * Handles three server-side actions: a hunter NPC staking a player, an NPC vampire embracing a
 * player, and the wiring of the rank RPCs and feat listener. A stake report is checked against the
 * hunter's ownership and kind, the target's state and the stake rules in HunterRules before
 * ApplyStake runs. The embrace lets the shared _register choose the outcome, then saves and pushes
 * the new state to the player. Install67Ranks uses the _installed67Ranks flag so its listener and
 * titles are set up once.
 */
using System;
using System.Globalization;
using UnityEngine;
using ZaltaVel.Game.Downed;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.Ranks67;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Feats67;

/* Hunter NPC stakes, the NPC Embrace, and the rank RPCs. */
namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>A hunter NPC's stake on a player, checked by the server: the hunter must be owned by
        /// the sender and the target must pass the stake rules.</summary>
        internal static void OnHunterStake(long sender, ZPackage pkg)
        {
            // Without the register or the object manager nothing can be checked, so the report is
            // dropped without a log line.
            if (_register == null || ZDOMan.instance == null) { return; }
            var hunterId = pkg.ReadZDOID();
            var targetId = pkg.ReadZDOID();
            var hunter = ZDOMan.instance.GetZDO(hunterId);
            var target = ZDOMan.instance.GetZDO(targetId);
            if (hunter == null || target == null) { return; }
            // A target without a player id reads as 0, which leaves rec and o null, so stakes on
            // non-players return silently.
            long playerId = target.GetLong(ZDOVars.s_playerID, 0L);
            var rec = playerId != 0L ? _register.Get(playerId) : null;
            var o = playerId != 0L ? FindOnlineByPlayerId(playerId) : null;
            if (rec == null || o == null) { return; }
            // Both the prefab hash and the "hunters" kind string must match; a VG_Hunter object
            // with another kind is not treated as a hunter.
            bool isHunter = hunter.GetPrefab() == StringExtensionMethods.GetStableHashCode("VG_Hunter") && hunter.GetString("vg_npc_kind", "") == "hunters";
            bool choosing = NpcEmbraceServer.IsChoosing(playerId);
            float dist = Vector3.Distance(hunter.GetPosition(), target.GetPosition());
            // Ownership is passed as hunter.GetOwner() == sender, so only the peer that owns the
            // hunter object can report its stake. The target counts as a vampire only when both
            // the register record and its object state say so.
            var check = HunterRules.ServerCanStake(
                hunter.GetOwner() == sender,
                isHunter,
                VgConfig12.HuntersCanStake.Value,
                rec.IsVampire && VgState.VampirizmVampire(target),
                choosing,
                target.GetBool(ZDOVars.s_dead, false),
                IsServerStaked(playerId),
                VgState.InMist(target),
                dist,
                S5.StakeRange,
                ZdoHealth(target),
                ZdoMaxHealth(target),
                S5.StakeHealthFraction,
                DownedModule.IsDowned(target));
            // A refused stake is only logged on the server; the sender gets no reply.
            if (check != StakeCheck.Ok)
            {
                Plugin.Log.LogInfo(string.Format("Hunter stake on {0} refused ({1}).", rec.Name, check));
                return;
            }
            // No player did the staking, so the staker id is 0 and the fixed hunter name is used.
            ApplyStake(playerId, 0L, HunterStakerName);
        }

        /// <summary>An NPC vampire embraces a player: the register decides the generation and seat; on
        /// success the player is told to convert. The message is the language key to show.</summary>
        internal static bool EmbraceByNpc(long playerId, int npcGeneration, string npcBloodline, out string message)
        {
            // The message stays empty when the register or the online player is missing; only
            // rule-based refusals get a language key.
            message = "";
            if (_register == null) { return false; }
            var rec = _register.Get(playerId);
            var o = FindOnlineByPlayerId(playerId);
            if (rec == null || o == null) { return false; }
            // Checked on the player's object state before the register is asked, so a player who
            // already shows as a vampire is refused without touching the register.
            if (VgState.VampirizmVampire(o.Zdo))
            {
                message = "$vg_msg_nembrace_already_vampire";
                return false;
            }
            // The sire id is 0 because the sire is an NPC; the NPC's generation and bloodline, the
            // full-generation rule and the current time let the register pick the generation and
            // seat.
            var res = _register.Embrace(playerId, npcGeneration, npcBloodline, 0L, S.FullGenerationRule, NowUtc);
            if (!res.Ok)
            {
                // Only a full generation gets the formatted key with the generation number; every
                // other failed outcome gets the generic failure key.
                message = res.Outcome == EmbraceOutcome.GenerationFull ? VgLang.T("$vg_msg_nembrace_failed_full", res.Generation) : "$vg_msg_nembrace_failed";
                Plugin.Log.LogInfo(string.Format("NPC Embrace of {0} refused: {1}.", rec.Name, res.Outcome));
                return false;
            }
            // The register is saved before the player is pushed the record and told to convert,
            // then seats are broadcast to everyone.
            Save();
            Push(o, rec);
            VgNet.ToPeer(o.Uid, "VG_ConvertNow", VgNet.Pkg());
            AfterEmbraced(o, rec);
            BroadcastSeats(true);
            // Tab-separated log line with a UTC timestamp, the player, the new generation and
            // bloodline, and the NPC sire's generation.
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tnpc_embrace\t{1}({2})\tgeneration {3}\t{4}\tsire NPC generation {5}",
                DateTime.UtcNow, rec.Name, playerId, res.Generation, res.Bloodline, npcGeneration));
            Plugin.Log.LogInfo(string.Format("NPC Embrace: {0} by a generation-{1} {2} raider NPC -> generation {3}", rec.Name, npcGeneration, npcBloodline, res.Generation)
                + (res.SeatId != null ? ", seat " + res.SeatId : "") + ".");
            message = "$vg_msg_nembrace_embraced";
            return true;
        }

        internal static void RegisterRpcs67Ranks(ZRoutedRpc rpc)
        {
            // Client name tags are cleared whenever the rank RPCs are registered again, so no tags
            // carry over into the new session.
            NameTags67Client.Clear();
            VgNet.Server(rpc, "VG_Ranks67_Hit", OnRankHit67);
            VgNet.Client(rpc, "VG_Ranks67_Tags", NameTags67Client.OnTags);
        }

        internal static void Install67Ranks()
        {
            // Without this guard a second call would subscribe OnFeat67Ranks to the feats channel
            // again and register the titles twice.
            if (_installed67Ranks) { return; }
            _installed67Ranks = true;
            Feats67.Listen(OnFeat67Ranks);
            Titles67.Register(_ranks67);
        }
    }
}
