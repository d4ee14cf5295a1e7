// Stand-in for the game: the world around the players (Game, EnvMan, ZoneSystem, WorldGenerator,
// Heightmap, terrain, locations, random events, localization, the global keys and the asset
// references). World generation is kept plain: heights and biomes from the seed by smooth noise, locations
// placed in their distance band, biome and altitude, and built when a player comes near; only what src/ reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys
{
    NoCraftCost
}

public enum PlayerStatType
{
    CraftsOrUpgrades
}

/// <summary>The player's character profile: name, id, spawn points, stats and the character's own data, saved per character.</summary>
public class PlayerProfile
{
    public static Vector3 m_originalSpawnPoint = Vector3.zero;

    private readonly string m_playerName;
    private readonly long m_playerID;
    private byte[] m_playerData;
    private Vector3? m_logoutPoint;
    private Vector3? m_customSpawnPoint;
    private readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string name, long playerID)
    {
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() { return m_playerName; }

    public long GetPlayerID() { return m_playerID; }

    public bool HaveLogoutPoint() { return m_logoutPoint.HasValue; }

    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; }

    public bool HaveCustomSpawnPoint() { return m_customSpawnPoint.HasValue; }

    public Vector3 GetCustomSpawnPoint() { return m_customSpawnPoint ?? Vector3.zero; }

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_stats.TryGetValue(stat, out float value);
        m_stats[stat] = value + amount;
    }

    /// <summary>The character's file: characters_local under the save folder.</summary>
    private string GetPath()
    {
        return Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters_local", m_playerName + ".fch");
    }

    /// <summary>Reads the character's data from its file, if it was saved before.</summary>
    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        m_playerData = new ZPackage(File.ReadAllBytes(GetPath())).ReadByteArray();
        return true;
    }

    /// <summary>Writes the character's data to its file.</summary>
    public bool Save()
    {
        if (m_playerData == null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        ZPackage pkg = new ZPackage();
        pkg.Write(m_playerData);
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        return true;
    }

    /// <summary>Keeps what the player carries (custom data, inventory) in the profile.</summary>
    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>Gives a spawned player the profile's id, name and kept data.</summary>
    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_enemyDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;

    public string m_StartLocation = "StartTemple";
    public PlayerProfile m_playerProfile;
    public bool m_respawnAfterDeath;
    public float m_respawnWait;
    public bool m_sleeping;

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    /// <summary>How hard enemies hit players near the point (more players about, harder hits).</summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        int near = 0;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (Vector3.Distance(p.transform.position, pos) < 200f) near++;
        }
        return 1f + Mathf.Max(0, near - 1) * 0.04f;
    }

    /// <summary>Keeps the local player's data in the profile and writes the profile to its file.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logoutPoint = false)
    {
        if (Player.m_localPlayer == null || m_playerProfile == null) return;
        m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (setLogoutPoint) m_playerProfile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        m_playerProfile.Save();
    }

    private static bool s_paused;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPaused() { return s_paused; }

    /// <summary>Leaves the world: the host's shutdown follows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save) SavePlayerProfile(true);
        if (save && ZNet.instance != null) ZNet.instance.SaveWorld(true);
        m_loggedOut = true;
    }

    public bool m_loggedOut;

    /// <summary>The game closing: the world is left and saved if that has not happened yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        if (!m_loggedOut) Logout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        // The world's centre, on the ground.
        point = new Vector3(0f, ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(Vector3.zero) : 0f, 0f);
        usedLogoutPoint = false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
    }

    private void Update()
    {
        UpdateSleeping();
    }
}

