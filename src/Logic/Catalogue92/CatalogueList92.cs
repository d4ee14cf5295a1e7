using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Catalogue92
{
    // The house catalogue: reads blueprint files from Evvetia's folders and other
    // folders, refuses outside designs without a permission record, sorts the
    // rest into tabs and pages and reports on them. The generators find the
    // chosen design in ByKey. Files that fail are skipped one by one.
    public static class CatalogueList92
    {
        // The most files read; beyond this the list says so.
        public const int MaxFiles = 500;

        // A build whose name starts with this is an own design wherever it lies.
        public const string OwnPrefix = "vg_";

        public const string RoleFurniture = "furniture";
        public const string RoleDecoration = "decoration";

        // The piece roles that make a building, and the roles of furniture.
        public const string BuildingRoles = "wkgofrct";
        public const string FurnitureRoles = "um";

        // The material share asked: at least 30 per cent of the build's pieces.
        public const float MaterialShare = 0.3f;

        // Evvetia's home blueprint folder under the config folder.
        public static readonly string[] EvvetiaFolderParts = new[] { "Zenmenia", "blueprints" };

        public static string EvvetiaFolder(string bepinexConfig)
        {
            // A null config folder counts as empty, which leaves the relative path
            // Zenmenia/blueprints.
            return Path.Combine(Path.Combine(bepinexConfig ?? "", EvvetiaFolderParts[0]), EvvetiaFolderParts[1]);
        }

        // An own build is one from Evvetia's mod folder or one carrying the prefix.
        public static bool IsOwn(string name, bool inEvvetiaFolder)
        {
            // Anything in Evvetia's folder is own whatever its name; elsewhere the prefix
            // decides, ignoring case and outer spaces.
            return inEvvetiaFolder || (name ?? "").Trim().StartsWith(OwnPrefix, StringComparison.OrdinalIgnoreCase);
        }

        // The tab of a word, or none if the word names nothing.
        public static string TabOfWord(string word)
        {
            // Squash lowers the word and drops everything but letters and digits, so "Black
            // Forest", "black_forest" and "BLACKFOREST" all match "blackforest".
            switch (Squash(word))
            {
                case "meadows":
                case "meadow": return "meadows";
                case "forest":
                case "blackforest": return "blackforest";
                case "swamps":
                case "swamp": return "swamp";
                case "mountain":
                case "mountains": return "mountain";
                case "plains":
                case "plain": return "plains";
                case "mistland":
                case "mistlands":
                case "mist": return "mistlands";
                case "north":
                case "deepnorth": return "deepnorth";
                case RoleFurniture: return RoleFurniture;
                case "decorations":
                case "decor":
                case RoleDecoration: return RoleDecoration;
                default: return null;
            }
        }

        static string Squash(string s)
        {
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        // The tab named inside an own build's name: <role>_<biome or any>_<title>,
        // e.g. "vg_house_meadows_4oak", "vg_furniture_any_gnome_shelf".
        public static string TabFromName(string name)
        {
            // Lowering first lets the ordinal prefix test below match "VG_" as well.
            var n = (name ?? "").Trim().ToLowerInvariant();
            if (!n.StartsWith(OwnPrefix, StringComparison.Ordinal)) return null;
            var parts = n.Substring(OwnPrefix.Length).Split('_');
            // Role, biome and title must all be there: "vg_house_meadows" has no title and gives
            // no tab.
            if (parts.Length < 3 || parts[0].Length == 0 || parts[2].Length == 0) return null;
            if (parts[0] == RoleFurniture) return RoleFurniture;
            if (parts[0] == RoleDecoration) return RoleDecoration;
            if (parts[1] == "any") return null;
            var tab = TabOfWord(parts[1]);
            // Only the role slot may make a build furniture or decoration; a biome slot naming
            // either gives no tab.
            return tab == RoleFurniture || tab == RoleDecoration ? null : tab;
        }

        // The tab named in a blueprint's own category text, or none.
        public static string TabFromCategory(string category)
        {
            var c = (category ?? "").Trim();
            if (c.Length == 0) return null;
            // The whole text goes first so that joined names like "Deep North" match before being
            // split; otherwise the first word that names a tab wins, e.g. "Mistlands/Furniture"
            // gives "mistlands".
            var whole = TabOfWord(c);
            if (whole != null) return whole;
            foreach (var w in c.Split(new[] { ' ', '_', '-', '/', ',', '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var tab = TabOfWord(w);
                if (tab != null) return tab;
            }
            return null;
        }

        // --- material analysis ---------------------------------------------

        // Tab from what the pieces are made of. Without any building piece a
        // build is furniture (at least half furniture roles) or decoration;
        // otherwise black marble makes it Mistlands, stone Mountain, dark wood
        // without stone Swamp, and anything else Meadows.
        public static string TabFromPieces(IEnumerable<string> prefabs)
        {
            var list = (prefabs ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            // A build with no named piece counts as decoration.
            if (list.Count == 0) return RoleDecoration;

            var roles = list.Select(BuildingCheck81.RoleOf).ToList();
            if (!roles.Any(r => BuildingRoles.IndexOf(r) >= 0))
            {
                // Furniture needs at least half: 3 of 6 is furniture, 2 of 5 (4 < 5) is
                // decoration.
                if (roles.Count(r => FurnitureRoles.IndexOf(r) >= 0) * 2 < roles.Count)
                    return RoleDecoration;
                return RoleFurniture;
            }

            // Names with "blackmarble" are left out of the stone count so they never count twice.
            int marble = list.Count(p => p.ToLowerInvariant().Contains("blackmarble"));
            int stone = list.Count(p => { var s = p.ToLowerInvariant(); return s.Contains("stone") && !s.Contains("blackmarble"); });
            int dark = list.Count(p => p.ToLowerInvariant().Contains("darkwood"));
            // A float total keeps the shares from being cut to zero by integer division: 3 marble
            // of 10 pieces is 0.3 and passes.
            float total = list.Count;
            // The order sets precedence: marble over stone, stone over dark wood, and a single
            // stone piece rules out Swamp.
            if (marble / total >= MaterialShare) return "mistlands";
            if (stone / total >= MaterialShare) return "mountain";
            if (dark / total >= MaterialShare && stone == 0) return "swamp";
            return "meadows";
        }

        // The decided tab of one build and by what: the name, then the
        // category the build itself says, then the pieces.
        public static string TabOf(string name, string category, IEnumerable<string> prefabs, out string by)
        {
            // The name wins over the category and the category over the pieces; by is set on every
            // path.
            var tab = TabFromName(name);
            if (tab != null) { by = "name"; return tab; }
            tab = TabFromCategory(category);
            if (tab != null) { by = "category"; return tab; }
            by = "pieces";
            return TabFromPieces(prefabs);
        }

        public static CatalogueEntry92 EntryOf(string name, bool own, BlueprintFile47 bp, BuildingInfo81 info)
        {
            var pieces = (bp != null ? bp.Pieces : null) ?? new List<BlueprintPiece47>();
            // Pieces without a name are left out of the count, the tab and PieceCounts alike.
            var real = pieces.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            var e = new CatalogueEntry92
            {
                Key = BuildingSources81.Key("pb", name),
                Name = string.IsNullOrWhiteSpace(bp != null ? bp.Name : null) ? name : bp.Name.Trim(),
                Creator = ((bp != null ? bp.Creator : null) ?? "").Trim(),
                Own = own,
                Tab = TabOf(name, bp != null ? bp.Category : null, real.Select(p => p.Name), out var by),
                Pieces = real.Count,
            };
            // Without measurements the sizes stay zero.
            if (info != null)
            {
                e.SizeX = info.Design.Width;
                e.SizeZ = info.Design.Depth;
                e.Height = info.Design.Height;
            }
            foreach (var p in real)
                e.PieceCounts[p.Name] = e.PieceCounts.TryGetValue(p.Name, out var c) ? c + 1 : 1;
            return e;
        }

        // Sorted for display: tab order, smallest first, then name.
        public static List<CatalogueEntry92> Sorted(IEnumerable<CatalogueEntry92> entries)
        {
            return (entries ?? Enumerable.Empty<CatalogueEntry92>()).Where(e => e != null)
                .OrderBy(e => TabIndex(e.Tab)).ThenBy(e => e.Pieces)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Key, StringComparer.Ordinal).ToList();
        }

        static int TabIndex(string tab)
        {
            var i = Array.IndexOf(CatalogueTabs92.All, tab);
            // Tabs not in CatalogueTabs92.All sort after every known tab.
            return i >= 0 ? i : CatalogueTabs92.All.Length;
        }

        // Numbering the pages of each tab, 48 designs a page.
        public static List<CatalogueEntry92> Paginate(IEnumerable<CatalogueEntry92> entries)
        {
            var sorted = Sorted(entries);
            // GroupBy keeps the sorted order inside each tab, so pages follow the display order.
            foreach (var g in sorted.GroupBy(e => e.Tab))
            {
                int n = 0;
                // Pages count from 1: entries 0 to 47 of a tab are page 1, entry 48 starts page 2.
                // Entries are changed in place.
                foreach (var e in g) e.Page = n++ / 48 + 1;
            }
            return sorted;
        }

        // --- the pipeline ----------------------------------------------------

        // Pure build over files already read: dedupes by name, refuses
        // outside files without a permission, skips files the blueprint
        // reader and the measurer refuse, tabs the rest and pages them.
        public static CatalogueResult92 Build(IEnumerable<CatalogueFile92> files, IList<BlueprintPermit92> permits, string permitsProblem = null)
        {
            var r = new CatalogueResult92();
            var done = new HashSet<string>(StringComparer.Ordinal);
            var entries = new List<CatalogueEntry92>();
            foreach (var f in files ?? Enumerable.Empty<CatalogueFile92>())
            {
                // The first file with a given name wins; later files with the same name, compared
                // case-sensitively, are skipped without a refusal.
                if (f == null || string.IsNullOrEmpty(f.Name) || !done.Add(f.Name)) continue;
                if (f.File == null)
                {
                    r.Unreadable.Add(new CatalogueRefusal92 { Name = f.Name, Path = f.Path, Reason = string.IsNullOrEmpty(f.ReadError) ? "not readable" : f.ReadError });
                    continue;
                }
                if (f.File.Pieces.Count == 0)
                {
                    r.Unreadable.Add(new CatalogueRefusal92 { Name = f.Name, Path = f.Path, Reason = "no pieces" });
                    continue;
                }
                var own = IsOwn(f.Name, f.EvvetiaFolder);
                string refusal = null;
                BlueprintPermit92 permit = null;
                // Own designs need no permission record, and Permit stays null for them.
                if (!own)
                {
                    // Without a readable permission file every outside design is refused, with the
                    // reading problem named when known.
                    if (permits == null) refusal = "the permission file could not be read" + (string.IsNullOrEmpty(permitsProblem) ? "" : " (" + permitsProblem + ")");
                    else { permit = BlueprintPermissions92.Find(permits, f.Name); refusal = BlueprintPermissions92.Refusal(permit); }
                }
                if (refusal != null)
                {
                    r.Refused.Add(new CatalogueRefusal92 { Name = f.Name, Path = f.Path, Reason = refusal });
                    continue;
                }
                BuildingInfo81 info;
                CatalogueEntry92 entry;
                // A design the measurer throws on is reported as unreadable, not as refused.
                try { info = BuildingCheck81.Analyse(f.File, "pb", f.Name, f.Path ?? ""); }
                catch (Exception ex) { r.Unreadable.Add(new CatalogueRefusal92 { Name = f.Name, Path = f.Path, Reason = "not measurable: " + ex.Message }); continue; }
                entry = EntryOf(f.Name, own, f.File, info);
                entries.Add(entry);
                // The indexer replaces an earlier design with the same key instead of throwing.
                r.ByKey[entry.Key] = new CatalogueDesign92 { Entry = entry, File = f.File, Path = f.Path ?? "", Info = info, Permit = permit };
            }
            // Pages are numbered only once every entry is known.
            r.Entries.AddRange(Paginate(entries));
            return r;
        }

        public static string HealthLine(CatalogueResult92 r)
        {
            if (r == null) return "House catalogue: not read yet";
            int own = r.Entries.Count(e => e.Own);
            var s = new System.Text.StringBuilder();
            s.Append("House catalogue: ").Append(r.Entries.Count).Append(" designs (").Append(own).Append(" own, ")
             .Append(r.Entries.Count - own).Append(" outside with permission), ").Append(r.Refused.Count).Append(" outside design(s) refused");
            if (r.Refused.Count > 0) s.Append(": ").Append(string.Join(", ", r.Refused.Select(x => x.Name)));
            if (r.Unreadable.Count > 0) s.Append("; ").Append(r.Unreadable.Count).Append(" file(s) not read: ").Append(string.Join(", ", r.Unreadable.Select(x => x.Name)));
            if (r.Capped) s.Append("; stopped at ").Append(MaxFiles).Append(" files");
            return s.ToString();
        }

        // The info line for one refused outside design.
        public static string RefusedLogLine(CatalogueRefusal92 x)
        {
            return "House catalogue: the outside design " + x.Name + " is refused (" + x.Reason + "); add a record with \"author agreed\": \"yes\", author, link and date to blueprint-permissions.json (" + x.Path + ").";
        }

        // The summary warning over all refused designs: null when nothing is refused.
        public static string RefusedWarning(CatalogueResult92 r)
        {
            if (r == null || r.Refused.Count == 0) return null;
            return "House catalogue: " + r.Refused.Count.ToString(CultureInfo.InvariantCulture) + " outside design(s) refused (no permission record that says yes): "
                + string.Join(", ", r.Refused.Select(x => x.Name)) + "; add a record with \"author agreed\": \"yes\", author, link and date to blueprint-permissions.json (the info lines name each file).";
        }

        // --- the village lists -----------------------------------------------

        public static readonly string[] VillageRoles = new[] { "house", "hall", "workshop", "farm" };

        // Whether a catalogue design may stand in a village, and as which
        // role: furniture and decoration never; a name that follows the
        // village naming rule is checked for its own role and biome, any
        // other design against each village role in turn.
        public static string VillageRefusal(CatalogueEntry92 e, BuildingInfo81 info, out string asRole)
        {
            // Without an approval argument, approval is handed on as true.
            return VillageRefusal(e, info, out asRole, true);
        }
        // approval is handed on to the building check.
        public static string VillageRefusal(CatalogueEntry92 e, BuildingInfo81 info, out string asRole, bool approval)
        {
            asRole = null;
            if (e == null || info == null) return "not read";
            if (e.Tab == RoleFurniture || e.Tab == RoleDecoration)
                return "furniture or decoration, never a village building";
            string key;
            // The naming rule is tried on the title part of the key when the key splits, otherwise
            // on the display name.
            if (PlanBuild81.NameRule(BuildingSources81.Split(e.Key, out var serial, out var title) ? title : e.Name, out key, out var onlyBiome))
            {
                // A biome from the name wins; otherwise Swamp designs are checked on the swamp and
                // all others, Mountain and Mistlands included, on the meadows.
                var at = onlyBiome ?? (e.Tab == "swamp" ? VillageBiome51.Swamp : VillageBiome51.Meadows);
                // A design named by the rule is checked only for its named role, with no fallback
                // to the other roles.
                var why = BuildingCheck81.Refusal(info, at, key, approval);
                if (why == null) asRole = key;
                return why;
            }
            // Swamp designs are checked on the swamp, all others on the meadows.
            var onlyHere = e.Tab == "swamp" ? VillageBiome51.Swamp : VillageBiome51.Meadows;
            string firstWhy = null;
            // The roles are tried in VillageRoles order, so the first one that passes becomes
            // asRole.
            foreach (var key2 in VillageRoles)
            {
                var why = BuildingCheck81.Refusal(info, onlyHere, key2, approval);
                if (why == null) { asRole = key2; return null; }
                if (firstWhy == null) firstWhy = why;
            }
            // When every role fails, the reason given is the one for the first role, house.
            return firstWhy;
        }

        // Whether a build is on a village list: by the naming rule, or named
        // in a list, an upgrade, a chain or an annex.
        public static bool InVillageList(string name)
        {
            // A build whose name follows the naming rule is always counted as listed.
            if (PlanBuild81.NameRule(name, out var baby, out var oneOnly)) return true;
            var key = BuildingSources81.Key("pb", name);
            return VillageBuildings81.Lists.Values.Any(text => Cog(text, key))
                || VillageBuildings81.Upgrades.Values.Any(text => Cog(text, key))
                || Cog(VillageBuildings81.Chains, key) || Cog(VillageBuildings81.Annexes, key);
        }

        /// <summary>
        /// A key must match a whole comma, semicolon or colon separated item after trimming,
        /// compared case-sensitively.
        /// </summary>
        static bool Cog(string text, string key) { return !string.IsNullOrEmpty(text) && text.Split(',', ';', ':').Any(k => k.Trim().Equals(key, StringComparison.Ordinal)); }

        // The check's report: one tab-separated row per file (name, tab,
        // pieces, source, permission, village verdict, collapse, approval) and
        // summary lines. failed is set by unread files, refused outside files
        // and village-listed builds that collapse or are not approved.
        public static List<string> CheckReport(IEnumerable<CatalogueFile92> files, IList<BlueprintPermit92> permits, string permitsProblem, out bool failed)
        {
            return CheckReport(files, permits, permitsProblem, null, out failed);
        }
        public static List<string> CheckReport(IEnumerable<CatalogueFile92> files, IList<BlueprintPermit92> permits, string permitsProblem, Approvals94 approvals, out bool failed)
        {
            failed = false;
            // With no ledger given, the current approvals are used.
            var approvalLedger = approvals ?? Approvals94.Current;
            var lines = new List<string> { "file\ttab\tpieces\tsource\tpermission\tvillage\tcollapse\tapproved" };
            int total = 0, refused = 0, unread = 0, fits = 0, unapproved = 0, collapses = 0, inVillage = 0, takesPaint = 0;
            foreach (var f in files ?? Enumerable.Empty<CatalogueFile92>())
            {
                if (f == null) continue;
                total++;
                // Unlike Build, names are not de-duplicated here, so every file gets its own row
                // and counts in the total.
                if (f.File == null || f.File.Pieces.Count == 0)
                {
                    unread++; failed = true;
                    lines.Add(f.Name + "\t-\t0\t-\tNOT READ (" + (f.File == null ? (f.ReadError ?? "not readable") : "no pieces") + ")\t-\t-\t-");
                    continue;
                }
                var own = IsOwn(f.Name, f.EvvetiaFolder);
                string permission;
                if (own) permission = "own (no record needed)";
                else
                {
                    var why = permits == null ? "the permission file could not be read" + (string.IsNullOrEmpty(permitsProblem) ? "" : " (" + permitsProblem + ")") : BlueprintPermissions92.Refusal(BlueprintPermissions92.Find(permits, f.Name));
                    if (why == null) permission = "allowed (record by " + BlueprintPermissions92.Find(permits, f.Name).Author + ")";
                    else { permission = "REFUSED (" + why + ")"; refused++; failed = true; }
                }
                BuildingInfo81 info = null;
                // A design that cannot be measured is not counted as unread and does not fail the
                // check; its village verdict is "not read" and its collapse "-".
                try { info = BuildingCheck81.Analyse(f.File, "pb", f.Name, f.Path ?? ""); } catch { info = null; }
                var e = EntryOf(f.Name, own, f.File, info);
                // The village verdict ignores approval; approval is judged separately in the last
                // column.
                var denial = VillageRefusal(e, info, out var asRole, false);
                var village = denial == null ? "yes (as " + asRole + ")" : "no (" + denial + ")";
                if (denial == null) fits++;
                var factCollapse = info?.Collapse;
                string collapse = factCollapse == null ? "-" : factCollapse.Words(3);
                // An overruled collapse verdict is named, not counted as a collapse.
                if (factCollapse != null && factCollapse.Verdict == CollapseVerdict93.Collapses && CollapseValues98.Overruled("pb", f.Name))
                {
                    collapse = CollapseValues98.OverruledWords(collapse); takesPaint++;
                }
                else if (factCollapse != null && factCollapse.Verdict == CollapseVerdict93.Collapses)
                {
                    collapses++;
                    // A collapse fails the check only for a build on a village list.
                    if (InVillageList(f.Name)) { collapse = "COLLAPSES IN A VILLAGE LIST: " + collapse; inVillage++; failed = true; }
                }
                string approved = approvalLedger.Words(f.Name);
                // Only a build that is otherwise village-ready and on a village list fails for
                // lacking approval.
                if (denial == null && InVillageList(f.Name) && !approvalLedger.IsApproved(f.Name)) { approved = "NOT APPROVED IN A VILLAGE LIST: " + approved; unapproved++; failed = true; }
                lines.Add(f.Name + "\t" + e.Tab + "\t" + e.Pieces.ToString(CultureInfo.InvariantCulture) + "\t" + (own ? "own" : "outside") + "\t" + permission + "\t" + village + "\t" + collapse + "\t" + approved);
            }
            // The placeholders are out of argument order: {4} is the FAILED/OK verdict at the end,
            // {7} the unapproved count, {8} the optional overruled part.
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "{0} file(s): {1} outside design(s) refused, {2} not read, {3} village-ready, {7} not approved by Evvetia in a village list, {5} would collapse ({6} in a village list){8}. {4}",
                total, refused, unread, fits, failed ? "FAILED" : "OK", collapses, inVillage, unapproved, takesPaint > 0 ? ", " + takesPaint + " overruled" : ""));
            lines.Add("Approvals: " + approvalLedger.Source + " (" + approvalLedger.Entries.Count + " answer(s), " + approvalLedger.Entries.Count(a => a.Yes) + " yes)");
            lines.Add(CollapseValues98.ValuesLine(CollapseMaterials93.Current));
            lines.Add(CollapseValues98.OverruleLine());
            lines.Add("Collapse model: " + CollapseMaterials93.Current.Source + (CollapseMaterials93.Current.Changed.Count == 0 ? " (= vanilla)" : "; changed from vanilla: " + string.Join("; ", CollapseMaterials93.Current.Changed)));
            return lines;
        }

        // --- folders ---------------------------------------------------------

        // Reads the blueprint files under Evvetia's folders, then the other
        // folders, each folder and each name once, at most max files.
        public static List<CatalogueFile92> ScanFolders(IEnumerable<string> evvetiaFolders, IEnumerable<string> otherFolders, int max, out bool capped)
        {
            capped = false;
            var files = new List<CatalogueFile92>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Full paths are compared ignoring case and without trailing separators, so "a/" and
            // "a" are visited once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Evvetia's folders come first, so where two folders hold the same name the copy from
            // Evvetia's folder wins and counts as own.
            var requests = (evvetiaFolders ?? Enumerable.Empty<string>()).Select(f => new KeyValuePair<string, bool>(f, true))
                .Concat((otherFolders ?? Enumerable.Empty<string>()).Select(f => new KeyValuePair<string, bool>(f, false)));
            foreach (var request in requests)
            {
                var folder = request.Key;
                var evvetiaFolder = request.Value;
                if (string.IsNullOrWhiteSpace(folder)) continue;
                string full;
                // A folder whose path cannot be resolved is skipped.
                try { full = Path.GetFullPath(folder.Trim()).TrimEnd('\\', '/'); }
                catch { continue; }
                if (!visited.Add(full) || !Directory.Exists(full)) continue;
                IEnumerable<string> paths;
                // Paths are sorted so the same files win every run; ToList reads the whole folder
                // inside the try, so an access error skips that folder.
                try { paths = Directory.EnumerateFiles(full, "*.*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(); }
                catch { continue; }
                foreach (var path in paths)
                {
                    if (!PlanBuild81.IsBlueprintFile(path) || BuildingSources81.RefusedPath(path)) continue;
                    // Only blueprint files count toward the cap; the next blueprint file past it
                    // sets capped and ends the scan, remaining folders included.
                    if (files.Count >= max) { capped = true; return files; }
                    var name = PlanBuild81.NameOf(path);
                    // A later file with a name already seen is skipped without a report.
                    if (!seen.Add(name)) continue;
                    files.Add(Read(path, name, evvetiaFolder));
                }
            }
            return files;
        }

        public static CatalogueFile92 Read(string path, string name, bool evvetiaFolder)
        {
            var f = new CatalogueFile92 { Path = path ?? "", Name = name ?? PlanBuild81.NameOf(path), EvvetiaFolder = evvetiaFolder };
            try
            {
                var format = Blueprint47.FormatOf(path);
                if (format == null) { f.ReadError = "not a .blueprint or .vbuild file"; return f; }
                // Any read or parse error leaves File null with the message in ReadError instead
                // of throwing.
                f.File = Blueprint47.Read(File.ReadAllText(path), format.Value);
            }
            catch (Exception ex) { f.File = null; f.ReadError = "not readable: " + ex.Message; }
            return f;
        }
    }
    // A file read from a catalogue folder (null File: refused by the blueprint
    // reader, the name is still known from the file name).
    public sealed class CatalogueFile92
    {
        public string Path = "";
        public string Name = "";
        public bool EvvetiaFolder;
        public BlueprintFile47 File;
        public string ReadError;
    }

    public sealed class CatalogueRefusal92
    {
        public string Name = "";
        public string Path = "";
        public string Reason = "";
    }

    // One usable design with everything its generator needs.
    public sealed class CatalogueDesign92
    {
        public string Path = "";
        public CatalogueEntry92 Entry;
        public BlueprintFile47 File;
        public BuildingInfo81 Info;
        public BlueprintPermit92 Permit;
    }

    public sealed class CatalogueResult92
    {
        public readonly List<CatalogueEntry92> Entries = new List<CatalogueEntry92>(); // the lines, all tabs, paged
        public readonly Dictionary<string, CatalogueDesign92> ByKey = new Dictionary<string, CatalogueDesign92>(StringComparer.Ordinal); // key -> design
        public readonly List<CatalogueRefusal92> Refused = new List<CatalogueRefusal92>();
        public readonly List<CatalogueRefusal92> Unreadable = new List<CatalogueRefusal92>();
        public bool Capped;

        public CatalogueDesign92 Find(string key)
        {
            // A null key gives null rather than an exception.
            return key != null && ByKey.TryGetValue(key, out var d) ? d : null;
        }
    }
}
