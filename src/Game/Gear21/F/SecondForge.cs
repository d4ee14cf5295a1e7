/*
 * Registers a cloned copy of the vanilla upgrade-forge zone location under its own name, gives it
 * the vanilla placement rules, and later reports on the server where it landed. Register runs when
 * Jotunn signals that vanilla locations are available. It creates the clone, or reuses an existing
 * custom location of that name, then renames it through EnsureOwnNames so that location counting
 * keeps it apart from the vanilla forge, and keeps its ZoneLocation in _zone. ReportTick uses
 * _zone, through Ours and Vanilla, to sort the generated location instances and logs placement
 * every 10 s until _done is set. AddIcon gives the copy the vanilla forge's minimap icon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using SoftReferenceableAssets;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear21.F
{
    internal static class SecondForge
    {
        /// <summary>
        /// The clone's ZoneLocation, set by Register. Ours matches it by reference and Vanilla
        /// excludes it, so both sort it correctly whatever names it carries.
        /// </summary>
        private static ZoneSystem.ZoneLocation _zone;
        /// <summary>
        /// Time.time before which ReportTick does nothing; each pass past the throttle moves it 10
        /// s ahead.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Keeps the "candidate sites reserved" message to one log line for as long as the state
        /// stays at candidates.
        /// </summary>
        private static bool _candidatesReported;
        /// <summary>
        /// Set once ReportTick has a final answer (placed, missing, option off or an exception); no
        /// later tick checks again until Reset.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// The last names line logged by EnsureOwnNames; an identical line is not logged twice.
        /// </summary>
        private static string _namesLine;

        /// <summary>OnVanillaLocationsAvailable: clone the vanilla forge
        /// location when the option is on, or set up the existing
        /// clone.</summary>
        internal static void Install()
        {
            Jotunn.Managers.ZoneManager.OnVanillaLocationsAvailable += Register;
        }

        /// <summary>
        /// Re-arms ReportTick by clearing its throttle and flags; _zone and _namesLine are kept.
        /// </summary>
        internal static void Reset()
        {
            _next = 0f;
            _candidatesReported = false;
            _done = false;
        }

        private static void Register()
        {
            try
            {
                // With the option off and no existing clone nothing is registered, but an existing
                // clone is still set up and only disabled through m_enable below.
                bool setting = VgConfig21F.SecondForgeOfPotential.Value;
                ZoneSystem.ZoneLocation vanilla = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation("AncientUpgradeStation");
                Jotunn.Entities.CustomLocation custom = CustomLocations.Find("VG_AncientUpgradeStation");
                // A clone is created only when no custom location of that name exists yet, so a
                // repeated call reuses the earlier clone.
                if (custom == null)
                {
                    if (!setting) { Plugin.Log.LogInfo("Second Forge of Potential: off ([Gear] SecondForgeOfPotential = false)."); return; }
                    if (vanilla == null) { Plugin.Log.LogError("Second Forge of Potential: vanilla location AncientUpgradeStation not found; not registered."); return; }
                    custom = Jotunn.Managers.ZoneManager.Instance.CreateClonedLocation("VG_AncientUpgradeStation", "AncientUpgradeStation");
                }
                ZoneSystem.ZoneLocation z = custom?.ZoneLocation;
                if (z == null) { Plugin.Log.LogError("Second Forge of Potential: the clone has no ZoneLocation; not placed."); return; }
                // The copy's own names, so that it is not counted as the vanilla
                // forge.
                EnsureOwnNames(custom, z, vanilla);
                // Vanilla can be null here when a clone already existed; the clone then keeps the
                // placement values it already has.
                if (vanilla != null)
                {
                    // The same placement rules as the vanilla forge.
                    z.m_biome = vanilla.m_biome;
                    z.m_biomeArea = vanilla.m_biomeArea;
                    z.m_prioritized = vanilla.m_prioritized;
                    z.m_minDistance = vanilla.m_minDistance;
                    z.m_maxDistance = vanilla.m_maxDistance;
                    z.m_minDistanceFromCenter = vanilla.m_minDistanceFromCenter;
                    z.m_maxDistanceFromCenter = vanilla.m_maxDistanceFromCenter;
                    z.m_minDistanceFromSimilar = vanilla.m_minDistanceFromSimilar;
                    z.m_minAltitude = vanilla.m_minAltitude;
                    z.m_maxAltitude = vanilla.m_maxAltitude;
                    z.m_maxTerrainDelta = vanilla.m_maxTerrainDelta;
                    z.m_minTerrainDelta = vanilla.m_minTerrainDelta;
                }
                // Ten candidate sites, as the log line below reports them.
                z.m_quantity = 10;
                // One placed copy out of the candidate sites.
                z.m_unique = true;
                // The vanilla forge's group name, which the log below pairs with the minimum
                // distance from similar locations.
                z.m_group = "AncientUpgradeStation";
                z.m_iconPlaced = true;
                // When the option is off the location is still registered but disabled; the log
                // line marks it as off for new worlds.
                z.m_enable = setting;
                _zone = z;
                // Invariant culture keeps the distances formatted the same whatever the system
                // locale.
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "Second Forge of Potential: {0} (clone of {1}; {2}, area {3}, x{4} candidate sites, unique = one placed copy, >= {5:0} m from the centre, {6:0} m from similar in group {7}){8}.",
                    "VG_AncientUpgradeStation", "AncientUpgradeStation", z.m_biome, z.m_biomeArea, z.m_quantity,
                    z.m_minDistanceFromCenter, z.m_minDistanceFromSimilar, z.m_group,
                    setting ? "" : "; OFF for new worlds ([Gear] SecondForgeOfPotential = false)"));
            }
            catch (Exception e) { Plugin.Log.LogError("Second Forge of Potential not registered: " + e.Message); }
        }

        /// <summary>Sets the copy's own name on the GameObject, the
        /// ZoneLocation's m_prefabName and the m_prefab reference where needed,
        /// and logs the result once per distinct line.</summary>
        private static void EnsureOwnNames(Jotunn.Entities.CustomLocation custom, ZoneSystem.ZoneLocation z, ZoneSystem.ZoneLocation vanilla)
        {
            string own = "VG_AncientUpgradeStation";
            GameObject prefab = null;
            // Reading the prefab may throw; a failure leaves prefab null, reported as "prefab (no
            // GameObject)" if the rules ask for it to be renamed.
            try { prefab = custom.Prefab; } catch { /* no prefab */ }
            // NamesToFix picks which of "prefab", "prefabName" and "reference" still need the own
            // name; an empty list is logged as already explicit.
            List<string> set = SecondForgeRules.NamesToFix(own, prefab != null ? prefab.name : null, z.m_prefabName, SafeName(z));
            var unplaced = new List<string>();
            // Each rename is tried on its own, so one failure is recorded in unplaced and the
            // others still run.
            foreach (string name in set)
            {
                try
                {
                    switch (name)
                    {
                        case "prefab": if (prefab != null) { prefab.name = own; } else { unplaced.Add("prefab (no GameObject)"); } break;
                        case "prefabName": z.m_prefabName = own; break;
                        case "reference": SetReferenceName(z, own); break;
                    }
                }
                catch (Exception e) { unplaced.Add(name + " (" + e.Message + ")"); }
            }
            // The names are read again after the renames, so the log line and the ok check show
            // what actually took effect.
            string g = prefab != null ? prefab.name : "(none)";
            string p = z.m_prefabName;
            string r = SafeName(z);
            string vanillaRef = vanilla != null ? SafeName(vanilla) : null;
            // The names are fine only if none of them is counted together with
            // the vanilla forge.
            bool ok = SecondForgeRules.NamesOk(own, "AncientUpgradeStation", g, p, r)
                && !SecondForgeRules.CountedTogether(r, vanillaRef)
                && !SecondForgeRules.CountedTogether(r, "AncientUpgradeStation");
            string line = "Second Forge of Potential names: GameObject " + g + ", ZoneLocation.m_prefabName " + p + ", m_prefab " + (r ?? "(none)")
                + " (vanilla m_prefab " + (vanillaRef ?? "(none)") + ")"
                + (set.Count > 0 ? "; set explicitly: " + string.Join(", ", set.ToArray()) : "; already explicit")
                + (unplaced.Count > 0 ? "; could not set: " + string.Join(", ", unplaced.ToArray()) : "") + ".";
            // A repeated call with the same outcome builds the same line and stays silent.
            if (line == _namesLine) { return; }
            _namesLine = line;
            if (ok) { Plugin.Log.LogInfo(line); }
            else { Plugin.Log.LogError(line + " Vanilla's location count could treat the copy as the vanilla forge and not generate it."); }
        }

        /// <summary>Sets the m_prefab reference's "m_name" field by reflection
        /// and stores the changed reference back.</summary>
        private static void SetReferenceName(ZoneSystem.ZoneLocation z, string name)
        {
            // The change is made on the boxed object and written back through the cast, so it
            // reaches z.m_prefab whether SoftReference is a value type or a reference type.
            object r = z.m_prefab;
            FieldInfo f = r.GetType().GetField("m_name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A missing or non-string field throws; EnsureOwnNames catches it and lists
            // "reference" under could not set.
            if (f == null || f.FieldType != typeof(string)) { throw new MissingFieldException("SoftReference.m_name"); }
            f.SetValue(r, name);
            z.m_prefab = (SoftReference<GameObject>)r;
        }

        private static bool Ours(ZoneSystem.ZoneLocation l)
        {
            // A location counts as the copy by reference to _zone or by either the own prefab name
            // or the own reference name.
            return l != null && (l == _zone || l.m_prefabName == "VG_AncientUpgradeStation" || SafeName(l) == "VG_AncientUpgradeStation");
        }

        private static bool Vanilla(ZoneSystem.ZoneLocation l)
        {
            // Excluding _zone keeps the clone from counting as vanilla while it still carries the
            // vanilla names.
            return l != null && l != _zone && (l.m_prefabName == "AncientUpgradeStation" || SafeName(l) == "AncientUpgradeStation");
        }

        private static string SafeName(ZoneSystem.ZoneLocation l)
        {
            // Any exception while reading the name yields null, which matches none of the names
            // compared against it.
            try { return l.m_prefab.name; } catch { return null; }
        }

        /// <summary>Server-side, once the locations are generated: logs where
        /// the copy and the vanilla forge are. Every 10 s until the check has an
        /// answer.</summary>
        internal static void ReportTick(ZoneSystem zs)
        {
            // The throttle is checked before the try, so even a pass that fails waits 10 s.
            if (_done || Time.time < _next) { return; }
            _next = Time.time + 10f;
            try
            {
                // Returns without setting _done, so later ticks retry until this is a server with
                // generated locations.
                if (zs == null || ZNet.instance == null || !ZNet.instance.IsServer() || !zs.LocationsGenerated || zs.m_locationInstances == null) { return; }
                // Option off or config not bound: nothing to report, so checking stops.
                if (VgConfig21F.SecondForgeOfPotential == null || !VgConfig21F.SecondForgeOfPotential.Value) { _done = true; return; }
                var placed = new List<string>();
                var candidates = new List<string>();
                int off = 0;
                int offCandidates = 0;
                // Placed instances of the copy go to placed with their position, unplaced ones are
                // counted in off; vanilla instances are split the same way into candidates and
                // offCandidates.
                foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
                {
                    if (Ours(inst.m_location))
                    {
                        if (inst.m_placed) { placed.Add(Where(inst.m_position)); }
                        else { off++; }
                    }
                    else if (Vanilla(inst.m_location))
                    {
                        if (inst.m_placed) { candidates.Add(Where(inst.m_position)); }
                        else { offCandidates++; }
                    }
                }
                // SecondForgeRules.State turns the counts into a string; only "placed" and
                // "candidates" are handled on their own, and any other value is treated as the
                // copy being absent.
                string state = SecondForgeRules.State(placed.Count, off);
                string forge = candidates.Count > 0
                    ? "vanilla forge at " + string.Join("; ", candidates.ToArray())
                    : "vanilla forge not placed yet (" + offCandidates + " candidate site(s))";
                // Placed ends the check; more than one placed copy is both logged as a warning and
                // reported to the health channel.
                if (state == "placed")
                {
                    Plugin.Log.LogInfo("Second Forge of Potential: VG_AncientUpgradeStation landed at " + string.Join("; ", placed.ToArray()) + " (" + forge + ").");
                    if (placed.Count > 1) { Plugin.Log.LogWarning("Second Forge of Potential: " + placed.Count + " copies placed (expected one)."); }
                    if (placed.Count > 1) { Health.HealthHooks.Report("world", "Second Forge of Potential: " + placed.Count + " copies placed (expected one)."); }
                    _done = true;
                }
                else if (state == "candidates")
                {
                    // Reported once while the candidate sites wait.
                    if (!_candidatesReported) { Plugin.Log.LogInfo("Second Forge of Potential: " + off + " candidate site(s) reserved for VG_AncientUpgradeStation; the first one explored becomes the forge, the others are removed (" + forge + ")."); }
                    // Not marked done: ticks go on every 10 s until the state changes.
                    _candidatesReported = true;
                }
                else
                {
                    // Absence is final: logged, reported to health and not checked again until
                    // Reset.
                    Plugin.Log.LogWarning("Second Forge of Potential: VG_AncientUpgradeStation is NOT in this world (world generated before 0.16.0, the option was off, or no valid Mountain site); " + forge + ".");
                    Health.HealthHooks.Report("world", "Second Forge of Potential missing: VG_AncientUpgradeStation is not in this world (generated before 0.16.0, the option was off, or no valid Mountain site).");
                    _done = true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Second Forge of Potential: position check failed: " + e.Message); _done = true; }
        }

        private static string Where(Vector3 p)
        {
            // Without a WorldGenerator the biome is shown as None.
            var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.None;
            // Whole metres for x and z and the horizontal distance from the origin; for example
            // (3000, 4000) gives "(3000,4000), 5000 m from the centre" followed by the biome.
            return string.Format(CultureInfo.InvariantCulture, "({0:0},{1:0}), {2:0} m from the centre, {3}",
                p.x, p.z, new Vector2(p.x, p.z).magnitude, biome);
        }

        /// <summary>Adds the copy to the minimap's location icons with the
        /// vanilla forge's icon, once.</summary>
        internal static void AddIcon(Minimap map)
        {
            try
            {
                if (map == null) { return; }
                if (map.m_locationIcons == null) { return; }
                Sprite icon = null;
                // An existing entry for the copy ends the call, so repeated calls add at most one
                // entry; the icon comes from the last vanilla entry seen.
                foreach (Minimap.LocationSpriteData d in map.m_locationIcons)
                {
                    if (d.m_name == "VG_AncientUpgradeStation") { return; }
                    if (d.m_name == "AncientUpgradeStation") { icon = d.m_icon; }
                }
                // Without a vanilla forge icon the copy gets no entry.
                if (icon == null) { return; }
                map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "VG_AncientUpgradeStation", m_icon = icon });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Second Forge of Potential: map icon not added: " + e.Message); }
        }
    }
}
