using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>P-VAMP-96: one object of a location's instance, as read from the live game.</summary>
    public sealed class LocationObject96
    {
        public float X, Y, Z;
        public bool Nested, Creature, Spawner, GroundChanger;
        public string Name = "";
        public float Scale = 1f;
        public Q47 Rot = Q47.Identity;
        public bool Networked = true;
        public bool Active = true;
        public bool Known = true;
    }

    /// <summary>What was left out when a location's objects became blueprint pieces, and why (P-VAMP-106).</summary>
    public sealed class LocationStrip96
    {
        public int Kept;
        public int Nested;
        public int Inactive;
        public int Interior;
        public int Creatures, Spawners, GroundChangers;
        public int Unknown;
        public int DvergrLoot;
        public string Text()
        {
            var left = new List<string>();
            void Add(int n, string word) { if (n > 0) left.Add(n.ToString(CultureInfo.InvariantCulture) + " " + word); }
            Add(Creatures, "creatures"); Add(Spawners, "spawners"); Add(GroundChangers, "ground changers"); Add(Inactive, "inactive");
            Add(Interior, "interior"); Add(Nested, "nested"); Add(Unknown, "unknown prefabs");
            Add(DvergrLoot, "Dvergr guard stone, treasure, loot and dungeon parts");
            return Kept.ToString(CultureInfo.InvariantCulture) + " pieces kept" + (left.Count > 0 ? "; left out: " + string.Join(", ", left.ToArray()) : "");
        }
    }

    /// <summary>P-VAMP-96: runtime buildings (from the game or Vanilla Village Expanded) are modelled; one whose pieces
    /// fall is refused, and its refusal is the number of pieces that fall.</summary>
    public static class RuntimeBuildings96
    {
        /// <summary>Objects placed above this height are left out as interior detail.</summary>
        public const float InteriorHeight = 500f;

        /// <summary>
        /// Only the "vv" and "loc" sources count as runtime; every other source is never checked or
        /// refused here.
        /// </summary>
        public static bool IsRuntime(string source) { return source == "vv" || source == "loc"; }
        public static bool IsRuntimeKey(string key)
        {
            string s, n;
            // A key that does not split into source and name is not runtime.
            return BuildingSources81.Split(key, out s, out n) && IsRuntime(s);
        }

        /// <summary>The one line that says a runtime building will not be built, the same in the refusals, the log and the messages.</summary>
        public static string CollapseWords(int falls)
        {
            // CollapseWords(1) gives "would collapse (1 piece falls)", CollapseWords(3) "would
            // collapse (3 pieces fall)"; invariant culture keeps the digits the same in every
            // locale.
            return "would collapse (" + falls.ToString(CultureInfo.InvariantCulture) + (falls == 1 ? " piece falls" : " pieces fall") + ")";
        }

        /// <summary>P-VAMP-106: the village buildings' lists: every village type, the chain workshops, the upgrades and the annexes;
        /// the current lists once read, the built-in defaults until then.</summary>
        public static List<KeyValuePair<string, string>> LiveLists()
        {
            var all = new List<KeyValuePair<string, string>>();
            var events = VillageBuildings81.Lists ?? VillageBuildings81.Defaults;
            foreach (var e in VillageTypes81.All)
            {
                string list;
                // A village type missing from the read lists falls back to its default list, then
                // to "".
                list = events.TryGetValue(e, out list) ? list : VillageBuildings81.Defaults.TryGetValue(e, out list) ? list : "";
                all.Add(new KeyValuePair<string, string>("[VillageBuildings] " + e, list));
            }
            all.Add(new KeyValuePair<string, string>("[VillageBuildings] ChainWorkshops", VillageBuildings81.Chains ?? ""));
            // Sorted by ordinal key so the upgrade lines come out in the same order every run.
            foreach (var u in (VillageBuildings81.Upgrades ?? VillageBuildings81.UpgradeDefaults).OrderBy(k => k.Key, StringComparer.Ordinal))
                all.Add(new KeyValuePair<string, string>("[VillageBuildings] Upgrade" + u.Key, u.Value ?? ""));
            all.Add(new KeyValuePair<string, string>("[VillageBuildings] Annexes", VillageBuildings81.Annexes ?? ""));
            return all;
        }

        /// <summary>The runtime keys mentioned in these config values, each once.</summary>
        public static List<string> Keys(IEnumerable<KeyValuePair<string, string>> lists)
        {
            var all = new List<string>();
            // Case-insensitive: the first spelling of a key is kept and later spellings are
            // dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lists ?? Enumerable.Empty<KeyValuePair<string, string>>())
                foreach (var k in Approvals94.KeysIn(l.Value))
                    if (IsRuntimeKey(k) && seen.Add(k)) all.Add(k);
            return all;
        }

        /// <summary>The prefab name of a placed object: the name up to its first '(' or space.</summary>
        public static string PrefabName(string objectName)
        {
            var n = objectName ?? "";
            // "stone_wall(Clone)" gives "stone_wall" and "woodwall 3" gives "woodwall".
            var cut = n.IndexOfAny(new[] { '(', ' ' });
            return cut < 0 ? n : n.Substring(0, cut);
        }

        /// <summary>Every networked object in a location's instance, kept as it stands (position, rotation, scale, name).
        /// What cannot be a blueprint piece is left out, and <paramref name="strip"/> says what and why (P-VAMP-106): nested
        /// children, inactive objects, interior detail above <see cref="InteriorHeight"/>, creatures, spawners, ground changers
        /// and unknown prefabs.</summary>
        public static ZaltaVel.Logic.Layouts47.BlueprintFile47 FromLocation(string name, IEnumerable<LocationObject96> objects, LocationStrip96 strip = null)
        {
            var f = new ZaltaVel.Logic.Layouts47.BlueprintFile47 { Format = ZaltaVel.Logic.Layouts47.BlueprintFormat47.Blueprint, Name = name ?? "", Creator = "Valheim" };
            // With no strip passed, the counts are gathered and thrown away.
            strip = strip ?? new LocationStrip96();
            foreach (var o in objects ?? Enumerable.Empty<LocationObject96>())
            {
                if (o == null) continue;
                var prefab = PrefabName(o.Name);
                // Unnamed and non-networked objects are dropped without being counted in the
                // strip.
                if (prefab.Length == 0 || !o.Networked) continue;
                // Each object is counted under the first reason that applies, so a nested,
                // inactive creature counts only as nested.
                if (o.Nested) { strip.Nested++; continue; }
                if (!o.Active) { strip.Inactive++; continue; }
                if (o.Y > InteriorHeight) { strip.Interior++; continue; }
                if (o.Creature) { strip.Creatures++; continue; }
                if (o.Spawner) { strip.Spawners++; continue; }
                if (o.GroundChanger) { strip.GroundChangers++; continue; }
                if (!o.Known) { strip.Unknown++; continue; }
                // A zero, negative, NaN or infinite scale becomes 1; the one scale is applied to
                // all three axes.
                var scale = o.Scale > 0 && !float.IsNaN(o.Scale) && !float.IsInfinity(o.Scale) ? o.Scale : 1f;
                f.Pieces.Add(new ZaltaVel.Logic.Layouts47.BlueprintPiece47
                {
                    Name = prefab,
                    PosX = o.X, PosY = o.Y, PosZ = o.Z, Rot = o.Rot.Normalized(),
                    ScaleX = scale, ScaleY = scale, ScaleZ = scale
                });
                strip.Kept++;
            }
            return f;
        }

        /// <summary>Modelled (with each piece's own scale), what survives the collapse, and the short judgement.</summary>
        public static RuntimeCheck96 Check(string key, ZaltaVel.Logic.Layouts47.BlueprintFile47 bp, CollapseMaterials93 materials = null)
        {
            var c = new RuntimeCheck96 { Key = key ?? "" };
            if (bp == null) { c.Found = false; return c; }
            c.Found = true;
            var pieces = Collapse93.FromBlueprint(bp.Pieces);
            c.Pieces = pieces.Count;
            // With nothing to model the check stays Found with zero counts, and Line reports "no
            // pieces".
            if (pieces.Count == 0) return c;
            // P-VAMP-98: judged on the stored terrain design, with the pad at the building's own footing height.
            var terrain = DesignGround96.Mods(bp.TerrainLines);
            var r = VillageGround98.Run(pieces, terrain, VillageGround98.PadYOf(bp.Pieces), materials);
            // Ignored pieces are not counted as modelled, so Modelled can be less than Pieces.
            c.Modelled = r.Pieces.Count(p => p.Kind != CollapseKind93.Ignored);
            c.FallCount = r.FallCount;
            c.RedCount = r.RedCount;
            c.Verdict = r.Verdict;
            c.Words = r.Words(3);
            c.Materials = r.Materials;
            c.Ground = VillageGround98.Words(r);
            // The judgement without the P-VAMP-98 ground, recorded when it differs.
            var before = Collapse93.RunDesign(pieces, terrain, materials).Words(0);
            if (before != r.Words(0)) c.Before = before;
            return c;
        }
    }

    public sealed class RuntimeCheck96
    {
        public string Key = "", Words = "", Materials = "", Ground = "", Before = "";
        public bool Found;
        public int Pieces, Modelled, FallCount, RedCount;
        public CollapseVerdict93 Verdict;
        /// <summary>
        /// Only falling pieces refuse a building; a building that only turns red is still used.
        /// </summary>
        public bool Collapses { get { return Found && FallCount > 0; } }

        public string Line()
        {
            if (!Found) return Key + ": not found in this game (not installed, or no such location); villages skip it";
            if (Pieces == 0) return Key + ": no pieces; villages skip it";
            var m = Modelled.ToString(CultureInfo.InvariantCulture) + " of " + Pieces.ToString(CultureInfo.InvariantCulture) + " pieces in the model";
            if (Collapses) return Key + ": " + RuntimeBuildings96.CollapseWords(FallCount) + ", " + m + "; refused, villages skip it";
            if (Verdict == CollapseVerdict93.TurnsRed) return Key + ": turns red (" + RedCount.ToString(CultureInfo.InvariantCulture) + " pieces), nothing falls, " + m + "; used";
            return Key + ": OK, " + m + "; used";
        }

        public string LogLine()
        {
            var s = Line();
            if (Ground.Length > 0) s = s + "; judged on " + Ground;
            return Before.Length > 0 ? s + "; before P-VAMP-98 (flat ground at its lowest footing): " + Before : s;
        }
    }

    /// <summary>The check's outcome table, for the refusals and the summary.</summary>
    public sealed class RuntimeChecks96
    {
        public static RuntimeChecks96 Current = new RuntimeChecks96();
        private readonly Dictionary<string, RuntimeCheck96> _map = new Dictionary<string, RuntimeCheck96>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _order = new List<string>();
        public bool Done;
        public int Count { get { return _map.Count; } }

        /// <summary>
        /// The first Set of a key fixes its place in All(); a later Set replaces the entry but
        /// keeps that place. Keys compare case-insensitively; a null check or an empty key is
        /// ignored.
        /// </summary>
        public void Set(RuntimeCheck96 r) { if (r == null || string.IsNullOrEmpty(r.Key)) return; if (!_map.ContainsKey(r.Key)) _order.Add(r.Key); _map[r.Key] = r; }
        public RuntimeCheck96 Get(string key) { RuntimeCheck96 r; return key != null && _map.TryGetValue(key, out r) ? r : null; }
        public IEnumerable<RuntimeCheck96> All() { return _order.Select(k => _map[k]); }

        /// <summary>When set and true for a building's key, its collapse refusal is dropped.</summary>
        public static Func<string, bool> Overruled;

        /// <summary>The refusal (the count of pieces that fall) when a runtime building was found to collapse; null otherwise,
        /// when overruled, or when <see cref="CollapseOverrule96"/> covers it.</summary>
        public static string Refusal(BuildingInfo81 b, RuntimeChecks96 checks = null)
        {
            // Non-runtime, unchecked and non-collapsing buildings return null before any overrule
            // is consulted.
            if (b == null || !RuntimeBuildings96.IsRuntime(b.Source)) return null;
            var r = (checks ?? Current).Get(b.Key);
            if (r == null || !r.Collapses) return null;
            var over = Overruled;
            if (over != null && over(b.Key)) return null;
            if (CollapseOverrule96.Covers(b, null)) return null;
            return RuntimeBuildings96.CollapseWords(r.FallCount);
        }

        public string Summary(Approvals94 approvals = null)
        {
            var a = approvals ?? Approvals94.Current;
            var all = All().ToList();
            // Red counts only found buildings that do not collapse, so no building is counted both
            // as collapsing and as red.
            int yes = all.Count(r => r.Collapses), red = all.Count(r => r.Found && !r.Collapses && r.Verdict == CollapseVerdict93.TurnsRed), missing = all.Count(r => !r.Found);
            // A key with no approval entry counts as neither yes nor no; the not-reviewed figure
            // is the total minus both.
            var refused = all.Where(r => a.Find(r.Key) != null && !a.Find(r.Key).Yes).Select(r => r.Key).ToList();
            int approved = all.Count(r => { var q = a.Find(r.Key); return q != null && q.Yes; });
            return "Runtime buildings (P-VAMP-96): " + all.Count + " checked in the game at start-up: " + yes + " would collapse (refused), " +
                red + " turn red (used), " + missing + " not found; Dana's review: " + approved + " yes, " + refused.Count +
                " no" + (refused.Count > 0 ? " (refused: " + string.Join(", ", refused.ToArray()) + ")" : "") +
                ", " + (all.Count - approved - refused.Count) + " not reviewed (used until Dana says no).";
        }
    }
}
