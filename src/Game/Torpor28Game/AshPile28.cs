using System;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Torpor28Game
{
    /// <summary>
    /// P-VAMP-28 P.2/66d: the ash pile, a clone of Player_tombstone built when the
    /// vanilla prefabs are available. A final death is flagged pending for 30
    /// seconds by MarkFinalDeath and cleared by Consume.
    /// </summary>
    internal static class AshPile28
    {
        private static GameObject _prefab;

        /// <summary>The pile built at startup, null if none could be made.</summary>
        internal static GameObject Prefab => _prefab;

        /// <summary>
        /// Pending expires on its own. For example, a death marked at 100 s is pending until 130 s,
        /// even if Consume is never called. With nothing pending, PendingTier reads Ash.
        /// </summary>
        private static AshTier? _pending;
        /// <summary>
        /// Starts far in the past, so nothing reads as pending before the first mark.
        /// </summary>
        private static float _pendingAt = -100f;

        /// <summary>A final death was flagged within the last 30 seconds.</summary>
        internal static bool Pending
            => _pending.HasValue && Time.time - _pendingAt < 30f;

        /// <summary>The tier of the pending final death.</summary>
        internal static AshTier PendingTier => _pending ?? AshTier.Ash;

        /// <summary>Wires the prefab build into Jotunn's vanilla load.</summary>
        internal static void Install()
        {
            // Build is the handler. Its null check keeps a repeated event, or a repeated Install,
            // from building a second prefab.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        /// <summary>Flags the coming death as final, with its tier.</summary>
        internal static void MarkFinalDeath(AshTier tier)
        {
            _pending = tier;
            _pendingAt = Time.time;
        }

        /// <summary>Clears the pending flag.</summary>
        internal static void Consume()
        {
            _pending = null;
        }

        private static void Build()
        {
            try
            {
                if (_prefab != null) return;
                _prefab = PrefabManager.Instance.CreateClonedPrefab("VG_AshPile", "Player_tombstone");
                if (_prefab == null)
                {
                    Plugin.Log.LogWarning("Ash pile: no Player_tombstone to clone; final deaths leave the vanilla tombstone.");
                    return;
                }
                // The look component is added before the prefab is registered, so every instance
                // carries it.
                _prefab.AddComponent<AshPileLook28>();
                PrefabManager.Instance.AddPrefab(_prefab);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ash pile not built: " + e.Message);
                // On failure Prefab reports null, so final deaths leave the vanilla tombstone.
                _prefab = null;
            }
        }
    }
}
