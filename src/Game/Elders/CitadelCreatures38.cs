using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    // v38: a Citadel held by a clan raises the clan's creatures.
    //
    // The list is [Citadels]/CreaturesFor.<founder>: entries are weighted, and a name that is
    // not a creature prefab is skipped. Three ways a creature comes into a Citadel are covered:
    // a creature spawner (its prefab is swapped before it spawns, and extra creatures of the
    // same kind are added after), a spawn area (its list is replaced by the clan's), and a
    // creature of the Citadel family that was placed without either (it is replaced once it
    // has started).
    internal static class CitadelCreatures38Game
    {
        internal static bool On
        {
            // The feature counts as on while the setting is unbound (null), so it is only off when
            // it is explicitly set to false.
            get { return VgConfig38.CitadelCreatures == null || VgConfig38.CitadelCreatures.Value; }
        }

        // The clan whose Citadel the point is in, or null.
        internal static string FounderAt(Vector3 point)
        {
            // With no Citadel seated, no point can belong to one, so the location scan is skipped.
            if (ElderCitadel34.Used.Count == 0)
                return null;
            ElderDef def = ElderCitadel34.LairAt(point);
            if (def == null)
            {
                // the gate, not the lair: within reach of a Citadel islet is within that
                // Citadel (its rooms reach farther than its Location does)
                float radius = VgConfig38.CitadelMatchRadius != null ? VgConfig38.CitadelMatchRadius.Value : 128f;
                foreach (Location loc in Location.s_allLocations)
                {
                    if (loc == null)
                        continue;
                    string lair = Utils.GetPrefabName(loc.gameObject);
                    if (!ElderCitadel34.Used.Contains(lair))
                        continue;
                    if (ElderCitadel34Rules.InsideLair(
                            point.x - loc.transform.position.x,
                            point.z - loc.transform.position.z, radius))
                        return CitadelCreatures38.FounderOfLair(lair);
                }
                return null;
            }
            return CitadelCreatures38.FounderOfLair(def.Lair);
        }

        private static List<CitadelCreatures38.Entry> EntriesFor(string founder)
        {
            return CitadelCreatures38.Parse(VgConfig38.CreaturesFor(founder));
        }

        private static HashSet<string> Names(List<CitadelCreatures38.Entry> list)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (CitadelCreatures38.Entry e in list)
                names.Add(e.Prefab);
            return names;
        }

        // The pick resolved to an actual creature prefab, or null when the list offers nothing
        // this place can raise (in which case the spawn is left alone).
        private static GameObject PickPrefab(string founder, Vector3 at, out string name)
        {
            name = null;
            List<CitadelCreatures38.Entry> list = EntriesFor(founder);
            // There are at most four draws. Each name that fails to resolve is removed first, so
            // the next draw picks among what is left, and an emptied list stops early.
            for (int attempt = 0; attempt < 4 && list.Count > 0; attempt++)
            {
                // The seed is the spot's coordinates plus the attempt number, so each retry at the
                // same spot draws with a different seed.
                name = CitadelCreatures38.Pick(list, CitadelCreatures38.SpotSeed(at.x, at.y, at.z) + attempt);
                GameObject prefab = ZNetScene.instance != null && name != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab != null && prefab.GetComponent<Character>() != null)
                    return prefab;
                // The "missing:" key makes each bad name warn once, until Reset clears Logged.
                if (name != null && Logged.Add("missing:" + name))
                    Plugin.Log.LogWarning("Citadel creatures: '" + name + "' is not a creature prefab; it is skipped ([Citadels] " + founder + " list).");
                string gone = name;
                // An out parameter can't be captured by a lambda, hence the copy into a local.
                list.RemoveAll(e => e.Prefab == gone);
            }
            return null;
        }

        // A spawner in a Citadel whose creature the rules let go raises one of the clan's
        // creatures instead.
        internal static void SwapSpawner(CreatureSpawner sp)
        {
            if (!On || sp == null || sp.m_creaturePrefab == null)
                return;
            string founder = FounderAt(sp.transform.position);
            if (founder == null) return;
            List<CitadelCreatures38.Entry> list = EntriesFor(founder);
            // The rules see the spawner's current prefab name and the clan's names. A false answer
            // leaves the spawner as it is.
            if (!CitadelCreatures38.SwapSpawner(sp.m_creaturePrefab.name, true, Names(list)))
                return;
            string name;
            GameObject prefab = PickPrefab(founder, sp.transform.position, out name);
            if (prefab == null) return;
            if (Logged.Add("spot:" + founder + ":" + sp.m_creaturePrefab.name + ">" + name))
                Plugin.Log.LogInfo("Citadel creatures (" + founder + "): a " + sp.m_creaturePrefab.name + " spawn spot raises " + name + " instead.");
            // The spawner keeps this prefab, so later Spawn calls reach the rules with the clan
            // creature's name.
            sp.m_creaturePrefab = prefab;
            // v42: the swapped spawner gets the configured respawn time.
            float minutes = VgConfig38.CitadelRespawnMinutes != null ? VgConfig38.CitadelRespawnMinutes.Value : 30f;
            // This is 30 minutes when the setting is unbound.
            sp.m_respawnTimeMinuts = minutes;
        }

        // After a spawner in a Citadel has spawned, the configured number of extra creatures
        // is placed a step from it, at the level of the one it spawned.
        internal static void AddExtras(CreatureSpawner sp, ZNetView spawned)
        {
            if (!On || sp == null || spawned == null)
                return;
            // The per-spot setting is 1 when unbound. Zero or less from Extra adds nothing.
            int extra = CitadelCreatures38.Extra(VgConfig38.CitadelPerSpot != null ? VgConfig38.CitadelPerSpot.Value : 1);
            // The cheap count test runs before the Citadel lookup.
            if (extra <= 0 || FounderAt(sp.transform.position) == null)
                return;
            // the spawner's current prefab (after any swap), so the extra ones are the same
            // kind as the one that brought them
            GameObject authored = sp.m_creaturePrefab;
            if (authored == null) return;
            for (int i = 0; i < extra; i++)
            {
                // Offset up to 2 units on x and z, and 0.2 up. For example, r = (0.5, -0.3) puts
                // the creature at +1, +0.2, -0.6 from the spawner.
                Vector2 r = UnityEngine.Random.insideUnitCircle * 2f;
                Vector3 at = sp.transform.position + new Vector3(r.x, 0.2f, r.y);
                GameObject g = UnityEngine.Object.Instantiate(authored, at,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character ch = g != null ? g.GetComponent<Character>() : null;
                // The extras copy the spawned creature's level. If either side has no Character,
                // an extra keeps its own level.
                Character first = spawned.GetComponent<Character>();
                if (ch != null && first != null)
                    ch.SetLevel(first.GetLevel());
            }
        }

        // A spawn area in a Citadel has its list replaced by the clan's creatures, weighted as
        // configured, at the level range of the area's first entry. Each area is looked at once.
        private static readonly HashSet<int> DoneAreas = new HashSet<int>();
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static void SwapArea(SpawnArea area)
        {
            if (!On || area == null || area.m_prefabs == null || area.m_prefabs.Count == 0)
                return;
            int instance = area.GetInstanceID();
            if (DoneAreas.Contains(instance))
                return;
            // The area is marked before the Citadel test, so an area outside any Citadel isn't
            // rechecked on every SpawnOne. It is only rechecked after Reset or the clear below.
            DoneAreas.Add(instance);
            // This keeps the set from growing without bound. Areas already swapped then get looked
            // at again, now with the clan's names as entries.
            if (DoneAreas.Count > 4096) DoneAreas.Clear();
            string founder = FounderAt(area.transform.position);
            if (founder == null)
                return;
            List<CitadelCreatures38.Entry> list = EntriesFor(founder);
            HashSet<string> names = Names(list);
            List<SpawnArea.SpawnData> pool = new List<SpawnArea.SpawnData>();
            foreach (CitadelCreatures38.Entry e in list)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(e.Prefab) : null;
                // Names that don't resolve to a creature are dropped here without a warning.
                if (prefab == null || prefab.GetComponent<Character>() == null)
                    continue;
                // The level range comes from the first non-null authored entry, or 1 to 3 if there
                // is none.
                int min = 1, max = 3;
                foreach (SpawnArea.SpawnData t in area.m_prefabs)
                {
                    if (t != null) { min = t.m_minLevel; max = t.m_maxLevel; break; }
                }
                pool.Add(new SpawnArea.SpawnData { m_prefab = prefab, m_weight = e.Weight, m_minLevel = min, m_maxLevel = max });
            }
            bool touched = false;
            // The area is only replaced if the rules would swap at least one authored entry.
            foreach (SpawnArea.SpawnData t in area.m_prefabs)
            {
                if (t != null && t.m_prefab != null && CitadelCreatures38.SwapSpawner(t.m_prefab.name, true, names))
                    touched = true;
            }
            // nothing here to pick between, or the list would empty: leave the area alone
            if (!touched || pool.Count == 0)
                return;
            // The whole list is replaced, including entries the rules alone would have left.
            area.m_prefabs = pool;
            if (Logged.Add("area:" + founder))
                Plugin.Log.LogInfo("Citadel creatures (" + founder + "): a spawn area now raises the clan's creatures.");
        }

        // A creature of the Citadel family that came in past the spawners is replaced, when
        // the rules allow it, by one of the clan's creatures at the same level.
        internal static void ReplacePlaced(Character c)
        {
            if (!On || c == null || c is Player)
                return;
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (Array.IndexOf(CitadelCreatures38.CitadelFamily, prefab) < 0)
                return;
            ZNetView nview = c.GetComponent<ZNetView>();
            // Only the owner replaces the creature, so exactly one peer destroys and re-creates
            // it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;
            string founder = FounderAt(c.transform.position);
            if (!CitadelCreatures38.ReplacePlaced(prefab, founder != null, c.InInterior(), c.IsTamed()))
                return;
            string name;
            GameObject replacement = PickPrefab(founder, c.transform.position, out name);
            if (replacement == null) return;
            // Position, rotation and level are read before Destroy removes the object.
            Vector3 pos = c.transform.position;
            Quaternion rot = c.transform.rotation;
            int level = c.GetLevel();
            nview.Destroy();
            GameObject g = UnityEngine.Object.Instantiate(replacement, pos, rot);
            Character ch = g != null ? g.GetComponent<Character>() : null;
            if (ch != null) ch.SetLevel(level);
            if (Logged.Add("placed:" + founder + ":" + prefab))
                Plugin.Log.LogInfo("Citadel creatures (" + founder + "): a " + prefab + " in the dungeon was replaced by " + name + ".");
        }

        /// <summary>
        /// After Reset, every area is looked at again and every log line can repeat once more.
        /// </summary>
        internal static void Reset()
        {
            DoneAreas.Clear();
            Logged.Clear();
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class CitadelSpawnerSwapPatch38
    {
        /// <summary>
        /// High priority puts this prefix ahead of normal-priority Spawn prefixes, so those see the
        /// swapped prefab.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(CreatureSpawner __instance)
        {
            // A failed swap is logged, and the spawn goes ahead as authored.
            try { CitadelCreatures38Game.SwapSpawner(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Citadel creatures: spawner swap failed: " + e.Message); }
        }

        /// <summary>
        /// __result may be null when nothing spawned; AddExtras returns in that case.
        /// </summary>
        private static void Postfix(CreatureSpawner __instance, ZNetView __result)
        {
            try { CitadelCreatures38Game.AddExtras(__instance, __result); }
            catch (Exception e) { Plugin.Log.LogWarning("Citadel creatures: extra creatures failed: " + e.Message); }
        }
    }

    // Spawn areas are not spawners: they SpawnOne off a list of their own.
    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class CitadelAreaSwapPatch38
    {
        private static void Prefix(SpawnArea __instance)
        {
            try { CitadelCreatures38Game.SwapArea(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Citadel creatures: spawn area swap failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class CitadelPlacedSwapPatch38
    {
        private static void Postfix(Character __instance)
        {
            try
            {
                // the palette check first: this runs for every character that wakes, and none
                // of them can be worth looking at in a world with no Citadel seated
                if (ElderCitadel34.Used.Count == 0 || __instance == null || __instance is Player)
                    return;
                if (Array.IndexOf(CitadelCreatures38.CitadelFamily, Utils.GetPrefabName(__instance.gameObject)) < 0)
                    return;
                // The component is added once per creature.
                if (__instance.GetComponent<VgCitadelPlaced38>() == null)
                    __instance.gameObject.AddComponent<VgCitadelPlaced38>();
            }
            catch { }
        }
    }

    internal sealed class VgCitadelPlaced38 : MonoBehaviour
    {
        /// <summary>
        /// Start runs after the object's Awake calls, so the replacement decision comes after
        /// Character is set up. It happens once per creature.
        /// </summary>
        private void Start()
        {
            try { CitadelCreatures38Game.ReplacePlaced(GetComponent<Character>()); }
            catch (Exception e) { Plugin.Log.LogWarning("Citadel creatures: placed creature swap failed: " + e.Message); }
            enabled = false;
        }
    }

}
