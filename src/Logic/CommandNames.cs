using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Descriptor for a command whose first argument is a player name.
    /// </summary>
    public sealed class CommandNameSpec
    {
        public readonly string Command;
        public readonly NameTerminator Terminator;
        public readonly string[] Keywords;

        public CommandNameSpec(string command, NameTerminator terminator, params string[] keywords)
        {
            Command = command;
            Terminator = terminator;
            // A null keyword list becomes empty, so a Keyword spec without keywords never
            // terminates and always parses as MissingArgument.
            Keywords = keywords ?? new string[0];
        }
    }

    /// <summary>Parsing for the player-name commands.</summary>
    public static class CommandNames
    {
        // One descriptor per command family, so the querying handler and the
        // applying handler scan with the same grammar.
        public static readonly CommandNameSpec Set = new CommandNameSpec("set", NameTerminator.Integer);
        public static readonly CommandNameSpec Seat = new CommandNameSpec("seat", NameTerminator.SeatId);
        public static readonly CommandNameSpec Inactive = new CommandNameSpec("inactive", NameTerminator.Number);
        public static readonly CommandNameSpec Embrace = new CommandNameSpec("embrace", NameTerminator.Integer);
        public static readonly CommandNameSpec Expose = new CommandNameSpec("expose", NameTerminator.Keyword, "garlic", "holy");
        public static readonly CommandNameSpec Clan = new CommandNameSpec("clan", NameTerminator.Keyword, VampireClans24.AllIds);
        // No trailing argument, so nothing to terminate: the name runs to the end.
        public static readonly CommandNameSpec Stake = new CommandNameSpec("stake", NameTerminator.None);
        public static readonly CommandNameSpec Cure = new CommandNameSpec("cure", NameTerminator.None);
        public static readonly CommandNameSpec Lineage = new CommandNameSpec("lineage", NameTerminator.None);
        public static readonly CommandNameSpec Bonds = new CommandNameSpec("bonds", NameTerminator.None);

        public static readonly CommandNameSpec Race = new CommandNameSpec("race", NameTerminator.Keyword, RaceRules.CommandKeywords());
        public static readonly CommandNameSpec Debug = new CommandNameSpec("debug", NameTerminator.None);

        /// <summary>
        /// Race and Debug are left out of this array; Spec still finds them through its separate
        /// checks after the loop.
        /// </summary>
        public static readonly CommandNameSpec[] All =
        {
            Set, Seat, Inactive, Embrace, Expose, Clan, Stake, Cure, Lineage, Bonds,
        };

        /// <summary>
        /// Case-insensitive lookup; null, empty or unknown subcommands give null.
        /// </summary>
        public static CommandNameSpec Spec(string subcommand)
        {
            if (string.IsNullOrEmpty(subcommand)) return null;
            for (int i = 0; i < All.Length; i++)
            {
                if (string.Equals(All[i].Command, subcommand, StringComparison.OrdinalIgnoreCase)) return All[i];
            }
            if (string.Equals(Race.Command, subcommand, StringComparison.OrdinalIgnoreCase)) return Race;
            if (string.Equals(Debug.Command, subcommand, StringComparison.OrdinalIgnoreCase)) return Debug;
            return null;
        }

        /// <summary>
        /// args[1] is the joined name; rest is what followed it and still
        /// resolves against args[0]. <paramref name="seatExists"/> is consulted
        /// only for the SeatId terminator, so the grammar stays free of
        /// VgSeats. No trailing name at all is NoName, not MissingArgument:
        /// the caller means the sender themselves, and must not require that.
        /// </summary>
        public static NameParseResult Parse(string[] args, CommandNameSpec spec, Func<string, bool> seatExists,
            out string name, out string[] rest)
        {
            name = "";
            rest = new string[0];
            if (spec == null) throw new ArgumentNullException("spec");
            // args[0] is the subcommand itself, so the name begins at args[1]; an empty args[1]
            // also counts as NoName.
            if (args == null || args.Length < 2 || string.IsNullOrEmpty(args[1])) return NameParseResult.NoName;

            // With no terminator the name takes every word to the end and rest stays empty.
            int terminatorIndex = args.Length;
            if (spec.Terminator != NameTerminator.None)
            {
                terminatorIndex = -1;
                // The scan starts at 2, so the name keeps at least one word even when args[1]
                // itself would terminate, such as a player named "42".
                for (int i = 2; i < args.Length; i++)
                {
                    // The first match wins, so a numeric word inside a name ends it early: "set
                    // Agent 47 10" gives name "Agent" and rest {"47", "10"}.
                    if (Terminates(args[i], spec, seatExists)) { terminatorIndex = i; break; }
                }
                if (terminatorIndex < 0) return NameParseResult.MissingArgument;
            }

            // Joins terminatorIndex - 1 words from args[1]; the terminating word itself becomes
            // rest[0].
            name = string.Join(" ", args, 1, terminatorIndex - 1);
            rest = new string[args.Length - terminatorIndex];
            Array.Copy(args, terminatorIndex, rest, 0, rest.Length);
            return NameParseResult.Ok;
        }

        public static bool Terminates(string word, CommandNameSpec spec, Func<string, bool> seatExists)
        {
            if (string.IsNullOrEmpty(word) || spec == null) return false;
            switch (spec.Terminator)
            {
                case NameTerminator.Integer: return IsInteger(word);
                case NameTerminator.Number: return IsNumber(word);
                case NameTerminator.Keyword: return IsKeyword(word, spec.Keywords);
                // Without a lookup no word is a seat, so a SeatId command then parses as
                // MissingArgument.
                case NameTerminator.SeatId: return seatExists != null && seatExists(word);
                default: return false;
            }
        }

        public static bool IsInteger(string word)
        {
            int ignored;
            // The invariant culture keeps the result independent of the player's locale; values
            // outside the int range fail, so "99999999999" stays part of the name.
            return int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out ignored);
        }

        public static bool IsNumber(string word)
        {
            double ignored;
            // Only '.' is a decimal point here and thousands separators are rejected, so "1,5" is
            // not a number; "NaN" and "Infinity" are.
            return double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out ignored);
        }

        public static bool IsKeyword(string word, IEnumerable<string> keywords)
        {
            if (string.IsNullOrEmpty(word) || keywords == null) return false;
            foreach (string keyword in keywords)
            {
                if (string.Equals(keyword, word, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The reply when a typed name did not resolve to exactly one player:
        /// "no player named X" for zero candidates, the disambiguation list for
        /// several. Null for a single candidate, which the caller acts on.
        /// </summary>
        public static string LookupReply(string name, IReadOnlyList<PlayerRecord> candidates)
        {
            if (candidates != null && candidates.Count == 1) return null;
            if (candidates == null || candidates.Count == 0) return VgLang.T("$vg_cmd_reg_no_player_named", name);

            // A candidate without a cached name is listed by its id.
            List<string> names = new List<string>(candidates.Count);
            // Names are sorted case-insensitively so the list reads the same whatever order the
            // candidates came in.
            foreach (PlayerRecord r in candidates) names.Add(r.Name ?? r.PlayerId.ToString(CultureInfo.InvariantCulture));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return VgLang.T("$vg_cmd_reg_ambiguous_name", name, string.Join(", ", names));
        }

        /// <summary>
        /// A multi-word player name can swallow the first argument of a command
        /// when the typed name is only its first part. True when the matched
        /// name starts with the typed name followed by the first remaining word.
        /// </summary>
        public static bool PrefixSwallowedArgument(string typedName, string[] rest, string matchedName)
        {
            if (string.IsNullOrEmpty(typedName) || string.IsNullOrEmpty(matchedName) || rest == null || rest.Length == 0 || string.IsNullOrEmpty(rest[0])) return false;
            // An exact match, ignoring case and outer spaces, means no word was swallowed.
            if (string.Equals(typedName.Trim(), matchedName.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            // "Agent 47 10" parsed as name "Agent" and rest {"47", "10"}; when it resolves to
            // "Agent 47", this prefix holds.
            return matchedName.Trim().StartsWith(typedName.Trim() + " " + rest[0],
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The recovery both "set" handlers would otherwise duplicate: None when
        /// the name needs no recovery, MissingArgument when the swallowed word
        /// left no value, Resolved once the value sits in <paramref name="rest"/>.
        /// </summary>
        public static SwallowResult ResolveSwallowed(string typedName, ref string[] rest, string matchedName)
        {
            if (!PrefixSwallowedArgument(typedName, rest, matchedName)) return SwallowResult.None;
            // "set Agent 47" leaves rest as just {"47"}; dropping it would leave no value.
            if (rest.Length < 2) return SwallowResult.MissingArgument;
            string[] moved = new string[rest.Length - 1];
            Array.Copy(rest, 1, moved, 0, moved.Length);
            rest = moved;
            return SwallowResult.Resolved;
        }
    }

    /// <summary>
    /// Composing player-facing text from packed pieces. A player-entered part
    /// containing '$' is packed first, so it is shown as typed rather than
    /// resolved as a translatable fragment.
    /// </summary>
    public static class LangParts
    {
        public static string Own(string part)
        {
            // Empty, already packed and '$'-free parts pass through unchanged; null becomes "".
            if (string.IsNullOrEmpty(part) || VgLang.IsPacked(part) || part.IndexOf('$') < 0) return part ?? "";
            // Packing under a bare "{0}" template puts the '$' into an argument instead of the
            // template.
            return VgLang.T("{0}", part);
        }

        public static string Concat(params string[] parts)
        {
            if (parts == null) return "";
            string[] owned = new string[parts.Length];
            // Each part is packed on its own before joining, so a '$' in one part cannot combine
            // with text from a neighbouring part.
            for (int i = 0; i < parts.Length; i++) owned[i] = Own(parts[i]);
            return VgLang.Concat(owned);
        }
    }
}
