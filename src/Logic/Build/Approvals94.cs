using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZaltaVel.Logic.Catalogue92;
using ZaltaVel.Logic.Photo94;

namespace ZaltaVel.Logic.Build
{
	/// <summary>
	/// PR P-VAMP-94 (2026-07-25): Evvetia's answers on the house and village building designs.
	/// A PlanBuild design (pb:NAME or blueprint file vg_*_*) is used in a village only when its
	/// last entry in approvals/house-approvals.json says "yes" (P-94 houses, Evvetia 2026-07-20).
	/// Reviewed by hand on tools/preview/house-review.html from the photographed sheets;
	/// Evvetia's pasted answer line is added with tools/Set-HouseApproval.ps1 -Line "...".
	/// Nothing in it is game content: design names, answers, dates and Evvetia's notes.
	/// </summary>
	public sealed class Approvals94
	{
		public const string FileName = "house-approvals.json";
		/// <summary>
		/// Joined in order this gives layouts/approvals/house-approvals.json, with Folder as the
		/// middle part and FileName as the last.
		/// </summary>
		public static readonly string[] RelPath = new[] { "layouts", "approvals", FileName };
		public const string Folder = "approvals";
		public const string Yes = "yes", No = "no";
		public const string ListField = "approvals";
		public const string Reason = "not approved by Evvetia";
		/// <summary>P-VAMP-94: the beginning mark of a pasted answer line.</summary>
		public const string LinePrefix = "P-94 review:";

		/// <summary>P-VAMP-96 (2026-07-27): words for a run-time building Evvetia answered "no" to.</summary>
		public const string SaidNo = "Evvetia said no";

		/// <summary>P-VAMP-96: the CheckLists line on the run-time buildings in the lists.</summary>
		public const string RuntimeLinePrefix = "Checked in the game:";

		/// <summary>P-VAMP-96: the offline reason wording.</summary>
		public const string NotReviewable = "not reviewable (a Vikings Village building: not read offline, not photographed, not collapse-checked)";

		/// <summary>Tests only: every design counts as approved.</summary>
		internal bool EveryDesign;

		/// <summary>
		/// File order matters: Find reads from the end, so when a design appears more than once its
		/// last entry is the one that counts.
		/// </summary>
		public readonly List<Approval94> Entries = new List<Approval94>();
		public string Source = "none";

		/// <summary>
		/// Until another list is loaded this has no entries, so every pb: design is refused and
		/// every run-time building is allowed.
		/// </summary>
		public static Approvals94 Current = new Approvals94();

		private const string Help = "Zenmenia P-VAMP-94: Evvetia's answers on the house and village building designs. A PlanBuild design (pb:<name>, or a vg_<role>_<biome>_ file) is used in a village only when its last entry here says yes. One entry per answer: { \"design\": \"<design name, the blueprint file name without .blueprint>\", \"answer\": \"yes\" or \"no\", \"date\": \"YYYY-MM-DD\", \"note\": \"<Evvetia's note>\" }. Evvetia answers on tools/preview/house-review.html; the main session adds his pasted line with tools/Set-HouseApproval.ps1 -Line \"<the line>\". Only design names, answers, dates and notes: no game content.";

		/// <summary>The last answer for that design, or null if nobody answered.</summary>
		public Approval94 Find(string design)
		{
			var name = Name(design);
			if (name.Length == 0) return null;
			// Backwards so the newest entry for a design wins. Names on both sides go through
			// Name, so "pb:Foo" and "foo" match.
			for (var i = Entries.Count - 1; i >= 0; i--)
				if (string.Equals(Name(Entries[i].Design), name, StringComparison.OrdinalIgnoreCase)) return Entries[i];

			// P-96: a run-time building's answer may be recorded under its photo sheet's name.
			if (RuntimeBuildings96.IsRuntimeKey(name))
			{
				// Only reached when no entry uses the run-time key itself; the key's own answer
				// takes precedence over the sheet's.
				var sheet = PhotoNames94.BuildingSheetName(name);
				for (var i = Entries.Count - 1; i >= 0; i--)
					if (string.Equals(Name(Entries[i].Design), sheet, StringComparison.OrdinalIgnoreCase)) return Entries[i];
			}
			return null;
		}

