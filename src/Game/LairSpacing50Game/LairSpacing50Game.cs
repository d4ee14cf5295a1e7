/*
 * Decides during world generation whether a location's candidate position is refused for being too
 * close to an elder lair, or, for a lair, too close to another spaced place. Before placement
 * starts, a prefix on GenerateLocations clears the caches, reorders the location list so lairs
 * come first, and sets the similar-distance radius on covered locations. A prefix on
 * HaveLocationInRange then passes each candidate to Refuse; a refused spot is reported as having a
 * location in range, so the game looks elsewhere. Refuse maps each asset id to a role and name,
 * then measures the candidate against cached placed spots. The settings are re-read at most every
 * five seconds.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.LairSpacing50Game
{
    // P-VAMP-50 The world generation's part of the spacing: the role and name of each location asset, the placed
    // spots to measure against, and the question whether a candidate position is refused.
    internal static class LairSpacing50Game
    {
        /// <summary>
        /// Cache key for Roles, Names and LairIds: the location list instance and its count. A
        /// count of -1 forces the first rebuild.
        /// </summary>
        private static List<ZoneSystem.ZoneLocation> _rolesFor;
        private static readonly Dictionary<SoftReferenceableAssets.AssetID, SpacingRole50> Roles = new Dictionary<SoftReferenceableAssets.AssetID, SpacingRole50>();
        private static readonly Dictionary<SoftReferenceableAssets.AssetID, string> Names = new Dictionary<SoftReferenceableAssets.AssetID, string>();
        private static readonly List<SoftReferenceableAssets.AssetID> LairIds = new List<SoftReferenceableAssets.AssetID>();
        private static int _rolesCount = -1;
        /// <summary>
        /// Held as object because it is only compared by reference against m_locationInstances.
        /// </summary>
        private static object _allFor;
        private static readonly List<SpacingSpot50> AllSpots = new List<SpacingSpot50>();
        private static int _allCount = -1;
        private static readonly List<SpacingSpot50> LairSpots = new List<SpacingSpot50>();
        private static LairSpacingSettings50 _settings;
        private static float _settingsAt = -1f;
        /// <summary>
        /// Counts refusals since the last Reset.
        /// </summary>
        internal static int Refused;

        internal static LairSpacingSettings50 Settings
        {
            get
            {
                // Refuse runs for many candidates, so the config is re-read only after five real
                // seconds. Example: read at 10.0, a call at 14.9 returns the cached object, and a
                // call at 15.1 reads the config again.
                var now = Time.realtimeSinceStartup;
                if (_settings == null || now - _settingsAt > 5f) { _settings = Config50PL.Settings(); _settingsAt = now; }
                return _settings;
            }
        }

        // The strongest role any of a location asset's locations carries, cached against the list and its count.
        internal static void Refresh(ZoneSystem zs)
        {
            var locs = zs.m_locations;
            // Skips the rebuild while the same list instance keeps the same count.
            if (ReferenceEquals(locs, _rolesFor) && locs.Count == _rolesCount) return;
            Roles.Clear(); Names.Clear(); LairIds.Clear();
            foreach (var l in locs)
            {
                if (l == null) continue;
                var name = LocNames101.Of(l);
                // A location without a name gets no role, so Refuse never refuses it.
                if (name == null) continue;
                var role = LairSpacing50.RoleOf(name);
                var id = l.m_prefab.m_assetID;
                // Several locations can share one prefab asset id, so the strongest role wins. On
                // equal strength the first name seen stays. Example: an id seen first as vanilla
                // (1) and then as Lair (3) becomes Lair and joins LairIds.
                if (!Roles.TryGetValue(id, out var existing) || Strength(existing) < Strength(role))
                {
                    Roles[id] = role; Names[id] = name;
                    // The Contains check keeps each lair id in the list once.
                    if (role == SpacingRole50.Lair && !LairIds.Contains(id)) LairIds.Add(id);
                }
            }
            _rolesFor = locs; _rolesCount = locs.Count;
        }

        private static int Strength(SpacingRole50 r)
        {
            // Ranks Lair 3, Blóðætt roles 2, vanilla roles 1 and anything else 0.
            return r == SpacingRole50.Lair ? 3 : LairSpacing50.IsZenmeniaRole(r) ? 2 : LairSpacing50.IsVanilla(r) ? 1 : 0;
        }

        private static List<SpacingSpot50> PlacedLairs(ZoneSystem zs)
        {
            // Rebuilt on every call from m_locationIDCache, so lairs placed a moment ago are
            // included. Ids that have no placed instances yet are skipped.
            LairSpots.Clear();
            foreach (var id in LairIds)
            {
                if (!zs.m_locationIDCache.TryGetValue(id, out var list)) continue;
                foreach (var inst in list)
                    LairSpots.Add(new SpacingSpot50(inst.m_position.x, inst.m_position.z, SpacingRole50.Lair, Names.TryGetValue(id, out var n) ? n : ""));
            }
            return LairSpots;
        }

        // Every placed instance with a role, plus the sky islands, cached against the registry and its count.
        private static List<SpacingSpot50> PlacedAll(ZoneSystem zs)
        {
            var d = zs.m_locationInstances;
            // Cached on the registry instance and its count; instances whose role is None are left
            // out.
            if (ReferenceEquals(d, _allFor) && d.Count == _allCount) return AllSpots;
            AllSpots.Clear();
            foreach (var inst in d.Values)
            {
                var loc = inst.m_location;
                if (loc == null) continue;
                var name = LocNames101.Of(loc);
                var role = LairSpacing50.RoleOf(name);
                if (role == SpacingRole50.None) continue;
                AllSpots.Add(new SpacingSpot50(inst.m_position.x, inst.m_position.z, role, name));
            }
            // The sky islands are not in the instance registry, so they are appended from the sky
            // ring spec.
            AllSpots.AddRange(LairSpacing50.SkySpots(SkySpecNow()));
            _allFor = d; _allCount = d.Count;
            return AllSpots;
        }

        // The sky ring as built or, before it is built, as configured.
        internal static ZaltaVel.Logic.Lairs45.SkySpec45 SkySpecNow()
        {
            try
            {
                // The built ring comes first. Otherwise the configured values are used, clamped,
                // with defaults of 13 islands, radius 10300 and angle 0 if the entries are
                // unbound. A disabled module gives null, and so does any exception, which is
                // logged at debug level.
                var built = ZaltaVel.Game.Lairs45.Part45_1.SkyIslands45.Built();
                if (built != null) return built;
                // A missing Enabled entry counts as enabled.
                if (!(ZaltaVel.Game.Lairs45.Part45_1.Module45_1.Enabled?.Value ?? true)) return null;
                return new ZaltaVel.Logic.Lairs45.SkySpec45
                {
                    Count = ZaltaVel.Logic.Lairs45.SkyRing45.ClampCount(ZaltaVel.Game.Lairs45.Part45_1.Module45_1.Count?.Value ?? 13),
                    Radius = ZaltaVel.Logic.Lairs45.SkyRing45.ClampRadius(ZaltaVel.Game.Lairs45.Part45_1.Module45_1.Radius?.Value ?? 10300f),
                    StartAngle = ZaltaVel.Game.Lairs45.Part45_1.Module45_1.StartAngle?.Value ?? 0f
                };
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-50 lair spacing: sky ring not read: " + e.Message);
                return null;
            }
        }

        internal static bool Refuse(ZoneSystem zs, SoftReferenceableAssets.AssetID assetID, Vector3 p)
        {
            // Refresh keeps Roles current before the lookup.
            Refresh(zs);
            // Assets with no role, or the None role, are never refused.
            if (!Roles.TryGetValue(assetID, out var role) || role == SpacingRole50.None) return false;
            var settings = Settings;
            // Names always holds every id that Roles holds, because Refresh sets both together.
            var name = Names[assetID];
            // A lair candidate is measured against every placed spot, including other lairs and
            // the sky islands. Any other role is measured only against placed lairs, which
            // PlaceOrder puts first.
            var placed = role == SpacingRole50.Lair ? PlacedAll(zs) : PlacedLairs(zs);
            // With nothing placed to measure against, no spot is refused.
            if (placed.Count == 0) return false;
            if (!LairSpacing50.Refuse(name, p.x, p.z, placed, settings)) return false;
            Refused++;
            return true;
        }

        internal static void Reset()
        {
            // Only the cache keys and the counter are reset; the next Refresh and PlacedAll clear
            // and refill their collections.
            _rolesFor = null; _rolesCount = -1; _allFor = null; _allCount = -1; _settings = null; Refused = 0;
        }
    }

    // Before the placements run, the elder lairs are moved to the front of the location list, and covered locations
    // get the similar-distance radius.
    [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
    internal static class LairOrder50
    {
        private static void Prefix(ZoneSystem __instance)
        {
            try
            {
                // A call made while a generation coroutine is running leaves the caches and the
                // order untouched.
                if (__instance.m_generateLocationsCoroutine != null) return;   // a generation is already running
                LairSpacing50Game.Reset();
                var locs = __instance.m_locations;
                var names = new List<string>(locs.Count);
                foreach (var l in locs) names.Add(LocNames101.Of(l));
                // order[i] is the old index of the location that goes to slot i. Example: names
                // [a, lair, b] with order [1, 0, 2] give [lair, a, b].
                var order = LairSpacing50.PlaceOrder(names);
                var moved = false;
                // If the order is the identity, the list is not copied.
                for (var i = 0; i < order.Length; i++)
                    if (order[i] != i) { moved = true; break; }
                if (moved)
                {
                    // The copy is needed because writing into locs in place would overwrite
                    // entries that are still to be read.
                    var tmp = new List<ZoneSystem.ZoneLocation>(locs);
                    for (var i = 0; i < order.Length; i++) locs[i] = tmp[order[i]];
                }
                var relaxed = 0;
                foreach (var l in locs)
                {
                    if (l == null || !LairSpacing50.Covered(LocNames101.Of(l))) continue;
                    // SimilarRadius takes the current radius and returns the one to use; only
                    // actual changes are counted in relaxed.
                    var gate = LairSpacing50.SimilarRadius(l.m_minDistanceFromSimilar);
                    if (gate != l.m_minDistanceFromSimilar) { l.m_minDistanceFromSimilar = gate; relaxed++; }
                }
                var settings = LairSpacing50Game.Settings;
                Plugin.Log.LogInfo("P-VAMP-50 lair spacing: the elder lairs are generated first" + (moved ? "" : " (already first)")
                    + $"; they keep {settings.FromDungeons:0} m from vanilla dungeons, {settings.FromForts:0} m from forts, "
                    + $"{settings.FromBossAltars:0} m from boss altars and {settings.FromZenmenia:0} m from Blóðætt places "
                    + $"({relaxed} covered locations now ask the distance question).");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-50 lair spacing: location order unchanged: " + e.Message);
            }
        }
    }

    // A covered location too close to an elder lair counts as having one in range, so it is placed elsewhere.
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class LairSpacingGuard50
    {
        /// <summary>
        /// Calls with maxGroup set pass straight to the game. A refused spot sets __result to true
        /// and returns false, so the original is skipped. An exception lets the original run, with
        /// no spacing for that check.
        /// </summary>
        private static bool Prefix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, Vector3 p, bool maxGroup, ref bool __result)
        {
            try
            {
                if (!maxGroup && LairSpacing50Game.Refuse(__instance, assetID, p))
                {
                    __result = true;
                    return false;
                }
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("P-VAMP-50 lair spacing skipped: " + e.Message);
                return true;
            }
        }
    }
}
