using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>Names automatic backups, decides which old ones go, and parses restore commands. Pure logic.</summary>
    public static class BackupRules
    {
        /// <summary>
        /// Names have the form &lt;world&gt;.vampgen.backup-&lt;stamp&gt;[-&lt;seq&gt;].json, and
        /// TryParse accepts only this shape.
        /// </summary>
        public const string Infix = ".vampgen.backup-";
        public const string Ext = ".json";

        /// <summary>Resolution of the stamp; a sequence marker may follow. Ordering is (seconds, seq), not the name.</summary>
        public const string StampFormat = "yyyyMMdd-HHmmss";

        /// <summary>Number of backups kept.</summary>
        public const int DefaultKeep = 14;

        /// <summary>A day since the last copy, measured in elapsed time.</summary>
        public const double DailyHours = 24.0;

        public const string ConfirmWord = "confirm";

        /// <summary>`Name` or `Name-2`, ..: copies can repeat inside one second.</summary>
        public static string FileName(string world, DateTime utc, Func<string, bool> taken = null)
        {
            // Formatted in invariant culture so the digits do not vary with the machine's locale.
            string stem = world + Infix + utc.ToString(StampFormat, CultureInfo.InvariantCulture);
            string candidate = stem + Ext;
            // Tries -2, -3 and so on up to -999. When all of those are taken, the -999 name is
            // returned anyway, and RealBackupFiles.Copy refuses to overwrite it.
            for (int seq = 2; taken != null && taken(candidate) && seq < 1000; seq++) candidate = stem + "-" + seq.ToString(CultureInfo.InvariantCulture) + Ext;
            return candidate;
        }

        /// <summary>True only for this world's own backup files.</summary>
        public static bool TryParse(string world, string fileName, out DateTime stampUtc, out int seq)
        {
            stampUtc = DateTime.MinValue;
            seq = 1;
            if (string.IsNullOrEmpty(fileName) || world == null) return false;

            string prefix = world + Infix;
            // The world prefix is matched case-sensitively; the extension is not.
            if (!fileName.StartsWith(prefix, StringComparison.Ordinal) ||
                !fileName.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)) return false;

            string stamp = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - Ext.Length);
            if (stamp.Length < StampFormat.Length) return false;
            // AdjustToUniversal keeps the parsed stamp as a UTC DateTime, so age math against a
            // UTC clock needs no conversion.
            if (!DateTime.TryParseExact(stamp.Substring(0, StampFormat.Length), StampFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out stampUtc)) return false;

            string rest = stamp.Substring(StampFormat.Length);
            if (rest.Length == 0) return true;
            // Strict grammar: anything else shares our infix but is not our file.
            if (rest[0] != '-' || !int.TryParse(rest.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out seq) || seq < 2)
            {
                // seq is reset so that a rejected name never reports a stray sequence. "-01"
                // parses to 1 and is rejected, while "-02" is accepted as 2.
                seq = 1;
                return false;
            }

            return true;
        }

        /// <summary>Newest backup OF THIS world first; backups of other worlds are ignored.</summary>
        public static List<string> Backups(string world, IEnumerable<string> names)
        {
            List<KeyValuePair<string, long>> keyed = new List<KeyValuePair<string, long>>();
            if (names != null)
            {
                foreach (string name in names)
                {
                    DateTime stamp;
                    int seq;
                    if (TryParse(world, name, out stamp, out seq))
                        keyed.Add(new KeyValuePair<string, long>(name, stamp.Ticks / TimeSpan.TicksPerSecond * 1000L + seq));
                }
            }

            // Newest first. Equal keys fall back to descending ordinal name so the order stays
            // deterministic.
            keyed.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(b.Key, a.Key));
            return keyed.ConvertAll(kv => kv.Key);
        }

        public static string Newest(string world, IEnumerable<string> names)
        {
            List<string> list = Backups(world, names);
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>Files past `keep` newest, minus anything the caller protects (e.g. the copy this pass just took).</summary>
        public static List<string> ToDelete(string world, IEnumerable<string> names, int keep, ICollection<string> protect = null)
        {
            // At least one backup is always kept, so the newest is never pruned.
            if (keep < 1) keep = 1;
            List<string> list = Backups(world, names);
            List<string> doomed = new List<string>();
            for (int i = keep; i < list.Count; i++)
            {
                // Protected files past the limit survive, so more than `keep` files can remain.
                if (protect == null || !ContainsIgnoreCase(protect, list[i])) doomed.Add(list[i]);
            }

            return doomed;
        }

        private static bool ContainsIgnoreCase(IEnumerable<string> set, string s)
        {
            foreach (string have in set)
            {
                if (string.Equals(have, s, StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>First save has nothing to compare against, so it copies; afterwards a day of elapsed time decides.</summary>
        public static bool DailyDue(DateTime? lastUtc, DateTime nowUtc)
        {
            // A clock set back gives a negative span, so no copy is due until a full day has
            // passed since the recorded time.
            return !lastUtc.HasValue || (nowUtc - lastUtc.Value).TotalHours >= DailyHours;
        }

        /// <summary>A migration only runs when the file on disk is STRICTLY older than the code. Equal versions are an ordinary load; 0 or below is corrupt, not a snapshot.</summary>
        public static bool MigrationAhead(int versionOnDisk, int currentVersion)
        {
            // Disk 3 with code 4 migrates; disk 4 with code 4 loads as is; disk 0 never migrates.
            return versionOnDisk >= 1 && versionOnDisk < currentVersion;
        }

        /// <summary>Invariant human age: "just now", "5 min ago", "2 h 15 min ago", "3 d 4 h ago". A backup one second in the future still reads "just now", never a negative age.</summary>
        public static string Age(TimeSpan age)
        {
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            // Values are truncated, not rounded: 59 seconds reads "just now", 135 minutes reads "2
            // h 15 min ago", and 76 hours reads "3 d 4 h ago".
            if (age.TotalMinutes < 1.0) return "just now";
            if (age.TotalHours < 1.0) return ((int)age.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min ago";
            if (age.TotalDays < 1.0) return ((int)age.TotalHours).ToString(CultureInfo.InvariantCulture) + " h " +
                age.Minutes.ToString(CultureInfo.InvariantCulture) + " min ago";
            return ((int)age.TotalDays).ToString(CultureInfo.InvariantCulture) + " d " +
                age.Hours.ToString(CultureInfo.InvariantCulture) + " h ago";
        }

        /// <summary>Health-board line; pure so the config board renders it without game state.</summary>
        public static string HealthLine(string world, string newest, DateTime nowUtc)
        {
            DateTime stamp;
            int seq;
            // A name that is not this world's backup reads as none rather than showing a
            // meaningless age.
            if (newest == null || !TryParse(world, newest, out stamp, out seq)) return "Last backup: none yet";
            return "Last backup: " + newest + " (" + Age(nowUtc - stamp) + ")";
        }

        /// <summary>The backup a restore command names: the full file name, the name without extension, or just the stamp. Anything that looks like a path is refused.</summary>
        public static string Resolve(string world, string input, IEnumerable<string> names)
        {
            // Separators, ".." and ':' are refused outright, and only names in this world's backup
            // list can match, so the input never reaches a file outside that list.
            if (string.IsNullOrEmpty(input) || input.IndexOf('/') >= 0 || input.IndexOf('\\') >= 0 ||
                input.Contains("..") || input.IndexOf(':') >= 0) return null;

            List<string> backups = Backups(world, names);
            // Tried in order: the exact name, the name plus ".json", then a bare stamp expanded to
            // the full name. Matching is case-sensitive.
            foreach (string candidate in new string[] { input, input + Ext, world + Infix + input + Ext })
            {
                foreach (string backup in backups)
                {
                    if (string.Equals(backup, candidate, StringComparison.Ordinal)) return backup;
                }
            }

            return null;
        }

        /// <summary>Command arguments with the command name first, optionally followed by "confirm" as the FINAL token; a lone "confirm" is read as a name.</summary>
        public static bool ParseRestore(string[] a, out string name, out bool confirm)
        {
            name = null;
            confirm = false;
            if (a == null || a.Length < 2) return false;

            int end = a.Length;
            // "confirm" is stripped only when at least one name token comes before it. ["restore",
            // "x", "confirm"] gives "x" with confirm, while ["restore", "confirm"] gives the name
            // "confirm".
            if (a.Length >= 3 && string.Equals(a[a.Length - 1], ConfirmWord, StringComparison.OrdinalIgnoreCase))
            {
                confirm = true;
                end--;
            }

            // The remaining tokens are rejoined with single spaces, so a name split by the command
            // parser comes back whole.
            name = string.Join(" ", a, 1, end - 1).Trim();
            return name.Length > 0;
        }

        /// <summary>Null when nobody else is online or the restore is confirmed; otherwise the warning naming who is online.</summary>
        public static string Gate(IList<string> othersOnline, bool confirm)
        {
            // Null means the restore may go ahead.
            if (othersOnline == null || othersOnline.Count == 0 || confirm) return null;
            return VgLang.T("$vg_cmd_backup_gate", othersOnline.Count.ToString(CultureInfo.InvariantCulture),
                string.Join(", ", ToArray(othersOnline)));
        }

        private static string[] ToArray(IList<string> l)
        {
            string[] a = new string[l.Count];
            l.CopyTo(a, 0);
            return a;
        }
    }
}
