/*
 * Defines the fixed catalogue of codex pages and the lookups over it. The static constructor
 * builds Defs once, and its order is the order every list result follows. Get, IsPage and MayHave
 * find a page by exact id, and PagesFor lists the page ids a trigger unlocks. TriggerOf maps a
 * feat kind to a trigger, so chaining TriggerOf and PagesFor turns an earned feat into page ids.
 * Vampire-only pages are withheld from non-vampires by both PagesFor and MayHave. ParseCsv and
 * ToCsv convert the saved comma-separated form into a deduplicated list of known ids in Defs
 * order, and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Codex67
{
    // One codex page: a title, a text body, an optional tips line, and the triggers that earn it.
    public sealed class CodexPageDef67
    {
        /// <summary>
        /// Get compares this with ordinal string equality, so "Hunters" would not find "hunters".
        /// </summary>
        public string Id = "";
        public string TitleToken = "";
        public string TextToken = "";
        public string TipsToken = "";

        /// <summary>
        /// A page left with the empty default is never returned by PagesFor, though Get and MayHave
        /// still find it.
        /// </summary>
        public CodexTrigger67[] Triggers = new CodexTrigger67[0];
        /// <summary>
        /// When true, PagesFor and MayHave hide the page from non-vampires.
        /// </summary>
        public bool VampireOnly;

        // The page's body in order: the text, then the tips line if there is one.
        public IList<string> BodyTokens()
        {
            // The cast gives both branches of the conditional the same type. A new list is built
            // on each call. Torpor yields its text then "$vg_l92_torpor_jars", while Vampires
            // yields only its text.
            return string.IsNullOrEmpty(TipsToken)
                ? (IList<string>)new List<string> { TextToken }
                : new List<string> { TextToken, TipsToken };
        }
    }

    // The pages this mod adds to the codex.
    public static class Codex67Pages
    {
        /// <summary>
        /// Only the static constructor assigns this array; the page objects in it still have
        /// writable fields.
        /// </summary>
        public static readonly CodexPageDef67[] Defs;

        public static CodexPageDef67 Get(string id)
        {
            // A null id returns null without scanning; otherwise the first page with an equal Id
            // wins.
            return id == null ? null : Defs.FirstOrDefault(d => d.Id == id);
        }

        public static bool IsPage(string id) { return Get(id) != null; }

        public static IList<string> PagesFor(CodexTrigger67 trigger, bool isVampire)
        {
            // Example: Stake gives ["hunters"]; RevealFound gives ["reveals", "races"]; Vampire
            // with isVampire false gives an empty list.
            return Defs
                .Where(d => Array.IndexOf(d.Triggers, trigger) >= 0 && (!d.VampireOnly || isVampire))
                .Select(d => d.Id).ToList();
        }

        // Whether this character may read the page.
        public static bool MayHave(string id, bool isVampire)
        {
            var d = Get(id);
            return d != null && (!d.VampireOnly || isVampire);
        }

        // Which trigger an earned feat calls, if any.
        public static CodexTrigger67? TriggerOf(FeatKind67 kind)
        {
            // Several feats share one trigger, as with the three Bloodreavers cases; any kind not
            // listed, such as SeatHour or the codex feats, returns null and unlocks no page.
            switch (kind)
            {
                case FeatKind67.StakeLanded:        return CodexTrigger67.Stake;
                case FeatKind67.BloodMoonSurvived:  return CodexTrigger67.BloodMoon;
                case FeatKind67.SeasonPoints:       return CodexTrigger67.SeasonPoints;
                case FeatKind67.RankReached:        return CodexTrigger67.RankReached;
                case FeatKind67.RaidBeaten:
                case FeatKind67.CampFreed:
                case FeatKind67.CaptiveRescued:     return CodexTrigger67.Bloodreavers;
                case FeatKind67.RevealedDrivenOff:  return CodexTrigger67.DrivenOff;
                case FeatKind67.BloodHunt:
                case FeatKind67.BloodHuntStarted:   return CodexTrigger67.BloodHunt;
                default: return null;
            }
        }

        // The persisted shape ("hunters,reveals") - parsed against the real page ids,
        // so an unknown id is dropped and the order follows Defs.
        public static List<string> ParseCsv(string csv)
        {
            var chosen = new HashSet<string>(StringComparer.Ordinal);
            // A null csv becomes "", which splits into one empty part that IsPage rejects.
            foreach (var part in (csv ?? "").Split(','))
            {
                // Trimming allows spaces around commas, but case is kept, so "Hunters" is dropped.
                var id = part.Trim();
                // The set drops repeats, so each id appears at most once.
                if (IsPage(id)) chosen.Add(id);
            }
            // Example: " reveals,hunters,bogus,hunters" gives ["hunters", "reveals"], since
            // hunters comes first in Defs.
            return Defs.Where(d => chosen.Contains(d.Id)).Select(d => d.Id).ToList();
        }

        /// <summary>
        /// Routing through ParseCsv means the output drops unknown and repeated ids and follows
        /// Defs order; null ids gives "".
        /// </summary>
        public static string ToCsv(IEnumerable<string> ids) { return string.Join(",", ParseCsv(string.Join(",", ids ?? new string[0]))); }

        static Codex67Pages()
        {
            // The Ancestors trigger unlocks both dvergar and kings.
            Defs = new[]
            {
                new CodexPageDef67
                {
                    Id = CodexPages67.Vampires,
                    TitleToken = "$vg_l67codex_page_vampires_title", TextToken = "$vg_l67codex_page_vampires_text",
                    VampireOnly = true, Triggers = new[] { CodexTrigger67.Vampire },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Gifts,
                    TitleToken = "$vg_l67codex_page_gifts_title", TextToken = "$vg_l67codex_page_gifts_text",
                    VampireOnly = true, Triggers = new[] { CodexTrigger67.Vampire },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Torpor,
                    TitleToken = "$vg_l67codex_page_torpor_title", TextToken = "$vg_l67codex_page_torpor_text",
                    VampireOnly = true, Triggers = new[] { CodexTrigger67.Vampire },
                    TipsToken = "$vg_l92_torpor_jars",
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Hunters,
                    TitleToken = "$vg_l67codex_page_hunters_title", TextToken = "$vg_l67codex_page_hunters_text",
                    Triggers = new[] { CodexTrigger67.RevealedSeen, CodexTrigger67.Stake, CodexTrigger67.BloodMoon, CodexTrigger67.DrivenOff },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Reveals,
                    TitleToken = "$vg_l67codex_page_reveals_title", TextToken = "$vg_l67codex_page_reveals_text",
                    Triggers = new[] { CodexTrigger67.RevealFound },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Races,
                    TitleToken = "$vg_l67codex_page_races_title", TextToken = "$vg_l67codex_page_races_text",
                    Triggers = new[] { CodexTrigger67.RevealFound },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Settlements,
                    TitleToken = "$vg_l67codex_page_settlements_title", TextToken = "$vg_l67codex_page_settlements_text",
                    Triggers = new[] { CodexTrigger67.SettlementVisited },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Bloodreavers,
                    TitleToken = "$vg_l67codex_page_bloodreavers_title", TextToken = "$vg_l67codex_page_bloodreavers_text",
                    TipsToken = "$vg_l85texts_bloodreavers_tips",
                    Triggers = new[] { CodexTrigger67.Bloodreavers },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Seasons,
                    TitleToken = "$vg_l67codex_page_seasons_title", TextToken = "$vg_l67codex_page_seasons_text",
                    Triggers = new[] { CodexTrigger67.SeasonPoints, CodexTrigger67.RankReached },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.BloodHunts,
                    TitleToken = "$vg_l67codex_page_bloodhunts_title", TextToken = "$vg_l67codex_page_bloodhunts_text",
                    Triggers = new[] { CodexTrigger67.BloodHunt },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Dvergar,
                    TitleToken = "$vg_p100_codex_dvergar_title", TextToken = "$vg_p100_codex_dvergar_text",
                    Triggers = new[] { CodexTrigger67.Ancestors },
                },
                new CodexPageDef67
                {
                    Id = CodexPages67.Kings,
                    TitleToken = "$vg_p100_codex_kings_title", TextToken = "$vg_p100_codex_kings_text",
                    Triggers = new[] { CodexTrigger67.Ancestors },
                },
            };
        }
    }
}
