namespace ZaltaVel.Logic
{
    /// <summary>Pure rules about what a feed is taken from and how far it reaches.</summary>
    public static class FeedRules
    {
        /// <summary>Whether feeding from this source seals.</summary>
        public static bool Seals(FeedSource s)
        {
            // This depends on FeedSource's numeric values: 3 through 9, both ends included, seal.
            // Renumbering the enum changes which sources seal.
            int value = (int)s;
            return value >= 3 && value <= 9;
        }

        /// <summary>What kind of source a feed target is.</summary>
        public static FeedSource ClassifyTarget(bool exists, long targetPlayerId, string npcKind, bool knownNpcHuman)
        {
            if (!exists) return FeedSource.Unknown;
            // The order matters. A player id wins over any NPC kind, and the kind strings are
            // matched exactly.
            if (targetPlayerId != 0) return FeedSource.Player;
            if (npcKind == "raiders") return FeedSource.SabbatNpc;
            if (npcKind == "hunters") return FeedSource.HunterNpc;
            if (knownNpcHuman) return FeedSource.NpcHuman;
            return FeedSource.Creature;
        }

        /// <summary>How far a feed reaches on a channel: the swarm reaches much further.</summary>
        public static float MaxDistance(FeedChannel channel)
        {
            // Every channel except Swarm reaches 12 units; Swarm reaches 60.
            return channel != FeedChannel.Swarm ? 12f : 60f;
        }
    }
}
