/*
 * Makes and prunes timestamped copies of a register file, and prepares restores from them, with
 * all file access going through IBackupFiles so tests can swap in a fake. MakeBackup copies the
 * live file under a fresh name from BackupRules.FileName, then deletes this world's older backups
 * beyond `keep`. PrepareRestore applies the online-players gate, resolves the name the user gave,
 * parses that backup, and then takes a safety copy of the live file through MakeBackup. It returns
 * the parsed data for the caller to apply, or a refusal message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZaltaVel.Logic
{
    /// <summary>File access for backups behind an interface, so the backup logic runs without a game process.</summary>
    public interface IBackupFiles
    {
        bool Exists(string path);
        /// <summary>
        /// Returns bare file names, not full paths; callers combine them with the folder.
        /// </summary>
        IEnumerable<string> FileNames(string folder);
        void Copy(string from, string to);
        void Delete(string path);
        string ReadAllText(string path);
    }

    /// <summary>System.IO behind that interface. Copy never overwrites.</summary>
    public sealed class RealBackupFiles : IBackupFiles
    {
        public bool Exists(string path) { return File.Exists(path); }

        public IEnumerable<string> FileNames(string folder)
        {
            List<string> names = new List<string>();
            // A missing or empty folder yields an empty list instead of throwing.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return names;

            foreach (string full in Directory.GetFiles(folder)) names.Add(Path.GetFileName(full));
            return names;
        }

        /// <summary>
        /// File.Copy throws if the destination exists, so a name clash surfaces as an exception.
        /// </summary>
        public void Copy(string from, string to) { File.Copy(from, to, false); }
        public void Delete(string path) { File.Delete(path); }
        public string ReadAllText(string path) { return File.ReadAllText(path, System.Text.Encoding.UTF8); }
    }

    public static class BackupEngine
    {
        /// <summary>
        /// Name is set only after the copy succeeds, Problem holds the failure message, and Deleted
        /// lists only the prunes that succeeded.
        /// </summary>
        public sealed class Result
        {
            public string Name;
            public string Problem;
            public List<string> Deleted = new List<string>();
        }

        /// <summary>Always a fresh, never-overwritten name (BackupRules.FileName sees the folder); older copies past `keep` are pruned.</summary>
        public static Result MakeBackup(IBackupFiles fs, string registerPath, string world, DateTime utc, int keep, ICollection<string> alsoProtect = null)
        {
            Result result = new Result();
            try
            {
                // With no live register file nothing is copied and Name stays null.
                if (!fs.Exists(registerPath))
                {
                    result.Problem = VgLang.T("$vg_cmd_backup_no_register", Path.GetFileName(registerPath));
                    return result;
                }

                // A path with no directory part gives null here, which falls back to the current
                // folder.
                string folder = Path.GetDirectoryName(registerPath) ?? "";
                // Case-insensitive, so a file whose name differs only in case still counts as
                // taken for the new name.
                HashSet<string> kept = new HashSet<string>(fs.FileNames(folder), StringComparer.OrdinalIgnoreCase);
                string name = BackupRules.FileName(world, utc, kept.Contains);
                fs.Copy(registerPath, Path.Combine(folder, name));
                result.Name = name;
                // The new copy joins the set so that pruning counts it among the newest `keep`.
                kept.Add(name);

                // The new copy and any caller-named files are never pruned in this pass.
                List<string> protect = new List<string>(new string[] { name });
                if (alsoProtect != null) protect.AddRange(alsoProtect);
                foreach (string doomed in BackupRules.ToDelete(world, kept, keep, protect))
                {
                    // A failed delete is swallowed and left out of Deleted, so the remaining
                    // deletes still run.
                    try
                    {
                        fs.Delete(Path.Combine(folder, doomed));
                        result.Deleted.Add(doomed);
                    }
                    catch (Exception) { }
                }
            }
			catch (Exception e) { result.Problem = e.Message; }
            return result;
        }

        /// <summary>Resolves and reads the backup without touching the live file; takes a safety copy of the live file first when it exists.</summary>
        public static RestoreResult PrepareRestore(IBackupFiles fs, string registerPath, string world, string input,
                                                   bool confirm, IList<string> othersOnline,
                                                   DateTime utc, int keep)
        {
            RestoreResult r = new RestoreResult();
            // Checked before any file is read: with others online and no confirm, the call stops
            // at the warning.
            r.Refusal = BackupRules.Gate(othersOnline, confirm);
            if (r.Refusal != null) return r;

            string folder = Path.GetDirectoryName(registerPath) ?? "";
            List<string> names = new List<string>(fs.FileNames(folder));
            // Null for path-like input or a name that matches none of this world's backups.
            string backup = BackupRules.Resolve(world, input, names);
            if (backup == null)
            {
                List<string> have = BackupRules.Backups(world, names);
                // The refusal names at most the five newest backups.
                r.Refusal = have.Count == 0
                    ? VgLang.T("$vg_cmd_backup_unknown_none", input)
                    : VgLang.T("$vg_cmd_backup_unknown_list", input, string.Join(", ", have.GetRange(0, Math.Min(5, have.Count)).ToArray()));
                return r;
            }

            r.BackupName = backup;
            RegisterData data;
            try { data = RegisterStore.FromJson(fs.ReadAllText(Path.Combine(folder, backup))); }
			catch (FutureVersionException e) { r.Refusal = VgLang.T("$vg_cmd_backup_newer", backup, e.FoundVersion); return r; }
			catch (Exception e) { r.Refusal = VgLang.T("$vg_cmd_backup_unreadable", backup, e.Message); return r; }

            // The safety copy protects the chosen backup, so pruning during this copy cannot
            // delete the file that was just read.
            if (fs.Exists(registerPath))
            {
                Result safety = MakeBackup(fs, registerPath, world, utc, keep, new string[] { backup });
                // A failed safety copy aborts the restore, and Data stays null.
                if (safety.Name == null) { r.Refusal = VgLang.T("$vg_cmd_backup_safety_failed", safety.Problem); return r; }
                r.SafetyName = safety.Name;
            }

            // Data is set only when every check passed; a non-null Refusal always comes with null
            // Data.
            r.Data = data;
            return r;
        }

        public sealed class RestoreResult
        {
            public RegisterData Data;
            public string BackupName;
            public string SafetyName;
            public string Refusal;
        }
    }
}
