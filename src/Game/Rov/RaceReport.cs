/*
 * Reports the local character's race to the server and applies those reports there. On the client,
 * OnLocalSpawned schedules two sends, 4 and 20 seconds after spawn. ClientUpdate fires at most one
 * due send per call, earliest first, through SendNow, which reads the race via RovInterop and
 * sends it on the VG_RaceReport RPC. On the server, OnReport maps the sender to a player record
 * and drops reports arriving within 0.25 s of the last accepted one. For a changed race it stores
 * the value, saves, logs it and asks the clan module to reconcile. Reset clears both the schedule
 * and the per-sender throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.SectClans;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Rov;

internal static class RaceReport
{
    /// <summary>
    /// Seconds after the local spawn at which a report is due, in ascending order, so Due stays
    /// sorted and ClientUpdate only has to look at its first entry.
    /// </summary>
    private static readonly double[] ReportDelays = new double[2] { 4.0, 20.0 };

    /// <summary>
    /// Absolute realtimeSinceStartupAsDouble times of pending sends, earliest first.
    /// </summary>
    private static readonly List<double> Due = new List<double>();

    /// <summary>
    /// Server side: the time of the last accepted report per sender uid, used by the throttle in
    /// OnReport.
    /// </summary>
    private static readonly Dictionary<long, double> LastBySender = new Dictionary<long, double>();

    private const double MinInterval = 0.25;

    internal static void RegisterRpcs(ZRoutedRpc rpc)
    {
        VgNet.Server(rpc, "VG_RaceReport", (Action<long, ZPackage>)OnReport);
    }

    internal static void Reset()
    {
        Due.Clear();
        LastBySender.Clear();
    }

    /// <summary>
    /// Clears the schedule first, so a respawn restarts the two sends instead of adding more;
    /// spawning at 100.0 gives Due = [104.0, 120.0].
    /// </summary>
    internal static void OnLocalSpawned()
    {
        Due.Clear();
        double now = Time.realtimeSinceStartupAsDouble;
        foreach (double delay in ReportDelays)
        {
            Due.Add(now + delay);
        }
    }

    internal static void ClientUpdate(Player p)
    {
        // The entry is removed before SendNow runs, so a send that returns early or fails is not
        // retried for that slot.
        if (Due.Count != 0 && !(p == null) && !(Time.realtimeSinceStartupAsDouble < Due[0]))
        {
            Due.RemoveAt(0);
            SendNow();
        }
    }

    internal static void SendNow()
    {
        try
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !RovInterop.Installed || ZNet.instance == null)
            {
                return;
            }
            string race = RovInterop.RaceOf(localPlayer, out var found);
            // Without a reader nothing is sent and a health note is raised instead, so the server
            // keeps whatever race it already holds.
            if (!found)
            {
                HealthHooks.Report("partner", "Races of Valheim: no race reader (RaceRadial.RaceOf / RaceClawSet.GetRace): the server cannot learn this character's race, so race clans and the cross-race check treat it as Human (P-VAMP-24 D).");
                return;
            }
            // found is always true at this point; a null race goes out as the empty string.
            VgNet.ToServer("VG_RaceReport", VgNet.Pkg(race ?? "", found));
        }
        catch (Exception ex)
        {
            RovInterop.Once("report-failed", delegate
            {
                Plugin.Log.LogWarning("Races of Valheim: race report failed: " + ex.GetBaseException().Message);
            });
        }
    }

    private static void OnReport(long sender, ZPackage pkg)
    {
        // Reads the fields in the order SendNow passed them to Pkg: the race string, then the
        // found flag.
        string reportedRace = pkg.ReadString();
        bool found = pkg.ReadBool();
        GenerationRegister registerForModules = VgServer.RegisterForModules;
        if (registerForModules == null)
        {
            return;
        }
        VgServer.ModuleOnline moduleOnline = VgServer.OnlineForModules().FirstOrDefault((VgServer.ModuleOnline x) => x.Uid == sender);
        // Reports from connections not in the online list, or not yet tied to a player id, are
        // ignored, as are those Spawn60IgnoreReport rejects for this player and race.
        if (moduleOnline == null || moduleOnline.PlayerId == 0L || VgServer.Spawn60IgnoreReport(moduleOnline.PlayerId, reportedRace))
        {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        // The time is stored only for accepted reports: after one accepted at 10.0, a report at
        // 10.2 is dropped and one at 10.3 is accepted.
        if (LastBySender.TryGetValue(sender, out var lastReport) && now - lastReport < MinInterval)
        {
            return;
        }
        LastBySender[sender] = now;
        PlayerRecord playerRecord = registerForModules.Get(moduleOnline.PlayerId);
        if (playerRecord != null)
        {
            // Record yields null when nothing should change, and a true result from RaceBackstop81
            // also blocks the change.
            string newRace = RaceClans24.Record(playerRecord.Race, reportedRace, found);
            if (newRace != null && !VgServer.RaceBackstop81(sender, playerRecord.PlayerId, playerRecord.Name, newRace))
            {
                string oldRace = playerRecord.Race;
                playerRecord.Race = newRace;
                VgServer.SaveForModules();
                // An old value that IsKnown rejects is logged as not reported, and vampires get an
                // extra note in the line.
                string message = string.Format("{0} ({1}): race {2} -> {3}", playerRecord.Name, playerRecord.PlayerId, RaceClans24.IsKnown(oldRace) ? oldRace : "not reported", newRace) + (playerRecord.IsVampire ? " (a vampire: keeps the race, no race clan)" : "");
                Plugin.Log.LogInfo("Races of Valheim: " + message + ".");
                try
                {
                    // Any failure in the module log is swallowed so the reconcile below still
                    // runs.
                    VgServer.LogForModules("race " + message);
                }
                catch
                {
                }
                SectClansModule.RequestReconcile();
            }
        }
    }
}
