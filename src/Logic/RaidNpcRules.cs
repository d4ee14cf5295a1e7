namespace ZaltaVel.Logic
{
    /// <summary>
    /// What a raid NPC (a raider or a hunter) does, pure: when it flees, when a fleeing one is gone, and
    /// whom it fights. The same split as <see cref="RaidRules.Eligible"/>: raiders go for
    /// non-vampires, hunters for vampires.
    /// </summary>
    public static class RaidNpcRules
    {
        /// <summary>A raid NPC flees once its raid must end: raiders at day, hunters at night.</summary>
        public static bool ShouldFlee(string kind, bool isNight)
        {
            return RaidRules.MustEnd(RaidRules.NormalizeKind(kind), isNight);
        }

        /// <summary>A fleeing NPC despawns once it has fled for <paramref name="fleeSeconds"/>.</summary>
        public static bool ShouldDespawn(bool fleeing, double secondsFleeing, float fleeSeconds)
        {
            return fleeing && secondsFleeing >= fleeSeconds;
        }

        /// <summary>
        /// Whether a raid NPC of <paramref name="npcKind"/> fights the other character: a player by the
        /// raid split, never one who is choosing after a raider's kill; another raid NPC when it is of the
        /// other kind; a villager only for raiders. Anything else is no enemy.
        /// </summary>
        public static bool IsEnemy(string npcKind, bool otherIsPlayer, bool otherIsVampire, bool otherIsChoosing,
            string otherKind, bool otherIsVillager)
        {
            string kind = RaidRules.NormalizeKind(npcKind);
            if (otherIsPlayer)
            {
                if (otherIsChoosing) return false;
                if (kind == RaidRules.KindRaiders) return !otherIsVampire;
                if (kind == RaidRules.KindHunters) return otherIsVampire;
                return false;
            }
            if (otherKind != null) return RaidRules.NormalizeKind(otherKind) != kind;
            return otherIsVillager && kind == RaidRules.KindRaiders;
        }
    }
}