/// <summary>A weather environment: its light and fog colours through the day.</summary>
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_alwaysDark;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public Color m_ambColorDay = Color.white;
    public Color m_ambColorNight = Color.white;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorNight = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorSunDay = Color.white;
    public Color m_fogColorSunNight = Color.white;
    public Color m_fogColorSunMorning = Color.white;
    public Color m_fogColorSunEvening = Color.white;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorNight = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorEvening = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_auroraIntensityDay;
    public float m_auroraIntensityNight;
    public float m_auroraIntensityMorning;
    public float m_auroraIntensityEvening;

    public EnvSetup Clone() { return (EnvSetup)MemberwiseClone(); }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_forceEnv = "";
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    /// <summary>While set, the world clock runs fast (m_timeSkipSpeed seconds a second) up to m_skipToTime.</summary>
    public bool m_skipTime;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;

    private EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
        VanillaPrefabs.AddTo(this);
    }

    private void Update()
    {
        if (!m_skipTime || ZNet.instance == null || !ZNet.instance.IsServer()) return;
        double time = ZNet.instance.GetTimeSeconds() + Time.deltaTime * m_timeSkipSpeed;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(time);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }

    public int GetDay() { return GetDay(Now()); }

    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }

    public int GetCurrentDay() { return GetDay(Now()); }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return RescaleDayFraction((float)(Now() % m_dayLengthSec / m_dayLengthSec));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RescaleDayFraction(float fraction)
    {
        return fraction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetMorningStartSec(int day)
    {
        return day * m_dayLengthSec + m_dayLengthSec * 0.25;
    }

    /// <summary>Moves the world clock on to the next morning (after sleeping).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SkipToMorning()
    {
        double morning = GetMorningStartSec(GetDay() + 1);
        if (ZNet.instance != null) ZNet.instance.SetNetTime(morning);
    }

    public static bool IsDay() { return instance != null && instance.GetDayFraction() >= 0.25f && instance.GetDayFraction() <= 0.75f; }

    public static bool IsNight() { return !IsDay(); }

    public static bool IsDaylight() { return IsDay(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool CheckInteriorBuildingOverride()
    {
        return false;
    }

    public EnvSetup GetEnv(string name)
    {
        return m_environments.Find(e => e.m_name == name);
    }

    public void AppendEnvironment(EnvSetup env)
    {
        m_environments.Add(env);
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return GetEnv(m_debugEnv) ?? m_currentEnv;
        if (!string.IsNullOrEmpty(m_forceEnv)) return GetEnv(m_forceEnv) ?? m_currentEnv;
        return m_currentEnv ?? (m_environments.Count > 0 ? m_environments[0] : null);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    /// <summary>A sector's slot in the object table (ZDOMan.m_objectsBySector); past the table's end when outside it.</summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly int Sector;

        public SectorIndex(int sector) { Sector = sector; }

        public bool Equals(SectorIndex other) { return Sector == other.Sector; }
        public override bool Equals(object obj) { return obj is SectorIndex o && Equals(o); }
        public override int GetHashCode() { return Sector; }
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_unique;
        public bool m_centerFirst;
        public bool m_clearArea = true;
        public bool m_inForest;
        public bool m_surroundCheckVegetation;
        public string m_group = "";
        public string m_groupMax = "";
        public float m_minDistanceFromSimilar;
        public float m_maxDistanceFromSimilar;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_snapToWater;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minDistanceFromCenter;
        public float m_maxDistanceFromCenter;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_exteriorRadius = 10f;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public int m_solidRayMask;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    /// <summary>The placed locations of each location asset.</summary>
    public Dictionary<SoftReferenceableAssets.AssetID, List<LocationInstance>> m_locationIDCache = new Dictionary<SoftReferenceableAssets.AssetID, List<LocationInstance>>();

    /// <summary>The location generation running in time slices (null when none runs).</summary>
    public Coroutine m_generateLocationsCoroutine;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private bool m_locationsGenerated;

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static SectorIndex SectorToIndex(int x, int y)
    {
        int slot = ZDOMan.SectorSlot(x, y);
        return new SectorIndex(slot == 0 ? int.MaxValue : slot);
    }

    public static SectorIndex SectorToIndex(Vector2s sector)
    {
        return SectorToIndex(sector.x, sector.y);
    }

    private void Awake()
    {
        instance = this;
        VanillaPrefabs.AddTo(this);
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Heightmap.MakeGround(transform);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The zones about each player load: a location placed in one of them is built there once, under its
    /// network proxy (a LocationProxy object whose record names the location).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        List<Player> players = Player.GetAllPlayers();
        foreach (KeyValuePair<Vector2s, LocationInstance> entry in new List<KeyValuePair<Vector2s, LocationInstance>>(m_locationInstances))
        {
            LocationInstance li = entry.Value;
            if (li.m_placed || !players.Exists(p => InActiveArea(entry.Key, GetZone(p.transform.position)))) continue;
            if (ShouldDelayProxyLocationSpawning(li.m_location.Hash)) continue;
            GameObject prefab = li.m_location.m_prefab.Asset;
            float yaw = li.m_location.m_randomRotation ? (float)new System.Random(entry.Key.GetHashCode() ^ WorldSeed()).NextDouble() * 360f : 0f;
            var proxy = new GameObject("LocationProxy");
            proxy.transform.position = li.m_position;
            proxy.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            proxy.AddComponent<ZNetView>().GetZDO()?.Set(ZDOVars.s_location, li.m_location.Hash);
            if (prefab != null) UnityEngine.Object.Instantiate(prefab, li.m_position, proxy.transform.rotation, proxy.transform);
            li.m_placed = true;
            m_locationInstances[entry.Key] = li;
        }
    }

    private static bool InActiveArea(Vector2s zone, Vector2s centre)
    {
        return Math.Abs(zone.x - centre.x) <= c_activeArea && Math.Abs(zone.y - centre.y) <= c_activeArea;
    }

    private const int c_activeArea = 2;

    private static int WorldSeed() { return WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0; }

    public bool LocationsGenerated => m_locationsGenerated;

    /// <summary>Places the world's locations (on the server, at world start): one pass for each enabled location, in list order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocations()
    {
        foreach (ZoneLocation loc in m_locations.ToArray())
        {
            if (!loc.m_enable || loc.m_quantity <= 0) continue;
            IEnumerator run = GenerateLocationsTimeSliced(loc, Stopwatch.StartNew(), new ZPackage());
            while (run.MoveNext())
            {
            }
        }
        m_locationsGenerated = true;
    }

    /// <summary>
    /// Places the location's quantity at spots drawn (from the seed) in zones inside its distance band: a spot
    /// is kept where its zone is free, the biome (none: any) and altitude fit and no similar location is in
    /// range; otherwise further spots are tried, up to a number of tries for the location. The count of tries
    /// is written to the package.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        WorldGenerator wg = WorldGenerator.instance;
        var random = new System.Random(WorldSeed() ^ location.m_prefabName.GetStableHashCode());
        float min = location.m_minDistance, max = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
        int placed = 0, tries = 0;
        while (wg != null && placed < location.m_quantity && tries < c_triesPerLocation)
        {
            tries++;
            float r = Mathf.Sqrt(Mathf.Lerp(min * min, max * max, (float)random.NextDouble()));
            float angle = (float)(random.NextDouble() * Math.PI * 2.0);
            Vector3 pos = new Vector3(r * Mathf.Cos(angle), 0f, r * Mathf.Sin(angle));
            Vector2s zone = GetZone(pos);
            if (m_locationInstances.ContainsKey(zone)) continue;
            if (location.m_biome != Heightmap.Biome.None && (location.m_biome & wg.GetBiome(pos.x, pos.z)) == 0) continue;
            pos.y = wg.GetHeight(pos.x, pos.z);
            if (pos.y - m_waterLevel < location.m_minAltitude || pos.y - m_waterLevel > location.m_maxAltitude) continue;
            if (HaveLocationInRange(location.m_prefab.m_assetID, pos, location.m_minDistanceFromSimilar, false)) continue;
            LocationInstance instance = new LocationInstance { m_location = location, m_position = pos };
            m_locationInstances[zone] = instance;
            if (!m_locationIDCache.TryGetValue(location.m_prefab.m_assetID, out List<LocationInstance> same))
            {
                same = new List<LocationInstance>();
                m_locationIDCache[location.m_prefab.m_assetID] = same;
            }
            same.Add(instance);
            placed++;
            yield return null;
        }
        iterationsPkg.Write(tries);
        iterationsPkg.SetPos(0);
    }

    private const int c_triesPerLocation = 100000;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocationInRange(SoftReferenceableAssets.AssetID assetID, Vector3 p, float radius, bool maxGroup = false)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefab.m_assetID == assetID && Vector3.Distance(li.m_position, p) < radius) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ShouldDelayProxyLocationSpawning(int hash)
    {
        return false;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        float best = float.MaxValue;
        closest = default(LocationInstance);
        bool found = false;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            float d = Vector3.Distance(li.m_position, point);
            if (li.m_location.m_prefabName == name && d < best)
            {
                best = d;
                closest = li;
                found = true;
            }
        }
        return found;
    }

    public bool IsZoneGenerated(Vector2s zoneID) { return true; }

    /// <summary>Every zone is loaded in this stand-in (there is no streaming).</summary>
    public bool IsZoneLoaded(Vector3 point) { return true; }

    public bool IsZoneLoaded(Vector2s zoneID) { return true; }

    public float GetGroundHeight(Vector3 p)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>Where the named location is, for its map icon.</summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location.m_prefabName == name)
            {
                pos = li.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLower()); }

    /// <summary>A key set as "name value": true when it is set, with the text after the name.</summary>
    public bool GetGlobalKey(string name, out string value)
    {
        string lower = name.ToLower();
        foreach (string key in m_globalKeys)
        {
            if (key == lower) { value = ""; return true; }
            if (key.StartsWith(lower + " ", StringComparison.Ordinal)) { value = key.Substring(lower.Length + 1); return true; }
        }
        value = null;
        return false;
    }

    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }

    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLower()); }

    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }

    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name.ToLower()); }

    public void RemoveGlobalKey(GlobalKeys key) { RemoveGlobalKey(key.ToString()); }
}

