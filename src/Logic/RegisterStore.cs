/*
 * Loads and saves a world's register as JSON. Load and FromJson go through Read, which checks the
 * schema version, rebuilds each record by reflection with Fill, and drops and counts entries that
 * cannot form a record. ToJson mirrors Read with Obj and Value, turning every public field into a
 * JSON field under a lower-cased name. Save refuses to replace a file of a newer version and
 * writes through a temporary file. FormatLogLine builds tab-separated diablerie log lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The register's file: &lt;world&gt;.vampgen.json beside the world, with its diablerie log
    /// &lt;world&gt;.vampgen.log. JSON through <see cref="MiniJson"/>; every long (ids, UTC ticks) is
    /// written as text, because parsed JSON numbers are doubles and cannot hold every long. A file
    /// of a newer schema is neither read nor overwritten.
    /// </summary>
    public static class RegisterStore
    {
        public const string Suffix = ".vampgen.json";
        public const string LogSuffix = ".vampgen.log";

        public static string PathFor(string dir, string world)
        {
            // A null world becomes "world": dir "saves" and world "Main" give "Main.vampgen.json"
            // inside saves, joined with the platform separator.
            return Path.Combine(dir ?? "", (world ?? "world") + Suffix);
        }

        public static string LogPathFor(string dir, string world)
        {
            return Path.Combine(dir ?? "", (world ?? "world") + LogSuffix);
        }

        /// <summary>Null when there is no file. <paramref name="note"/> tells of entries that could not
        /// be read and were left out; null when there were none.</summary>
        public static RegisterData Load(string path, out string note)
        {
            note = null;
            // Errors from reading the file or from Read, such as FormatException or
            // FutureVersionException, are not caught here and reach the caller.
            if (!File.Exists(path)) return null;
            int skipped;
            RegisterData data = Read(File.ReadAllText(path, Encoding.UTF8), out skipped);
            if (skipped > 0)
                note = skipped.ToString(CultureInfo.InvariantCulture) + " unreadable entr" + (skipped == 1 ? "y" : "ies") + " in " + Path.GetFileName(path) + " left out";
            return data;
        }

        /// <summary>Writes beside the file first, so a failed write leaves the old file whole. A file of
        /// a newer schema on disk is never replaced.</summary>
        public static void Save(string path, RegisterData data)
        {
            // The check runs before anything is written. A missing or unreadable file counts as
            // version 0 and so does not block the save.
            int onDisk = VersionOnDisk(path);
            if (onDisk > RegisterData.CurrentVersion) throw new FutureVersionException(onDisk);
            string tmp = path + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark; a .tmp left from an earlier run is
            // overwritten.
            File.WriteAllText(tmp, ToJson(data), new UTF8Encoding(false));
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>The schema version of the file; 0 when there is none, or it cannot be read.</summary>
        public static int VersionOnDisk(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
                var root = MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                // Long accepts the version as a number or as text; the result is clamped to
                // 0..int.MaxValue, so a huge version still counts as newer.
                return root == null ? 0 : (int)Math.Max(0L, Math.Min(int.MaxValue, MiniJson.Long(root, "version", 0L)));
            }
            catch (Exception) { return 0; }
        }

        /// <summary>The register from its text. Throws FutureVersionException for a newer schema and
        /// FormatException for text that is no register. An older schema is read field by field and
        /// raised to the current one; <see cref="RegisterMigrations.Log"/> tells of it.</summary>
        public static RegisterData FromJson(string json)
        {
            int skipped;
            // The skipped count is discarded here; only Load reports it.
            return Read(json, out skipped);
        }

        private static RegisterData Read(string json, out int skipped)
        {
            skipped = 0;
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            // Malformed text makes Parse throw; an array or other non-object root throws here
            // instead.
            if (root == null) throw new FormatException("the register is not a JSON object");
            long version = MiniJson.Long(root, "version", 0L);
            // A missing, unreadable or zero version means the text is not a register.
            if (version < 1) throw new FormatException("the register has no schema version");
            // Clamped so the cast to int cannot overflow.
            if (version > RegisterData.CurrentVersion) throw new FutureVersionException((int)Math.Min(int.MaxValue, version));

            var d = new RegisterData
            {
                World = MiniJson.Str(root, "world", ""),
                CreatedUtc = MiniJson.Long(root, "createdUtc", 0L),
                NextLifeId = MiniJson.Long(root, "nextLifeId", 1L),
                NextClaimSeq = MiniJson.Long(root, "nextClaimSeq", 1L),
            };
            foreach (object o in List(root, "seats"))
            {
                var s = Fill(new Seat(), o);
                // A seat needs a non-empty Id.
                if (s == null || string.IsNullOrEmpty(s.Id)) { skipped++; continue; }
                d.Seats.Add(s);
            }
            foreach (object o in List(root, "players"))
            {
                var p = Fill(new PlayerRecord(), o);
                if (p == null || p.PlayerId == 0) { skipped++; continue; }
                // A later entry with the same PlayerId replaces an earlier one and is not counted
                // as skipped.
                d.Players[p.PlayerId] = p;
            }
            foreach (object o in List(root, "archive"))
            {
                var a = Fill(new ArchivedLife(), o);
                // Archive entries, revive counts and bonds only need to be objects.
                if (a == null) { skipped++; continue; }
                d.Archive.Add(a);
            }
            foreach (object o in List(root, "reviveCounts"))
            {
                var c = Fill(new ReviveCount(), o);
                if (c == null) { skipped++; continue; }
                d.ReviveCounts.Add(c);
            }
            foreach (object o in List(root, "bonds"))
            {
                var b = Fill(new BloodBond(), o);
                if (b == null) { skipped++; continue; }
                d.Bonds.Add(b);
            }
            foreach (object o in List(root, "bounties"))
            {
                var m = o as Dictionary<string, object>;
                Bounty b = m == null ? null : Bounty40.FromJson(m);
                // A bounty is skipped when the entry is not an object, Bounty40.FromJson returns
                // null, or its LifeId is 0; a repeated life replaces the earlier entry.
                if (b == null || b.LifeId == 0) { skipped++; continue; }
                d.Bounties[b.LifeId] = b;
            }
            d.VampireClanIds = Texts(root, "vampireClanIds");
            d.RaceClanIds = Texts(root, "raceClanIds");
            d.RetiredSectClanIds = Strings(List(root, "retiredSectClanIds"));
            Dictionary<string, object> cooldowns = Map(root, "raidCooldowns");
            // Each cooldown value is read with Long, so text or a number both work; anything else
            // gives 0.
            foreach (string k in cooldowns.Keys) d.RaidCooldowns[k] = MiniJson.Long(cooldowns, k, 0L);
            object v;
            // TryGetValue leaves v null when the field is missing, and that null is passed as it
            // is to MapFromJson.
            root.TryGetValue(Unlocks61.Ids61Unlocks.RegisterField, out v);
            d.RaceUnlocks = Unlocks61.UnlockProgress61.MapFromJson(v);
            root.TryGetValue(Ranks67.Ids67Ranks.RegisterField, out v);
            d.Nightwarden = Ranks67.NightwardenRecord67.MapFromJson(v);
            d.TestAsPlayer78 = Strings(List(root, Admin78.Ids78Admin.RegisterField));

            if (version < RegisterData.CurrentVersion)
                RegisterMigrations.Log.Add("schema " + version.ToString(CultureInfo.InvariantCulture) + " read; written as schema "
                    + RegisterData.CurrentVersion.ToString(CultureInfo.InvariantCulture) + " from now on");
            // Always marked current, even after reading an older schema, so the next Save writes
            // the current version.
            d.Version = RegisterData.CurrentVersion;
            return d;
        }

        public static string ToJson(RegisterData d)
        {
            var root = new Dictionary<string, object>
            {
                ["version"] = (long)RegisterData.CurrentVersion,
                ["world"] = d.World ?? "",
                ["createdUtc"] = Text(d.CreatedUtc),
                ["nextLifeId"] = Text(d.NextLifeId),
                ["nextClaimSeq"] = Text(d.NextClaimSeq),
            };
            // Seats, archive, revive counts and bonds keep their list order; Objects drops null
            // entries.
            root["seats"] = Objects(d.Seats);
            var players = new List<long>(d.Players.Keys);
            // Sorted, so the same register always writes the same file.
            players.Sort();
            var list = new List<object>();
            // Players whose record is null are left out.
            foreach (long id in players) if (d.Players[id] != null) list.Add(Obj(d.Players[id]));
            root["players"] = list;
            root["archive"] = Objects(d.Archive);
            root["reviveCounts"] = Objects(d.ReviveCounts);
            root["bonds"] = Objects(d.Bonds);
            var lives = new List<long>(d.Bounties.Keys);
            lives.Sort();
            var bounties = new List<object>();
            foreach (long life in lives) if (d.Bounties[life] != null) bounties.Add(Bounty40.ToJson(d.Bounties[life]));
            root["bounties"] = bounties;
            // Keys are taken in ordinal order.
            root["vampireClanIds"] = Sorted(d.VampireClanIds, x => x);
            root["raceClanIds"] = Sorted(d.RaceClanIds, x => x);
            root["retiredSectClanIds"] = Value(d.RetiredSectClanIds);
            // Cooldown values are written as text, which Read reads back through MiniJson.Long.
            root["raidCooldowns"] = Sorted(d.RaidCooldowns, x => Text(x));
            root[Unlocks61.Ids61Unlocks.RegisterField] = Unlocks61.UnlockProgress61.MapToJson(d.RaceUnlocks);
            root[Ranks67.Ids67Ranks.RegisterField] = Ranks67.NightwardenRecord67.MapToJson(d.Nightwarden);
            root[Admin78.Ids78Admin.RegisterField] = Value(d.TestAsPlayer78);
            return MiniJson.Serialize(root, true);
        }

        /// <summary>One line of the diablerie log: UTC time, the tag, both sides by name(id), what
        /// happened, and the generations and seats before and after.</summary>
        public static string FormatLogLine(DiablerieOutcome o, string diableristName, string victimName, DateTime utc)
        {
            // 'T' and 'Z' are copied literally by the custom format, and utc is written as given
            // with no conversion. A missing seat shows as "-".
            return string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\tdiablerie\t{1}({2})\t{3}({4})\tkind={5}\tgen={6}->{7}\tseat={8}->{9}\tvictim_gen={10}\tvictim_seat={11}",
                utc, Clean(diableristName), o.DiableristId, Clean(victimName), o.VictimId, o.Kind,
                o.DiableristGenerationBefore, o.DiableristGenerationAfter, Clean(o.DiableristSeatBefore ?? "-"),
                Clean(o.DiableristSeatAfter ?? "-"), o.VictimGenerationBefore, Clean(o.VictimSeatBefore ?? "-"));
        }

        private static string Clean(string s)
        {
            // Replaces tabs and line breaks with spaces, so a name cannot split columns or lines:
            // "A\tB" becomes "A B".
            return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        // ---------- records: every public field, under its name with a lower-case first letter ----------

        private static string Key(FieldInfo f)
        {
            // "PlayerId" becomes "playerId". Obj and Fill both use this, so written and read names
            // match.
            return char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1);
        }

        private static string Text(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static List<object> Objects<T>(IEnumerable<T> items) where T : class
        {
            var list = new List<object>();
            if (items != null) foreach (T t in items) if (t != null) list.Add(Obj(t));
            return list;
        }

        private static Dictionary<string, object> Obj(object record)
        {
            var o = new Dictionary<string, object>();
            // Only public instance fields are written, not properties.
            foreach (FieldInfo f in record.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                o[Key(f)] = Value(f.GetValue(record));
            return o;
        }

        private static object Value(object v)
        {
            // A double passes through, and MiniJson writes NaN or infinity as null.
            if (v == null || v is string || v is bool || v is double) return v;
            // A long becomes text, an int becomes a long number, and a float is widened to double.
            if (v is long) return Text((long)v);
            if (v is int) return (long)(int)v;
            if (v is float) return (double)(float)v;
            // Collections become lists, each item converted recursively; strings were already
            // handled, so they are never split into characters.
            if (v is IEnumerable)
            {
                var list = new List<object>();
                foreach (object x in (IEnumerable)v) list.Add(Value(x));
                return list;
            }
            // Any other object becomes a nested map of its public fields.
            return Obj(v);
        }

        private static Dictionary<string, object> Sorted<T>(Dictionary<string, T> map, Func<T, object> value)
        {
            var o = new Dictionary<string, object>();
            // A null map is written as an empty object.
            if (map == null) return o;
            var keys = new List<string>(map.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (string k in keys) o[k] = value(map[k]);
            return o;
        }

        /// <summary>The record with the fields the entry holds; a field that is missing or of another
        /// type keeps the record's default. Null when the entry is no object.</summary>
        private static T Fill<T>(T record, object entry) where T : class
        {
            var o = entry as Dictionary<string, object>;
            if (o == null) return null;
            foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string key = Key(f);
                // A missing key keeps the record's default. A present key is converted by field
                // type, and field types not listed here stay at their default.
                if (!o.ContainsKey(key)) continue;
                Type t = f.FieldType;
                // Sets the field when the value is a string or a JSON null; a number there leaves
                // the default.
                if (t == typeof(string)) { string s = MiniJson.Str(o, key, null); if (s != null || o[key] == null) f.SetValue(record, s); }
                else if (t == typeof(long)) f.SetValue(record, MiniJson.Long(o, key, (long)f.GetValue(record)));
                else if (t == typeof(int)) f.SetValue(record, (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, MiniJson.Long(o, key, (int)f.GetValue(record)))));
                else if (t == typeof(double)) f.SetValue(record, MiniJson.Num(o, key, (double)f.GetValue(record)));
                else if (t == typeof(float)) f.SetValue(record, (float)MiniJson.Num(o, key, (float)f.GetValue(record)));
                else if (t == typeof(bool)) f.SetValue(record, MiniJson.Bool(o, key, (bool)f.GetValue(record)));
                else if (t == typeof(List<string>)) f.SetValue(record, Strings(o[key] as List<object>));
                else if (t == typeof(List<long>)) f.SetValue(record, Longs(o[key] as List<object>));
                else if (t == typeof(List<BloodBond>))
                {
                    // Nested bonds are built by Fill; entries that are not objects are dropped
                    // without being counted as skipped.
                    var bonds = new List<BloodBond>();
                    foreach (object x in o[key] as List<object> ?? new List<object>())
                    {
                        var b = Fill(new BloodBond(), x);
                        if (b != null) bonds.Add(b);
                    }
                    f.SetValue(record, bonds);
                }
            }
            return record;
        }

        private static List<object> List(Dictionary<string, object> o, string key)
        {
            object v;
            // A missing field or a non-array gives an empty list, so the loops in Read need no
            // null checks.
            return o.TryGetValue(key, out v) && v is List<object> ? (List<object>)v : new List<object>();
        }

        private static Dictionary<string, object> Map(Dictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) && v is Dictionary<string, object> ? (Dictionary<string, object>)v : new Dictionary<string, object>();
        }

        private static List<string> Strings(List<object> items)
        {
            var list = new List<string>();
            // Entries that are not strings are dropped.
            if (items != null) foreach (object x in items) if (x is string) list.Add((string)x);
            return list;
        }

        private static List<long> Longs(List<object> items)
        {
            var list = new List<long>();
            long id;
            if (items != null)
                foreach (object x in items)
                    if (x is string && long.TryParse((string)x, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) list.Add(id);
            return list;
        }

        private static Dictionary<string, string> Texts(Dictionary<string, object> o, string key)
        {
            var map = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> kv in Map(o, key))
                if (kv.Value is string) map[kv.Key] = (string)kv.Value;
            return map;
        }
    }

    /// <summary>What the last read of an older register changed, for the register log; the server
    /// writes the entries once and clears the list.</summary>
    public static class RegisterMigrations
    {
        /// <summary>
        /// A shared static list: each Read of an older schema appends one entry to it.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
    }
}
