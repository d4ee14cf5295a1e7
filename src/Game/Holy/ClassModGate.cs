using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Holy
{
    // One gate for whether a player's classes are off: from the Vampirizm
    // vampire flag and the mod's own vampire state.
    internal static class ClassModGate
    {
        internal static bool ClassesOff(ZDO zdo)
        {
            return ClassModRules.ClassesOff(VgState.VampirizmVampire(zdo), VgState.IsVampire(zdo));
        }

        // The local player's answer is cached for one frame.
        internal static bool LocalClassesOff(Player p)
        {
            // Only the local player is answered here; every other player gives false.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            int frame;
            // When reading the frame count throws, the answer is computed without the cache.
            try { frame = Time.frameCount; }
            catch { return ClassesOff(VgState.Zdo(p)); }
            // The cache is also refreshed when the local player object changes within a frame.
            if (frame != _frame || p != _cachedFor)
            {
                _frame = frame;
                _cachedFor = p;
                _cachedVampire = ClassesOff(VgState.Zdo(p));
            }
            return _cachedVampire;
        }

        // The local player goes through the frame cache, others are read directly.
        internal static bool ClassesOff(Player p)
        {
            if (p == null) return false;
            if (!ReferenceEquals(p, Player.m_localPlayer)) return ClassesOff(VgState.Zdo(p));
            return LocalClassesOff(p);
        }

        /// <summary>
        /// False for any player that is not the local one.
        /// </summary>
        internal static bool LocalIsHuman(Player p)
            => p != null && ReferenceEquals(p, Player.m_localPlayer) && !LocalClassesOff(p);

        internal static void Reset()
        {
            // -1 never matches a frame count, so the next call recomputes.
            _frame = -1;
            _cachedFor = null;
            _cachedVampire = false;
        }

        private static int _frame = -1;
        private static Player _cachedFor;
        private static bool _cachedVampire;
    }
}