/// <summary>
/// The world's shape from its seed: smooth noise gives the land's height (water where it is low, the sea
/// past 10000 m from the centre); the biome follows the distance from the centre, the height and a
/// second noise, with the Ashlands far south and the Deep North far north.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    private const float c_waterLevel = 30f;
    private const float c_worldRadius = 10000f;

    private readonly World m_world;

    public WorldGenerator(World world)
    {
        m_world = world;
        instance = this;
    }

    public int GetSeed() { return m_world != null ? m_world.m_seed : 0; }

    public float GetHeight(float wx, float wy)
    {
        // The broad swell is gentler near the centre, so the land about the spawn stays mostly dry and low.
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float swell = 80f * Mathf.Clamp(d / 2500f, 0.35f, 1f);
        float h = c_waterLevel + 12f + swell * (Noise(wx, wy, 1500f, 0) - 0.5f) + 30f * (Noise(wx, wy, 400f, 1) - 0.5f) + 8f * (Noise(wx, wy, 100f, 2) - 0.5f);
        // The high ground rises steeply into mountains.
        h += Mathf.Max(0f, h - (c_waterLevel + 30f)) * 2f;
        return h - Mathf.Max(0f, d - c_worldRadius) * 0.2f;
    }

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean = false) { return GetBiome(wx, wy); }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        float h = GetHeight(wx, wy);
        if (d > c_worldRadius || h < c_waterLevel - 2f) return Heightmap.Biome.Ocean;
        if (Mathf.Sqrt(wx * wx + (wy - 4000f) * (wy - 4000f)) > 12000f) return Heightmap.Biome.AshLands;
        if (Mathf.Sqrt(wx * wx + (wy + 4000f) * (wy + 4000f)) > 12000f) return Heightmap.Biome.DeepNorth;
        if (h > c_waterLevel + 45f) return Heightmap.Biome.Mountain;
        float ring = d + 1600f * (Noise(wx, wy, 800f, 3) - 0.5f);
        if (ring > 1500f && h < c_waterLevel + 4f) return Heightmap.Biome.Swamp;
        if (ring < 1500f) return Heightmap.Biome.Meadows;
        if (ring < 3500f) return Heightmap.Biome.BlackForest;
        if (ring < 6000f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    /// <summary>Value noise in [0, 1]: the seed's random values at the corners of a grid of that cell size, smoothly blended.</summary>
    private float Noise(float wx, float wy, float cell, int layer)
    {
        float x = wx / cell, y = wy / cell;
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float low = Mathf.Lerp(Corner(ix, iy, layer), Corner(ix + 1, iy, layer), fx);
        float high = Mathf.Lerp(Corner(ix, iy + 1, layer), Corner(ix + 1, iy + 1, layer), fx);
        return Mathf.Lerp(low, high, fy);
    }

    private float Corner(int ix, int iy, int layer)
    {
        uint h = (uint)GetSeed() * 0x9E3779B1u ^ (uint)ix * 0x85EBCA77u ^ (uint)iy * 0xC2B2AE3Du ^ (uint)layer * 0x27D4EB2Fu;
        h ^= h >> 15;
        h *= 0x2C1B3C6Du;
        h ^= h >> 12;
        h *= 0x297A2D39u;
        h ^= h >> 15;
        return (h & 0xFFFFFF) / 16777215f;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    /// <summary>The ground under the whole world (one heightmap here, not one per zone): on the terrain layer, with its collider.</summary>
    public static Heightmap MakeGround(Transform parent)
    {
        GameObject go = new GameObject("Terrain");
        go.layer = LayerMask.NameToLayer("terrain");
        go.transform.SetParent(parent);
        go.AddComponent<HeightmapCollider>();
        return go.AddComponent<Heightmap>();
    }
}

/// <summary>The ground's collider: a ray from above meets it where it first passes below the ground height.</summary>
public class HeightmapCollider : MeshCollider
{
    private const float c_step = 0.5f;
    private const float c_slopeStep = 0.1f;

    protected override bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        if (ZoneSystem.instance == null || origin.y < Ground(origin)) return false;
        for (float before = 0f, t = c_step; before < maxDistance; before = t, t += c_step)
        {
            t = Mathf.Min(t, maxDistance);
            if ((origin + direction * t).y >= Ground(origin + direction * t)) continue;
            // Halves the last step until the crossing is found.
            for (int i = 0; i < 16; i++)
            {
                float mid = (before + t) * 0.5f;
                if ((origin + direction * mid).y < Ground(origin + direction * mid)) t = mid;
                else before = mid;
            }
            Vector3 p = origin + direction * t;
            Vector3 dx = Vector3.right * c_slopeStep, dz = Vector3.forward * c_slopeStep;
            Vector3 normal = new Vector3(Ground(p - dx) - Ground(p + dx), 2f * c_slopeStep, Ground(p - dz) - Ground(p + dz));
            p.y = Ground(p);
            hit = new RaycastHit { point = p, normal = normal.normalized, distance = t, collider = this };
            return true;
        }
        return false;
    }

    private static float Ground(Vector3 p) { return ZoneSystem.instance.GetGroundHeight(p); }
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public float m_levelOffset;
        public bool m_square = true;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType;
    }

    public Settings m_settings = new Settings();

    /// <summary>Applies the operation to the terrain where it stands, then goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) comp.DoOperation(transform.position, m_settings);
    }
}

