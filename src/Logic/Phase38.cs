using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    // Lair feel. Pure rules only; the patches that call them
    // live elsewhere.

    /// <summary>Pure rules of the lair creatures (P-VAMP-38). No Valheim
    /// types.</summary>
    public static class CitadelCreatures38
    {
        /// <summary>The queen is never swapped or replaced.</summary>
        public const string Queen = "SeekerQueen";

        public const string DefaultEnoch =
            "Charred_Melee:3,Charred_Archer:2,Volture:2,Charred_Twitcher:1";
        public const string DefaultIrad =
            "Ulv:3,Fenring:2,Fenring_Cultist:2,Asksvin:2";
        public const string DefaultZillah =
            "Draugr_Elite:3,Wraith:2,Ghost:2,Abomination:1";

        /// <summary>The creature family a placed creature must exactly belong
        /// to before ReplacePlaced converts it.</summary>
        public static readonly string[] CitadelFamily =
        {
            "Seeker", "SeekerBrute", "SeekerBrood", "Gjall", "Tick", "SeekerQueen"
        };

        public const float DefaultRespawnMinutes = 30f;
        public const int DefaultPerSpot = 1;
        public const float DefaultMatchRadius = 128f;

        /// <summary>Who a lair key belongs to, by its suffix. _Enoch before
        /// _Irad before _Zillah.</summary>
        public static string FounderOfLair(string lair)
        {
            if (string.IsNullOrEmpty(lair)) return null;
            // Suffixes match case-sensitively; the result is lower case.
            if (lair.EndsWith("_Enoch", StringComparison.Ordinal)) return "enoch";
            if (lair.EndsWith("_Irad", StringComparison.Ordinal)) return "irad";
            if (lair.EndsWith("_Zillah", StringComparison.Ordinal)) return "zillah";
            return null;
        }

        public struct Entry
        {
            public string Prefab;
            public int Weight;
        }

        /// <summary>"Prefab:weight,Prefab:weight" -- weight defaults to 1,
        /// entries with an empty name or weight &lt;= 0 are dropped. Order is
        /// preserved and duplicates are kept: a duplicate is simply extra
        /// weight.</summary>
        public static List<Entry> Parse(string text)
        {
            var list = new List<Entry>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            // Commas and semicolons both separate entries.
            foreach (var raw in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int colon = part.IndexOf(':');
                // Only the first colon splits, so "A:1:2" fails to parse and is dropped.
                string name = (colon < 0 ? part : part.Substring(0, colon)).Trim();
                int w = 1;
                // Example: "Ulv:3,Fenring,Tick:x,:2,Ghost:0" parses to Ulv 3 and Fenring 1.
                bool ok = colon < 0
                    || int.TryParse(part.Substring(colon + 1).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out w);
                if (!ok || name.Length == 0 || w <= 0) continue;
                list.Add(new Entry { Prefab = name, Weight = w });
            }
            return list;
        }

        /// <summary>A spawner inside a lair is swapped unless its prefab is
        /// empty, the queen, or one of the clan's own creatures.</summary>
        public static bool SwapSpawner(string prefab, bool insideLair,
            System.Collections.Generic.ICollection<string> clanCreatures)
        {
            // A null clan list exempts no one; the queen check is ordinal.
            return insideLair && !string.IsNullOrEmpty(prefab)
                && !string.Equals(prefab, Queen, StringComparison.Ordinal)
                && (clanCreatures == null || !clanCreatures.Contains(prefab));
        }

        /// <summary>A placed creature is replaced only inside a lair's
        /// interior, when untamed, not the queen, and exactly one of
        /// <see cref="CitadelFamily"/>: no broad name matching.</summary>
        public static bool ReplacePlaced(string prefab, bool insideLair,
            bool inInterior, bool tamed)
        {
            return insideLair && inInterior && !tamed
                && !string.Equals(prefab, Queen, StringComparison.Ordinal)
                && Array.IndexOf(CitadelFamily, prefab) >= 0;
        }

        /// <summary>Weighted pick for a rolled number: total weight, then the
        /// entry whose slice contains the number. Null when nothing resolves,
        /// so the caller keeps its vanilla prefab.</summary>
        public static string Pick(List<Entry> entries, int seed)
        {
            if (entries == null || entries.Count == 0) return null;
            int total = 0;
            foreach (var e in entries) total += e.Weight;
            if (total <= 0) return null;
            // Casting through uint maps negative seeds into range. Example: weights 3,2,2,1 total
            // 8, so seed 13 gives n 5, which passes the first two slices and picks the third
            // entry.
            int n = (int)((uint)seed % (uint)total);
            foreach (var e in entries)
            {
                if (n < e.Weight) return e.Prefab;
                n -= e.Weight;
            }
            // With the positive weights Parse produces, the loop always returns first.
            return entries[entries.Count - 1].Prefab;
        }

        /// <summary>Per-spot seed from the position, rounded to whole metres
        /// so the hash cannot drift with float noise and every player gets
        /// the same seed.</summary>
        public static int SpotSeed(float x, float y, float z)
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2 on every machine alike.
            int hx = (int)Math.Round(x), hy = (int)Math.Round(y), hz = (int)Math.Round(z);
            int h = unchecked(17 * 31 + hx);
            h = unchecked(h * 31 + hy);
            h = unchecked(h * 31 + hz);
            // Unchecked multiply and shifts spread nearby spots apart; overflow wraps.
            int m = unchecked((h ^ (h >> 13)) * 1540483477);
            return m ^ (m >> 15);
        }

        /// <summary>Extra creatures per spot beyond the first: PerSpot - 1,
        /// clamped to 0..9.</summary>
        public static int Extra(int perSpot)
        {
            // Example: PerSpot 1 gives 0, 15 gives 9, 0 gives 0.
            return Math.Max(0, Math.Min(9, perSpot - 1));
        }
    }

    /// <summary>Raid chance during a blood moon.</summary>
    public static class BloodMoonRaid38
    {
        public const float DefaultChanceFactor = 4f;

        /// <summary>The base chance, multiplied by the factor (at least 1)
        /// during a blood moon and capped at 1.</summary>
        public static float Chance(float baseChance, bool bloodMoon, float factor)
        {
            // Outside a blood moon the base chance is returned unclamped.
            if (!bloodMoon) return baseChance;
            // Example: base 0.1 with factor 4 gives 0.4; base 0.3 caps at 1. A factor below 1
            // counts as 1, so a blood moon never lowers the chance.
            return Math.Min(1f, Math.Max(0f, baseChance) * Math.Max(1f, factor));
        }

        /// <summary>Force a raid once per blood moon when forcing is on.</summary>
        public static bool Force(bool bloodMoon, bool forceOn, bool raidStartedThisMoon)
        {
            // The caller must set raidStartedThisMoon after a raid, or this forces one again.
            return bloodMoon && forceOn && !raidStartedThisMoon;
        }
    }

    /// <summary>Cycling through the fledglings a vampire can call.</summary>
    public static class CallCycle38
    {
        public const float StaleSeconds = 6f;

        public static bool Show(bool isVampire, int fledglingsOnline, float secondsSinceList)
        {
            // A list older than six seconds hides the cycle.
            return isVampire && fledglingsOnline > 0 && secondsSinceList <= StaleSeconds;
        }

        /// <summary>The index wrapped into 0..count-1; -1 for an empty list.</summary>
        public static int Current(int index, int count)
        {
            if (count <= 0) return -1;
            // C# remainder keeps the dividend's sign, hence the added count. Example: index -1
            // with count 3 gives 2.
            return (index % count + count) % count;
        }

        public static int Next(int index, int count)
        {
            // An empty list gives 0 here but -1 from Current.
            if (count <= 0) return 0;
            return (Current(index, count) + 1) % count;
        }
    }
}
