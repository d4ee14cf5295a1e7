/*
 * Holds the production-chain configuration: a master switch, the cycle length, the store cap, each
 * biome's ordered chain list and each village kind's chain cap. The constructor fills an entry for
 * every biome and kind from DefaultList (through ParseList) and DefaultCap. Clamped returns a
 * bounded copy. ChainsFor then combines one biome's list with one kind's cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>Phase 5b-II (v0.55.0): the chain configuration. Biomes = which chains that
    /// biome makes, Kinds = how many chains each kind takes (its cap), the list ORDER is the
    /// cycle order. Empty biome list = that biome makes no chains.</summary>
    public sealed class ChainSettings54_5
    {
        public const string Section = "ProductionChains";

        public static ChainSettings54_5 Defaults
        {
            get { return new ChainSettings54_5(); }
        }

        public bool Enabled = true;
        public float CycleSeconds = 300f;
        public float StoreCap = 60f;

        public readonly Dictionary<VillageBiome51, List<string>> Biomes
            = new Dictionary<VillageBiome51, List<string>>();
        public readonly Dictionary<VillageKind51, int> Kinds = new Dictionary<VillageKind51, int>();

        public const int MaxCap = 10;
        public const float MinCycle = 30f;
        public const float MaxCycle = 2f * 3600f;
        public const float MinStoreCap = 0f;
        public const float MaxStoreCap = 10000f;

        public ChainSettings54_5()
        {
            // A biome that DefaultList does not name gets "", which parses to an empty list, so it
            // makes no chains.
            foreach (VillageBiome51 b in (VillageBiome51[])Enum.GetValues(typeof(VillageBiome51)))
                Biomes[b] = ParseList(DefaultList(b));
            foreach (VillageKind51 k in (VillageKind51[])Enum.GetValues(typeof(VillageKind51)))
                Kinds[k] = DefaultCap(k);
        }

        /// <summary>Which chains each biome makes by default, in cycle order.</summary>
        public static string DefaultList(VillageBiome51 b)
        {
            switch (b)
            {
                case VillageBiome51.Meadows: return "bakery,meadery,smokehouse,tannery";
                case VillageBiome51.BlackForest: return "kiln,meadery,smokehouse,tannery";
                case VillageBiome51.Swamp: return "smokehouse,tannery,kiln";
                case VillageBiome51.Mountain: return "kiln,smokehouse,tannery";
                case VillageBiome51.Plains: return "bakery,kiln,meadery,smokehouse,tannery";
                case VillageBiome51.Mistlands: return "meadery,smokehouse,kiln";
                default: return "";
            }
        }

        public static int DefaultCap(VillageKind51 k)
        {
            switch (k)
            {
                case VillageKind51.Camp: return 0;
                case VillageKind51.Outpost: return 1;
                case VillageKind51.VvTown: return 2;
                case VillageKind51.MarketTown: return 3;
                // Any kind not named above gets a cap of 5.
                default: return 5;
            }
        }

        public static List<string> ParseList(string s)
        {
            List<string> l = new List<string>();
            // Commas, semicolons and spaces all split. Tokens are lowercased before the duplicate
            // check, and only known chain names are kept, so "Kiln,kiln" yields a single "kiln" at
            // its first position.
            foreach (string tok in (s ?? "").Split(new[] { ',', ';', ' ' }))
            {
                string c = tok.Trim().ToLowerInvariant();
                if (ChainKinds54_5.Known(c) && !l.Contains(c)) l.Add(c);
            }
            return l;
        }

        public ChainSettings54_5 Clamped()
        {
            var s = new ChainSettings54_5 { Enabled = Enabled };
            // NaN falls back to 300. Any other value is bounded to 30..7200, so 10 becomes 30 and
            // 9000 becomes 7200.
            s.CycleSeconds = float.IsNaN(CycleSeconds) ? 300f : Math.Max(MinCycle, Math.Min(MaxCycle, CycleSeconds));
            // NaN falls back to 60. Any other value is bounded to 0..10000.
            s.StoreCap = float.IsNaN(StoreCap) ? 60f : Math.Max(0f, Math.Min(MaxStoreCap, StoreCap));
            // The copy starts from constructor defaults, so a biome or kind missing from this
            // instance keeps its default in the result.
            foreach (KeyValuePair<VillageBiome51, List<string>> p in Biomes)
                s.Biomes[p.Key] = (p.Value ?? new List<string>()).Where(ChainKinds54_5.Known).Distinct().ToList();
            foreach (KeyValuePair<VillageKind51, int> p in Kinds)
                s.Kinds[p.Key] = Math.Max(0, Math.Min(MaxCap, p.Value));
            return s;
        }

        public List<string> ListOf(VillageBiome51 b)
        {
            // A missing or null list yields a new empty list, which callers may change freely.
            return Biomes.TryGetValue(b, out List<string> l) && l != null ? l : new List<string>();
        }

        public int CapOf(VillageKind51 k) { return Kinds.TryGetValue(k, out int c) ? c : 0; }

        /// <summary>The effective ordered list for one hosting: the biome's chosen chains,
        /// truncated to the kind's cap.</summary>
        public List<string> ChainsFor(VillageKind51 k, VillageBiome51 b)
        {
            if (!Enabled) return new List<string>();
            // Plains at a MarketTown (cap 3) gives bakery, kiln, meadery. A Camp (cap 0) gets
            // nothing.
            return ListOf(b).Take(CapOf(k)).ToList();
        }
    }
}
