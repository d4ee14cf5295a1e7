/*
 * A static publish-subscribe hub for player feats: code calls Raise as something happens, and each
 * registered listener receives the Feat67 in registration order. A listener that throws is
 * reported through OnListenerError and does not stop the rest.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Feats67
{
    // The player's feats: things the player does, pushed here once as they happen.
    public enum FeatKind67
    {
        RevealedDrivenOff,
        SeasonPoints,
        RankReached,
        BloodMoonSurvived,
        RaidBeaten,
        CampFreed,
        CaptiveRescued,
        StakeLanded,
        BloodHunt,
        BloodHuntStarted,
        SeatHour,
        Diablerie,
        VampireFinalDeath,
        BountyStake,
        BountyFinalDeath,
        MissionFinished,
        CaravanEscorted,
        SettlementUpgraded,
        CodexOpened,
        CodexPageRead,
        CodexPageUnlocked,
    }

    public static class Feats67
    {
        static readonly List<Action<Feat67>> Listeners = new List<Action<Feat67>>();

        // Told when a listener throws, so the failure can be logged.
        public static System.Action<string> OnListenerError;

        /// <summary>
        /// Adding an equal delegate again is ignored; there is no removal besides ResetForTests.
        /// </summary>
        public static void Listen(Action<Feat67> listener) { if (listener != null && !Listeners.Contains(listener)) Listeners.Add(listener); }

        public static void Raise(Feat67 feat)
        {
            // A null feat, a player id of 0, or a count below 1 is silently dropped.
            if (feat == null || feat.PlayerId == 0 || feat.Count < 1) return;
            // Iterating a snapshot lets a listener call Listen during dispatch without breaking
            // the loop.
            foreach (var listener in Listeners.ToArray())
                try { listener(feat); } catch (Exception e) { OnListenerError?.Invoke("feat listener: " + e.Message); }
        }

        public static void Raise(long playerId, string name, FeatKind67 kind, int count = 1, string detail = "", long otherId = 0)
        {
            // Null name and detail become empty strings.
            Raise(new Feat67 { PlayerId = playerId, PlayerName = name ?? "", Kind = kind, Count = count, Detail = detail ?? "", OtherId = otherId });
        }

        public static void ResetForTests() { Listeners.Clear(); }
    }
}
