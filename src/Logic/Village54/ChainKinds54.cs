/*
 * Describes production chains for settlements. It names the workshop kinds, the raw sources and
 * the delivered goods, and defines a need as a choice between sources and one delivery.
 * ChainSources54_5 gathers the sources a settlement has from its found work spots and layout.
 * ChainState54_5 holds progress that lasts between cycles and turns it to and from a compact text
 * of the form "p:k=v,…|d:k=n,…|i:k=reason,…". ChainCycle54_5 carries one cycle's result.
 */
using System;

namespace ZaltaVel.Logic.Village54 {
    public static class ChainKinds54_5 {
        public const string Kiln = "kiln", Bakery = "bakery", Meadery = "meadery",
            Smokehouse = "smokehouse", Tannery = "tannery";
        public static readonly string[] All =
            { Kiln, Bakery, Meadery, Smokehouse, Tannery };
        /// <summary>
        /// Ordinal lookup against All; null is never known.
        /// </summary>
        public static bool Known(string k) { return k != null && Array.IndexOf(All, k) >= 0; }
        public static string Token(string k) { return "$vg_l545_ws_" + k; }
    }

    public static class ChainInputs54_5 {
        /// <summary>
        /// Ore and OreGoods share the value "ore", so the source and the delivery use the same key.
        /// </summary>
        public const string Lumber = "lumber", Hunt = "hunt", Fish = "fish", Mine = "mine",
            Ore = "ore", Field = "field", Pen = "pen", FishOnly = "fish-only";
        /// <summary>
        /// The only keys that ChainState54_5.Deliver accepts.
        /// </summary>
        public static readonly string[] Deliveries = { Wood, OreGoods, Grain, Honey, Meat, Hides };
        public const string Wood = "wood", OreGoods = "ore", Grain = "grain", Honey = "honey",
            Meat = "meat", Hides = "hides";
    }

    /// <summary>
    /// A need is met by any of Sources or by Delivery. ToString gives text like "hunt/fish or
    /// meat".
    /// </summary>
    public sealed class ChainNeed54_5 {
        public string[] Sources;
        public string Delivery;
        public ChainNeed54_5(string delivery, params string[] sources) { Delivery = delivery; Sources = sources; }
        public override string ToString() { return string.Join("/", Sources) + " or " + Delivery; }
    }

    public sealed class ChainDef54_5 {
        public string Kind = "";
        public ChainNeed54_5[] Needs = new ChainNeed54_5[0];
        public string StoreKind;
        public float StorePerCycle;
        public string TraderItem;
        public float TraderPerCycle;
        public ChainNeed54_5 StageNeed;
        public float StagePerCycle;
        public string[] DesignWords = new string[0];
    }

    public sealed class ChainSources54_5 {
        public readonly System.Collections.Generic.HashSet<string> Have =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        public bool Has(string source) { return Have.Contains(source); }

        public string OreMetal;
        public ZaltaVel.Logic.Build.VillageBiome51 Biome;

        /// <summary>
        /// A found spot adds its kind. A mine on an ore source also adds Ore with its metal, and
        /// Ore is removed again when MetalOf gives null, so the last ore mine seen decides. Layout
        /// pieces named "field#…" or "pen#…", and house markers with "role=farm;" in their data,
        /// add Field or Pen.
        /// </summary>
        public static ChainSources54_5 From(System.Collections.Generic.IEnumerable<ZaltaVel.Logic.Build.WorkSpot53_3> spots,
            ZaltaVel.Logic.Layouts47.LayoutFile47 layout, ZaltaVel.Logic.Build.VillageBiome51 biome) {
            var s = new ChainSources54_5 { Biome = biome };
            foreach (var w in spots ?? System.Linq.Enumerable.Empty<ZaltaVel.Logic.Build.WorkSpot53_3>()) {
                if (w == null || !w.Found) continue;
                s.Have.Add(w.Kind);
                if (w.Kind == ChainInputs54_5.Mine
                    && ZaltaVel.Logic.Build.WorkSpots53_3.IsOre(w.Source)) {
                    s.Have.Add(ChainInputs54_5.Ore);
                    s.OreMetal = Chains54_5.MetalOf(w.Source);
                    if (s.OreMetal == null) s.Have.Remove(ChainInputs54_5.Ore);
                }
            }
            if (layout != null) {
                foreach (var p in layout.Pieces) {
                    if (p.Part == null) continue;
                    if (p.Part.StartsWith("field#", System.StringComparison.Ordinal)) s.Have.Add(ChainInputs54_5.Field);
                    else if (p.Part.StartsWith("pen#", System.StringComparison.Ordinal)) s.Have.Add(ChainInputs54_5.Pen);
                }
                foreach (var m in layout.Markers) {
                    if (m.Type == "bp-house" && m.Data != null && m.Data.Contains("role=farm;"))
                        s.Have.Add(ChainInputs54_5.Field);
                }
            }
            return s;
        }
    }