/// <summary>A lasting change of the ground a piece brings: levelling, smoothing and paint around it.</summary>
public class TerrainModifier : MonoBehaviour
{
    public int m_sortOrder;
    public bool m_level;
    public float m_levelRadius = 2f;
    public float m_levelOffset;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;

    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved
    }
}

/// <summary>A zone's terrain changes (levels and paint at points).</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public readonly List<KeyValuePair<Vector3, TerrainOp.Settings>> m_operations = new List<KeyValuePair<Vector3, TerrainOp.Settings>>();

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp comp in s_instances)
        {
            if (ZoneSystem.GetZone(comp.transform.position) == zone) return comp;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        ApplyOperation(pos, modifier);
    }

    public void ApplyOperation(TerrainOp modifier)
    {
        ApplyOperation(modifier.transform.position, modifier.m_settings);
    }

    public void ApplyOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        m_operations.Add(new KeyValuePair<Vector3, TerrainOp.Settings>(pos, modifier));
    }
}

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public string m_interiorEnvironment = "";
    public bool m_hasInterior;
    public bool m_useCustomInteriorTransform;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location loc in s_allLocations)
        {
            float radius = loc.m_noBuildRadiusOverride > 0f ? loc.m_noBuildRadiusOverride : loc.m_exteriorRadius;
            if (Utils.DistanceXZ(loc.transform.position, point) < radius) return loc;
        }
        return null;
    }

    /// <summary>The location placed in the point's zone.</summary>
    public static Location GetZoneLocation(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (Location loc in s_allLocations)
        {
            if (ZoneSystem.GetZone(loc.transform.position) == zone) return loc;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        Location loc = GetLocation(point);
        return loc != null && loc.m_noBuild;
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public bool m_nearBaseOnly = true;
    public bool m_pauseIfNoPlayerInArea = true;
    public Heightmap.Biome m_biome;
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public string m_forceMusic = "";
    public string m_startMessage = "";
    public string m_endMessage = "";
    public float m_duration = 60f;
    public float m_time;
    public Vector3 m_pos;

    public RandomEvent Clone() { return (RandomEvent)MemberwiseClone(); }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private static readonly System.Random s_random = new System.Random();

    public List<RandomEvent> m_events = new List<RandomEvent>();

    public RandomEvent m_randomEvent;
    private string m_forcedEvent;
    private string m_music;

    /// <summary>A few of the game's own events, as placeholders: name and biome; they spawn nothing here.</summary>
    private static readonly KeyValuePair<string, Heightmap.Biome>[] s_vanillaEvents =
    {
        new KeyValuePair<string, Heightmap.Biome>("army_eikthyr", Heightmap.Biome.Meadows),
        new KeyValuePair<string, Heightmap.Biome>("army_theelder", Heightmap.Biome.BlackForest),
        new KeyValuePair<string, Heightmap.Biome>("foresttrolls", Heightmap.Biome.BlackForest),
        new KeyValuePair<string, Heightmap.Biome>("army_bonemass", Heightmap.Biome.Swamp),
        new KeyValuePair<string, Heightmap.Biome>("army_moder", Heightmap.Biome.Mountain),
        new KeyValuePair<string, Heightmap.Biome>("army_goblin", Heightmap.Biome.Plains)
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (KeyValuePair<string, Heightmap.Biome> e in s_vanillaEvents) m_events.Add(new RandomEvent { m_name = e.Key, m_biome = e.Value });
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HaveEvent(string name) { return GetEvent(name) != null; }

    private RandomEvent GetEvent(string name)
    {
        return m_events.Find(e => e.m_name == name);
    }

    /// <summary>Starts the named event at the point (an admin's console command).</summary>
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null) SetRandomEvent(ev.Clone(), pos);
    }

    /// <summary>Starts the forced event, else one enabled random event at random, near a player.</summary>
    public void StartRandomEvent()
    {
        string forced = GetForcedEvent();
        List<RandomEvent> choices = !string.IsNullOrEmpty(forced) ? m_events.FindAll(e => e.m_name == forced) : m_events.FindAll(e => e.m_enabled && e.m_random);
        if (choices.Count == 0) return;
        List<Player> players = Player.GetAllPlayers();
        Vector3 pos = players.Count > 0 ? players[s_random.Next(players.Count)].transform.position : Vector3.zero;
        SetRandomEvent(choices[s_random.Next(choices.Count)].Clone(), pos);
    }

    /// <summary>A frame: the forced event's music plays (the stand-in logs it as it starts and stops); the running event ages.</summary>
    private void Update()
    {
        string forced = GetForcedEvent();
        string music = forced != null ? GetEvent(forced)?.m_forceMusic : null;
        if (string.IsNullOrEmpty(music)) music = null;
        if (music != m_music) UnityEngine.Debug.Log(music == null ? "Music: " + m_music + " stops" : "Music: " + music + " plays (forced event " + forced + ")");
        m_music = music;
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time > m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_randomEvent = ev;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetForcedEvent()
    {
        return m_forcedEvent;
    }
}

public class Localization
{
    private static Localization m_instance;

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    public string GetSelectedLanguage() { return m_language; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public void AddWord(string key, string value) { m_translations[key] = value; }

    /// <summary>Translates the text, then puts the words in its {0}, {1} ... places.</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("{" + i + "}", Localize(words[i]));
        return result;
    }

    /// <summary>Replaces each $token by its translation, $KEY_ and a button by the key bound to it (tokens without one stay as written).</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                string key = text.Substring(i + 1, end - i - 1);
                if (key.Length > 0 && m_translations.TryGetValue(key, out string word)) sb.Append(word);
                else if (key.StartsWith("KEY_", StringComparison.Ordinal) && ZInput.instance != null) sb.Append(ZInput.instance.GetBoundKeyString(key.Substring(4)));
                else sb.Append(text, i, end - i);
                i = end;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public readonly int m_hash;

        public AssetID(int hash) { m_hash = hash; }

        public bool IsValid => m_hash != 0;

        public bool Equals(AssetID other) { return m_hash == other.m_hash; }
        public override bool Equals(object obj) { return obj is AssetID o && Equals(o); }
        public override int GetHashCode() { return m_hash; }
        public static bool operator ==(AssetID a, AssetID b) { return a.Equals(b); }
        public static bool operator !=(AssetID a, AssetID b) { return !a.Equals(b); }
        public override string ToString() { return m_hash.ToString("x8"); }
    }

    /// <summary>A reference to an asset loaded on demand: here the asset is held directly.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private T m_asset;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_assetID = new AssetID(asset != null ? asset.name.GetStableHashCode() : 0);
        }

        public bool IsValid => m_assetID.IsValid;

        public T Asset => m_asset;

        /// <summary>The asset's name.</summary>
        public string name => m_asset != null ? m_asset.name : "";

        public void Load() { }

        public void Release() { }
    }
}

