// Stand-in for Vikings Village's villages: the village stone (VillageMarker) that holds a village's key, name and
// reach on its ZDO, the villagers (Villager, with their VillagerAI and Identity), the Village read off a villager's
// stone, and the founding of a new world's villages around its centre, placed from the world's seed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VikingsVillage
{
    /// <summary>One village's grounds as a villager's stone tells them.</summary>
    public class Village
    {
        public Vector3 Center;
        public float Radius;
        public string Name = "";
        public VillageMarker Stone;

        private static readonly string[] NameStarts = { "Ask", "Birk", "Eik", "Fjell", "Grå", "Hval", "Is", "Lyng", "Myr", "Ravn", "Sel", "Ulv" };
        private static readonly string[] NameEnds = { "by", "heim", "vik", "stad", "dal", "nes" };
        private static readonly string[] Roles = { "farmer", "smith", "woodcutter", "brewer", "hunter", "villager" };
        private static readonly string[] PersonNames = { "Arne", "Bodil", "Dagny", "Eirik", "Frida", "Gunnar", "Helga", "Ivar", "Jorunn", "Knut", "Liv", "Sigrid", "Torbjørn", "Ylva" };

        private static string s_foundedFor;

        /// <summary>The village whose stone carries the villager's village key; null while that stone is not loaded.</summary>
        public static Village Of(Villager villager)
        {
            if (villager == null) return null;
            VillageMarker stone = VillageMarker.ForKey(villager.VillageKey);
            if (stone == null) return null;
            return new Village { Center = stone.transform.position, Radius = stone.Radius, Name = stone.VillageName, Stone = stone };
        }

        /// <summary>
        /// Founds the world's villages once per world on the machine that hosts it: each on open ground 300 to 1500 m
        /// from the centre, clear of the others, with its stone and its villagers at their homes; where and who come
        /// from the world's seed, so a world gets the same villages each time it is made.
        /// </summary>
        internal static void FoundVillages()
        {
            World world = ZNet.World;
            if (world == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            string key = world.m_name + "/" + world.m_seed;
            if (s_foundedFor == key) return;
            s_foundedFor = key;
            var rng = new System.Random(world.m_seed);
            float radius = VikingsVillagePlugin.VillageRadius.Value;
            var centres = new List<Vector3>();
            for (int i = 0; i < VikingsVillagePlugin.VillageCount.Value; i++)
            {
                for (int tries = 0; tries < 50; tries++)
                {
                    double angle = rng.NextDouble() * Math.PI * 2.0;
                    float distance = 300f + (float)rng.NextDouble() * 1200f;
                    var at = new Vector3((float)Math.Cos(angle) * distance, 0f, (float)Math.Sin(angle) * distance);
                    if (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows) continue;
                    if (centres.Exists(c => Utils.DistanceXZ(c, at) < radius * 4f)) continue;
                    at.y = ZoneSystem.instance.GetGroundHeight(at);
                    centres.Add(at);
                    Found(rng, at, radius);
                    break;
                }
            }
            Debug.Log("Vikings Village: " + centres.Count + " village(s) in this world: " + string.Join(", ", VillageMarker.All.ConvertAll(m => m.VillageName + " (" + Mathf.RoundToInt(m.transform.position.x) + ", " + Mathf.RoundToInt(m.transform.position.z) + ")").ToArray()));
        }

        private static void Found(System.Random rng, Vector3 at, float radius)
        {
            long key = ((long)rng.Next(1, int.MaxValue) << 31) | (uint)rng.Next();
            string name = NameStarts[rng.Next(NameStarts.Length)] + NameEnds[rng.Next(NameEnds.Length)];
            VillageMarker.Make(at, key, name, radius);
            for (int j = 0; j < VikingsVillagePlugin.VillagersPerVillage.Value; j++)
            {
                double angle = rng.NextDouble() * Math.PI * 2.0;
                float distance = 3f + (float)rng.NextDouble() * radius * 0.5f;
                var home = new Vector3(at.x + (float)Math.Cos(angle) * distance, 0f, at.z + (float)Math.Sin(angle) * distance);
                home.y = ZoneSystem.instance.GetGroundHeight(home);
                ZDOID homeMarker = Architect.PlaceMarker(Architect.HomeMarker, home, Quaternion.identity);
                Villager.Make(home, key, homeMarker, j == 0 ? "guard" : Roles[rng.Next(Roles.Length)], PersonNames[rng.Next(PersonNames.Length)]);
            }
        }

        internal static void Reset()
        {
            s_foundedFor = null;
        }
    }

    /// <summary>A village stone: its ZDO holds the village's key, name and reach.</summary>
    public class VillageMarker : MonoBehaviour
    {
        public const string Prefab = "VV_VillageStone";
        public static readonly List<VillageMarker> All = new List<VillageMarker>();
        public static readonly string ZKey = "VV_VillageKey";
        public static readonly string ZVName = "VV_VillageName";
        public static readonly string ZVRadius = "VV_VillageRadius";

        private ZNetView m_nview;

        public ZDO Zdo { get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null; } }
        public long Key { get { ZDO z = Zdo; return z != null ? z.GetLong(ZKey, 0L) : 0L; } }
        public float Radius { get { ZDO z = Zdo; return z != null ? z.GetFloat(ZVRadius, 0f) : 0f; } }
        public string VillageName { get { ZDO z = Zdo; return z != null ? z.GetString(ZVName, "") : ""; } }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>The stone whose grounds hold the point (the nearest one where grounds meet), or null.</summary>
        public static VillageMarker StoneFor(Vector3 point)
        {
            VillageMarker best = null;
            float bestDistance = float.MaxValue;
            foreach (VillageMarker m in All)
            {
                if (m == null) continue;
                float d = Utils.DistanceXZ(m.transform.position, point);
                if (d <= m.Radius && d < bestDistance) { best = m; bestDistance = d; }
            }
            return best;
        }

        internal static VillageMarker ForKey(long key)
        {
            if (key == 0L) return null;
            return All.Find(m => m != null && m.Key == key);
        }

        /// <summary>Sets up a village stone at the point: a networked object whose ZDO carries the village.</summary>
        internal static VillageMarker Make(Vector3 at, long key, string name, float radius)
        {
            var go = new GameObject(Prefab);
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>().m_persistent = true;
            VillageMarker marker = go.AddComponent<VillageMarker>();
            go.SetActive(true);
            ZDO z = marker.Zdo;
            if (z == null) return marker;
            z.Persistent = true;
            z.Set(ZKey, key);
            z.Set(ZVName, name ?? "");
            z.Set(ZVRadius, radius);
            return marker;
        }
    }

    /// <summary>A villager's name and role, kept on its ZDO.</summary>
    public class Identity : MonoBehaviour
    {
        public static readonly string ZRole = "VV_Role";
        public static readonly string ZName = "VV_Name";

        private ZNetView m_nview;

        public string Role { get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZRole, "") : ""; } }
        public string PersonName { get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZName, "") : ""; } }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }
    }

    /// <summary>One villager: which village it belongs to and where its home is, on its ZDO.</summary>
    public class Villager : Humanoid
    {
        public const string Prefab = "VV_Villager";
        public static readonly List<Villager> All = new List<Villager>();
        public static readonly string ZKey = "VV_HomeVillage";
        /// <summary>The home marker's ZDOID is kept by parts under ZHome (ZHomeU its user part), as the game keeps ZDOIDs.</summary>
        public const string ZHome = "VV_Home";
        public static readonly string ZHomeU = ZHome + "_u";

        public long VillageKey { get { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZKey, 0L) : 0L; } }

        public bool IsGuard
        {
            get
            {
                Identity id = GetComponent<Identity>();
                return id != null && id.Role == "guard";
            }
        }

        public override void Awake()
        {
            base.Awake();
            All.Add(this);
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            base.OnDestroy();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetHoverText()
        {
            Identity id = GetComponent<Identity>();
            Village v = Village.Of(this);
            return (id != null ? id.PersonName + ", " + id.Role : m_name) + (v != null ? " of " + v.Name : "");
        }

        /// <summary>A villager at its home: it belongs to the village with the key and keeps to its home spot.</summary>
        internal static Villager Make(Vector3 home, long villageKey, ZDOID homeMarker, string role, string name)
        {
            var go = new GameObject(Prefab);
            go.SetActive(false);
            go.transform.position = home;
            go.AddComponent<ZNetView>().m_persistent = true;
            Villager v = go.AddComponent<Villager>();
            go.AddComponent<VillagerAI>();
            go.AddComponent<Identity>();
            go.SetActive(true);
            v.m_name = name;
            if (v.m_nview == null || !v.m_nview.IsValid()) return v;
            ZDO z = v.m_nview.GetZDO();
            z.Persistent = true;
            z.Set(ZKey, villageKey);
            z.Set(ZHome, homeMarker);
            z.Set(Identity.ZRole, role ?? "");
            z.Set(Identity.ZName, name ?? "");
            v.GetComponent<VillagerAI>().SetPatrolPoint(home);
            return v;
        }
    }

    /// <summary>A villager's mind: it keeps to its village's grounds and otherwise walks to its home spot.</summary>
    public class VillagerAI : BaseAI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool UpdateAI(float dt)
        {
            Villager v = m_character as Villager;
            VillageMarker stone = v != null ? VillageMarker.ForKey(v.VillageKey) : null;
            if (stone != null && Utils.DistanceXZ(transform.position, stone.transform.position) > stone.Radius)
            {
                MoveTo(dt, stone.transform.position, 1f, false);
                return true;
            }
            return base.UpdateAI(dt);
        }
    }
}
