using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Settlements43
{
    /// 53.4 (L5.5.4) — bounded, per-place village history: taken, freed, raided, rebuilt, upgraded.
    ///
    ///   - A line is a day stamp, a whitelisted token, and up to four short cleaned args.  There is no
    ///     free text: a token that does not carry the history prefix never renders.
    ///   - Cap: 30 lines, oldest off the end.
    public static class SettlementHistory53_4
    {
        public const string Key = "vg_l534_history";
        public const string RpcRead = "VG_L534HistoryRead";
        public const string RpcAnswer = "VG_L534History";

        /// 30 lines is the whole memory; older lines are dropped.
        public const int MaxLines = 30;
        /// The most characters one argument keeps.
        public const int MaxArgChars = 48;
        /// <summary>
        /// Args past the fourth are dropped on Decode, Append and Encode alike.
        /// </summary>
        public const int MaxArgs = 4;

        /// A reader must stand inside this distance of the board.
        public const float ReadDistance = 8f;
        public const float ReadCooldownSeconds = 1f;

        /// <summary>
        /// The trailing underscore is part of the prefix, and IsHistoryToken also needs at least
        /// one character after it.
        /// </summary>
        public const string TokenPrefix = "$vg_l534_hist_";
        // The history book — every line a village can keep (B09-13).
        public const string TokTaken = TokenPrefix + "taken";
        public const string TokFreed = TokenPrefix + "freed";
        public const string TokFreedBy = TokenPrefix + "freed_by";
        public const string TokRaided = TokenPrefix + "raided";
        public const string TokAttacked = TokenPrefix + "attacked";
        public const string TokPeopleBack = TokenPrefix + "people_back";
        public const string TokFled = TokenPrefix + "fled";
        public const string TokScattered = TokenPrefix + "scattered";
        public const string TokRefugeeCame = TokenPrefix + "refugee_came";
        public const string TokDelivered = TokenPrefix + "delivered";
        public const string TokRuined = TokenPrefix + "ruined";
        public const string TokRebuilt = TokenPrefix + "rebuilt";
        public const string TokRepaired = TokenPrefix + "repaired";
        public const string TokUpgradePosted = TokenPrefix + "upgrade_posted";
        public const string TokUpgradeDelivered = TokenPrefix + "upgrade_delivered";
        public const string TokUpgraded = TokenPrefix + "upgraded";
        public const string TokAnnexBuilt = TokenPrefix + "annex_built";

        /// <summary>
        /// These interface tokens lack the "_hist_" part of the prefix, so IsHistoryToken rejects
        /// them and they can never be stored as a history line.
        /// </summary>
        public const string TokLine = "$vg_l534_line";
        public const string TokHead = "$vg_l534_head";
        public const string TokEmpty = "$vg_l534_empty";
        public const string TokButton = "$vg_l534_btn_history";
        public const string TokCmdHead = "$vg_l534_cmd_head";
        public const string TokCmdUsage = "$vg_l534_cmd_usage";
        public const string TokRefusedFar = "$vg_l534_refused_far";
        public const string TokRefusedPlace = "$vg_l534_refused_place";

        public const string CommandWord = "history";

        /// <summary>
        /// Neither separator can occur inside a field: the day is digits, tokens are limited to
        /// a-z, 0-9 and '_', and CleanArg turns both into spaces.
        /// </summary>
        public const char LineSep = '\n';
        public const char FieldSep = '|';

        public static readonly string[] Rpcs = { RpcRead, RpcAnswer };

        /// Every history event token.
        public static readonly string[] EventTokens =
        {
            TokTaken, TokFreed, TokFreedBy, TokRaided, TokAttacked, TokPeopleBack, TokFled, TokScattered,
            TokRefugeeCame, TokDelivered, TokRuined, TokRebuilt, TokRepaired, TokUpgradePosted,
            TokUpgradeDelivered, TokUpgraded, TokAnnexBuilt,
        };

        public static bool IsHistoryToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            // Ordinal match only, and the bare prefix with nothing after it is not a token.
            if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal) || token.Length == TokenPrefix.Length) return false;
            for (int i = TokenPrefix.Length; i < token.Length; i++)
            {
                char c = token[i];
                // Only lower-case ASCII letters, digits and '_' may follow the prefix, so
                // "$vg_l534_hist_Taken" and any token holding a space are refused.
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
            }
            return true;
        }

        /// Turns line breaks and the field separator into spaces, angle brackets into look-alikes, and
        /// drops other control characters.  Truncates.
        public static string CleanArg(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(Math.Min(s.Length, MaxArgChars));
            foreach (char c in s)
            {
                // The cap counts output characters and is checked before each append, and the
                // final Trim can shorten it further: a leading space plus 47 letters comes back as
                // 47 characters.
                if (b.Length >= MaxArgChars) break;
                // A newline or '|' left in an arg would split the stored line or field on the next
                // Decode.
                if (c == '\n' || c == '\r' || c == FieldSep) { b.Append(' '); continue; }
                if (c == '<') { b.Append('‹'); continue; }
                if (c == '>') { b.Append('›'); continue; }
                // This comes after the line-break test, so '\r' and '\n' become spaces while tab
                // and the other control characters vanish.
                if (c < 32) continue;
                b.Append(c);
            }
            return b.ToString().Trim();
        }

        public static List<HistoryLine53> Decode(string stored)
        {
            var lines = new List<HistoryLine53>();
            if (string.IsNullOrEmpty(stored)) return lines;
            foreach (string raw in stored.Split(LineSep))
            {
                if (raw.Length == 0) continue;
                string[] parts = raw.Split(FieldSep);
                // Lines with no token field, or with a negative or non-numeric day, are skipped
                // rather than repaired.
                if (parts.Length < 2 ||
                    !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long day) || day < 0) continue;
                if (!IsHistoryToken(parts[1])) continue;                       // a hand-edited or foreign token never renders
                // parts.Length is at least 2 here, so this is zero to four, and fields after the
                // fourth arg are ignored.
                string[] args = new string[Math.Min(MaxArgs, parts.Length - 2)];
                for (int i = 0; i < args.Length; i++) args[i] = CleanArg(parts[i + 2]);
                lines.Add(new HistoryLine53 { Day = day, Token = parts[1], Args = args });
            }
            while (lines.Count > MaxLines) lines.RemoveAt(0);
            return lines;
        }

        /// Oldest first.  Only the newest MaxLines lines are written, and every arg is cleaned again.
        public static string Encode(IList<HistoryLine53> lines)
        {
            var b = new StringBuilder();
            if (lines == null) return "";
            // Only the last MaxLines entries are looked at, so 35 lines give start 5. Null or
            // bad-token entries in that window are skipped, so fewer than 30 lines can be written.
            int start = Math.Max(0, lines.Count - MaxLines);
            for (int i = start; i < lines.Count; i++)
            {
                HistoryLine53 l = lines[i];
                if (l == null || !IsHistoryToken(l.Token)) continue;
                if (b.Length > 0) b.Append(LineSep);
                // A negative day is written as 0, since Decode would drop a negative one.
                b.Append(Math.Max(0, l.Day).ToString(CultureInfo.InvariantCulture)).Append(FieldSep).Append(l.Token);
                var args = l.Args ?? new string[0];
                for (int j = 0; j < args.Length && j < MaxArgs; j++) b.Append(FieldSep).Append(CleanArg(args[j]));
            }
            return b.ToString();
        }

        /// Appends and re-bounds.  With oncePerDay, the same token and args on the same day are one
        /// line, not ten.
        public static string Append(string stored, long day, string token, string[] args, bool oncePerDay = false)
        {
            List<HistoryLine53> lines = Decode(stored);
            // A bad token still returns the stored text decoded and re-encoded, so it comes back
            // cleaned and bounded.
            if (!IsHistoryToken(token)) return Encode(lines);
            // Args are cleaned before the duplicate test, so Same compares what would actually be
            // stored.
            var line = new HistoryLine53 { Day = Math.Max(0, day), Token = token, Args = Clean(args) };
            // Any earlier line with the same day, token and args counts as a duplicate, not only
            // the newest.
            if (oncePerDay && lines.Exists(l => Same(l, line))) return Encode(lines);
            lines.Add(line);
            while (lines.Count > MaxLines) lines.RemoveAt(0);
            return Encode(lines);
        }

        private static string[] Clean(string[] args)
        {
            if (args == null) return new string[0];
            string[] outArr = new string[Math.Min(MaxArgs, args.Length)];
            for (int i = 0; i < outArr.Length; i++) outArr[i] = CleanArg(args[i]);
            return outArr;
        }

        private static bool Same(HistoryLine53 a, HistoryLine53 b)
        {
            // Args is never null on either side, because Decode and Clean always build arrays;
            // string != compares ordinally.
            if (a.Day != b.Day || a.Token != b.Token || a.Args.Length != b.Args.Length) return false;
            for (int i = 0; i < a.Args.Length; i++) if (a.Args[i] != b.Args[i]) return false;
            return true;
        }

        /// A line as the board prints it: the day stamp and the event's localized text.
        public static string Render(HistoryLine53 l)
        {
            var args = new object[l.Args.Length];
            for (int i = 0; i < args.Length; i++) args[i] = l.Args[i];
            return VgLang.T(TokLine, l.Day.ToString(CultureInfo.InvariantCulture), VgLang.T(l.Token, args));
        }

        /// The whole page as one string, rows separated by "\n".
        public static string RenderAll(string stored)
        {
            List<HistoryLine53> lines = Decode(stored);
            // An empty history, or one where every line is invalid, yields the empty-page token.
            if (lines.Count == 0) return TokEmpty;
            string[] outLines = new string[lines.Count];
            for (int i = 0; i < lines.Count; i++) outLines[i] = Render(lines[i]);
            return VgLang.Join("\n", outLines);
        }

        /// "vg history [n]" — n is 0 when omitted and -1 when unusable.  Returns false for a line the
        /// ZaltaVel dispatcher should treat as not-mine.
        public static bool ParseCommand(string[] a, out int n)
        {
            n = 0;
            // a[0] is not checked here, and the word after it matches case-insensitively.
            if (a == null || a.Length < 2 || !string.Equals(a[1], CommandWord, StringComparison.OrdinalIgnoreCase)) return false;
            if (a.Length == 2) return true;                                    // "vg history"
            // "vg history 5" gives n = 5, while "vg history 0", "vg history x" and "vg history 5
            // 6" all give -1 yet still return true, so the caller owns the usage reply.
            if (a.Length > 3 || !int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 1) { n = -1; return true; }
            return true;
        }

        /// The pure part of the read gate: is the asker not hammering buttons, do the board and the
        /// village still exist, and is the asker close enough.
        public static HistoryVerdict53 CheckRead(bool boardExists, bool placeFound, float readerDistance, bool cooldownOk)
        {
            // Cooldown is tested first, so a busy asker gets Busy even when also too far or the
            // board is gone.
            if (!cooldownOk) return HistoryVerdict53.Busy;
            if (!boardExists) return HistoryVerdict53.NoBoard;
            if (!placeFound) return HistoryVerdict53.NoPlace;
            // NaN compares false with everything, so it has to be refused explicitly; a distance
            // of exactly 8 still passes.
            if (float.IsNaN(readerDistance) || readerDistance > ReadDistance) return HistoryVerdict53.TooFar;
            return HistoryVerdict53.Ok;
        }

        public static string RefusalToken(HistoryVerdict53 v)
        {
            switch (v)
            {
                case HistoryVerdict53.NoBoard:
                case HistoryVerdict53.NoPlace:
                    return TokRefusedPlace;
                case HistoryVerdict53.TooFar:
                    return TokRefusedFar;
                // Busy and Ok carry no refusal text, and the empty string means nothing is shown.
                default:
                    return "";
            }
        }

        /// An answer is only believed from the server's own connection; a sender id of 0 is never
        /// accepted.
        public static bool AcceptAnswer(long sender, long serverPeer)
        {
            // With a serverPeer of 0, no answer is ever accepted.
            return sender != 0 && sender == serverPeer;
        }
    }
}