    public sealed class ChainState54_5 {
        /// <summary>
        /// Fractional progress by key, written with up to three decimals and read back only between
        /// 0 and 1000.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, float> Partial =
            new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal);
        /// <summary>
        /// Delivered units by delivery key, capped at 200.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, int> Delivered =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        /// <summary>
        /// Idle reason by chain kind; on parse only known kinds are kept.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Idle =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        public int DeliveredOf(string what) {
            int n; return Delivered.TryGetValue(what ?? "", out n) ? n : 0;
        }

        /// <summary>
        /// Ignores empty keys, non-positive units and keys not in Deliveries. The total is capped,
        /// so 190 plus 25 stores 200.
        /// </summary>
        public void Deliver(string what, int units) {
            if (string.IsNullOrEmpty(what) || units <= 0) return;
            if (System.Array.IndexOf(ChainInputs54_5.Deliveries, what) < 0) return;
            Delivered[what] = System.Math.Min(200, DeliveredOf(what) + units);
        }

        /// <summary>
        /// Each group is sorted by ordinal key, so equal state gives equal text. Near-zero partials
        /// and zero deliveries are left out, and idle reasons are cleaned of separators. An example
        /// is "p:bakery=0.5|d:grain=3|i:kiln=no wood".
        /// </summary>
        public string Text() {
            var sb = new System.Text.StringBuilder();
            sb.Append("p:").Append(string.Join(",",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(Partial, x => x.Value > 0.0001f), x => x.Key, System.StringComparer.Ordinal),
                    x => x.Key + "=" + x.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
            sb.Append("|d:").Append(string.Join(",",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(Delivered, x => x.Value > 0), x => x.Key, System.StringComparer.Ordinal),
                    x => x.Key + "=" + x.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            sb.Append("|i:").Append(string.Join(",",
                System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(Idle, x => x.Key, System.StringComparer.Ordinal),
                    x => x.Key + "=" + Clean(x.Value))));
            return sb.ToString();
        }

        /// <summary>
        /// Empty text gives an empty state. Groups without a letter and ':' prefix, rows without a
        /// key before '=', and unknown group letters are skipped. Deliveries go through Deliver, so
        /// its filters and cap apply again.
        /// </summary>
        public static ChainState54_5 Parse(string text) {
            var s = new ChainState54_5();
            if (string.IsNullOrEmpty(text)) return s;
            foreach (var group in text.Split('|')) {
                if (group.Length < 2 || group[1] != ':') continue;
                var rows = group.Substring(2);
                foreach (var row in rows.Split(',')) {
                    int eq = row.IndexOf('=');
                    if (eq <= 0) continue;
                    var k = row.Substring(0, eq);
                    var v = row.Substring(eq + 1);
                    switch (group[0]) {
                        case 'p': {
                            float amt;
                            if (float.TryParse(v, System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out amt)
                                && amt > 0f && amt < 1000f) s.Partial[k] = amt;
                            break;
                        }
                        case 'd': {
                            int units;
                            if (int.TryParse(v, System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out units) && units > 0)
                                s.Deliver(k, units);
                            break;
                        }
                        case 'i':
                            if (ChainKinds54_5.Known(k)) s.Idle[k] = v;
                            break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Replaces ',', '=' and '|' with spaces so an idle reason cannot split a row or group when
        /// parsed.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace(",", " ").Replace("=", " ").Replace("|", " "); }
    }

    /// <summary>
    /// One cycle's output: stock made, the deliveries used, store and stage results, and the idle
    /// reason when nothing was worked.
    /// </summary>
    public sealed class ChainCycle54_5 {
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> Stock =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
        public bool Worked;
        public readonly System.Collections.Generic.List<string> UsedDeliveries = new System.Collections.Generic.List<string>();
        public float Store;
        public bool StageWorked;
        public string Chain = "";
        public string IdleReason = "";
    }
}
