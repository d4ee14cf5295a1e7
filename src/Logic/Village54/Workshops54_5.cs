/*
 * Aims a village's workshop plots at production chains while the plan is made, and reads that aim
 * back when the plan is realised. Assign stores a chain and a running number on each workshop plot
 * it aims. MarkerFields writes them into the plot's marker line as chain, chainkind and chainno
 * fields, which ReadChain parses back. ActiveChain checks a marked plot against the settings, and
 * TryRealise builds a chain design for it or falls back to the generic workshop. ParseBuilt and
 * BuiltText convert the "id:chain" list kept under KeyBuilt, and the static Settings stands in
 * whenever no settings are passed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Village54
{
    public static class Workshops54_5
    {
        // state keys
        public const string KeyBuilt = "vg_l545_built";             // "id:chain,id:chain"
        public const string KeyAnnounced = "vg_l545_announced";
        public const string KeyState = "vg_l545_state";
        public const string HistoryToken = "$vg_l534_hist_l545_workshop";

        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ParseBuilt(string text)
        {
            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            foreach (string raw in (text ?? "").Split(','))
            {
                // The last colon splits, so ids may contain colons: "a:b:c" gives id "a:b" and
                // chain "c"; an entry with an empty id or empty chain is skipped.
                int cut = raw.LastIndexOf(':');
                if (cut <= 0 || cut >= raw.Length - 1) continue;
                string id = raw.Substring(0, cut);
                string chain = raw.Substring(cut + 1);
                // Unknown chains are dropped, and for a repeated id the first entry wins.
                if (!ChainKinds54_5.Known(chain) || result.Any(x => x.Key == id)) continue;
                result.Add(new System.Collections.Generic.KeyValuePair<string, string>(id, chain));
            }
            return result;
        }

        public static string BuiltText(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> built)
        {
            // A null input gives "".
            return string.Join(",", (built ?? System.Linq.Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, string>>())
                .Select(x => x.Key + ":" + x.Value));
        }

        // The marker line's chain fields ("" when nothing is aimed).
        public static string MarkerFields(VillagePlan51 plan, Plot51 p)
        {
            // plan is only read when the plot is aimed.
            if (p == null || string.IsNullOrEmpty(p.Chain54)) return "";
            return ";chain=" + p.Chain54 + ";chainkind=" + plan.Request.Kind
                + ";chainno=" + p.ChainNo54.ToString(CultureInfo.InvariantCulture);
        }

        // --- plan time: aim the workshops at chains ------------------------------

        public static System.Collections.Generic.List<string> Assign(
            VillagePlan51 plan, ChainSettings54_5 settings = null)
        {
            var aimed = new System.Collections.Generic.List<string>();
            if (plan == null || plan.Request == null) return aimed;
            // Explicit settings win, then the static Settings, then Defaults; unlike ActiveChain,
            // Assign clamps them.
            settings = (settings ?? Settings ?? ChainSettings54_5.Defaults).Clamped();
            var workshops = plan.Plots.Where(p => p.Role == "workshop").OrderBy(p => p.Index).ToList();
            // Every workshop plot is cleared first, so running Assign again does not keep old
            // aims.
            foreach (Plot51 p in workshops) { p.Chain54 = ""; p.ChainNo54 = -1; }
            int order = 0;
            foreach (string chain in settings.ChainsFor(plan.Request.Kind, plan.Request.Biome))
            {
                // Each chain takes the first workshop plot still unaimed, in plot index order.
                Plot51 victim = workshops.FirstOrDefault(p => string.IsNullOrEmpty(p.Chain54));
                if (victim == null)
                {
                    // A chain that finds no plot is noted on the plan and left out of the returned
                    // list.
                    plan.Notes.Add("P-VAMP-54 5: no workshop plot left for the " + chain);
                    continue;
                }
                victim.Chain54 = chain;
                // The number only grows on assignment, so aimed plots are numbered 0, 1, 2 with no
                // gaps.
                victim.ChainNo54 = order++;
                aimed.Add(chain);
            }
            return aimed;
        }

        // --- realise time: read the marker line, build the shop -----------------

        public static bool ReadChain(string data, out string chain, out VillageKind51 kind, out int no)
        {
            // Defaults keep the outputs defined when parsing fails.
            chain = ""; kind = VillageKind51.VsVillage; no = -1;
            var f = BpHouse51R.Fields(data);
            string c;
            if (!f.TryGetValue("chain", out c) || !ChainKinds54_5.Known(c)) return false;
            string k;
            // The match is case-sensitive; Enum.TryParse also accepts a numeric string.
            if (!f.TryGetValue("chainkind", out k) || !System.Enum.TryParse(k, false, out kind)) return false;
            string n;
            if (!f.TryGetValue("chainno", out n)
                || !int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out no) || no < 0)
                return false;
            chain = c;
            return true;
        }

        public static bool IsChainPlot(BpHouse51R m)
        {
            return m != null && ChainKinds54_5.Known(m.Chain);
        }

        // The chain when the settings accept it: enabled, the chain listed for
        // the village's biome, and the plot within its kind's cap.
        public static string ActiveChain(BpHouse51R m, VillageBiome51 biome, ChainSettings54_5 settings = null)
        {
            if (!IsChainPlot(m)) return null;
            settings = settings ?? Settings ?? ChainSettings54_5.Defaults;
            if (!settings.Enabled) return null;
            if (!settings.ListOf(biome).Contains(m.Chain)) return null;
            // ChainNo counts from zero, so a cap of 2 admits numbers 0 and 1.
            if (m.ChainNo >= settings.CapOf(m.ChainKind)) return null;
            return m.Chain;
        }

        public static System.Collections.Generic.List<BpHouse51R> ActivePlots(
            ZaltaVel.Logic.Layouts47.LayoutFile47 layout, VillageBiome51 biome,
            ChainSettings54_5 settings = null)
        {
            var actives = VillageRealise51R.Houses(layout, null)
                .Where(h => ActiveChain(h, biome, settings) != null).ToList();
            return actives;
        }

        public static bool TryRealise(BpHouse51R m, VillageBiome51 biome, IBlueprintSource51R designs,
            int seed, Catalogue cat, out HouseBuild51R r)
        {
            r = null;
            // Null settings here, so the static Settings or Defaults decide.
            string chain = ActiveChain(m, biome, null);
            if (chain == null) return false;
            r = VillageRealise51R.RealiseFrom(m, biome, designs, VillageBuildings81.ForChain(chain),
                seed, "#" + chain, cat, "workshop");
            // When no chain design comes back, the plot gets the generic workshop for its place
            // type; the "#chain" label and the true result stay the same either way.
            if (!r.IsDesign)
                r = VillageRealise51R.RealiseFrom(m, biome, designs,
                    VillageBuildings81.For(VillageTypes81.Of(m.Place), "workshop"),
                    seed, "#" + chain, cat, "workshop");
            r.Notes.Add("the " + chain + " workshop");
            return true;
        }

        /// <summary>
        /// Shared and mutable: changing it affects every call in this class that receives no
        /// explicit settings.
        /// </summary>
        public static ChainSettings54_5 Settings = ChainSettings54_5.Defaults;
    }
}
