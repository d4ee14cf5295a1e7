using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Pure rules for settlers and village hearts: victim kinds, drain-kill standing, heart keys, witnesses and mending.</summary>
    public static class SettlerRules43b
    {
        public const string RpcTotemBroken = "VG_S43TotemBroken";

        public const string RpcPersonDied = "VG_S43PersonDied";

        public const string RpcBetrayals = "VG_S43Betrayals";

        /// <summary>A captive's own ZDO key.</summary>
        public const string KeyCaptive = "vg_s43_captive";

        /// <summary>What a victim was: a player, a villager or a settler.</summary>
        public const int VictimPlayer = 0, VictimVillager = 1, VictimSettler = 2;

        /// <summary>The Trader's own prefab.</summary>
        public const string TraderPrefab = "VS_Trader";

        /// <summary>A village is a radius around its heart.</summary>
        public const float HeartRadius = 48f;

        /// <summary>Standing lost for killing a settler.</summary>
        public const int KillStanding = -25;

        public const int StateWild = ZaltaVel.Logic.Settlements43.SettlementServer43.StateWild, StateFollowing = ZaltaVel.Logic.Settlements43.SettlementServer43.StateFollowing, StateAssigned = ZaltaVel.Logic.Settlements43.SettlementServer43.StateAssigned;

        public static bool IsPersonPrefab(string prefab) { return Places43b.IsSettlerPrefab(prefab); }

        /// <summary>
        /// A player id wins over the prefab, so a player is never counted as a settler or villager.
        /// </summary>
        public static int VictimKindFor(bool hasPlayerId, bool settlerPrefab) { return hasPlayerId ? VictimPlayer : (settlerPrefab ? VictimSettler : VictimVillager); }
        /// <summary>
        /// Only villagers lower reputation. Villagers and settlers both count for bounties, players
        /// for neither.
        /// </summary>
        public static bool LowersVvReputation(int victimKind) { return victimKind == VictimVillager; }
        public static bool CountsForBounty(int victimKind) { return victimKind == VictimVillager || victimKind == VictimSettler; }

        /// <summary>The standing a drain kill of a settler costs: only a wild, non-captive settler of a settlement with a heart, with standing on.</summary>
        public static int StandingOnDrainKill(int victimKind, int settlerState, bool hasHeart, bool standingOn, bool captive)
        {
            // Any one failing condition costs nothing.
            if (victimKind != VictimSettler || !standingOn || !hasHeart || captive || settlerState != StateWild) return 0;
            // This is the same value SettlementServer43.StandingDelta gives a player kill.
            return KillStanding;
        }

        // ----------------------------------------------------------------------
        // The heart's key, packed from the rounded position: the high 16 bits are a fixed tag and
        // the two 24-bit fields hold x and z offset by 2^23.
        // ----------------------------------------------------------------------

        private const long HeartTag = 0x7653000000000000L;


        private const int Offset = 1 << 23;

        public static long HeartKey(float x, float z)
        {
            // Positions round to whole metres with halves to even, then shift by 2^23: x = -3 is
            // stored as 8388605. Only coordinates within ±2^23 fit the 24-bit fields.
            long cx = ((long)Math.Round(x) + Offset) & 0xFFFFFF, cz = ((long)Math.Round(z) + Offset) & 0xFFFFFF;
            return HeartTag | (cx << 24) | cz;
        }

        /// <summary>
        /// Only the tag bits are tested, never the coordinate fields.
        /// </summary>
        public static bool IsHeartKey(long key) { return (key & unchecked((long)0xFFFF000000000000UL)) == HeartTag; }


        public static VillageRules.WitnessFacts Witness(bool exists, bool isPlayer, bool personPrefab, int state, bool captive, float distanceToHeart)
        {
            // Only an existing, wild, non-captive person counts as a villager witness; following
            // and assigned settlers do not.
            return new VillageRules.WitnessFacts { Exists = exists, IsPlayer = isPlayer, IsVillager = exists && personPrefab && state == StateWild && !captive, VillageKey = 0, DistanceToCentre = distanceToHeart };
        }

        public static VillageRules.RevealReportFacts HeartReport(bool senderIsVampire, string reason, long reportedKey, bool heartExists, float heartX, float heartZ, float vampireDistance, float extraMeters)
        {
            // With no heart, the key and the radius are 0. A real heart key is never 0 because its
            // tag bits are set.
            return new VillageRules.RevealReportFacts { SenderIsVampire = senderIsVampire, Reason = reason ?? "", ReportedKey = reportedKey, StoneExists = heartExists, StoneKey = heartExists ? HeartKey(heartX, heartZ) : 0, StoneRadius = heartExists ? HeartRadius : 0f, VampireDistance = vampireDistance, ExtraMeters = extraMeters };
        }

        public static bool DarkMendHumanNpc(bool vvVillager, bool settler, bool hunter)
        {
            return HealRules25H.IsHumanNpc(false, vvVillager || settler, hunter);
        }

        public static bool DarkMendLands(bool wild) { return Party43.Damage(true, wild, true, false, false, false, true, Stance43.Follow).Allow; }

        /// <summary>The clan of a killer: the vampire player's clan, else a bloodreaver NPC's clan, else none.</summary>
        public static string KillerClan(bool killerIsVampirePlayer, string playerClan, bool killerIsBloodreaver, string npcClan)
        {
            // The player's clan counts only if it is a vampire clan. Otherwise a bloodreaver's
            // vampire clan counts, else the result is empty.
            if (killerIsVampirePlayer && VampireClans24.IsVampireClan(playerClan)) return playerClan;
            return killerIsBloodreaver && VampireClans24.IsVampireClan(npcClan) ? npcClan : "";
        }

        public static readonly string[] Rpcs = { RpcTotemBroken, RpcPersonDied, RpcBetrayals };
    }
}
