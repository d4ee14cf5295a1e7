using System;

namespace ZaltaVel.Logic
{
    // Founder titles: a boss clone whose seat belongs to a founding clan carries that founder's title token.
    public static class FounderTitles38
    {
        public const string TokenPrefix = "$vg_name_p38_antediluvian_";

        /// <summary>Founder of a clan, by its own name, or null for any other clan.</summary>
        public static string FounderOfClan(string clan)
        {
            // Exact, case-sensitive clan names. Any other spelling has no founder.
            switch (clan)
            {
                case "enochians": return "enoch";
                case "iradites":  return "irad";
                case "zillahites": return "zillah";
                default: return null;
            }
        }

        /// <summary>Founder of the seat the clone holds - the clan's, if the clan has one.</summary>
        public static string FounderOfBoss(string clonePrefab)
        {
            if (string.IsNullOrEmpty(clonePrefab)) return null;
            // The prefab must match exactly and case-sensitively, and the first matching seat
            // decides.
            foreach (Contract24.SeatDef s in Contract24.Seats)
                if (string.Equals(s.BossPrefab, clonePrefab, StringComparison.Ordinal))
                    return FounderOfClan(s.Clan);
            return null;
        }

        /// <summary>Key-like token for the clone's title line: "$vg_name_p38_antediluvian_enoch", or null without a founder.</summary>
        public static string TitleToken(string clonePrefab)
        {
            string f = FounderOfBoss(clonePrefab);
            // A seat of the "enochians" clan gives TokenPrefix + "enoch".
            return f == null ? null : TokenPrefix + f;
        }

        /// <summary>The name a PVP/tooltip line shows: vanilla name + title token when founded.</summary>
        public static string CloneName(string vanillaName, string clonePrefab)
        {
            string token = TitleToken(clonePrefab);
            // Without a founder the vanilla name is returned untouched; with one, the token
            // follows a comma and a space.
            return token == null ? vanillaName : vanillaName + ", " + token;
        }
    }

    public sealed class FrenzyState
    {
        public bool Active;
        public double Until;
        public double CooldownUntil;
        public bool Forced;
        public FrenzyEnd LastEnd;
    }
}
