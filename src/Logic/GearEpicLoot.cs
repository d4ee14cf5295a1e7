/*
 * Builds a table of seven faction effects, four vampire resistances and three hunter effects, from
 * per-rarity value strings. It writes each definition out as loot json and marks tooltip lines
 * whose effect the viewer's side cannot activate. Build parses each default string first and
 * passes that result to ParseValues as the fallback for the configured string, so a rarity the
 * config omits or misstates keeps its default. Json, Find and RewriteTooltip all read the list
 * Build returns. Value arrays are indexed like GearIds.EpicLootRarities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// One rarity's roll range, with Increment as the step; ParseValues always stores it with Min
    /// no greater than Max.
    /// </summary>
    public struct EffectRange
    {
        public float Min, Max, Increment;
        public EffectRange(float min, float max, float inc) { Min = min; Max = max; Increment = inc; }
    }

    // One shared pure table of the faction effects. Display text and description are
    // localization tokens derived from the effect type.
    public sealed class GearEffectDef { public string Type = ""; public GearSide Side; public string DisplayToken => "$vg_me_" + Type.Substring(3).ToLowerInvariant() + "_display"; public string DescToken => "$vg_me_" + Type.Substring(3).ToLowerInvariant() + "_desc"; public EffectRange[] Values = new EffectRange[6]; }

    public static class GearEpicLoot
    {
        /// <summary>
        /// Shared by all four resistance effects; "Magic=2-4/1" reads as Min 2, Max 4, Increment 1.
        /// </summary>
        public const string ResistValuesDefault = "Magic=2-4/1, Rare=3-6/1, Epic=4-8/1, Legendary=6-10/1, Mythic=8-12/1, Ancient=10-15/1";
        public const string VsVampireValuesDefault = "Magic=3-6/1, Rare=5-8/1, Epic=7-11/1, Legendary=9-14/1, Mythic=12-18/1, Ancient=15-25/1";
        public const string SilverStrikeValuesDefault = "Magic=10-20/5, Rare=15-25/5, Epic=20-35/5, Legendary=30-45/5, Mythic=40-60/5, Ancient=50-75/5";
        public const string HolyWardValuesDefault = "Magic=5-10/1, Rare=8-13/1, Epic=10-16/1, Legendary=13-20/1, Mythic=16-25/1, Ancient=20-30/1";
        /// <summary>
        /// Notes appended to inactive tooltip lines, passed through RewriteTooltip's resolve when
        /// one is given.
        /// </summary>
        public const string InactiveForVampires = "$vg_ui_el_inactivevampires";
        public const string InactiveForHumans = "$vg_ui_el_inactivehumans";
        public const string InactiveColor = "#808080";

        public static List<GearEffectDef> Build(string sunValues, string garlicValues, string silverValues, string holyValues,
            string vsVampireValues, string silverStrikeValues, string holyWardValues, List<string> errors = null)
        {
            // The fallback is parsed with no error list, so only problems in the configured text
            // are reported.
            GearEffectDef D(string type, GearSide side, string values, string fallback)
                => new GearEffectDef { Type = type, Side = side, Values = ParseValues(values, ParseValues(fallback, null, null), errors) };
            return new List<GearEffectDef>
            {
                D("VG_SunResist", GearSide.Vampire, sunValues, ResistValuesDefault),
                D("VG_GarlicResist", GearSide.Vampire, garlicValues, ResistValuesDefault),
                D("VG_SilverResist", GearSide.Vampire, silverValues, ResistValuesDefault),
                D("VG_HolyResist", GearSide.Vampire, holyValues, ResistValuesDefault),
                D("VG_BonusVsVampires", GearSide.Hunter, vsVampireValues, VsVampireValuesDefault),
                D("VG_SilverStrike", GearSide.Hunter, silverStrikeValues, SilverStrikeValuesDefault),
                D("VG_HolyWard", GearSide.Hunter, holyWardValues, HolyWardValuesDefault),
            };
        }

        // "Magic=2-4/1, Rare=5, Epic=10" -- per rarity MinValue-MaxValue[/Increment], Increment defaulting to
        // 1; any rarity not named keeps the fallback's value. Every piece is trimmed, so "Magic=5, Rare = 10"
        // reads in full.
        public static EffectRange[] ParseValues(string text, EffectRange[] fallback, List<string> errors)
        {
            // Each rarity starts from the fallback, or from 0 to 0 with step 1 when the fallback
            // is null or too short.
            var result = new EffectRange[GearIds.EpicLootRarities.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = fallback != null && i < fallback.Length ? fallback[i] : new EffectRange(0, 0, 1);
            if (string.IsNullOrWhiteSpace(text)) return result;
            foreach (string piece in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string part = piece.Trim();
                // A missing '=' or one at index 0 gives no rarity; the name is matched against
                // GearIds.EpicLootRarities ignoring case.
                int eq = part.IndexOf('=');
                int rarity = eq > 0 ? Array.FindIndex(GearIds.EpicLootRarities,
                    x => string.Equals(x, part.Substring(0, eq).Trim(), StringComparison.OrdinalIgnoreCase)) : -1;
                // A rejected piece leaves that rarity at its fallback; a later piece naming the
                // same rarity overwrites an earlier one.
                if (rarity < 0) { errors?.Add($"'{part}' names no rarity ({string.Join("/", GearIds.EpicLootRarities)})"); continue; }
                string range = part.Substring(eq + 1).Trim();
                float inc = 1;
                int slash = range.IndexOf('/');
                if (slash >= 0)
                {
                    // An increment that is zero, negative, unparsable, NaN or infinite rejects the
                    // whole piece.
                    if (!F(range.Substring(slash + 1), out inc) || inc <= 0) { errors?.Add($"'{part}' has a bad increment"); continue; }
                    range = range.Substring(0, slash);
                }
                // The search starts at index 1 so a leading minus stays with Min: "-5" is the
                // single value -5, and "-5-3" is -5 to 3.
                int dash = range.Length > 1 ? range.IndexOf('-', 1) : -1;
                float min, max;
                // A lone number gives Min = Max, so "Rare=5" is 5 to 5 with step 1.
                if (dash < 0) { if (!F(range, out min)) { errors?.Add($"'{part}' is not min-max"); continue; } max = min; }
                else if (!F(range.Substring(0, dash), out min) || !F(range.Substring(dash + 1), out max)) { errors?.Add($"'{part}' is not min-max"); continue; }
                // Reversed bounds are swapped, so "8-4" becomes 4 to 8.
                if (max < min) { float t = min; min = max; max = t; }
                result[rarity] = new EffectRange(min, max, inc);
            }
            return result;
        }
        /// <summary>
        /// Uses the invariant culture, so decimals take '.'.
        /// </summary>
        static bool F(string s, out float v) => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v);

        // The effect's definition as Epic Loot json: type, display and description tokens, requirements
        // and the per-rarity value ranges.
        public static string Json(GearEffectDef d)
        {
            var perRarity = new Dictionary<string, object>();
            // One entry per rarity name, values widened to double for the serializer; d.Values
            // needs at least as many entries as there are rarities, which Build provides.
            for (int i = 0; i < GearIds.EpicLootRarities.Length; i++)
                perRarity[GearIds.EpicLootRarities[i]] = new Dictionary<string, object>
                {
                    ["MinValue"] = (double)d.Values[i].Min,
                    ["MaxValue"] = (double)d.Values[i].Max,
                    ["Increment"] = (double)d.Values[i].Increment,
                };
            // The tokens drop the type's first three characters and lowercase the rest, so
            // VG_HolyWard gives $vg_me_holyward_display and $vg_me_holyward_desc.
            return MiniJson.Serialize(new Dictionary<string, object>
            {
                ["Type"] = d.Type,
                ["DisplayText"] = d.DisplayToken,
                ["Description"] = d.DescToken,
                ["Comment"] = "Blóðætt P-VAMP-19 (" + (d.Side == GearSide.Vampire ? "vampires" : "humans") + " only; values not yet tuned in play)",
                ["Requirements"] = new Dictionary<string, object> { ["NoRoll"] = false, ["ExclusiveSelf"] = true },
                ["ValuesPerRarity"] = perRarity,
                ["SelectionWeight"] = 1d,
                ["CanBeAugmented"] = true,
                ["CanBeDisenchanted"] = true,
            }, false);
        }

        /// <summary>
        /// Returns null for a null list or when no type matches exactly.
        /// </summary>
        public static GearEffectDef Find(IEnumerable<GearEffectDef> defs, string type) => defs?.FirstOrDefault(d => d.Type == type);
        /// <summary>
        /// A vampire effect is active only for vampires, a hunter effect only for non-vampires.
        /// </summary>
        public static bool IsActive(GearSide effectSide, bool isVampire) => effectSide == GearSide.Vampire ? isVampire : !isVampire;

        // Marks every effect line of a tooltip json that the viewer's side cannot activate: the line keeps its
        // text, gains the localized note for the viewer's side and is muted in grey. Returns null when the json
        // cannot be read or nothing changed.
        public static string RewriteTooltip(string json, bool viewerIsVampire, IEnumerable<GearEffectDef> defs,
            Func<string, string> resolve = null)
        {
            if (string.IsNullOrEmpty(json) || defs == null) return null;
            // Without resolve, the raw tokens are both appended and searched for, so the
            // already-noted check still works on unlocalized text.
            string forVampires = resolve != null ? resolve(InactiveForVampires) : InactiveForVampires;
            string forHumans = resolve != null ? resolve(InactiveForHumans) : InactiveForHumans;
            // Types must be unique across defs, since ToDictionary allows one entry per type.
            var sides = defs.ToDictionary(d => d.Type, d => d.Side, StringComparer.Ordinal);
            object root;
            try
            {
                root = MiniJson.Parse(json);
            }
            catch
            {
                return null;
            }
            int changed = 0;
            void Walk(object node)
            {
                if (node is Dictionary<string, object> obj)
                {
                    // A line qualifies only when it has a string EffectType found in defs, a
                    // string Text, and an effect the viewer cannot activate.
                    if (obj.TryGetValue("EffectType", out object type) && type is string t && sides.TryGetValue(t, out GearSide side)
                        && !IsActive(side, viewerIsVampire) && obj.TryGetValue("Text", out object text) && text is string plain)
                    {
                        // A line already carrying either side's note is left as it is.
                        if (plain.IndexOf(forVampires, StringComparison.Ordinal) < 0
                            && plain.IndexOf(forHumans, StringComparison.Ordinal) < 0)
                        {
                            // A vampire viewer gets the for-vampires note on a hunter effect, and
                            // a human viewer gets the other note; the text and note are wrapped in
                            // a color tag for #808080.
                            obj["Text"] = "<color=" + InactiveColor + ">" + plain + " " + (viewerIsVampire ? forVampires : forHumans) + "</color>";
                            changed++;
                        }
                    }
                    // Every value of the object is walked afterwards, so effect lines nested at
                    // any depth are reached.
                    foreach (object child in obj.Values.ToList()) Walk(child);
                }
                else if (node is List<object> list)
                    foreach (object child in list) Walk(child);
            }
            Walk(root);
            // Serialized only after a change; since already-noted lines are skipped, rewriting
            // this output again returns null.
            return changed > 0 ? MiniJson.Serialize(root, false) : null;
        }
    }
}
