/*
 * Handles the backup-related server subcommands. Run picks the handler by name. Backup saves the
 * world, then writes a backup next to the register file. Restore parses its arguments, may save
 * first, and asks BackupEngine.PrepareRestore for the data. Only then does it swap the register
 * in, log the event and build a localized reply. Both paths bracket VgServer.Save with
 * BackupService.Suppress, and both stop early while the server has no register path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Backup
{
    internal static class BackupCommands
    {
        internal static string Run(long callerPlayerId, string sub, string[] a)
        {
            switch (sub)
            {
                case "backup":
                    return Backup();
                case "restore":
                    return Restore(callerPlayerId, a);
                case "debug":
                    return VgServer.DebugCommand22(a);
                default:
                    // Any other subcommand yields null instead of a message.
                    return null;
            }
        }

        private static string Backup()
        {
            string path = VgServer.RegisterPath22;
            string world = VgServer.World22;
            // A null register path means nothing can be saved or found yet, so the not-ready key
            // is returned before any side effect.
            if (path == null)
            {
                return "$vg_cmd_server_not_ready";
            }

            // Suppress is cleared in finally, so a throwing Save does not leave it raised.
            BackupService.Suppress = true;
            try
            {
                VgServer.Save();
            }
            finally
            {
                BackupService.Suppress = false;
            }

            BackupEngine.Result r = BackupService.Make(path, world, "vg backup", null);
            // A null Name marks failure, and Problem carries the reason shown to the caller.
            if (r.Name == null)
            {
                return VgLang.T("$vg_cmd_backup_failed", r.Problem);
            }

            // The removed-files clause appears only when Deleted is non-empty; otherwise an empty
            // string fills that slot.
            return VgLang.T("$vg_cmd_backup_written", r.Name, Path.GetDirectoryName(path), VgConfig22B.KeepValue,
                r.Deleted.Count > 0 ? VgLang.T("$vg_cmd_backup_removed", string.Join(", ", r.Deleted.ToArray())) : "");
        }

        internal const string RestoreUsage = "$vg_cmd_backup_restore_usage";

        private static string Restore(long callerPlayerId, string[] a)
        {
            string path = VgServer.RegisterPath22;
            string world = VgServer.World22;
            if (path == null)
            {
                return "$vg_cmd_server_not_ready";
            }

            string tag;
            bool slave;
            if (!BackupRules.ParseRestore(a, out tag, out slave))
            {
                // Backups are listed from the file names in the register's directory, filtered for
                // this world.
                List<string> backups = BackupRules.Backups(world, BackupService.Files.FileNames(Path.GetDirectoryName(path)));
                // Only the first ten names are shown; with 25 backups, GetRange(0, Min(10, 25))
                // takes ten, and with 3 it takes all 3.
                return VgLang.Join("\n", new[] { RestoreUsage,
                    backups.Count == 0 ? "$vg_cmd_backup_none_yet" : VgLang.T("$vg_cmd_backup_list", string.Join(", ", backups.GetRange(0, Math.Min(10, backups.Count)).ToArray())) });
            }

            List<string> others = VgServer.OthersOnline22(callerPlayerId);
            // The save before restoring runs only when BackupRules.Gate returns null for these
            // names and the slave flag.
            if (BackupRules.Gate(others, slave) == null)
            {
                BackupService.Suppress = true;
                try
                {
                    VgServer.Save();
                }
                finally
                {
                    BackupService.Suppress = false;
                }
            }

            BackupEngine.RestoreResult prep = BackupEngine.PrepareRestore(BackupService.Files, path, world, tag, slave, others, DateTime.UtcNow, VgConfig22B.KeepValue);
            // A refusal returns before SwapRegister22, so the live register is untouched.
            if (prep.Refusal != null)
            {
                return prep.Refusal;
            }

            if (prep.SafetyName != null)
            {
                BackupService.Noted(world, prep.SafetyName, "safety backup before vg restore " + prep.BackupName);
            }

            // The swap happens before VgServer.Register is read below, so the reported player and
            // seat counts describe the restored data.
            VgServer.SwapRegister22(prep.Data);
            // Invariant culture keeps the tab-separated timestamp format fixed; "-" stands in the
            // safety column when no safety file was written.
            VgServer.Log22(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\t{2}\tsafety {3}\tothers online {4}",
                DateTime.UtcNow, "backup_restore", prep.BackupName, prep.SafetyName ?? "-", others.Count));
            Plugin.Log.LogWarning("vg restore: register restored from " + prep.BackupName + "; the state before it was saved as " + (prep.SafetyName ?? "(no file)") + ".");

            GenerationRegister reg = VgServer.Register;
            string safetyText = prep.SafetyName ?? "$vg_cmd_backup_no_register_file";
            // With no register, both counts report 0.
            int playersAfter = reg?.Data.Players.Count ?? 0, seatsAfter = reg?.Data.Seats.Count ?? 0;
            return others.Count > 0
                ? VgLang.T("$vg_cmd_backup_restored_others", prep.BackupName, safetyText, playersAfter, seatsAfter, others.Count, string.Join(", ", others.ToArray()))
                : VgLang.T("$vg_cmd_backup_restored", prep.BackupName, safetyText, playersAfter, seatsAfter);
        }
    }
}
