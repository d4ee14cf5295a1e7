using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>Phase 5b (v0.54.5): the production chains in one pass each.</summary>
    public static class Chains54_5
    {
        /// <summary>Cap on carried-forward deliveries.</summary>
        public const int MaxDelivered = 200;

        /// <summary>The production chain definitions.</summary>
        public static readonly ChainDef54_5[] Defs =
        {
            new ChainDef54_5
            {
                // The kiln has a second stage: besides coal from wood, each cycle it may also
                // smelt one unit of metal from ore.
                Kind = "kiln", Needs = new[] { new ChainNeed54_5("wood", "lumber") },
                TraderItem = "Coal", TraderPerCycle = 2,
                StageNeed = new ChainNeed54_5("ore", "ore"), StagePerCycle = 1,
                DesignWords = new[] { "smelter", "smeltery", "kiln", "charcoal", "furnace",
                                       "forge", "compactforge", "smithy", "blacksmith", "refinery", "simpleeitrrefinery", "blackeitrrefinery" },
            },
            new ChainDef54_5
            {
                Kind = "bakery", Needs = new[] { new ChainNeed54_5("grain", "field") },
                StoreKind = "food", StorePerCycle = 2, TraderItem = "Bread", TraderPerCycle = 0.5f,
                // A windmill or mill belongs to the bakery chain.
                DesignWords = new[] { "bakery", "bakehouse", "baker", "oven", "windmill", "mill", "bakedgoodsstall" },
            },
            new ChainDef54_5
            {
                Kind = "meadery", Needs = new[] { new ChainNeed54_5("honey", "field") },
                StoreKind = "mead", StorePerCycle = 2, TraderItem = "MeadHealthMinor", TraderPerCycle = 0.5f,
                DesignWords = new[] { "meadery", "mead", "brewery", "brewer", "brewhouse", "fermenter" },
            },
            new ChainDef54_5
            {
                Kind = "smokehouse",
                Needs = new[] { new ChainNeed54_5("meat", "hunt", "fish", "pen"), new ChainNeed54_5("wood", "lumber") },
                StoreKind = "food", StorePerCycle = 3,
                // No "fermenter" here: that word belongs to the meadery.
                TraderItem = "CookedMeat", TraderPerCycle = 1,
                DesignWords = new[] { "smokehouse", "smoke", "kitchen", "cozinha", "cooking" },
            },
            new ChainDef54_5
            {
                Kind = "tannery", Needs = new[] { new ChainNeed54_5("hides", "hunt", "pen") },
                TraderItem = "LeatherScraps", TraderPerCycle = 2,
                DesignWords = new[] { "tannery", "tanner", "leather", "workshop", "work", "trabalho", "estacao" },
            },
        };

        public static ChainDef54_5 Def(string kind)
        {
            // Exact, case-sensitive match on Kind, so kinds must be lowercase as ParseList stores
            // them. Returns null for an unknown kind, and every caller treats that as no chain.
            return Defs.FirstOrDefault(d => d.Kind == kind);
        }

        /// <summary>The metal an ore prefab smelts to, or null when it is no known ore.</summary>
        public static string MetalOf(string orePrefab)
        {
            // The first match wins, so the order of these checks decides names that contain more
            // than one ore word. Null gives null.
            string o = (orePrefab ?? "").ToLowerInvariant();
            if (o.Contains("copper")) return "Copper";
            if (o.Contains("tin")) return "Tin";
            if (o.Contains("silver")) return "Silver";
            // A mudpile counts as iron ore.
            if (o.Contains("iron") || o.Contains("mudpile")) return "Iron";
            return null;
        }

        public static string MetalOf(VillageBiome51 b)
        {
            // Swamp and Plains give Iron, Mountain gives Silver, and every other biome gives
            // Copper.
            switch (b) { case VillageBiome51.Swamp: case VillageBiome51.Plains: return "Iron"; }
            return b == VillageBiome51.Mountain ? "Silver" : "Copper";
        }

        /// <summary>Does a relocated design belong to this chain? The design name is split
        /// into words and matched against the chain's design words.</summary>
        public static bool DesignMatches(string chain, string designName)
        {
            ChainDef54_5 d = Def(chain);
            if (d == null || string.IsNullOrEmpty(designName)) return false;
            HashSet<string> words = Words(designName);
            // Only whole words match, so "Small_Mill-2" gives {small, mill} and matches the
            // bakery, while "millhouse" matches nothing.
            return d.DesignWords.Any(words.Contains);
        }

        public static HashSet<string> Words(string name)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            System.Text.StringBuilder cur = new System.Text.StringBuilder();
            string s = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only ASCII a-z build words. Digits, underscores and accented letters split them,
                // so "Kiln2_big" gives {kiln, big}.
                if (c >= 'a' && c <= 'z') cur.Append(c);
                else if (cur.Length > 0) { set.Add(cur.ToString()); cur.Clear(); }
            }
            if (cur.Length > 0) set.Add(cur.ToString());
            return set;
        }

        /// <summary>Is a need met: inside the range, or by carried-forward deliveries?
        /// Returns whether deliveries carried it.</summary>
        public static bool Met(ChainNeed54_5 n, ChainSources54_5 src, ChainState54_5 st, out bool byDelivery)
        {
            byDelivery = false;
            // A null need counts as met.
            if (n == null) return true;
            // A source in range wins over deliveries, so a delivery is only used up when no source
            // covers the need.
            if (src != null && n.Sources.Any(src.Has)) return true;
            if (st != null && st.DeliveredOf(n.Delivery) > 0) { byDelivery = true; return true; }
            return false;
        }

        /// <summary>One production cycle of a community: the sources come from every place of
        /// the community, and the store and the trader stock are community state too.</summary>
        public static ChainCycle54_5 Cycle(string site, string chain, ChainSources54_5 src,
                                            ChainState54_5 st, ChainSettings54_5 settings)
        {
            settings = settings ?? ChainSettings54_5.Defaults;
            // Without a state, a fresh one is used, and its deductions and partials are lost once
            // the call returns.
            st = st ?? new ChainState54_5();
            ChainCycle54_5 c = new ChainCycle54_5 { Chain = chain ?? "" };
            ChainDef54_5 d = Def(chain);
            if (d == null) { c.IdleReason = "unknown chain"; return c; }

            // Needs are checked in definition order; deliveries are only deducted once
            // every need is met.
            List<string> neededDeliveries = new List<string>();
            // Returning on the first unmet need, before any deduction, means an idle cycle uses up
            // no delivery.
            foreach (ChainNeed54_5 n in d.Needs)
            {
                bool byDel;
                if (!Met(n, src, st, out byDel))
                {
                    c.IdleReason = "no " + n;
                    st.Idle[d.Kind] = c.IdleReason;
                    return c;
                }
                if (byDel) neededDeliveries.Add(n.Delivery);
            }

            // At or above the cap the chain idles even with every need met, and again nothing is
            // deducted. The cap can be overshot: stored 59, cap 60 and 2 per cycle gives 61.
            if (d.StoreKind != null && VillageLife54.Stored(site, d.StoreKind) >= settings.StoreCap)
            {
                c.IdleReason = "the " + d.StoreKind + " store is full";
                st.Idle[d.Kind] = c.IdleReason;
                return c;
            }

            foreach (string s in neededDeliveries)
            {
                // Each delivery-carried need costs exactly one delivery per worked cycle.
                st.Delivered[s] = st.DeliveredOf(s) - 1;
                c.UsedDeliveries.Add(s);
            }
            c.Worked = true;
            // An empty reason marks the chain as not idle.
            st.Idle[d.Kind] = "";

            if (d.StoreKind != null && d.StorePerCycle > 0)
            {
                c.Store = d.StorePerCycle;
                VillageLife54.AddStore(site, d.StoreKind, d.StorePerCycle, "chain:" + d.Kind);
            }

            // A smokehouse fed by fish alone, without hunt or pen, sells cooked fish.
            string made = d.TraderItem;
            // Any hunt or pen source keeps the default item, even when fish is also present.
            if (d.Kind == "smokehouse" && src != null && (src.Has("fish") || src.Has("fish-only"))
                && !src.Has("hunt") && !src.Has("pen")) made = "FishCooked";
            Give(site, st, c, made, d.TraderPerCycle, d.Kind);

            // A smelter's second step: its own ore, gated and budgeted the same way.
            if (d.StageNeed != null && Met(d.StageNeed, src, st, out bool stageByDel))
            {
                // The stage runs only after the main output, and an unmet stage need never idles
                // the chain.
                if (stageByDel)
                {
                    st.Delivered[d.StageNeed.Delivery] = st.DeliveredOf(d.StageNeed.Delivery) - 1;
                    c.UsedDeliveries.Add(d.StageNeed.Delivery);
                }
                // A delivered ore carries no prefab, so its metal comes from the biome. A null
                // source falls back to biome value 0.
                string metal = !stageByDel && src != null && src.OreMetal != null
                    ? src.OreMetal
                    : MetalOf((VillageBiome51)(src != null ? (int)src.Biome : 0));
                Give(site, st, c, metal, d.StagePerCycle, d.Kind);
                c.StageWorked = true;
            }

            return c;
        }

        private static void Give(string site, ChainState54_5 st, ChainCycle54_5 c, string item,
                                  float amount, string chain)
        {
            if (string.IsNullOrEmpty(item) || amount <= 0) return;
            // Fractional output builds up per item across cycles: at 0.5 per cycle the first cycle
            // gives nothing and the second gives 1 with 0 left over.
            float acc = (st.Partial.TryGetValue(item, out float p) ? p : 0f) + amount;
            // The small epsilon lets a sum like 0.9999999 from float drift count as one whole
            // unit.
            int whole = (int)Math.Floor(acc + 0.0001f);
            st.Partial[item] = Math.Max(0f, acc - whole);
            if (whole <= 0) return;
            c.Stock.Add(new KeyValuePair<string, int>(item, whole));
            VillageLife54.AddTraderStock(site, item, whole, "chain:" + chain);
        }

        /// <summary>Run the chains in order. Later chains see the earlier outputs - the
        /// reason the list order is the chain order.</summary>
        public static List<ChainCycle54_5> Run(string site, IEnumerable<string> chains,
                                               ChainSources54_5 src, ChainState54_5 st,
                                               ChainSettings54_5 settings)
        {
            // Every chain shares the same state and settings. ToList runs the cycles right away
            // and in list order.
            return (chains ?? Enumerable.Empty<string>()).Select(k => Cycle(site, k, src, st, settings)).ToList();
        }
    }
}