		/// <summary>True when the design's last answer is yes (in tests, always).</summary>
		public bool IsApproved(string design) => EveryDesign || (Find(design)?.Yes == true);

		/// <summary>Tests: an answer list that approves every design.</summary>
		internal static Approvals94 ForOlderTests() => new Approvals94 { Source = "tests: every design approved", EveryDesign = true };

		/// <summary>The design's name as the answer file has it: the blueprint file name without .blueprint.</summary>
		public static string Name(string design)
		{
			// Null and blank give "", which Find and Merge treat as no design. Other names keep
			// their case and only lose outer blanks.
			var n = (design ?? "").Trim();
			if (n.StartsWith("pb:", StringComparison.OrdinalIgnoreCase)) n = n.Substring(3).Trim();
			else if (BuildingSources81.Split(n, out var s, out var b) && RuntimeBuildings96.IsRuntime(s)) n = BuildingSources81.Key(s, b);
			return n;
		}

		/// <summary>The last answer in words: yes or no, its date and the note.</summary>
		public string Words(string design)
		{
			var a = Find(design);
			if (a == null) return "not reviewed";
			return (a.Yes ? Yes : No) + " (" + (a.Date.Length > 0 ? a.Date : "no date") + (string.IsNullOrWhiteSpace(a.Note) ? "" : ": " + a.Note.Trim()) + ")";
		}

		/// <summary>The plot menu's reason, or null when the design may be built. A run-time building refuses only on "no" (P-VAMP-96).</summary>
		public static string Refusal(BuildingInfo81 b, Approvals94 approvals = null)
		{
			// Run-time buildings are checked first and refused only on an explicit "no"; no answer
			// lets them through. Null and every other non-pb source are never refused.
			if (b != null && RuntimeBuildings96.IsRuntime(b.Source)) return (approvals ?? Current).Find(b.Key)?.Answer == No ? SaidNo : null;
			if (b == null || b.Source != "pb") return null;
			return (approvals ?? Current).IsApproved(b.Name) ? null : Reason;
		}

		// ------------------------------------------------------------- file

		public static string Empty() => new Approvals94().ToJson();

		public string ToJson()
		{
			var sb = new StringBuilder();
			sb.Append("{\n  \"_help\": ").Append(Str(Help)).Append(",\n  \"" + ListField + "\": [");
			for (var i = 0; i < Entries.Count; i++)
			{
				var a = Entries[i];
				sb.Append(i == 0 ? "\n" : ",\n");
				// The design is written through Name, so a stored "pb:" prefix is dropped and the
				// file reads back the same.
				sb.Append("    { \"design\": ").Append(Str(Name(a.Design))).Append(", \"answer\": ").Append(Str(a.Answer))
					.Append(", \"date\": ").Append(Str(a.Date)).Append(", \"note\": ").Append(Str(a.Note ?? "")).Append(" }");
			}
			// An empty list closes as "[]" on the same line.
			sb.Append(Entries.Count == 0 ? "]\n}\n" : "\n  ]\n}\n");
			return sb.ToString();
		}

		private static string Str(string s)
		{
			var sb = new StringBuilder("\"");
			foreach (var c in s ?? "")
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			return sb.Append('"').ToString();
		}

