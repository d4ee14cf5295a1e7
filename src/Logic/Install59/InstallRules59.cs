using System.Collections.Generic;

namespace ZaltaVel.Logic.Install59
{
    /// <summary>
    /// The rules of the install check, as plain data and logic: which mods must be there, in which version, and what
    /// to say about them. The plugin hands Bepinex's loaded plugins to Check.
    /// </summary>
    public static class InstallRules59
    {
        public const string LogPrefix = "ZENMENIA INSTALL PROBLEM";
        public const string ModName = "Blóðætt";

        /// <summary>
        /// The required dependencies that are missing or too old.
        /// </summary>
        public static List<InstallProblem59> Check(IEnumerable<LoadedPlugin59> loaded)
        {
            // A required mod with no MinVersion is only reported when it is absent. The lookup is
            // by exact, case-sensitive GUID.
            var index = Index(loaded);
            var problems = new List<InstallProblem59>();
            foreach (var mod in InstallMods59.OfKind("required"))
            {
                string v;
                if (!index.TryGetValue(mod.Guid, out v))
                {
                    // Found stays null for an absent mod. A present but old mod always carries a
                    // non-null string.
                    problems.Add(new InstallProblem59 { Mod = mod, Found = null });
                    continue;
                }
                // An installed mod with an empty version has no parts, so every part reads as 0.
                // Any MinVersion with a non-zero part then counts it as too old, and it is
                // reported as "unknown".
                if (!string.IsNullOrEmpty(mod.MinVersion) && CompareVersions(v, mod.MinVersion) < 0)
                    problems.Add(new InstallProblem59 { Mod = mod, Found = string.IsNullOrEmpty(v) ? "unknown" : v });
            }
            return problems;
        }

        /// <summary>
        /// The optional dependencies that are not installed.
        /// </summary>
        public static List<InstallMod59> MissingOptional(IEnumerable<LoadedPlugin59> loaded)
        {
            var index = Index(loaded);
            var missing = new List<InstallMod59>();
            foreach (var mod in InstallMods59.OfKind("optional"))
                if (!index.ContainsKey(mod.Guid)) missing.Add(mod);
            return missing;
        }

        private static Dictionary<string, string> Index(IEnumerable<LoadedPlugin59> loaded)
        {
            // GUIDs match case-sensitively. When two plugins share a GUID, the later one's version
            // wins. A null version is stored as "" so the mod still counts as present.
            var index = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (loaded != null)
                foreach (var p in loaded)
                    if (p != null && !string.IsNullOrEmpty(p.Guid))
                        index[p.Guid] = p.Version ?? "";
            return index;
        }

        /// <summary>
        /// Compare two dotted versions numerically: -1 when a is the older, 1 when a is the newer, 0 when equal. A
        /// missing part counts as zero (1.0 equals 1.0.0). Parts are read from their digits.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = Parts(a);
            var pb = Parts(b);
            // The shorter version is padded with zeros: "1.2" against "1.2.1" compares 0 with 1
            // and gives -1.
            int n = System.Math.Max(pa.Count, pb.Count);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Count ? pa[i] : 0;
                int y = i < pb.Count ? pb[i] : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static List<int> Parts(string v)
        {
            var parts = new List<int>();
            if (string.IsNullOrEmpty(v)) return parts;
            foreach (var part in v.Trim().Split('.'))
            {
                // Only the leading digits of a part count: "3-beta" reads as 3. "rc1", an empty
                // part (as in "1..2") and a number too large for int all read as 0.
                var digits = "";
                foreach (char c in part)
                {
                    if (c < '0' || c > '9') break;
                    digits += c;
                }
                int n;
                // On failure TryParse leaves n at 0, and that 0 is still added, so part positions
                // stay aligned.
                int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n);
                parts.Add(n);
            }
            return parts;
        }

        /// <summary>
        /// The player-facing sentence for one problem.
        /// </summary>
        public static string ProblemText(InstallProblem59 p)
        {
            var mod = p.Mod;
            // For example: "Install X 1.2.0 or newer (tested with 1.2.3)." When either version is
            // empty, its clause is left out.
            var wanted = string.IsNullOrEmpty(mod.MinVersion) ? "" : " " + mod.MinVersion + " or newer";
            var tested = string.IsNullOrEmpty(mod.TestedVersion) ? "" : " (tested with " + mod.TestedVersion + ")";
            if (p.Missing)
                return mod.Name + " (" + mod.Guid + ") is missing. Install " + mod.Thunderstore + wanted + tested + ".";
            return mod.Name + " " + p.Found + " is too old. Install " + mod.Thunderstore + wanted + tested + ".";
        }

