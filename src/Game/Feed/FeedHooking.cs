using System;
using UnityEngine;

namespace ZaltaVel.Game.Feed
{
    // Hooks for a villager mod. A predicate tells villagers apart, and two
    // server-side callbacks report each feed and each victim killed by one.
    // Exceptions from the handlers are logged, not thrown.
    public static class FeedHooks
    {
        public static Func<Character, bool> IsVillager;
        public static Action<FeedEvent> OnFeedServer;
        public static Action<FeedEvent> OnVictimKilledServer;

        public static void RaiseFeed(FeedEvent e)
        {
            // Copying the delegate first means a Reset between the check and the call cannot leave
            // it null.
            Action<FeedEvent> h = OnFeedServer;
            if (h == null || e == null) return;
            try { h(e); }
            catch (Exception ex) { Debug.LogWarning("[VG] FeedHooks.OnFeedServer: " + ex.Message); }
        }

        public static void RaiseVictimKilled(FeedEvent e)
        {
            Action<FeedEvent> h = OnVictimKilledServer;
            if (h == null || e == null) return;
            try { h(e); }
            catch (Exception ex) { Debug.LogWarning("[VG] FeedHooks.OnVictimKilledServer: " + ex.Message); }
        }

        /// <summary>
        /// A missing hook or one that throws means "not a villager".
        /// </summary>
        public static bool IsVillagerSafe(Character c)
        {
            Func<Character, bool> h = IsVillager;
            if (h == null || c == null) return false;
            try { return h(c); }
            catch (Exception ex) { Debug.LogWarning("[VG] FeedHooks.IsVillager: " + ex.Message); return false; }
        }

        /// <summary>
        /// Clears every hook. A villager mod must register again after this.
        /// </summary>
        public static void Reset()
        {
            IsVillager = null;
            OnFeedServer = null;
            OnVictimKilledServer = null;
        }
    }

    public sealed class FeedEvent
    {
        // The vampire's side.
        public long VampirePlayerId;
        public ZDOID VampireZdo;
        public Vector3 VampirePosition;

        // The victim's side.
        public FeedVictimKind VictimKind;
        public ZDOID VictimZdo;
        public long VictimPlayerId;
        public Vector3 VictimPosition;

        public bool FullDrain;
    }
}
