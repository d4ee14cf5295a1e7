/*
 * Adds elder-specific behaviour to offering bowls and manages the elders' lairs. Bowls carrying a
 * VgElderAltar component get a spawn gate, which ElderAltarNet decides, and extra hover text that
 * depends on whether a player already holds the elder's seat. ElderLairs builds one custom
 * location per ElderDef at startup. Once a world's locations exist, it logs where each lair landed
 * or reports lairs that are absent. ElderAltarGate gathers the player's vampire state, the seat
 * owner and whether the elder is already alive nearby, and passes them to ElderRules for the
 * summon decision.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    /// <summary>
    /// The gate on <see cref="OfferingBowl.RPC_SpawnBoss"/>.
    /// </summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.RPC_SpawnBoss))]
    internal static class ElderAltarSpawnGatePatch
    {
        /// <summary>
        /// Very high priority makes this prefix run ahead of lower-priority prefixes on the spawn
        /// RPC.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(OfferingBowl __instance, long senderId)
        {
            // Bowls without the elder component fall through to the unchanged vanilla spawn.
            if (__instance == null || __instance.GetComponent<VgElderAltar>() == null) return true;
            // An exception in the gate returns false, so the boss is not spawned.
            try { return ElderAltarNet.AllowSpawn(__instance, senderId); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Elder altar spawn gate failed: " + e.Message); return false; }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.GetHoverText))]
    internal static class ElderAltarHoverPatch
    {
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            // Only elder altars with a resolvable ElderDef get extra text; every other bowl keeps
            // its vanilla hover text.
            VgElderAltar altar = __instance != null ? __instance.GetComponent<VgElderAltar>() : null;
            ElderDef def = altar != null ? altar.Def : null;
            if (def == null) return;
            // A player-held seat shows the "dead" line; otherwise the text shows the summoner
            // generation that seat requires.
            if (VgBosses.SeatHeldByPlayer(def.SeatId))
                __result += VgText.L("$vg_hover_altar_dead");
            else
                __result += VgText.L("$vg_hover_altar_need_gen", VampireBosses.RequiredSummonerGeneration(def.SeatId));
        }
    }

    internal static class ElderLairs
    {
        internal static readonly Vector3 BossSpawnOffset = new Vector3(-5f, 0f, 0f);

        /// <summary>
        /// Lair names built this session, in build order, logged together by Register; Reset does
        /// not clear this list.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();

        /// <summary>
        /// Enoch and Irad have their own distances, and any other Id uses Zillah's setting. Irad
        /// falls back to 9000 when its config entry is null.
        /// </summary>
        internal static float MinDistance(ElderDef d)
        {
            switch (d.Id)
            {
                case "Enoch":
                    return VgConfig10.LairEnochMinDistance.Value;
                case "Irad":
                    return Lairs45.Part45_3.IradLair45.MinDistance == null ? 9000f : Lairs45.Part45_3.IradLair45.MinDistance.Value;
                default:
                    return VgConfig10.LairZillahMinDistance.Value;
            }
        }

        /// <summary>
        /// Nested try blocks: a failing definition is logged and the loop continues, while the
        /// outer catch covers a failure in enumerating ElderDefs.All itself.
        /// </summary>
        internal static void Register()
        {
            try
            {
                foreach (ElderDef def in ElderDefs.All)
                {
                    try { RegisterOne(def); }
                    catch (System.Exception e) { Plugin.Log.LogError("Elder lair " + def.Lair + " failed: " + e); }
                }
                if (Registered.Count > 0) Plugin.Log.LogInfo("Elder lairs: " + string.Join("; ", Registered));
            }
            catch (System.Exception e) { Plugin.Log.LogError("Elder lairs not registered: " + e); }
        }

        private static void RegisterOne(ElderDef def)
        {
            // An already registered location is skipped, so a repeated Register neither rebuilds
            // it nor adds it to Registered again.
            if (Shared.CustomLocations.Exists(def.Lair)) return;
            string made;
            if (Lairs45.Lairs45Module.TryBuild(def, out made)) { Registered.Add(made); return; }
            Plugin.Log.LogError(def.Lair + ": the lair could not be built; this elder has no lair in new worlds (see the lines above).");
            Health.HealthHooks.Report("world", def.Lair + ": the lair could not be built; this elder has no lair in new worlds.");
        }

        private static bool _loggedPositions;

        internal static void LogPositionsOnce()
        {
            // Runs only after location generation has produced at least one instance; until then
            // later calls retry.
            if (_loggedPositions || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated ||
                ZoneSystem.instance.m_locationInstances == null || ZoneSystem.instance.m_locationInstances.Count == 0) return;
            // The flag is set before the scan, so a throwing scan is not repeated until Reset.
            _loggedPositions = true;
            try
            {
                var found = new List<string>();
                var missing = new List<string>();
                foreach (ElderDef def in ElderDefs.All)
                {
                    bool got = false;
                    // Every location instance is scanned for each definition, and a lair placed
                    // more than once produces one entry per instance.
                    foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
                    {
                        if ((li.m_location == null ? null : li.m_location.m_prefab.name) != def.Lair) continue;
                        got = true;
                        Vector3 p = li.m_position;
                        // The biome falls back to None when no world generator exists.
                        Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
                        // Distance is measured on the horizontal plane: a lair at x=3000, z=4000
                        // is logged as 5000 m from centre.
                        found.Add(def.Lair + " at (" + p.x.ToString("0") + "," + p.z.ToString("0") + "), " +
                                  new Vector2(p.x, p.z).magnitude.ToString("0") + " m from centre, " + b);
                    }
                    if (!got) missing.Add(def.Lair);
                }
                if (found.Count > 0) Plugin.Log.LogInfo("Elder lairs in this world: " + string.Join("; ", found));
                if (missing.Count > 0)
                    Plugin.Log.LogWarning("Elder lairs NOT in this world (generated before 0.5.0, or no valid spot): " + string.Join(", ", missing));
                if (missing.Count > 0)
                    Health.HealthHooks.Report("world", "Elder lairs missing in this world (generated before 0.5.0, or no valid spot): " + string.Join(", ", missing));
            }
            catch (System.Exception e){ Plugin.Log.LogWarning("Elder lair check failed: " + e.Message); }
        }

        /// <summary>
        /// Lets the next loaded world log its lair positions again.
        /// </summary>
        internal static void Reset()
        {
            _loggedPositions = false;
        }
    }

    internal static class ElderAltarGate
    {
        internal static ElderSummonCheck Check(VgElderAltar altar, Player p)
        {
            ElderDef def = altar.Def;
            // An altar whose ElderId matches no definition imposes no summon restriction.
            if (def == null) return ElderSummonCheck.Ok;
            return ElderRules.CheckSummon(
                def.SeatId,
                VgState.IsVampire(p), VgState.Generation(p),
                VgBosses.SeatHeldByPlayer(def.SeatId),
                ElderHere(def, altar.transform.position));
        }

        internal static bool ElderHere(ElderDef def, Vector3 pos)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead()) continue;
                // Only characters whose prefab resolves to this same definition count.
                if (ElderDefs.ByPrefab(Utils.GetPrefabName(c.gameObject)) != def) continue;
                // The 150 m test is strict, so an elder exactly 150 m away is not treated as
                // present.
                if (Vector3.Distance(c.transform.position, pos) < 150f) return true;
            }
            return false;
        }
    }
}
