/*
 * Reads and writes JSON over plain .NET collections. Parse drives a private Reader that walks the
 * text with one index; each Value call dispatches on the next character to the object, array,
 * text, word or number reader, leaving the index just past what it read. Serialize walks values
 * recursively, choosing the form by runtime type, and the Str, Num, Long and Bool helpers pick
 * single fields out of parsed objects with a fallback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The small JSON reader and writer the stores, syncs and files share. Parse gives
    /// Dictionary&lt;string, object&gt; for an object, List&lt;object&gt; for an array, string, bool,
    /// null, and double for EVERY number; malformed text throws FormatException. The field readers
    /// never throw: a missing field or one of the wrong type gives the fallback.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>Null for null or blank text.</summary>
        public static object Parse(string text)
        {
            if (text == null) return null;
            var p = new Reader(text);
            p.Blank();
            // Whitespace-only text reaches the end here and also gives null.
            if (p.End) return null;
            object v = p.Value();
            p.Blank();
            // "1 2" throws here at character 2, because only one top-level value is allowed.
            if (!p.End) throw p.Fail("text after the value");
            return v;
        }

        /// <summary>Compact, or indented by two spaces when <paramref name="pretty"/>.</summary>
        public static string Serialize(object value, bool pretty = false)
        {
            var sb = new StringBuilder();
            Write(sb, value, pretty, 0);
            return sb.ToString();
        }

        public static string Str(IDictionary<string, object> o, string key, string fallback)
        {
            object v;
            // Only a string value counts; a JSON null, a number, a null map or a null key gives
            // the fallback.
            return o != null && key != null && o.TryGetValue(key, out v) && v is string ? (string)v : fallback;
        }

        /// <summary>A number of any numeric type (parsed ones are doubles).</summary>
        public static double Num(IDictionary<string, object> o, string key, double fallback = 0)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return fallback;
            if (v is double) return (double)v;
            // Decimal, short and other numeric types are not converted; they give the fallback.
            return v is float || v is long || v is int ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>A whole number: ids travel as text, so text is read exactly; a number is truncated,
        /// and one outside the long range (or NaN) gives the fallback.</summary>
        public static long Long(IDictionary<string, object> o, string key, long fallback = 0)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return fallback;
            // Boxed long and int values only come from dictionaries built in memory, never from
            // Parse.
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            long l;
            if (v is string)
                return long.TryParse(((string)v).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : fallback;
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // 9.2233720368547758E+18 is 2^63, the first double above long.MaxValue, so >=
                // rejects it while -2^63 itself passes. Infinities fail the same comparisons. The
                // cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
                return double.IsNaN(d) || d >= 9.2233720368547758E+18 || d < -9.2233720368547758E+18 ? fallback : (long)d;
            }
            return fallback;
        }

        public static bool Bool(IDictionary<string, object> o, string key, bool fallback)
        {
            object v;
            // Only a real bool counts; the text "true" gives the fallback.
            return o != null && key != null && o.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        // ---------- writing ----------

        private static void Write(StringBuilder sb, object v, bool pretty, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            // Order matters: a string is IEnumerable<char> and a dictionary is IEnumerable, so
            // both must be caught before the general list case below.
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no NaN or infinity; they are written as null.
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is long || v is int || v is short || v is byte || v is uint || v is ulong || v is ushort || v is sbyte || v is decimal)
            {
                // Integers and decimals are written as bare invariant digits; Parse reads them
                // back as doubles.
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            // Enums are written by name as quoted text.
            if (v is Enum) { Quote(sb, v.ToString()); return; }
            var map = v as IDictionary;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Line(sb, pretty, depth + 1);
                    // Keys pass through Convert.ToString, so a non-string key is written as its
                    // invariant text.
                    Quote(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(pretty ? ": " : ":");
                    Write(sb, e.Value, pretty, depth + 1);
                }
                // The closing line break is added only after at least one entry, so an empty map
                // is "{}". Pretty {"a":1} becomes "{", a line with two spaces and "\"a\": 1", then
                // "}".
                if (!first) Line(sb, pretty, depth);
                sb.Append('}');
                return;
            }
            var list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Line(sb, pretty, depth + 1);
                    Write(sb, item, pretty, depth + 1);
                }
                if (!first) Line(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            // Any other object is written as its ToString text in quotes.
            Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private static void Line(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            // Indents by depth * 2 spaces: depth 2 gives four.
            sb.Append('\n').Append(' ', depth * 2);
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------- reading ----------

        private sealed class Reader
        {
            private readonly string _s;
            /// <summary>
            /// The single cursor shared by every reader; each leaves it just past what it consumed,
            /// and Fail reports its position.
            /// </summary>
            private int _i;

            public Reader(string s) { _s = s; }

            public bool End { get { return _i >= _s.Length; } }

            public FormatException Fail(string what)
            {
                // The position is the 0-based character offset where reading stopped.
                return new FormatException(what + " at character " + _i.ToString(CultureInfo.InvariantCulture));
            }

            public void Blank()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
            }

            public object Value()
            {
                Blank();
                // Reached, for example, by "[1," with nothing after the comma.
                if (End) throw Fail("a value is missing");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return Text();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        // A number must start with '-' or a digit, so "+1" or ".5" fails as
                        // unexpected.
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Fail("unexpected '" + c + "'");
                }
            }

            private void Word(string w)
            {
                // With fewer characters left than the word, the shorter comparison fails, so "tru"
                // at the end throws. "trueX" passes here and fails in the caller when it meets
                // 'X'.
                if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) throw Fail("unknown word");
                _i += w.Length;
            }

            private Dictionary<string, object> Object()
            {
                var o = new Dictionary<string, object>();
                _i++; // {
                Blank();
                // An empty object returns at once. After that a field name is required, so a
                // trailing comma as in {"a":1,} fails with "a field name is missing".
                if (!End && _s[_i] == '}') { _i++; return o; }
                while (true)
                {
                    Blank();
                    if (End || _s[_i] != '"') throw Fail("a field name is missing");
                    string key = Text();
                    Blank();
                    if (End || _s[_i] != ':') throw Fail("':' is missing");
                    _i++;
                    // A later field of the same name replaces an earlier one.
                    o[key] = Value();
                    Blank();
                    if (End) throw Fail("'}' is missing");
                    if (_s[_i] == ',') { _i++; continue; }
                    if (_s[_i] == '}') { _i++; return o; }
                    throw Fail("',' or '}' is missing");
                }
            }

            private List<object> Array()
            {
                var l = new List<object>();
                _i++; // [
                Blank();
                // After a comma Value is required, so "[1,]" fails with "unexpected ']'".
                if (!End && _s[_i] == ']') { _i++; return l; }
                while (true)
                {
                    l.Add(Value());
                    Blank();
                    if (End) throw Fail("']' is missing");
                    if (_s[_i] == ',') { _i++; continue; }
                    if (_s[_i] == ']') { _i++; return l; }
                    throw Fail("',' or ']' is missing");
                }
            }

            private string Text()
            {
                var sb = new StringBuilder();
                _i++; // opening quote
                while (true)
                {
                    // End is checked before every character; raw control characters inside the
                    // text are kept as they are.
                    if (End) throw Fail("a text is not closed");
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (End) throw Fail("a text is not closed");
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Fail("a bad \\u escape");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw Fail("a bad escape");
                    }
                }
            }

            private double Number()
            {
                int start = _i;
                if (_s[_i] == '-') _i++;
                while (_i < _s.Length && "0123456789+-.eE".IndexOf(_s[_i]) >= 0) _i++;
                double d;
                if (!double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw Fail("a bad number");
                return d;
            }
        }
    }
}
