using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>Per-language text tokens. The server sends a token plus its arguments in place of text; the client
    /// looks the token up through its own language files and formats there.</summary>
    public static class VgLang
    {
        /// <summary>US. Separates a token from its arguments; cannot occur in an argument: T escapes ESC and US.</summary>
        public const char Sep = '\u001F';
        /// <summary>
        /// Escape marker: ESC becomes ESC '0' and US becomes ESC '1', so an escaped argument never
        /// holds a bare US. Escape and Unescape must use the same pair.
        /// </summary>
        private const char Esc = '\u001E';
        /// <summary>The embedded English language file.</summary>
        public const string EnglishResource = "ZaltaVel.Languages.English.json";
        /// <summary>Folder holding one .json file per language (language = file name).</summary>
        public const string FolderName = "Languages";
        /// <summary>Source language and the fallback for missing keys.</summary>
        public const string English = "English";
        /// <summary>Prefix of the mod's own language tokens.</summary>
        public const string TokenPrefix = "$vg_";

        /// <summary>Text for a server-to-client packet: token+US+escaped(arg1)+US+escaped(arg2)...
        /// ESC and US inside an argument are escaped.
        /// No arguments: the plain token, which the receiver then looks up like any other "$key".</summary>
        public static string T(string token, params object[] args)
        {
            // With no arguments no separator is added, so the result is plain text and is
            // localized whole on receipt.
            if (args == null || args.Length == 0) return token ?? "";
            StringBuilder sb = new StringBuilder(token ?? "");
            foreach (object a in args)
            {
                // Null becomes empty. Other non-string values are converted with the sending
                // side's current culture, so numbers arrive already formatted as text.
                string s = a == null ? "" : (a as string ?? Convert.ToString(a, CultureInfo.CurrentCulture));
                sb.Append(Sep).Append(Escape(s));
            }
            return sb.ToString();
        }

        /// Packs the parts as the template '{0}{1}...' with the parts as its arguments.
        public static string Concat(params string[] parts)
        {
            // A single part is returned unpacked, so the receiver localizes it as plain text.
            // Example: Concat("a", "b") packs the template "{0}{1}" with arguments "a" and "b".
            if (parts == null || parts.Length == 0) return "";
            if (parts.Length == 1) return parts[0] ?? "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parts.Length; i++) sb.Append('{').Append(i.ToString(CultureInfo.InvariantCulture)).Append('}');
            return T(sb.ToString(), parts);
        }
        /// <summary>Packs the parts joined by a literal separator ("a, b").</summary>
        public static string Join(string separator, IEnumerable<string> parts)
        {
            List<string> list = new List<string>();
            if (parts != null) foreach (string s in parts) list.Add(s);
            if (list.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                // Braces in the separator are doubled so string.Format prints them literally.
                // Example: Join(", ", [x, y]) packs the template "{0}, {1}".
                if (i > 0) sb.Append(separator.Replace("{", "{{").Replace("}", "}}"));
                sb.Append('{').Append(i.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            return T(sb.ToString(), list.ToArray());
        }

        private static string Escape(string s)
        {
            // Text without either control character passes through unchanged.
            if (s.IndexOf(Sep) < 0 && s.IndexOf(Esc) < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == Esc) sb.Append(Esc).Append('0');
                else if (c == Sep) sb.Append(Esc).Append('1');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            // ESC followed by '1' gives US, and ESC followed by anything else gives ESC. A
            // trailing lone ESC is kept as is.
            if (s.IndexOf(Esc) < 0) return s;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == Esc && i + 1 < s.Length) { sb.Append(s[i + 1] == '1' ? Sep : Esc); i++; }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>True when the text is a T-pack (at least one argument follows the token).</summary>
        public static bool IsPacked(string s)
        {
            return !string.IsNullOrEmpty(s) && s.IndexOf(Sep) >= 0;
        }

        /// Client side: resolves text received from the server into shown text. Plain text goes through the
        /// localizer. Packed text localizes its token, then every argument (nested packs are resolved in turn),
        /// and formats. If formatting fails (a language file with broken placeholders), the template and the
        /// values are joined by spaces so no information is lost.
        public static string Resolve(string packed, Func<string, string> localize)
        {
            if (string.IsNullOrEmpty(packed)) return packed ?? "";
            if (localize == null) localize = s => s;
            if (packed.IndexOf(Sep) < 0) return localize(packed);

            // Splitting happens before unescaping, so escaped separators inside an argument never
            // split it. After unescaping, an argument that holds a US is a nested pack and is
            // resolved recursively.
            string[] parts = packed.Split(Sep);
            // The token is localized into the format template. Every argument is localized too, so
            // an argument that is itself a $key shows translated.
            string template = localize(parts[0]);
            object[] args = new object[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                string raw = Unescape(parts[i]);
                args[i - 1] = raw.IndexOf(Sep) >= 0 ? Resolve(raw, localize) : localize(raw);
            }
            string text;
            try { text = string.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException)
            {
                // Example: the template "{2} left" with one argument throws, and the result is
                // "{2} left", a space, then that argument.
                StringBuilder sb = new StringBuilder(template);
                foreach (object a in args) sb.Append(' ').Append(a);
                text = sb.ToString();
            }
            // A final localize pass translates $keys that only appear after formatting, such as
            // keys inside the parts of a Concat template.
            return localize(text);
        }

        /// Characters that end a '$key' run inside text.
        private static readonly char[] EndChars = " (){}[]+-!?/\\&%,.:-=<>\n".ToCharArray();
        /// <summary>Replaces each '$key' found in the primary or fallback table by its value; unknown keys stay as written.</summary>
        public static string LocalizeWith(IDictionary<string, string> primary, IDictionary<string, string> fallback, string text)
        {
            // The primary table wins over the fallback. '$' itself, letters, digits and '_' do not
            // end a key, so "$a$b" is read as the single key "a$b".
            if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
            StringBuilder sb = new StringBuilder();
            int i = 0;
            for (; i < text.Length; )
            {
                int start = text.IndexOf('$', i);
                if (start < 0) break;
                // Example: in "$vg_hi, friend" the key is "vg_hi", ended by the comma. With no end
                // character the key runs to the end of the text.
                int end = text.IndexOfAny(EndChars, start + 1);
                if (end < 0) end = text.Length;
                string key = text.Substring(start + 1, end - start - 1);
                sb.Append(text, i, start - i);
                string value;
                // A lone '$' or an unknown key is copied through unchanged, with its '$'.
                if (key.Length > 0 && ((primary != null && primary.TryGetValue(key, out value))
                    || (fallback != null && fallback.TryGetValue(key, out value))))
                    sb.Append(value);
                else
                    sb.Append(text, start, end - start);
                i = end;
            }
            if (i < text.Length) sb.Append(text, i, text.Length - i);
            return sb.ToString();
        }

        /// <summary>Number of placeholders the text uses: '{0}' gives 1, '{0} ({1}) {2:P0}' gives 3, none gives 0.
        /// Doubled braces are literal.</summary>
        public static int PlaceholderCount(string s)
        {
            // Gives the highest index plus one, not the number of distinct placeholders: "{2}"
            // alone gives 3.
            if (string.IsNullOrEmpty(s)) return 0;
            int max = -1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '{') continue;
                // '{{' is skipped as a literal brace. '}}' needs no handling because only '{'
                // starts a placeholder.
                if (i + 1 < s.Length && s[i + 1] == '{') { i++; continue; }
                int j = i + 1, index = 0; bool digits = false;
                while (j < s.Length && char.IsDigit(s[j])) { index = index * 10 + (s[j] - '0'); j++; digits = true; }
                // A digit run counts only when followed by '}', a format ':' or an alignment ','.
                // "{x}" and an unclosed "{1" count nothing.
                if (digits && j < s.Length && (s[j] == '}' || s[j] == ':' || s[j] == ','))
                    max = Math.Max(max, index);
            }
            return max + 1;
        }

        /// <summary>True when the file name (without .json) is made of letters and '_' only and has no "draft"
        /// in it; the name is the language.</summary>
        public static bool LanguageFromFileName(string fileName, out string language)
        {
            language = null;
            // The extension test is case-sensitive, so "English.JSON" is refused. Only ASCII
            // letters and '_' may form the name, and "draft" matches in any case, so "Drafts.json"
            // is refused too.
            if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".json", StringComparison.Ordinal)) return false;
            string stem = fileName.Substring(0, fileName.Length - 5);
            if (stem.Length == 0) return false;
            foreach (char c in stem)
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c == '_')) return false;
            if (stem.IndexOf("draft", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            language = stem;
            return true;
        }

        /// Minimal JSON reader for the language files: one top-level object of string keys to string values.
        /// Returns the entries in file order and appends any anomalies to <paramref name="problems"/>.
        /// Format errors do not throw: they are added to problems and the entries read so far are returned.
        public static List<KeyValuePair<string, string>> ParseFile(string json, List<string> problems)
        {
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // problems may be null, and messages are then dropped.
            if (json == null) { problems?.Add("no text"); return entries; }
            int p = 0;
            try
            {
                Skip(json, ref p);
                Expect(json, ref p, '{');
                Skip(json, ref p);
                // An empty object '{}' is valid and gives no entries.
                if (p < json.Length && json[p] == '}') { p++; }
                else
                {
                    while (true)
                    {
                        Skip(json, ref p);
                        string key = ReadString(json, ref p);
                        Skip(json, ref p);
                        Expect(json, ref p, ':');
                        Skip(json, ref p);
                        if (p >= json.Length || json[p] != '"') throw new FormatException("value of '" + key + "' is not a string (at " + p + ")");
                        string value = ReadString(json, ref p);
                        // Duplicates are reported but still returned in file order, and
                        // ToDictionary keeps the first. A duplicate skips the key-text check.
                        if (!seen.Add(key)) problems?.Add("duplicate key '" + key + "'");
                        else if (!IsKeyText(key)) problems?.Add("key '" + key + "' has characters other than a-z, 0-9 and _");
                        entries.Add(new KeyValuePair<string, string>(key, value));
                        Skip(json, ref p);
                        // After a comma the loop expects another key, so a trailing comma before
                        // '}' is a format error.
                        if (p < json.Length && json[p] == ',') { p++; continue; }
                        break;
                    }
                    Expect(json, ref p, '}');
                }
                Skip(json, ref p);
                // Only whitespace may follow the closing brace.
                if (p != json.Length) throw new FormatException("text after the closing '}' (at " + p + ")");
            }
            catch (FormatException ex) { problems?.Add(ex.Message); }
            // After a format error, the entries read before it are still returned, and the error
            // message is the last problem added.
            return entries;
        }

        public static Dictionary<string, string> ToDictionary(List<KeyValuePair<string, string>> entries)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.Ordinal);
            // The first occurrence of a key wins, and keys starting with '_' are dropped.
            if (entries != null)
                foreach (KeyValuePair<string, string> e in entries)
                    if (!IsCommentKey(e.Key) && !dict.ContainsKey(e.Key))
                        dict[e.Key] = e.Value;
            return dict;
        }

        /// <summary>A key beginning with '_' is a comment and is not loaded.</summary>
        public static bool IsCommentKey(string key)
        {
            return !string.IsNullOrEmpty(key) && key[0] == '_';
        }

        public static bool IsKeyText(string key)
        {
            // Only lowercase ASCII letters, digits and '_' are allowed, so uppercase letters or
            // '-' fail. Keys starting with '_' pass, so comment keys are not flagged.
            if (string.IsNullOrEmpty(key)) return false;
            foreach (char c in key)
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_')) return false;
            return true;
        }

        // ---- minimal reader: skips whitespace, reads '"..."' with \" \\ \/ \n \t \r \b \f \uXXXX escapes ----
        private static void Skip(string t, ref int p)
        {
            while (p < t.Length && (t[p] == ' ' || t[p] == '\t' || t[p] == '\r' || t[p] == '\n')) p++;
        }

        private static void Expect(string t, ref int p, char c)
        {
            if (p >= t.Length || t[p] != c) throw new FormatException("expected '" + c + "' at " + p);
            p++;
        }

        private static string ReadString(string t, ref int p)
        {
            Expect(t, ref p, '"');
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (p >= t.Length) throw new FormatException("unterminated string");
                // Raw characters below space are refused and must be written as escapes.
                char c = t[p++];
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    if (p >= t.Length) throw new FormatException("unterminated escape");
                    char e = t[p++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (p + 4 > t.Length) throw new FormatException("bad \\u escape");
                            // A non-hex digit makes int.Parse throw FormatException, which
                            // ParseFile reports like any other format error. A surrogate pair
                            // arrives as two escapes and is appended one char at a time.
                            sb.Append((char)int.Parse(t.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            p += 4;
                            break;
                        default: throw new FormatException("bad escape \\" + e + " at " + p);
                    }
                }
                else if (c < ' ') throw new FormatException("control character in a string at " + (p - 1));
                else sb.Append(c);
            }
        }
    }
}
