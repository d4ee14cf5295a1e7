using HarmonyLib;

namespace ZaltaVel.Game.Feed
{
    // The crouching check reads two ZDO keys as well as the local stance,
    // because the local animator goes ahead of its replication writes.
    internal static class FeedCrouch
    {
        /// <summary>
        /// Hash of the animator's crouching parameter.
        /// </summary>
        internal static readonly int Hash = ZSyncAnimation.GetHash("crouching");
        /// <summary>
        /// The salted key: a fixed offset added to the same hash. Both keys are read.
        /// </summary>
        internal static readonly int ZdoKey = 438569 + Hash;
        private static bool _logged;

        internal static bool Replicated(ZDO zdo)
        {
            // Either key set counts as crouching. A null ZDO counts as not crouching.
            return zdo != null && (zdo.GetBool(ZdoKey, false) || zdo.GetBool(Hash, false));
        }

        internal static bool Local(Player p)
        {
            if (p == null) return false;

            bool local = false;
            // A failing stance read counts as not crouching.
            try { local = p.IsCrouching(); } catch { }

            ZDO zdo = VgState.Zdo(p);

            // One diagnostic per session: whether the replicated keys follow the
            // local animator, since the server reads the same keys.
            if (local && !_logged && zdo != null)
            {
                _logged = true;
                Plugin.Log.LogInfo("Crouch key check: salted key " + (zdo.GetBool(ZdoKey, false) ? "set" : "NOT set") +
                                   ", raw hash " + (zdo.GetBool(Hash, false) ? "set" : "not set") +
                                   " while the animator reports crouching (the server reads the same keys).");
            }

            // The local stance wins, so a crouch the ZDO has not yet caught up with still counts.
            return local || Replicated(zdo);
        }

        internal static void Reset()
        {
            _logged = false;
        }
    }
}
