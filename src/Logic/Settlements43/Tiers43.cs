using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Section 43 c2 settlement tiers: hamlet, village and town. A tier is earned by
    /// how many villagers there are and what the place has built. These rules only
    /// decide numbers - the caps, the promotion bar and the growth chances.
    /// </summary>
    public static class Tiers43
    {
        /// <summary>
        /// Tier numbers are ordered, so Clamp and Promote compare and step them as integers;
        /// reordering the values would break both.
        /// </summary>
        public const int Hamlet = 1;
        public const int Village = 2;
        public const int Town = 3;

        // Multiplies the daily growth chance when the village has at least one couple.
        public const float CoupleGrowthFactor = 1.5f;

        // When a new villager is born, how likely that is in a place with a couple.
        public const float BornHereChance = 0.5f;

        // Chance a new arrival is a seer.
        public const float SeerArrivalChance = 0.15f;

        /// <summary>The tier other rules see: the stored tier when the tiers are on,
        /// village for every village while they are off.</summary>
        public static int Effective(bool tiersEnabled, int stored)
        {
            // With tiers off, every place reads as a village, so its cap is the plain baseline and
            // it never promotes.
            return tiersEnabled ? Clamp(stored) : Village;
        }

        /// <summary>Keeps a stored tier between hamlet and town.</summary>
        public static int Clamp(int tier)
        {
            // Out-of-range stored values are pulled to the nearest end, so 0 reads as hamlet and 7
            // as town.
            if (tier < Hamlet) return Hamlet;
            if (tier > Town) return Town;
            return tier;
        }

        /// <summary>The most mortals a place can hold.</summary>
        public static int SettlerCap(int tier, int baseline)
        {
            // Integer division rounds down. With baseline 10, a hamlet holds max(3, 6) = 6, a
            // village 10 and a town 15. With baseline 4, a hamlet holds max(3, 2) = 3.
            switch (tier)
            {
                // A hamlet is small but still holds a few souls.
                case Hamlet: return Math.Max(3, baseline * 3 / 5);
                case Town: return baseline + baseline / 2;
                default: return baseline;
            }
        }

        /// <summary>The tier a village promotes to once it has grown and built enough.
        /// It never slips back down: a full-grown place stays a town.</summary>
        public static int Promote(int tier, int assigned, int baseline, bool hasWorkbench, bool hasForge)
        {
            // Each call moves at most one step, because a hamlet that qualifies returns Village
            // before the town check runs.
            tier = Clamp(tier);
            // With baseline 10, a hamlet needs max(4, 5) = 5 settlers and a workbench.
            if (tier == Hamlet && assigned >= Math.Max(4, baseline / 2) && hasWorkbench) return Village;
            // With baseline 10, a village needs max(6, 8) = 8 settlers and a forge. A town matches
            // neither check and stays a town.
            if (tier == Village && assigned >= Math.Max(6, baseline * 4 / 5) && hasForge) return Town;
            return tier;
        }

        public static string TierToken(int tier)
        {
            // Any value other than 2 or 3 shows the hamlet token, including unclamped ones.
            if (tier == Town) return "$vs_tier3";
            if (tier == Village) return "$vs_tier2";
            return "$vs_tier1";
        }

        /// <summary>The daily growth chance for a place, raised when it has a couple.</summary>
        public static float GrowthChance(float chancePerDay, int couples)
        {
            // A day chance of 0.2 becomes 0.3 with a couple. Above about 0.67 the result passes 1
            // and every roll below 1 succeeds.
            return chancePerDay * (couples > 0 ? CoupleGrowthFactor : 1f);
        }

        public static bool GrowthRoll(float roll, float chance) { return roll < chance; }
        public static bool BelowCap(int assigned, int cap) { return assigned < cap; }

        /// <summary>A place grows only if it has a bed for the newcomer to sleep in.</summary>
        public static bool HasSpareBed(int unclaimedBeds, int assigned)
        {
            // The beds must cover every settler plus the newcomer: 4 settlers need at least 5
            // unclaimed beds.
            return unclaimedBeds >= assigned + 1;
        }

        /// <summary>The whole growth decision in one place: the chance, the cap and the
        /// bed check together.</summary>
        public static bool CanGrow(float roll, float chance, int assigned, int cap, int unclaimedBeds)
        {
            // The checks run in this order and stop at the first that fails.
            return GrowthRoll(roll, chance) && BelowCap(assigned, cap) && HasSpareBed(unclaimedBeds, assigned);
        }

        /// <summary>
        /// Without a couple a newcomer is never born here, whatever the roll.
        /// </summary>
        public static bool BornHere(int couples, float roll) { return couples > 0 && roll < BornHereChance; }
        public static bool ArrivesAsSeer(float roll) { return roll < SeerArrivalChance; }
    }
}
