/*
 * Keeps each settlement type's role lists as config text and turns that text into role-to-keys
 * lists on demand. `Lists`, `Chains`, `Upgrades` and `Annexes` are mutable statics that start as
 * copies of the defaults, and `Reset` restores them. `For`, `ForChain` and `ForUpgrade` re-parse
 * the current text on each call through `Parse`, which hands each role's segment to `Keys`.
 * `Candidates` then merges the listed keys with matching plan-build plans from a library and keeps
 * only those that `BuildingCheck81.Refusal` accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Logic.Build
{
    // Which buildings a settlement may place in each role, read from its config: a settlement
    // lists them as `role: key, key; role: key` under its own type.
    public static class VillageBuildings81
    {
        /// <summary>
        /// The config section name; nothing in this class reads it.
        /// </summary>
        public const string Section = "VillageBuildings";
        /// <summary>
        /// These four human lists are what `List` uses for any argument a caller leaves out. One
        /// key may appear under several roles, such as the stonemason's yard here and in `Works`.
        /// </summary>
        private const string Homes = "vv:Viking house, vv:Woodcutters hut, vv:Foragers hut, vv:Huntsmans lodge, vv:Stonemasons yard, vv:Beekeepers apiary";
        private const string Halls = "vv:Jarls longhouse, vv:Tavern";
        private const string Works = "vv:Smithy, vv:Stonemasons yard, vv:Woodcutters hut, vv:Huntsmans lodge, vv:Foragers hut";
        private const string Farms = "vv:Beekeepers apiary, vv:Farm plot";

        /// <summary>
        /// Joined in front of the vv: keys in the DvergrHomeTown entry of `Defaults`.
        /// </summary>
        private const string DvergrHouses = "loc:Mistlands_GuardTower2_new, loc:Mistlands_GuardTower1_new";
        private const string DvergrHalls = "loc:Mistlands_Lighthouse1_new, loc:Mistlands_GuardTower1_new";
        private const string DvergrWorks = "loc:Mistlands_Excavation1, loc:Mistlands_Excavation2, loc:Mistlands_Excavation3";

        // the chain layout: `chain: buildings`
        public const string ChainsKey = "ChainWorkshops";

        /// <summary>
        /// `ForChain` parses this with the chain kinds as the known roles, so every chain name
        /// before a colon must be one of `ChainKinds54_5.All`. For example, `bakery: vv:Tavern,
        /// vv:Foragers hut` gives bakery two keys.
        /// </summary>
        public const string ChainsDefault = "kiln: vv:Smithy; bakery: vv:Tavern, vv:Foragers hut; meadery: vv:Beekeepers apiary, vv:Tavern; smokehouse: vv:Huntsmans lodge; tannery: vv:Huntsmans lodge, vv:Woodcutters hut";

        // One list per upgrade tier.
        public const string UpgradesKeyPrefix = "Upgrade";

        // The market stalls.
        public const string AnnexKey = "Annexes";

        /// <summary>
        /// A bare comma list with no roles. Given to `Parse`, the whole text would be one part
        /// whose colon follows "vv", so it would be reported as having no role.
        /// </summary>
        public const string AnnexDefault = "vv:Market stall farmer, vv:Market stall hunter, vv:Market stall brewer, vv:Market stall fisher, vv:Market stall merchant";

        /// <summary>
        /// Always emits the roles in the order house, hall, workshop, farm. For example, `List("a",
        /// "b")` gives `house: a; hall: b; workshop: ` followed by `Works`, then `; farm: `
        /// followed by `Farms`.
        /// </summary>
        private static string List(string homes = Homes, string halls = Halls, string works = Works, string farms = Farms)
        {
            return "house: " + homes
                 + "; hall: " + halls
                 + "; workshop: " + works
                 + "; farm: " + farms;
        }

        /// <summary>
        /// Builds new dictionaries rather than reusing `Defaults` and `UpgradeDefaults`, so later
        /// edits to `Lists` or `Upgrades` never change the defaults.
        /// </summary>
        public static void Reset()
        {
            Lists = new Dictionary<string, string>(Defaults, StringComparer.Ordinal);
            Chains = ChainsDefault;
            Annexes = AnnexDefault;
            Upgrades = new Dictionary<string, string>(UpgradeDefaults, StringComparer.Ordinal);
        }


        // `role: key, key; role: key` -> role to keys. A key with no role (or under an unknown
        // one) is reported rather than read as a candidate in every role.
        public static Dictionary<string, List<string>> Parse(string text, List<string> problems = null, IEnumerable<string> roles = null)
        {
            // Materialised once because it is used both for the `Contains` test and for the
            // problem message.
            var known = (roles ?? PlotRoles51.Buildings).ToList();
            var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Null text becomes one empty part, which is skipped, so the result is an empty
            // dictionary.
            foreach (var part in (text ?? "").Split(';'))
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }
                var colon = part.IndexOf(':');
                // The role is trimmed and lower-cased, then compared ordinally. Known roles
                // therefore only match if they are lower case, and a part starting with a colon
                // counts as having no role.
                var role = colon > 0 ? part.Substring(0, colon).Trim().ToLowerInvariant() : "";
                if (colon <= 0 || !known.Contains(role))
                {
                    // The part is dropped entirely, including any keys after its colon.
                    problems?.Add("'" + part.Trim() + "': no role (" + string.Join(", ", known) + ")");
                    continue;
                }
                // Repeated role segments merge into one list. For example, `house: a; house: a, b`
                // gives house the keys a, b. `Keys` already drops repeats within a segment, and
                // this filter drops keys an earlier segment added.
                var list = result.TryGetValue(role, out var l) ? l : (result[role] = new List<string>());
                list.AddRange(Keys(part.Substring(colon + 1), problems).Where(k => !list.Contains(k)));
            }
            return result;
        }

        // A comma-separated list of keys: `vv:Viking house, pb:Whole/Bathhouse` -> its keys, each
        // one reported when its source part is not a known one.

        public static List<string> Keys(string text, List<string> problems = null)
        {
            // Keys keep the order of their first appearance.
            var keys = new List<string>();
            foreach (var raw in (text ?? "").Split(','))
            {
                var piece = raw.Trim();
                // Empty pieces, such as the one after a trailing comma, are skipped without a
                // report.
                if (piece.Length == 0)
                {
                    continue;
                }
                if (!BuildingSources81.Split(piece, out var source, out var name))
                {
                    problems?.Add("'" + piece + "': not vv: or pb:");
                    continue;
                }
                // Repeats are judged on the built key, not on the raw piece text.
                var key = BuildingSources81.Key(source, name);
                if (!keys.Contains(key))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        // The keys a village type lists for a role.
        public static List<string> For(string type, string role)
        {
            // A null type gets an empty list rather than a lookup.
            if (type == null)
            {
                return new List<string>();
            }
            // `Lists` is tried first and `Defaults` is the fallback. An unknown type parses "" and
            // gets nothing. No problems list is passed, so malformed parts are dropped silently.
            // Parsing happens on every call, so the returned list is new each time.
            var parsed = Parse(Lists != null && Lists.TryGetValue(type, out var text) ? text
                 : (Defaults.TryGetValue(type, out var deflt) ? deflt : ""));
            // Parsed roles are lower case, so the role must be given in lower case to match.
            return parsed.TryGetValue(role ?? "", out var l) ? l : new List<string>();
        }

        public static List<string> ForChain(string chain)
        {
            // There is no fallback to `ChainsDefault` here. A null `Chains` parses as empty text
            // and yields an empty list.
            return Parse(Chains, null, ChainKinds54_5.All).TryGetValue(chain ?? "", out var l) ? l : new List<string>();
        }

        public static List<string> ForUpgrade(int tier, string role)
        {
            string tierName;
            // Only tiers 1 to 3 have names; any other tier gets an empty list.
            switch (tier)
            {
                case 1: tierName = "Stone"; break;
                case 2: tierName = "IronBound"; break;
                case 3: tierName = "BlackMarble"; break;
                default: tierName = null; break;
            }
            if (tierName == null)
            {
                return new List<string>();
            }
            // `Upgrades` is tried before `UpgradeDefaults`. The BlackMarble default is empty, so
            // tier 3 yields nothing unless it is configured.
            var parsed = Parse(Upgrades != null && Upgrades.TryGetValue(tierName, out var text) ? text
                 : (UpgradeDefaults.TryGetValue(tierName, out var deflt) ? deflt : ""));
            return parsed.TryGetValue(role ?? "", out var l) ? l : new List<string>();
        }

        // Which of the listed buildings may be raised for a role and biome, together with the
        // installed plan-build plans whose names match the role and biome. `refused` collects
        // why each one that is not allowed was refused.
        public static List<BuildingInfo81> Candidates(IEnumerable<string> listed, string role, VillageBiome51 biome, IWholeBuildings81 library, List<string> refused = null)
        {
            // With no library, the result is empty and `refused` is left untouched.
            var result = new List<BuildingInfo81>();
            if (library == null)
            {
                return result;
            }
            // Copied so that `listed` is not changed. Matching plans are appended after the listed
            // keys, so listed keys keep their place in front.
            var keys = (listed ?? Enumerable.Empty<string>()).ToList();
            foreach (var info in library.All())
            {
                // Only pb entries are added automatically; every other source must be listed by
                // key.
                if (info.Source != "pb")
                {
                    continue;
                }
                // Plans whose names do not follow `PlanBuild81.NameRule` are never added
                // automatically.
                if (!PlanBuild81.NameRule(info.Name, out var riole, out var rbiome))
                {
                    continue;
                }
                if (riole != role)
                {
                    continue;
                }
                // A null `rbiome` from the name rule matches every biome.
                if (rbiome != null && rbiome != biome)
                {
                    continue;
                }
                if (!keys.Contains(info.Key))
                {
                    keys.Add(info.Key);
                }
            }
            foreach (var key in keys)
            {
                var info = library.Get(key);
                // Listed keys missing from the library are refused as "not installed" instead of
                // being dropped silently. A null refusal means allowed.
                var refusal = info == null ? "not installed" : BuildingCheck81.Refusal(info, biome, role);
                if (refusal == null)
                {
                    result.Add(info);
                }
                else
                {
                    // Each refusal line takes the form `key: reason`.
                    refused?.Add(key + ": " + refusal);
                }
            }
            return result;
        }

        /// <summary>
        /// Has an entry for each of the 14 types in `VillageTypes81`. Entries that pass fewer
        /// arguments inherit the human lists for the rest. For example, PlainsSteading gets `Works`
        /// and `Farms`, and VvFishing gets every role but house from them.
        /// </summary>
        public static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { VillageTypes81.HumanHomeTown, List() },
            { VillageTypes81.DvergrHomeTown, List(DvergrHouses + ", vv:Stonemasons yard, vv:Viking house, vv:Huntsmans lodge",
                                                  DvergrHalls + ", vv:Jarls longhouse, vv:Tavern",
                                                  DvergrWorks + ", vv:Smithy, vv:Stonemasons yard",
                                                  Farms) },
            { VillageTypes81.TrentaHomeTown, List("vv:Foragers hut, vv:Woodcutters hut, vv:Viking house, vv:Beekeepers apiary",
                                                  "vv:Tavern, vv:Jarls longhouse",
                                                  "vv:Woodcutters hut, vv:Foragers hut, vv:Smithy",
                                                  "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.AlfarHomeTown, List("vv:Viking house, vv:Beekeepers apiary, vv:Foragers hut",
                                                 "vv:Jarls longhouse, vv:Tavern",
                                                 "vv:Smithy, vv:Foragers hut",
                                                 "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.MeadowsVillage, List() },
            { VillageTypes81.ForestOutpost, List("vv:Woodcutters hut, vv:Huntsmans lodge, vv:Viking house",
                                                 "vv:Tavern",
                                                 "vv:Woodcutters hut, vv:Smithy",
                                                 "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.PlainsSteading, List("vv:Viking house, vv:Foragers hut, vv:Beekeepers apiary",
                                                  "vv:Jarls longhouse, vv:Tavern") },
            { VillageTypes81.ClanlessCamp, List("vv:Huntsmans lodge, vv:Woodcutters hut",
                                                "vv:Tavern",
                                                "vv:Huntsmans lodge",
                                                "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.SwampSettlement, List("vv:Huntsmans lodge, vv:Foragers hut, vv:Viking house",
                                                   "vv:Tavern",
                                                   "vv:Huntsmans lodge, vv:Smithy",
                                                   "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.MountainSettlement, List("vv:Stonemasons yard, vv:Viking house, vv:Huntsmans lodge",
                                                      "vv:Jarls longhouse",
                                                      "vv:Smithy, vv:Stonemasons yard",
                                                      "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.MistlandsSettlement, List("vv:Stonemasons yard, vv:Foragers hut, vv:Viking house",
                                                       "vv:Tavern",
                                                       "vv:Smithy, vv:Stonemasons yard",
                                                       "vv:Beekeepers apiary, vv:Farm plot") },
            { VillageTypes81.VvHamlet, List() },
            { VillageTypes81.VvFishing, List("vv:Viking house, vv:Huntsmans lodge, vv:Foragers hut, vv:Woodcutters hut") },
            { VillageTypes81.VvMarket, List("vv:Viking house, vv:Stonemasons yard, vv:Beekeepers apiary, vv:Foragers hut") },
        };

        /// <summary>
        /// Keyed by the tier names that `ForUpgrade` maps tiers 1 to 3 to.
        /// </summary>
        public static readonly Dictionary<string, string> UpgradeDefaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Stone", "house: vv:Stonemasons yard; hall: vv:Jarls longhouse" },
            { "IronBound", "house: vv:Viking house; hall: vv:Jarls longhouse" },
            { "BlackMarble", "" },
        };

        /// <summary>
        /// Static initialisers run in textual order. This copy and the one of `Upgrades` must stay
        /// below `Defaults` and `UpgradeDefaults`, or the dictionary constructor would receive null
        /// and throw.
        /// </summary>
        public static Dictionary<string, string> Lists = new Dictionary<string, string>(Defaults, StringComparer.Ordinal);

        public static string Chains = ChainsDefault;

        public static Dictionary<string, string> Upgrades = new Dictionary<string, string>(UpgradeDefaults, StringComparer.Ordinal);

        /// <summary>
        /// Not read anywhere in this class; `Reset` restores it to `AnnexDefault`.
        /// </summary>
        public static string Annexes = AnnexDefault;
    }
}
