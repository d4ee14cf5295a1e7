using System.Collections.Generic;
using HarmonyLib;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Village56;
using UnityEngine;

namespace ZaltaVel.Game.Village56
{
    /// <summary>P-VAMP-56: whether a point lies in the Ashlands by the world generator's
    /// reading, and the Plains reading of a biome flag.</summary>
    internal static class NoAshlands56Game
    {
        internal static bool At(float x, float z)
        {
            try
            {
                // With no world generator, or when the lookup throws, the point reads as not
                // Ashlands.
                return WorldGenerator.instance != null
                    && WorldGenerator.instance.GetBiome(x, z, 0.02f, false)
                       == Heightmap.Biome.AshLands;
            }
            catch { return false; }
        }

        internal static bool At(Vector3 p) => At(p.x, p.z);

        /// <summary>The Plains reading of a biome flag (Ashlands → Plains, else unchanged).</summary>
        internal static Heightmap.Biome Strip(Heightmap.Biome b)
            => (Heightmap.Biome)NoAshlands56_1.StripMask((int)b);
    }

    /// <summary>
    /// P-VAMP-56: hits on guarded pen animals go through the pen guard's rule, decided by
    /// who the attacker is.
    /// </summary>
    internal static class PenGuard56Game
    {
        /// <summary>Guarded creature hash → prefab name (built once).</summary>
        private static Dictionary<int, string> Build()
        {
            var d = new Dictionary<int, string>();
            foreach (var prefab in PenGuard56_5.Guarded)
                d[StringExtensionMethods.GetStableHashCode(prefab)] = prefab;
            return d;
        }

        /// <summary>
        /// Built once at type initialization, so later changes to Guarded are not seen.
        /// </summary>
        private static readonly Dictionary<int, string> PenByHash = Build();
        private static readonly int PlayerHash = StringExtensionMethods.GetStableHashCode("Player");

        internal static bool AllowHit(Character victim, HitData hit)
        {
            // Null input and players as victims never reach the guard.
            if (victim == null || hit == null || victim is Player) return true;
            var nv = victim.m_nview;
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Creatures that are not guarded pen animals take the hit as usual.
            if (z == null || !PenByHash.TryGetValue(z.GetPrefab(), out var prefab)) return true;
            return !PenGuard56_5.Refuse(prefab, AttackerOf(hit));
        }

        /// <summary>P-VAMP-56: a player attacker, loaded or known only by its network object,
        /// is a player's hit; any other attacker is a creature's; no attacker is none.</summary>
        internal static PenAttacker56_5 AttackerOf(HitData hit)
        {
            if (!hit.HaveAttacker()) return PenAttacker56_5.None;
            var a = hit.GetAttacker();
            if (a != null) return a is Player ? PenAttacker56_5.Player : PenAttacker56_5.Creature;
            // An attacker that is not loaded is judged by its network object. An unknown object
            // counts as a creature's hit.
            var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(hit.m_attacker) : null;
            return z != null && z.GetPrefab() == PlayerHash ? PenAttacker56_5.Player : PenAttacker56_5.Creature;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class PenHitPatch56_5
    {
        /// <summary>
        /// Returning false skips the damage. An error lets the hit through.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            try { return PenGuard56Game.AllowHit(__instance, hit); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Pen guard hit: " + e.Message); return true; }
        }
    }

    /// <summary>P-VAMP-59: hits that arrive as Character.RPC_Damage get the same pen guard
    /// check.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class PenRpcDamagePatch56_5
    {
        /// <summary>
        /// The same rule on the RPC path, so both entry points treat a hit alike.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            try { return PenGuard56Game.AllowHit(__instance, hit); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Pen guard RPC hit: " + e.Message); return true; }
        }
    }
}