		/// <summary>
		/// Entries in file order. Entries without a design, a yes or no answer or a YYYY-MM-DD date go to problems.
		/// Null (with problem) when the text is not readable JSON or not a list. The note may be left out; the answer and the date may not.
		/// </summary>
		public static Approvals94 Parse(string text, out string problem, List<string> problems = null, string source = "")
		{
			problem = null;
			var a = new Approvals94 { Source = string.IsNullOrEmpty(source) ? "text" : source };
			// Blank text gives an empty list with no problem, not null.
			if (string.IsNullOrWhiteSpace(text)) return a;
			object root;
			// The byte-order mark is removed before Clean sees the text.
			try { root = MiniJson.Parse(BlueprintPermissions92.Clean(text.TrimStart('\uFEFF')).Trim()); }
			catch (Exception e) { problem = "not readable JSON: " + e.Message; return null; }
			IEnumerable<object> items;
			// A bare array is read as is. In an object the "approvals" list is used; without it
			// every list-valued field is joined in field order.
			if (root is List<object> top) items = top;
			else if (root is IDictionary<string, object> o)
				items = o.TryGetValue(ListField, out var v) && v is List<object> l ? l : o.Where(kv => kv.Value is List<object>).SelectMany(kv => (List<object>)kv.Value).ToList();
			else { problem = "not a list of entries"; return null; }

			var n = 0;
			foreach (var x in items)
			{
				// Counted before the checks so problem messages give the entry's position in the
				// file, skipped entries included.
				n++;
				if (!(x is IDictionary<string, object> d)) { problems?.Add("entry " + n + " is not an object"); continue; }
				var e = new Approval94();
				foreach (var kv in d)
				{
					// JSON true and false become yes and no; other values are turned into
					// invariant text.
					var v = kv.Value is string s ? s.Trim() : kv.Value is bool flag ? (flag ? Yes : No) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
					// When an entry has two aliases for one field (design and name, say), the one
					// met later in the object wins.
					switch ((kv.Key ?? "").Trim().ToLowerInvariant())
					{
						case "design": case "name": case "file": e.Design = Name(v); break;
						case "answer": case "approved": e.Answer = v.ToLowerInvariant(); break;
						case "date": e.Date = v; break;
						case "note": case "notes": e.Note = v; break;
					}
				}
				// A rejected entry is reported but left out, so it cannot override an earlier
				// valid answer for the same design.
				if (e.Design.Length == 0) problems?.Add("entry " + n + " has no \"design\"");
				else if (e.Answer != Yes && e.Answer != No) problems?.Add("entry " + n + " (" + e.Design + "): the answer is not yes or no");
				else if (!DateOk(e.Date)) problems?.Add("entry " + n + " (" + e.Design + "): the date is not YYYY-MM-DD");
				else a.Entries.Add(e);
			}
			return a;
		}

