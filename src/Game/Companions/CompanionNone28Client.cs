/*
 * Each second, and at once on turning vampire, this reads the player's vampire state and
 * companion, asks Companions28.Tick what to do, and then dismisses, restores or drops the kept
 * companion. The kept species is stored in the player's custom data under one key, so it outlives
 * the session. Every path that ends the cure cycle removes that key, whether it is a restore, an
 * already active companion or a failure.
 */
using System;
using ZaltaVel.Logic;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.Companions
{
    /// <summary>
    /// P-VAMP-28 7.1 / 7.2: a man's companion of the Companions of Northarun mod goes away when he turns
    /// vampire and comes back, by name, after the cure.
    ///
    /// The check runs once a second, and at once when the man turns vampire. A restore that fails is
    /// said, so the man knows he can adopt again.
    /// </summary>
    internal static class CompanionNone28Client
    {
        private const float CheckSeconds = 1f;
        private static float _nextCheck;
        private static bool _wasVampire;

        /// <summary>
        /// Zeroes the timer and vampire flag, so the next ClientUpdate checks at once.
        /// </summary>
        internal static void Reset()
        {
            _nextCheck = 0f;
            _wasVampire = false;
        }

        internal static void ClientUpdate(Player p)
        {
            if (p == null || !CompanionsInterop.Installed)
            {
                return;
            }
            bool vampire = VgState.IsVampire(p) || VgState.VampirizmVampire(VgState.Zdo(p));
            // Only the turn into a vampire skips the one-second wait; a cure is noticed at the
            // next timed check.
            bool change = vampire && !_wasVampire;
            _wasVampire = vampire;
            if (!change && UnityEngine.Time.time < _nextCheck)
            {
                return;
            }
            // Set before Check runs, so a check that throws still waits a second before it runs
            // again.
            _nextCheck = UnityEngine.Time.time + CheckSeconds;
            try
            {
                Check(p, vampire);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Companions: check failed (" + e.GetBaseException().Message + ").");
            }
        }

        private static void Check(Player p, bool vampire)
        {
            string kept;
            // A missing key leaves kept null, which the next line turns into empty.
            p.m_customData.TryGetValue("vg_p28_companion_kept", out kept);
            kept = kept ?? "";
            string active = CompanionsInterop.ActiveSpecies() ?? "";
            Companions28.Step step = Companions28.Tick(vampire, kept, active,
                CompanionsInterop.CanDismiss, CompanionsInterop.CanRestore,
                kept.Length > 0 && CompanionsInterop.HerdHas(kept));
            switch (step)
            {
                case Companions28.Step.Dismiss:
                {
                    string dismissed;
                    // When nothing was dismissed, nothing is recorded, and the next check tries
                    // again.
                    if (!CompanionsInterop.Dismiss(out dismissed))
                    {
                        return;
                    }
                    // Read before kept is overwritten. With nothing kept and X active, Keep gives
                    // X and the embrace message is shown. If X is already kept and Y shows up
                    // later, X stays kept and Y gets the refusal.
                    bool byEmbrace = Companions28.IsEmbraceDismissal(kept);
                    p.m_customData["vg_p28_companion_kept"] =
                        Companions28.Keep(kept, dismissed);
                    VgClient.Show(VgText.L(
                        byEmbrace ? "$vg_msg_p28_companion_dismissed" : "$vg_msg_p28_companion_refused",
                        dismissed));
                    Plugin.Log.LogInfo("Companions: " + p.GetPlayerName() + " is a vampire; their companion ("
                        + dismissed + ") was dismissed" + (byEmbrace ? " (kept for after a cure)"
                                                                     : " (swapped in again)") + " (P-VAMP-28 7.1).");
                    return;
                }
                case Companions28.Step.Restore:
                    if (CompanionsInterop.Restore(kept))
                    {
                        p.m_customData.Remove("vg_p28_companion_kept");
                        VgClient.Show(VgText.L("$vg_msg_p28_companion_back", kept));
                        Plugin.Log.LogInfo("Companions: " + p.GetPlayerName() + "'s companion (" + kept
                            + ") is back after the cure (P-VAMP-28 7.2).");
                    }
                    else
                    {
                        Fail(p, kept);
                    }
                    return;
                case Companions28.Step.AlreadyActive:
                    p.m_customData.Remove("vg_p28_companion_kept");
                    return;
                case Companions28.Step.CannotRestore:
                    Fail(p, kept);
                    return;
                default:
                    return;
            }
        }

        private static void Fail(Player p, string species)
        {
            // Dropping the record stops further restore attempts, so the next cure cycle starts
            // clean.
            p.m_customData.Remove("vg_p28_companion_kept");
            VgClient.Show(VgText.L("$vg_msg_p28_companion_not_restored", species));
            Plugin.Log.LogWarning("Companions: " + p.GetPlayerName() + "'s companion (" + species
                + ") could not be brought back by name; they can adopt again (P-VAMP-28 7.2).");
        }
    }
}