        /// <summary>
        /// The BepInEx log line for one problem (carries LogPrefix).
        /// </summary>
        public static string LogLine(InstallProblem59 p)
        {
            return LogPrefix + ": " + ProblemText(p);
        }

        /// <summary>
        /// The log line for a failed start-up step: the part that threw, and the exception text.
        /// </summary>
        public static string StartupFailedLine(string part, string exception)
        {
            return LogPrefix + ": start-up failed in " + part + ": " + exception;
        }

        /// <summary>
        /// The lines the player gets when the check is not clean: what is wrong, how to fix it (restart after), where
        /// the log lines are.
        /// </summary>
        public static List<string> Message(string pluginVersion, IList<InstallProblem59> problems)
        {
            var lines = new List<string>();
            lines.Add(ModName + " " + pluginVersion + " is switched off: a required mod is missing or too old.");
            if (problems != null)
                foreach (var p in problems)
                    lines.Add("- " + ProblemText(p));
            lines.Add("Fix it in r2modman (or your mod manager), then restart the game. Every part of " + ModName + " stays off until then.");
            lines.Add("The log (BepInEx\\LogOutput.log) has one line per problem starting with \"" + LogPrefix + "\".");
            return lines;
        }

        /// <summary>
        /// The lines the player gets when a start-up step failed and the vg command could not start: what stopped,
        /// where the detail is.
        /// </summary>
        public static List<string> FallbackMessage(string pluginVersion, IList<string> failures)
        {
            var lines = new List<string>();
            lines.Add(ModName + " " + pluginVersion + ": the start-up failed, so the vg command could not start.");
            if (failures != null)
                foreach (var f in failures)
                    lines.Add("- " + f);
            lines.Add("The log (BepInEx\\LogOutput.log) has the details in lines starting with \"" + LogPrefix + "\".");
            return lines;
        }

        /// <summary>
        /// The notice line for one optional dependency that is missing.
        /// </summary>
        public static string OptionalLine(InstallMod59 m)
        {
            return m.Name + " (" + m.Thunderstore + ") is not installed; off without it: " + m.OffWithout + ".";
        }

        /// <summary>
        /// The Valheim version warning: null when the running Valheim is the checked one. Only a warning, never a
        /// refusal. An unknown version gets the unknown wording; an older Valheim gets "update Valheim"; a newer one -
        /// the next build of Blóðætt.
        /// </summary>
        public static string ValheimWarning(string running, string checkedVersion)
        {
            var got = string.IsNullOrEmpty(running) ? "unknown" : running.Trim();
            // This is an exact text match after trimming, so "0.1" against "0.1.0" still gets a
            // warning, although CompareVersions calls them equal.
            if (got == checkedVersion) return null;
            // A running value that is literally "unknown" also gets this wording.
            if (got == "unknown")
                return "WARNING: the Valheim version could not be read; " + ModName
                    + " was built and checked for Valheim " + checkedVersion
                    + ". It keeps running, but parts may fail.";
            return "WARNING: Valheim " + got + " is running; " + ModName + " was built and checked for Valheim "
                + checkedVersion + ". It keeps running, but parts may fail ("
                + (CompareVersions(got, checkedVersion) < 0 ? "update Valheim" : "look for a newer " + ModName) + ").";
        }

        /// <summary>
        /// The player-facing note for a known mismatch; null when there is no mismatch.
        /// </summary>
        public static string ValheimNote(string running, string checkedVersion)
        {
            // The note is keyed on the warning being non-null, so the two always agree on whether
            // there is a mismatch.
            if (ValheimWarning(running, checkedVersion) == null) return null;
            return ModName + " was built for Valheim " + checkedVersion + "; this is Valheim "
                + (string.IsNullOrEmpty(running) ? "unknown" : running.Trim())
                + ". See the log if something does not work.";
        }
    }
}