		/// <summary>
		/// Exact format only: a single-digit month or day does not pass.
		/// </summary>
		public static bool DateOk(string d) =>
			DateTime.TryParseExact((d ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

		/// <summary>
		/// P-VAMP-96: Evvetia's pasted answers from tools/preview/house-review.html, one entry per design.
		/// A design he answered again replaces its earlier answer (in place); the others keep their place in the file.
		/// </summary>
		public List<string> Merge(IEnumerable<Approval94> answers)
		{
			var done = new List<string>();
			foreach (var a in answers ?? Enumerable.Empty<Approval94>())
			{
				if (a == null || Name(a.Design).Length == 0) continue;
				var e = new Approval94 { Design = Name(a.Design), Answer = a.Answer, Date = a.Date, Note = a.Note ?? "" };
				// The first old position is taken before the removal so the new answer takes that
				// place. All earlier duplicates of the design collapse into this one entry.
				var i = Entries.FindIndex(x => string.Equals(Name(x.Design), e.Design, StringComparison.OrdinalIgnoreCase));
				Entries.RemoveAll(x => string.Equals(Name(x.Design), e.Design, StringComparison.OrdinalIgnoreCase));
				// When the design is new it goes to the end.
				if (i < 0 || i > Entries.Count) Entries.Add(e); else Entries.Insert(i, e);
				// Returns each merged design once, in the order first met. Answers and dates are
				// not checked here.
				if (!done.Contains(e.Design, StringComparer.OrdinalIgnoreCase)) done.Add(e.Design);
			}
			return done;
		}

		// --------------------------------------------------------------- check

		/// <summary>The village lists as shipped in code. P-VAMP-96: incl. chains, annexes and upgrades.</summary>
		public static List<KeyValuePair<string, string>> DefaultLists()
		{
			var l = new List<KeyValuePair<string, string>>();
			foreach (var kv in VillageBuildings81.Defaults) l.Add(new KeyValuePair<string, string>("[VillageBuildings] " + kv.Key + " (default in code)", kv.Value));
			l.Add(new KeyValuePair<string, string>("[VillageBuildings] ChainWorkshops (default in code)", "kiln: vv:Smithy; bakery: vv:Tavern, vv:Foragers hut; meadery: vv:Beekeepers apiary, vv:Tavern; smokehouse: vv:Huntsmans lodge; tannery: vv:Huntsmans lodge, vv:Woodcutters hut"));
			foreach (var kv in VillageBuildings81.UpgradeDefaults) l.Add(new KeyValuePair<string, string>("[VillageBuildings] Upgrade" + kv.Key + " (default in code)", kv.Value));
			l.Add(new KeyValuePair<string, string>("[VillageBuildings] Annexes (default in code)", "vv:Market stall farmer, vv:Market stall hunter, vv:Market stall brewer, vv:Market stall fisher, vv:Market stall merchant"));
			return l;
		}

		/// <summary>CSV rows with file, section, key and value columns: this mod's [VillageBuildings] entries.</summary>
		public static List<KeyValuePair<string, string>> PresetLists(string csvText, string where)
		{
			var l = new List<KeyValuePair<string, string>>();
			// Each text line is one row; blank lines are dropped before the header is looked for.
			var rows = (csvText ?? "").TrimStart('\uFEFF').Split('\n').Select(r => r.TrimEnd('\r')).Where(r => r.Trim().Length > 0).Select(CsvRow).ToList();
			if (rows.Count == 0) return l;
			var head = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
			// Columns are found by header name, case-insensitive, so column order does not matter.
			// Without all four headers nothing is read.
			int ci = head.IndexOf("file"), si = head.IndexOf("section"), ki = head.IndexOf("key"), vi = head.IndexOf("value");
			if (ci < 0 || si < 0 || ki < 0 || vi < 0) return l;
			foreach (var r in rows.Skip(1))
			{
				// Rows too short to hold every needed column are skipped.
				if (r.Count <= Math.Max(Math.Max(ci, si), Math.Max(ki, vi))) continue;
				// The file must start with this mod's id and the section must match exactly, case
				// included. The value is passed on untrimmed.
				if (r[ci].Trim().StartsWith("evvetia.pridalio.zaltavel", StringComparison.OrdinalIgnoreCase) && string.Equals(r[si].Trim(), "VillageBuildings", StringComparison.Ordinal))
					l.Add(new KeyValuePair<string, string>("[VillageBuildings] " + r[ki].Trim() + " (" + where + ")", r[vi]));
			}
			return l;
		}

		/// <summary>Minimal CSV row reader (quotes, doubled quotes inside quotes).</summary>
		private static List<string> CsvRow(string line)
		{
			var cells = new List<string>();
			var sb = new StringBuilder();
			var quoted = false;
			for (var i = 0; i < line.Length; i++)
			{
				var c = line[i];
				// A quote opens quoting anywhere in a cell, and cells are not trimmed. Example:
				// a,"b,c","x""y" gives a | b,c | x"y.
				if (quoted)
				{
					if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
					else if (c == '"') quoted = false;
					else sb.Append(c);
				}
				else if (c == '"') quoted = true;
				else if (c == ',') { cells.Add(sb.ToString()); sb.Clear(); }
				else sb.Append(c);
			}
			cells.Add(sb.ToString());
			return cells;
		}

		/// <summary>The vv:, pb: and loc: building references in a list, each once.</summary>
		public static List<string> KeysIn(string text)
		{
			var keys = new List<string>();
			// A reference runs to the next comma or semicolon. Example: "kiln: vv:Smithy; bakery:
			// vv:Tavern" gives vv:Smithy and vv:Tavern; "kiln:" is not a prefix.
			foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text ?? "", @"\b(vv|pb|loc)\s*:\s*([^,;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			{
				var k = BuildingSources81.Key(m.Groups[1].Value.ToLowerInvariant(), m.Groups[2].Value.Trim());
				// Keys that Split rejects are dropped. The duplicate check is on the exact key
				// string.
				if (BuildingSources81.Split(k, out _, out _) && !keys.Contains(k)) keys.Add(k);
			}
			return keys;
		}

		/// <summary>
		/// One line per PlanBuild design in the lists with its last answer, a line per run-time building Evvetia said no to,
		/// one line on all run-time buildings and a closing count. Failed when a design is not approved or a run-time building has a no.
		/// </summary>
		public List<string> CheckLists(IEnumerable<KeyValuePair<string, string>> lists, out bool failed)
		{
			failed = false;
			var L = new List<string>();
			var runtime = new List<string>();                  // run-time buildings, once each
			int n = 0, unapproved = 0, said = 0;
			foreach (var kv in lists ?? Enumerable.Empty<KeyValuePair<string, string>>())
				foreach (var key in KeysIn(kv.Value))
				{
					BuildingSources81.Split(key, out var src, out var nm);
					// Run-time buildings never add to n. They fail only on an explicit "no", get
					// one line per list they are in and are named once in the summary.
					if (RuntimeBuildings96.IsRuntime(src)) { if (!runtime.Contains(key)) runtime.Add(key); var a = Find(key); if (a != null && !a.Yes) { said++; failed = true; L.Add("EVVETIA SAID NO: " + key + " in " + kv.Key + " (Evvetia's answer: " + Words(key) + "); take it out of the list"); } continue; }
					// This counts occurrences: a design in two lists counts twice.
					n++;
					// The design is looked up by its bare name, with the source left off.
					if (IsApproved(nm)) L.Add("Approved: " + key + " in " + kv.Key + " (" + Words(nm) + ")");
					else { unapproved++; failed = true; L.Add("NOT APPROVED: " + key + " in " + kv.Key + " (Evvetia's answer: " + Words(nm) + "); villages use only designs Evvetia approved"); }
				}
			if (runtime.Count > 0) L.Add(RuntimeLinePrefix + " " + runtime.Count + " building(s) read by name in the game (Vikings Village, game locations) in the village lists (" + string.Join(", ", runtime) + "): not read offline; the server checks them for collapse at start-up and vg photo photographs them; used until Evvetia says no (P-VAMP-96).");
			L.Add("Approvals check: " + n + " PlanBuild design(s) in the village lists, " + unapproved + " not approved; " + runtime.Count + " run-time building(s) (not reviewable offline), " + said + " Evvetia said no to; " + Source + " (" + Entries.Count + " answer(s), " + Entries.Count(x => x.Yes) + " yes). " + (failed ? "FAILED" : "OK"));
			return L;
		}

		// --------------------------------------------------------- answer line

		/// <summary>
		/// Evvetia's pasted line: design=yes or design=no, each optionally followed by a note in double quotes, separated by ';'.
		/// Anything up to the line prefix is skipped; inside quotes a backslash takes the next character as is.
		/// A later answer for the same design replaces an earlier one. Parts that do not read go to problems. Null when nothing in the line reads.
		/// </summary>
		public static List<Approval94> ParseLine(string line, string date, List<string> problems = null)
		{
			var t = (line ?? "").Trim();
			// The prefix may stand anywhere in the line; without it the whole line is read.
			var at = t.IndexOf(LinePrefix, StringComparison.OrdinalIgnoreCase);
			if (at >= 0) t = t.Substring(at + LinePrefix.Length);      // the beginning mark: nothing is checked before it
			var list = new List<Approval94>();
			foreach (var raw in SplitOutsideQuotes(t, ';'))
			{
				var e = raw.Trim();
				if (e.Length == 0) continue;
				int i = 0;
				var name = ReadToken(e, ref i, '=');
				if (name == null || i >= e.Length || e[i] != '=') { problems?.Add("'" + e + "': no name=yes or name=no"); continue; }
				i++;
				while (i < e.Length && char.IsWhiteSpace(e[i])) i++;
				var s = i;
				while (i < e.Length && char.IsLetter(e[i])) i++;
				var answer = e.Substring(s, i - s).ToLowerInvariant();
				if (answer != Yes && answer != No) { problems?.Add("'" + e + "': the answer is not yes or no"); continue; }
				while (i < e.Length && char.IsWhiteSpace(e[i])) i++;
				var note = "";
				if (i < e.Length)
				{
					if (e[i] != '"') { problems?.Add("'" + e + "': the note must be in quotes"); continue; }
					note = ReadQuoted(e, ref i);
					if (note == null) { problems?.Add("'" + e + "': the note's quotes are not closed"); continue; }
					while (i < e.Length && char.IsWhiteSpace(e[i])) i++;
					if (i < e.Length) { problems?.Add("'" + e + "': text after the note"); continue; }
				}
				name = Name(name);
				if (name.Length == 0) { problems?.Add("'" + e + "': no design name"); continue; }
				// Within one line the later answer for a design replaces the earlier one; all
				// answers share the given date.
				list.RemoveAll(x => string.Equals(x.Design, name, StringComparison.OrdinalIgnoreCase));
				list.Add(new Approval94 { Design = name, Answer = answer, Date = date ?? "", Note = note.Trim() });
			}
			// Null instead of an empty list tells callers the line gave nothing.
			return list.Count == 0 ? null : list;
		}

		/// <summary>The text in double quotes, with a backslash before each backslash and double quote.</summary>
		private static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

		/// <summary>The text between the quote at i and the next unescaped quote; a backslash takes the next character as is. Null when the quote is not closed.</summary>
		private static string ReadQuoted(string e, ref int i)
		{
			var sb = new StringBuilder();
			// i starts on the opening quote and ends just past the closing one. Example: "a\"b"
			// gives a"b.
			i++;
			while (i < e.Length)
			{
				var c = e[i];
				// A backslash as the last character is kept as text, and the quote stays unclosed.
				if (c == '\\' && i + 1 < e.Length) { sb.Append(e[i + 1]); i += 2; }
				else if (c == '"') { i++; return sb.ToString(); }
				else { sb.Append(c); i++; }
			}
			return null;
		}

		/// <summary>
		/// The parts between separators outside quotes; inside quotes a backslash and the character after it
		/// are kept together, and the double quotes stay in the parts. P-VAMP-97.
		/// </summary>
		private static IEnumerable<string> SplitOutsideQuotes(string t, char sep)
		{
			var sb = new StringBuilder();
			var quoted = false;
			for (var i = 0; i < t.Length; i++)
			{
				var c = t[i];
				// An escaped quote is copied without toggling quoting. The quotes are kept so
				// ReadToken and ReadQuoted can read the part again.
				if (quoted && c == '\\' && i + 1 < t.Length) { sb.Append(c).Append(t[++i]); continue; }
				if (c == '"') quoted = !quoted;
				if (c == sep && !quoted) { yield return sb.ToString(); sb.Clear(); }
				else sb.Append(c);
			}
			// Always yields at least one part; an empty text gives one empty part.
			yield return sb.ToString();
		}

		/// <summary>The answer line in the form ParseLine reads; names with ; = " or \ or outer blanks are quoted.</summary>
		public static string ToLine(IEnumerable<Approval94> answers)
		{
			var parts = new List<string>();
			foreach (var a in answers ?? Enumerable.Empty<Approval94>())
			{
				var d = Name(a.Design);
				// Quoting here mirrors ParseLine: an unquoted name would be cut at ';' or '=' or
				// lose its outer blanks.
				var part = (d.IndexOfAny(new[] { ';', '=', '"', '\\' }) >= 0 || d != d.Trim() ? Quote(d) : d) + "=" + a.Answer;
				var note = OneLine(a.Note);
				if (note.Length > 0) part += " " + Quote(note);
				parts.Add(part);
			}
			return LinePrefix + " " + string.Join("; ", parts);
		}

		/// <summary>
		/// Line breaks and tabs become single spaces so the whole answer stays on one pasted line.
		/// </summary>
		private static string OneLine(string s) => string.Join(" ", (s ?? "").Split('\r', '\n', '\t').Select(x => x.Trim()).Where(x => x.Length > 0));

		private static string ReadToken(string e, ref int i, char stop)
		{
			while (i < e.Length && char.IsWhiteSpace(e[i])) i++;
			if (i < e.Length && e[i] == '"')
			{
				// A quoted name is returned untrimmed. When it is unclosed the null makes
				// ParseLine report the part.
				var d = ReadQuoted(e, ref i);
				while (i < e.Length && char.IsWhiteSpace(e[i])) i++;
				return d;
			}
			var s = i;
			while (i < e.Length && e[i] != stop) i++;
			return e.Substring(s, i - s).Trim();
		}
	}
}
