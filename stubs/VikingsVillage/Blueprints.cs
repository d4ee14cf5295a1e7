// Stand-in for Vikings Village's blueprints: a .vvb file (one piece a line: name;x;y;z;qx;qy;qz;qw and an optional
// info field, '# name:' and other '#' lines for the header) read by Blueprint.Load from the blueprints folder, and the
// Architect that lands one at a pose: the game's pieces by prefab, the VV_ markers as networked marker objects, the
// stone marker as the village stone and each home marker with a villager of the role it names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VikingsVillage
{
    public class Blueprint
    {
        public class Part
        {
            public string Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public string Info = "";
        }

        public string Name = "";
        public string Description = "";
        public readonly List<Part> Parts = new List<Part>();

        /// <summary>The blueprints folder: config/VikingsVillage/blueprints.</summary>
        public static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "VikingsVillage", "blueprints"); } }

        /// <summary>The blueprint in the file, or null when the file is missing or holds no piece line.</summary>
        public static Blueprint Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bp = new Blueprint { Name = Path.GetFileNameWithoutExtension(path) };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (line.StartsWith("# name:", StringComparison.Ordinal)) bp.Name = line.Substring(7).Trim();
                    else if (line.StartsWith("# description:", StringComparison.Ordinal)) bp.Description = line.Substring(14).Trim();
                    continue;
                }
                string[] c = line.Split(';');
                if (c.Length < 8 || c[0].Trim().Length == 0) continue;
                var v = new float[7];
                bool ok = true;
                for (int i = 0; i < 7; i++) ok &= float.TryParse(c[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (!ok) continue;
                bp.Parts.Add(new Part
                {
                    Prefab = c[0].Trim(),
                    Position = new Vector3(v[0], v[1], v[2]),
                    Rotation = new Quaternion(v[3], v[4], v[5], v[6]),
                    Info = c.Length > 8 ? c[8].Trim() : ""
                });
            }
            return bp.Parts.Count > 0 ? bp : null;
        }
    }

    public static class Architect
    {
        public const string StoneMarker = "VV_Mark_stone";
        public const string HomeMarker = "VV_Mark_home";

        /// <summary>
        /// Lands the blueprint with its origin at the point, turned by the rotation. With force the heights are taken
        /// from the point as given; without, each part stands on the ground below it. The stone comes first, so the
        /// homes' villagers belong to its village; false when no part could be placed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PlaceDirect(Blueprint blueprint, Vector3 position, Quaternion rotation, bool force)
        {
            if (blueprint == null || ZNetScene.instance == null || ZDOMan.instance == null) return false;
            int placed = 0, missing = 0;
            long villageKey = 0L;
            var parts = new List<Blueprint.Part>(blueprint.Parts);
            parts.Sort((a, b) => (b.Prefab == StoneMarker).CompareTo(a.Prefab == StoneMarker));
            foreach (Blueprint.Part part in parts)
            {
                Vector3 at = position + rotation * part.Position;
                if (!force && ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at) + part.Position.y;
                Quaternion rot = rotation * part.Rotation;
                if (part.Prefab == StoneMarker)
                {
                    villageKey = NewKey();
                    VillageMarker.Make(at, villageKey, blueprint.Name, RadiusOf(part.Info));
                    placed++;
                }
                else if (part.Prefab == HomeMarker)
                {
                    ZDOID home = PlaceMarker(HomeMarker, at, rot);
                    if (villageKey != 0L) Villager.Make(at, villageKey, home, part.Info.Length > 0 ? part.Info : "villager", blueprint.Name + " " + (placed + 1));
                    placed++;
                }
                else if (part.Prefab.StartsWith("VV_", StringComparison.Ordinal))
                {
                    PlaceMarker(part.Prefab, at, rot);
                    placed++;
                }
                else
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(part.Prefab);
                    if (prefab == null) { missing++; continue; }
                    UnityEngine.Object.Instantiate(prefab, at, rot);
                    placed++;
                }
            }
            Debug.Log("Vikings Village: placed " + blueprint.Name + " at (" + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z) + "): " + placed + " part(s)" + (missing > 0 ? ", " + missing + " unknown prefab(s) left out" : "") + ".");
            return placed > 0;
        }

        /// <summary>A networked marker object of the prefab name at the point; its ZDOID.</summary>
        internal static ZDOID PlaceMarker(string prefab, Vector3 at, Quaternion rot)
        {
            var go = new GameObject(prefab);
            go.transform.position = at;
            go.transform.rotation = rot;
            ZNetView view = go.AddComponent<ZNetView>();
            if (!view.IsValid()) return ZDOID.None;
            view.GetZDO().Persistent = true;
            return view.GetZDO().m_uid;
        }

        /// <summary>The stone's reach from its info field ("r:25"), else the configured village radius.</summary>
        private static float RadiusOf(string info)
        {
            if (info != null && info.StartsWith("r:", StringComparison.Ordinal)
                && float.TryParse(info.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float r) && r > 0f)
                return r;
            return VikingsVillagePlugin.VillageRadius.Value;
        }

        private static long NewKey()
        {
            long key = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            return key != 0L ? key : 1L;
        }
    }
}