namespace Splatform
{
    /// <summary>A player's id on their platform (who placed a map pin).</summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public readonly string m_id;

        public PlatformUserID(string id) { m_id = id; }

        public bool IsValid => !string.IsNullOrEmpty(m_id);

        public bool Equals(PlatformUserID other) { return m_id == other.m_id; }
        public override bool Equals(object obj) { return obj is PlatformUserID o && Equals(o); }
        public override int GetHashCode() { return m_id != null ? m_id.GetHashCode() : 0; }
        public override string ToString() { return m_id ?? ""; }
    }
}

/// <summary>The rooms dungeons are built from, by name hash.</summary>
public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }

    public static DungeonDB instance;

    public List<RoomData> m_rooms = new List<RoomData>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RoomData GetRoom(int hash)
    {
        foreach (RoomData room in m_rooms)
        {
            if (room.m_prefab.name.GetStableHashCode() == hash) return room;
        }
        return null;
    }
}

/// <summary>Builds a dungeon from rooms inside a location.</summary>
public class DungeonGenerator : MonoBehaviour
{
}

/// <summary>A dungeon room: its size.</summary>
public class Room : MonoBehaviour
{
    public Vector3 m_size = new Vector3(8f, 4f, 8f);
}

/// <summary>A body of water.</summary>
public class WaterVolume : MonoBehaviour
{
    public float m_forceDepth = -1f;
    public Heightmap m_heightmap;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    public MeshRenderer m_waterSurface;
}

/// <summary>An area with an effect on those inside (heat, no monsters, ...).</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        Heat = 1
    }

    public Type m_type;
}

/// <summary>The creatures that spawn in the world.</summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
    }
}

/// <summary>A light that flickers.</summary>
public class LightFlicker : MonoBehaviour
{
}

/// <summary>A light that fades with distance.</summary>
public class LightLod : MonoBehaviour
{
}
