/*
 * Keeps rotating backups of a register file and loads a file of house approvals. In BackupService,
 * BeforeLoad reads the newest backup on disk into the daily clock, then takes one backup: either
 * before a schema migration or a daily one. AfterSave takes only daily backups. Every backup goes
 * through Make, which writes via BackupEngine and updates the shared static state (_lastName,
 * _lastUtc, _forPath) that the daily check and the health line read. Approvals94Game.Load finds
 * the approvals JSON, falling back to the plugin root. It parses the file and sets
 * Approvals94.Current, or sets a placeholder whose Source says why nothing was read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Backup
{
    // The rotating save-safety net. A backup of the register file is taken when a daily one is due
    // (at start-up or after a save), and before the save-format version changes, so the backup is
    // restorable with the mod from before the change. A backup that cannot be written says so in
    // the log, and a failed backup before a migration also shows in the health report.
    internal static class BackupService
    {
        /// <summary>
        /// All backup file access goes through this single IBackupFiles instance, which Files also
        /// exposes.
        /// </summary>
        private static readonly IBackupFiles Fs = new RealBackupFiles();
        internal static IBackupFiles Files { get { return Fs; } }
        /// <summary>
        /// Time of the newest known backup. Null means none is known, and that null is what
        /// DailyDue receives.
        /// </summary>
        private static DateTime? _lastUtc;
        private static string _lastName;
        /// <summary>
        /// Register path the clock was last set for. AfterSave rescans the directory only when the
        /// path differs from this one.
        /// </summary>
        private static string _forPath;
        /// <summary>
        /// Key of the last successful migration backup, for example "reg.json|9". A failed attempt
        /// leaves it unset, so the next load tries again.
        /// </summary>
        private static string _migrationBackedUp;

        /// <summary>
        /// When set, AfterSave does nothing. BeforeLoad and Make do not check it.
        /// </summary>
        internal static bool Suppress;

        internal static void BeforeLoad(string registerPath, string world)
        {
            try
            {
                // Refreshing first makes the daily check and the health line use the backups on
                // disk for this path, not state left from another world.
                Refresh(registerPath, world);
                int onDisk = RegisterStore.VersionOnDisk(registerPath);
                string key = registerPath + "|" + onDisk;
                // The migration branch takes precedence, so a load that makes a migration backup
                // makes no daily backup in the same call.
                if (BackupRules.MigrationAhead(onDisk, 11) && key != _migrationBackedUp)
                {
                    BackupEngine.Result r = Make(registerPath, world, "before the save-format migration from schema " + onDisk
                        + " to " + 11);
                    // A failed "before migration" backup must be a visible save-safety warning, not
                    // a one-time log line.
                    if (r.Name != null) _migrationBackedUp = key;
                    else Game.Health.HealthHooks.Report("backup",
                        "WARNING: the backup before the save-format migration (schema " + onDisk + " -> "
                        + 11 + ") could not be written; copy "
                        + Path.GetFileName(registerPath) + ".bak by hand before the next save (review P-VAMP-22 M2).");
                }
                else if (Fs.Exists(registerPath) && BackupRules.DailyDue(_lastUtc, DateTime.UtcNow))
                {
                    // This branch also requires the register file to exist, a check the migration
                    // branch does not make.
                    Make(registerPath, world, "daily (at start-up)");
                }
                // Runs even when nothing was written, so the health line reflects what was found
                // on disk.
                Report(world);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Backup before loading the register failed: " + e.Message); }
        }

        internal static void AfterSave(string registerPath, string world)
        {
            // Suppression or a null argument returns before any file access.
            if (Suppress || registerPath == null || world == null) return;
            try
            {
                // For the same path, the clock kept in memory since the last Make is reused, so
                // the directory is not rescanned on every save.
                if (_forPath != registerPath) Refresh(registerPath, world);
                // A failed Make does not advance _lastUtc, so the next save tries again.
                if (BackupRules.DailyDue(_lastUtc, DateTime.UtcNow)) Make(registerPath, world, "daily");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Daily backup failed: " + e.Message); }
        }

        // The daily clock is the newest backup of this world found next to the register file.
        private static void Refresh(string registerPath, string world)
        {
            _forPath = registerPath;
            _lastName = BackupRules.Newest(world, Fs.FileNames(Path.GetDirectoryName(registerPath)));
            // Reset first, so a newest name that does not parse leaves no clock.
            _lastUtc = null;
            DateTime t; int r;
            if (_lastName != null && BackupRules.TryParse(world, _lastName, out t, out r)) _lastUtc = t;
        }

        internal static BackupEngine.Result Make(string registerPath, string world, string why,
                                                 string[] alsoProtect = null)
        {
            // One timestamp feeds the engine, the fallback clock and the log line, so all three
            // agree.
            DateTime when = DateTime.UtcNow;
            BackupEngine.Result result = BackupEngine.MakeBackup(Fs, registerPath, world, when,
                VgConfig22B.KeepValue, alsoProtect);
            // Set even when the backup fails, so AfterSave does not rescan for this path.
            _forPath = registerPath;
            if (result.Name != null)
            {
                _lastName = result.Name;
                DateTime t; int rv;
                // A name that somehow does not parse back is still a completed backup: schedule
                // from now, never retry every frame.
                _lastUtc = BackupRules.TryParse(world, result.Name, out t, out rv) ? (DateTime?)t : when;
                Plugin.Log.LogInfo("Register backup (" + why + "): " + result.Name
                    + (result.Deleted.Count > 0 ? "; removed old backups: " + string.Join(", ", result.Deleted.ToArray()) : ""));
                // Writes a tab-separated line of time, "backup", name and reason. Errors are
                // swallowed so that Report still runs after a backup was written.
                try { VgServer.Log22(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tbackup\t{1}\t{2}",
                        when, result.Name, why)); } catch { }
                Report(world);
            }
            else
            {
                // On failure, _lastName and _lastUtc keep their earlier values.
                Plugin.Log.LogWarning("Register backup (" + why + ") not written: " + VgText.Resolve(result.Problem));
            }
            return result;
        }

        // Adopt a backup written elsewhere: the daily clock counts from it.
        internal static void Noted(string world, string name, string why)
        {
            // A null name leaves the clock as it was.
            if (name == null) return;
            _lastName = name;
            DateTime t; int r;
            // A name that does not parse counts from the current time.
            _lastUtc = BackupRules.TryParse(world, name, out t, out r) ? t : (DateTime?)DateTime.UtcNow;
            Plugin.Log.LogInfo("Register backup (" + why + "): " + name);
            try { VgServer.Log22(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tbackup\t{1}\t{2}",
                    DateTime.UtcNow, name, why)); } catch { }
            Report(world);
        }

        internal static void Report(string world)
        {
            // The health line is built from the last backup name and the current time.
            Game.Health.HealthHooks.Report("backup", BackupRules.HealthLine(world, _lastName, DateTime.UtcNow));
        }

        internal static string LastName { get { return _lastName; } }
    }
}

namespace ZaltaVel.Game.Approvals94
{
    internal static class Approvals94Game
    {
        internal static string PluginDir
        {
            // Falls back to "." when GetDirectoryName returns null.
            get { return System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "."; }
        }
        internal static string FilePath
        {
            get
            {
                // Nests the file under the two RelPath segments inside the plugin folder.
                return System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(PluginDir,
                    ZaltaVel.Logic.Build.Approvals94.RelPath[0]), ZaltaVel.Logic.Build.Approvals94.RelPath[1]), "house-approvals.json");
            }
        }

        internal static void Load()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                // Fallback: the file at the root of the plugin folder.
                string legacy = Path.Combine(PluginDir, "house-approvals.json");
                if (File.Exists(legacy)) path = legacy;
                else
                {
                    // Current becomes a placeholder whose Source records the missing path.
                    ZaltaVel.Logic.Build.Approvals94.Current = new ZaltaVel.Logic.Build.Approvals94 { Source = "missing: " + path };
                    Plugin.Log.LogWarning("House approvals: " + path + " is missing; no PlanBuild design is approved, so villages use only Vikings Village buildings. Reinstall the mod.");
                    return;
                }
            }
            try
            {
                List<string> decisions = new List<string>();
                string swatNote;
                // A null result means the file was rejected, and swatNote gives the reason. Parse
                // fills decisions with messages that are logged only when the file is accepted.
                ZaltaVel.Logic.Build.Approvals94 parsed = ZaltaVel.Logic.Build.Approvals94.Parse(File.ReadAllText(path), out swatNote, decisions, path);
                if (parsed == null)
                {
                    ZaltaVel.Logic.Build.Approvals94.Current = new ZaltaVel.Logic.Build.Approvals94 { Source = "not readable: " + path };
                    Plugin.Log.LogWarning("House approvals: " + path + " " + swatNote + "; no PlanBuild design is approved.");
                    return;
                }
                // Replaces Current before logging, so the decisions belong to the file now in use.
                ZaltaVel.Logic.Build.Approvals94.Current = parsed;
                foreach (string d in decisions) Plugin.Log.LogWarning("House approvals: " + d);
                int yes = 0;
                // Counts the entries marked yes, for the summary line.
                foreach (ZaltaVel.Logic.Build.Approval94 e in parsed.Entries) if (e.Yes) yes++;
                Plugin.Log.LogInfo("House approvals: " + parsed.Entries.Count + " answer(s) from Sam, " + yes + " yes; villages use only those PlanBuild designs (" + path + ").");
            }
            catch (Exception e)
            {
                // Any exception during reading or parsing leaves a placeholder Current rather than
                // the previous one.
                ZaltaVel.Logic.Build.Approvals94.Current = new ZaltaVel.Logic.Build.Approvals94 { Source = "not readable: " + path };
                Plugin.Log.LogWarning("House approvals: could not read " + path + " (" + e.Message + "); no PlanBuild design is approved.");
            }
        }
    }

}
