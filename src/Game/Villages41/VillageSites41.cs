/*
 * Registers village sites with Jotunn, but only when the feature setting allows it and Vikings
 * Village is present. Install subscribes Register to PrefabManager.OnVanillaPrefabsAvailable.
 * Register unsubscribes and sets a flag so it runs once, strips a persistent empty marker prefab,
 * attaches VgVillageSite41 and TownScenery53Game, adds the prefab, then passes each
 * VillageSites41.Sites entry to RegisterOne. Each live copy of the marker joins
 * VgVillageSite41.Live in Awake and leaves it in OnDestroy, which gives other code a list of site
 * instances and their ZDOs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Game.Village56;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Villages41
{
    /// <summary>
    /// Registers the village sites as Jotunn Custom Locations, once, when Jotunn's
    /// OnVanillaPrefabsAvailable event fires. Every site shares one empty, persistent marker prefab.
    /// Sites are only registered when Vikings Village is installed.
    /// </summary>
    internal static class VillageSites41Module
    {
        /// <summary>
        /// One summary string per location actually added, in the form "Location xCount (Biomes,
        /// Kind)"; skipped or failed sites do not appear.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();

        /// <summary>
        /// Makes a second firing of the event do nothing, alongside the unsubscribe below.
        /// </summary>
        static bool _registered;

        internal static void Install()
        {
            // A null config entry counts as enabled.
            if (!(VgConfig41.Enabled?.Value ?? true))
            {
                Plugin.Log.LogInfo("Village sites: [VillageSites] Enabled = false; no village sites are registered.");
                return;
            }
            // Village sites only exist alongside Vikings Village.
            if (!ZaltaVel.Game.Villages.VvInterop.Installed)
            {
                Plugin.Log.LogInfo("Village sites: Vikings Village is not installed; no village sites are registered (P-VAMP-41 2.2).");
                return;
            }
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // The true argument asks Jotunn to give the prefab a ZNetView, which is fetched
                // below; the null check covers the case where there is none.
                GameObject marker = PrefabManager.Instance.CreateEmptyPrefab("VG_VillageSite", true);
                // The marker keeps no colliders or meshes of its own.
                foreach (Collider col in marker.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(col);
                }
                foreach (MeshRenderer stray in marker.GetComponentsInChildren<MeshRenderer>(true))
                {
                    UnityEngine.Object.DestroyImmediate(stray);
                }
                foreach (MeshFilter stray in marker.GetComponentsInChildren<MeshFilter>(true))
                {
                    UnityEngine.Object.DestroyImmediate(stray);
                }
                ZNetView nview = marker.GetComponent<ZNetView>();
                if (nview != null)
                {
                    // Persistent, so the site's ZDO is kept with the world rather than dropped.
                    nview.m_persistent = true;
                }
                marker.AddComponent<VgVillageSite41>();
                marker.AddComponent<ZaltaVel.Game.Village51.TownScenery53Game>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(marker, false));

                foreach (VillageSiteDef def in VillageSites41.Sites)
                {
                    // Each site has its own try, so one bad definition, such as an unparsable
                    // biome name, does not stop the others.
                    try { RegisterOne(def, marker); }
                    catch (Exception ex) { Plugin.Log.LogError("Village site " + def.Location + " not registered: " + ex.Message); }
                }
                Plugin.Log.LogInfo("Village sites (new worlds only): " + string.Join("; ", Registered));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Village sites not registered: " + ex.Message);
            }
        }

        static void RegisterOne(VillageSiteDef d, GameObject marker)
        {
            // A count of 0 or less turns the site off. A name that CustomLocations.Exists already
            // reports is skipped, so the same location is not added twice.
            int count = VgConfig41.CountFor(d);
            if (count <= 0 || CustomLocations.Exists(d.Location))
            {
                return;
            }
            GameObject container = ZoneManager.Instance.CreateLocationContainer(d.Location);

            // Every location gets its own copy of the marker at the container's origin, so the
            // site's ZDO sits at the location's centre.
            GameObject m = UnityEngine.Object.Instantiate(marker, container.transform);
            m.name = "VG_VillageSite";
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;

            // Enum.Parse accepts comma-separated flag names as a combined value, and throws on an
            // unknown name, which the caller's per-site catch logs.
            Heightmap.Biome biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), d.Biomes);
            // Prioritized placement, with Ashlands taken out of the site's biomes.
            LocationConfig cfg = new LocationConfig
            {
                Biome = NoAshlands56Game.Strip(biome),
                Quantity = count,
                Priotized = true,
                ExteriorRadius = d.DefaultRadius,
                ClearArea = true,
                MinAltitude = d.MinAltitude,
                MaxAltitude = d.MaxAltitude,
                MinDistance = VgConfig41.CentreMin?.Value ?? 300f,
                MaxTerrainDelta = d.MaxTerrainDelta,
                RandomRotation = false,
                Group = "VG_VillageSite",
                MinDistanceFromSimilar = VgConfig41.BetweenMin?.Value ?? 600f
            };
            // When their config entries are null, the distance limits fall back to 300 from centre
            // and 600 between sites.
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false, cfg));
            Registered.Add(string.Format("{0} x{1} ({2}, {3})", d.Location, count, d.Biomes, d.Kind));
        }

        internal static void Reset()
        {
            // Only the client state is reset; Registered and the registration flag persist for the
            // process.
            VillageSites41Client.Reset();
        }
    }

    /// <summary>
    /// Marks a live village-site instance ([ZNetView] with a persistent ZDO); the rest of the
    /// site is a Jotunn Custom Location.
    /// </summary>
    internal sealed class VgVillageSite41 : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake; null when the object has no ZNetView.
        /// </summary>
        internal ZNetView NView;
        /// <summary>
        /// Holds every site instance between its Awake and its OnDestroy.
        /// </summary>
        internal static readonly List<VgVillageSite41> Live = new List<VgVillageSite41>();

        void Awake()
        {
            NView = GetComponent<ZNetView>();
            Live.Add(this);
        }

        void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// Null while there is no view or the view is not valid.
        /// </summary>
        internal ZDO Zdo { get { return (NView != null && NView.IsValid()) ? NView.GetZDO() : null; } }
    }
}
