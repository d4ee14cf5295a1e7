/*
 * Guards routed RPCs on the server, and defines the keys and readers for the vampire state kept on
 * each player's ZDO. SenderGuardPatch reads the header of a routed package, finds the peer the
 * package actually arrived from, and drops the package when the sender it claims fails Sender22's
 * check for the configured scope. VgState names the ZDO keys, hashes them once, and offers readers
 * that accept either a ZDO or a Character and treat null as nothing stored. Timed states hold a
 * deadline compared against the world clock from NowTicks, while the stain compares against real
 * UTC seconds.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class SenderGuardPatch
    {
        /// <summary>
        /// As a Harmony prefix, returning true lets the original handling go ahead and returning
        /// false drops the package; the outer catch lets any exception through unchecked.
        /// </summary>
        internal static bool Prefix(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Only the server compares claimed and real senders; clients, and a game with no
                // ZNet, pass everything.
                if (pkg == null || rpc == null || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
                var scope = VgConfig22A.Scope;
                if (scope == SenderScope.Off) return true;

                // The header is read from the current position, and the finally restores that
                // position, so the original handler still reads the package from the start even
                // when a read throws.
                int pos = pkg.GetPos();
                long senderId; int hash;
                try
                {
                    pkg.ReadLong();              // packageUID
                    senderId = pkg.ReadLong();   // senderID
                    pkg.ReadLong();              // targetZDO.m_owner
                    pkg.ReadZDOID();             // targetZDO.m_id
                    hash = pkg.ReadInt();        // methodHash
                }
                finally { pkg.SetPos(pos); }

                // Whether the method hash belongs to this mod's own RPCs; Sender22.InScope then
                // decides from the scope whether this package is checked at all.
                bool ours = VgServer.OurRpcHashes.Contains(hash);
                if (!Sender22.InScope(scope, ours)) return true;

                // The uid of the peer whose connection delivered this package, matched by
                // reference; it stays 0 when no peer owns that connection.
                long uid = 0;
                foreach (var p in __instance.m_peers)
                    if (p != null && ReferenceEquals(p.m_rpc, rpc)) { uid = p.m_uid; break; }

                if (Sender22.CheckRouted(scope, ours, uid, senderId) == SenderVerdict.Accept) return true;

                // A refused package is recorded with both ids and its method hash, then swallowed.
                VgServer.NoteSpoof(uid, senderId, hash);
                return false;
            }
            catch { return true; }
        }
    }


    // The vampire state kept on a player's ZDO: its keys and their readers.
    internal static class VgState
    {
        /// <summary>
        /// Key names stored on the player's ZDO; the ones ending in _until hold a deadline rather
        /// than a flag.
        /// </summary>
        internal const string GenKey = "vg_gen";
        internal const string BloodlineKey = "vg_bloodline";
        internal const string SeatKey = "vg_seat";
        internal const string StainKey = "vg_stain_until";
        internal const string TorporKey = "vg_torpor_until";
        internal const string CustomDataKey = "kim.pridalio.zaltavel.state";
        /// <summary>
        /// Another mod's flag; IsVampire requires it together with a valid generation.
        /// </summary>
        internal const string VampirizmVampireKey = "com.igentuman.vampirizm.vampire";
        internal const string EscapeBlockedKey = "vg_escape_blocked_until";
        internal const string StakedKey = "vg_staked_until";
        internal const string StakerKey = "vg_staker";
        internal const string MistKey = "vg_mist";
        internal const string GarlicExposedKey = "vg_garlic_exposed_until";
        internal const string HolyExposedKey = "vg_holy_exposed_until";
        internal const string GarlicBreathKey = "vg_garlic_breath_until";
        internal const string DraggedByKey = "vg_dragged_by";
        internal const string BoundToKey = "vg_bound_to";
        internal const string BossTorporKey = "vg_boss_torpor_until";
        internal const string BossDrainedKey = "vg_boss_drained";
        internal const string SeatHeldGlobalKeyPrefix = "vg_seatheld_";

        /// <summary>
        /// Null for a null character, a missing ZNetView or an invalid one, so the readers below
        /// can treat null as nothing stored.
        /// </summary>
        internal static ZDO Zdo(Character c)
        {
            if (c == null || !c.m_nview) return null;
            var nview = c.m_nview;
            return nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// Hashed once with Valheim's stable hash, so every client gets the same int for the same
        /// name.
        /// </summary>
        private static readonly int GenHash = StringExtensionMethods.GetStableHashCode(GenKey);
        private static readonly int VampirizmVampireHash = StringExtensionMethods.GetStableHashCode(VampirizmVampireKey);
        private static readonly int TorporHash = StringExtensionMethods.GetStableHashCode(TorporKey);
        private static readonly int StainHash = StringExtensionMethods.GetStableHashCode(StainKey);

        // The resist floats: the combined percent per type, written by the
        // owning client on its own player (VgResist.Update).
        internal static readonly string[] ResistKeys =
        {
            "vg_res_sun", "vg_res_garlic", "vg_res_silver", "vg_res_holy",
        };
        private static readonly int StakedHash = StringExtensionMethods.GetStableHashCode(StakedKey);
        private static readonly int MistHash = StringExtensionMethods.GetStableHashCode("vg_mist");
        private static readonly int EscapeBlockedHash = StringExtensionMethods.GetStableHashCode(EscapeBlockedKey);
        private static readonly int DraggedByHash = StringExtensionMethods.GetStableHashCode(DraggedByKey);
        internal static readonly int GarlicExposedHash =
            StringExtensionMethods.GetStableHashCode(GarlicExposedKey);
        internal static readonly int HolyExposedHash =
            StringExtensionMethods.GetStableHashCode(HolyExposedKey);
        /// <summary>
        /// Same order as ResistKeys and as ResistType values 0 to 3, which VgResist.Update relies
        /// on when it casts its loop index.
        /// </summary>
        private static readonly int[] ResistHashes =
        {
            StringExtensionMethods.GetStableHashCode(ResistKeys[0]),
            StringExtensionMethods.GetStableHashCode(ResistKeys[1]),
            StringExtensionMethods.GetStableHashCode(ResistKeys[2]),
            StringExtensionMethods.GetStableHashCode(ResistKeys[3]),
        };

        // 0 when nothing is stored or what is stored is not a valid generation.
        internal static int Generation(ZDO zdo)
        {
            if (zdo == null) return 0;
            // A missing key reads as 0, and any value GenerationRules rejects also comes back as
            // 0.
            int g = zdo.GetInt(GenHash);
            return GenerationRules.IsValid(g) ? g : 0;
        }

        internal static int Generation(Character c)
        {
            return Generation(Zdo(c));
        }

        // The Vampirizm mod's own vampire flag.
        internal static bool VampirizmVampire(ZDO zdo)
        {
            return zdo != null && zdo.GetBool(VampirizmVampireHash);
        }

        // A vampire carries the Vampirizm flag and a valid generation.
        internal static bool IsVampire(ZDO zdo)
        {
            return VampirizmVampire(zdo) && GenerationRules.IsValid(Generation(zdo));
        }

        // The character must be a player: generations are a player concept.
        internal static bool IsVampire(Character c)
        {
            return c is Player && IsVampire(Zdo(c));
        }

        // Deadlines run on the world's own clock (ZNet.GetTime()).
        internal static long NowTicks()
        {
            // Ticks of world time; before ZNet exists this is 0, so any positive stored deadline
            // reads as still ahead.
            return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        }

        internal static bool IsTorpid(ZDO zdo)
        {
            // TorporRules decides from the stored deadline and the current world ticks.
            return zdo != null && TorporRules.IsTorpid(zdo.GetLong(TorporHash), NowTicks());
        }

        internal static bool IsTorpid(Character c)
        {
            return IsTorpid(Zdo(c));
        }

        internal static long StainUntil(ZDO zdo)
        {
            // The stain deadline is stored in Unix seconds, not world ticks.
            return zdo == null ? 0L : zdo.GetLong(StainHash);
        }

        internal static bool HasStain(ZDO zdo)
        {
            // Uses the real UTC clock, the same clock VgStatusEffects.SyncStain counts the
            // remaining time from.
            return StainUntil(zdo) > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        // True while the deadline stored under the key lies ahead on the world clock.
        internal static bool Until(ZDO zdo, string key)
        {
            return zdo != null && zdo.GetLong(key) > NowTicks();
        }

        /// <summary>
        /// The same test with a precomputed key hash, such as GarlicExposedHash.
        /// </summary>
        internal static bool Until(ZDO zdo, int keyHash)
        {
            return zdo != null && zdo.GetLong(keyHash) > NowTicks();
        }

        // Who is dragging this vampire right now, or 0 when nobody is.
        internal static long DraggedBy(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(DraggedByHash);
        }

        // True while the vampire is staked (world time, survives a restart).
        internal static bool IsStaked(ZDO zdo)
        {
            return zdo != null && StakeRules.IsStaked(zdo.GetLong(StakedHash), NowTicks());
        }

        internal static bool IsStaked(Character c)
        {
            return IsStaked(Zdo(c));
        }

        internal static bool InMist(ZDO zdo)
        {
            // Mist is a plain flag, not a deadline.
            return zdo != null && zdo.GetBool(MistHash);
        }

        internal static bool InMist(Character c)
        {
            return InMist(Zdo(c));
        }
        internal static bool EscapeBlocked(ZDO zdo)
        {
            // MistRules decides from the blocked-until deadline and the world ticks.
            return zdo != null && MistRules.IsEscapeBlocked(zdo.GetLong(EscapeBlockedHash), NowTicks());
        }

        internal static Ratings Resist(ZDO zdo)
        {
            // No ZDO gives all-zero ratings, and a float that was never written also reads as 0.
            return zdo == null ? new Ratings()
                : new Ratings
                {
                    Sun = zdo.GetFloat(ResistHashes[0], 0f),
                    Garlic = zdo.GetFloat(ResistHashes[1], 0f),
                    Silver = zdo.GetFloat(ResistHashes[2], 0f),
                    Holy = zdo.GetFloat(ResistHashes[3], 0f),
                };
        }
    }
}
