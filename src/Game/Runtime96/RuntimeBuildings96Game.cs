/*
 * Checks the buildings named in the live lists against the collapse model, reading each one either
 * from a village design or from the game's zone location prefab. Start launches the CheckAll
 * coroutine on the plugin object, which handles one key per frame. For each key, Check loads the
 * building, AddRows teaches RuntimeRows96 the bounds and support data of each piece type, and
 * RuntimeBuildings96.Check produces the result, which is stored in RuntimeChecks96.Current and
 * logged. Location reads are cached in Locations, with their strip notes in LocationNotes, until
 * Reset, which also clears the running and lists-changed flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Village51;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Runtime96;

internal static class RuntimeBuildings96Game
{
    /// <summary>
    /// Location reads by name, null results included, so a missing or failed location is not read
    /// again until Reset; filled only while a ZoneSystem exists.
    /// </summary>
    private static readonly Dictionary<string, BlueprintFile47> Locations = new Dictionary<string, BlueprintFile47>(StringComparer.Ordinal);

    /// <summary>
    /// Strip summary text per location name, appended to the log line of any key whose name part
    /// matches.
    /// </summary>
    private static readonly Dictionary<string, string> LocationNotes = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// True while a CheckAll coroutine is active; Start does nothing while it is set.
    /// </summary>
    private static bool _running;

    /// <summary>
    /// Set by ListsChanged and cleared when a pass starts, so changes made during a pass still mark
    /// another only-new pass.
    /// </summary>
    private static bool _listsChanged;

    /// <summary>
    /// Adds the runner to the plugin's game object only if it has none, so repeated calls do not
    /// stack runners.
    /// </summary>
    internal static void Install()
    {
        Plugin instance = Plugin.Instance;
        if (!(instance == null))
        {
            if (instance.gameObject.GetComponent<RuntimeBuildings96Runner>() == null)
            {
                instance.gameObject.AddComponent<RuntimeBuildings96Runner>();
            }
        }
    }

    internal static void ListsChanged()
    {
        _listsChanged = true;
    }

    internal static void Reset()
    {
        RuntimeChecks96.Current = new RuntimeChecks96();
        Locations.Clear();
        LocationNotes.Clear();
        _running = false;
        _listsChanged = false;
    }

    /// <summary>
    /// Pairs each live list key with its SourceWords text.
    /// </summary>
    internal static List<KeyValuePair<string, string>> PhotoRows()
    {
        return (from k in RuntimeBuildings96.Keys(RuntimeBuildings96.LiveLists())
            select new KeyValuePair<string, string>(k, SourceWords(k))).ToList();
    }

    /// <summary>
    /// The source label of the key, followed by a fixed note that the building is read by name.
    /// </summary>
    internal static string SourceWords(string key)
    {
        BuildingSources81.Split(key, out var source, out _);
        return BuildingSources81.Label(source) + ", read by name in the game";
    }

    internal static BlueprintFile47 Load(string key)
    {
        // Keys that do not split, or whose source is not a runtime source, yield null.
        if (!BuildingSources81.Split(key, out var source, out var name) || !RuntimeBuildings96.IsRuntime(source))
        {
            return null;
        }
        // vv keys try the village design first; a missing or empty design falls back to a location
        // of the same name.
        if (source == "vv")
        {
            BlueprintFile47 blueprintFile = VillageRuntime51R.Designs().Load(BuildingSources81.Key(source, name));
            if (blueprintFile != null && blueprintFile.Pieces.Count > 0)
            {
                return blueprintFile;
            }
        }
        return ReadLocation(name);
    }

    internal static BlueprintFile47 ReadLocation(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // A cached null counts as a hit too, which is why TryGetValue rather than a null check
        // decides it.
        if (Locations.TryGetValue(name, out var cached))
        {
            return cached;
        }
        BlueprintFile47 blueprintFile = null;
        ZoneSystem instance = ZoneSystem.instance;
        // An exact ordinal match is tried first, then a case-insensitive one; in both, the first
        // match in m_locations wins.
        ZoneSystem.ZoneLocation zoneLocation = instance?.m_locations?.FirstOrDefault((ZoneSystem.ZoneLocation l) => l != null && string.Equals(LocNames101.Of(l), name, StringComparison.Ordinal));
        if (zoneLocation == null)
        {
            zoneLocation = instance?.m_locations?.FirstOrDefault((ZoneSystem.ZoneLocation l) => l != null && string.Equals(LocNames101.Of(l), name, StringComparison.OrdinalIgnoreCase));
        }

        // Without a ZNetScene nothing is read, and null is cached if a ZoneSystem exists.
        if (zoneLocation != null && ZNetScene.instance != null)
        {
            try
            {
                // The asset is loaded for the read and released in finally, even when reading
                // throws.
                zoneLocation.m_prefab.Load();
                GameObject asset = zoneLocation.m_prefab.Asset;
                if (asset != null)
                {
                    LocationStrip96 locationStrip = new LocationStrip96();
                    blueprintFile = RuntimeBuildings96.FromLocation(name, Objects(asset), locationStrip);
                    // For known Dvergr buildings, pieces that LeftOut selects are removed and
                    // counted: 40 pieces with 6 left out give DvergrLoot 6 and Kept 34.
                    if (DvergrBuildings96.Find(name) != null)
                    {
                        int before = blueprintFile.Pieces.Count;
                        blueprintFile.Pieces.RemoveAll((BlueprintPiece47 p) => DvergrBuildings96.LeftOut(p.Name));
                        locationStrip.DvergrLoot = before - blueprintFile.Pieces.Count;
                        locationStrip.Kept = blueprintFile.Pieces.Count;
                    }
                    LocationNotes[name] = locationStrip.Text();
                    // Each distinct piece name goes to AddRow once; a name with no prefab gives
                    // null, which AddRow rejects.
                    foreach (string pieceName in blueprintFile.Pieces.Select((BlueprintPiece47 p) => p.Name).Distinct())
                    {
                        AddRow(ZNetScene.instance.GetPrefab(pieceName));
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Runtime buildings: location " + name + " was not read: " + ex.Message);
                // A failed read yields null, which is cached like a missing location.
                blueprintFile = null;
            }
            finally
            {
                try
                {
                    zoneLocation.m_prefab.Release();
                }
                catch
                {
                }
            }
        }

        if (instance != null)
        {
            Locations[name] = blueprintFile;
        }
        return blueprintFile;
    }

    /// <summary>
    /// Collects every networked child of a location prefab with position, rotation and scale
    /// relative to the root; the root's own view is skipped.
    /// </summary>
    private static IEnumerable<LocationObject96> Objects(GameObject root)
    {
        Transform transform = root.transform;
        Quaternion toRootRot = Quaternion.Inverse(transform.rotation);
        // Child scales are divided by the root's x scale, and a near-zero root scale is replaced
        // by 1: a root of 2 and a child of 4 give Scale 2.
        float rootScale = ((Mathf.Abs(transform.lossyScale.x) > 1E-05f) ? transform.lossyScale.x : 1f);
        List<LocationObject96> objects = new List<LocationObject96>();
        foreach (ZNetView view in root.GetComponentsInChildren<ZNetView>(includeInactive: true))
        {
            if (view == null || view.gameObject == root)
            {
                continue;
            }
            GameObject gameObject = view.gameObject;
            Transform childTransform = gameObject.transform;
            bool nested = false;
            bool active = gameObject.activeSelf;
            // Walks up to the root: any inactive ancestor makes the object count as inactive, and
            // any ancestor with a ZNetView marks it nested.
            for (Transform parent = childTransform.parent; (parent != null) && (parent != transform); parent = parent.parent)
            {
                if (!parent.gameObject.activeSelf)
                {
                    active = false;
                }
                if (parent.GetComponent<ZNetView>() != null)
                {
                    nested = true;
                }
            }
            Vector3 localPos = transform.InverseTransformPoint(childTransform.position);
            // Rotation in root space is the inverse root rotation times the child's world
            // rotation.
            Quaternion localRot = toRootRot * childTransform.rotation;
            string prefabName = Utils.GetPrefabName(gameObject);
            // Spawner and GroundChanger also look in inactive children. Known checks the scene for
            // the name from Utils.GetPrefabName, while Name keeps the raw object name.
            objects.Add(new LocationObject96
            {
                Name = gameObject.name,
                X = localPos.x,
                Y = localPos.y,
                Z = localPos.z,
                Rot = new Q47(localRot.x, localRot.y, localRot.z, localRot.w),
                Scale = childTransform.lossyScale.x / rootScale,
                Networked = true,
                Nested = nested,
                Active = active,
                Creature = gameObject.GetComponent<Character>() != null,
                Spawner = gameObject.GetComponentInChildren<CreatureSpawner>(includeInactive: true) != null || gameObject.GetComponentInChildren<SpawnArea>(includeInactive: true) != null || gameObject.GetComponentInChildren<LootSpawner>(includeInactive: true) != null,
                GroundChanger = gameObject.GetComponentInChildren<TerrainModifier>(includeInactive: true) != null || gameObject.GetComponentInChildren<TerrainOp>(includeInactive: true) != null,
                Known = (ZNetScene.instance != null) && ZNetScene.instance.GetPrefab(prefabName) != null
            });
        }
        return objects;
    }

    /// <summary>
    /// Teaches RuntimeRows96 a piece type: a box in prefab space built from its solid colliders,
    /// plus material and support flags when it has WearNTear. It returns false for null, for names
    /// Collapse93 already knows and for prefabs with no usable collider; otherwise it returns
    /// whatever RuntimeRows96.Add returns.
    /// </summary>
    internal static bool AddRow(GameObject prefab)
    {
        if (prefab == null || Logic.Build.Collapse93.Known(prefab.name))
        {
            return false;
        }
        Transform transform = prefab.transform;
        bool found = false;
        Vector3 min = Vector3.zero;
        Vector3 max = Vector3.zero;
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(includeInactive: true))
        {
            // Triggers and colliders under a Rigidbody are left out, so only fixed solid shapes
            // size the box.
            if (collider != null && !collider.isTrigger && !(collider.GetComponentInParent<Rigidbody>() != null) && LocalBounds(collider, out var b))
            {
                // The three low bits of j pick min or max per axis: j = 5 (binary 101) gives max
                // x, min y, max z. All 8 corners are moved into prefab space and folded into min
                // and max.
                for (int j = 0; j < 8; j++)
                {
                    Vector3 localCorner = new Vector3(((j & 1) == 0) ? b.min.x : b.max.x, ((j & 2) == 0) ? b.min.y : b.max.y, ((j & 4) == 0) ? b.min.z : b.max.z);
                    Vector3 corner = transform.InverseTransformPoint(collider.transform.TransformPoint(localCorner));
                    if (!found)
                    {
                        // The first corner seeds both min and max, so the zero start values never
                        // enter the box.
                        min = (max = corner);
                        found = true;
                        continue;
                    }
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }
            }
        }
        if (!found)
        {
            return false;
        }
        WearNTear wearNTear = prefab.GetComponent<WearNTear>();
        if (wearNTear == null)
        {
            // A prefab without WearNTear is stored as static, with no material and without needing
            // or giving support.
            return RuntimeRows96.Add(prefab.name, null, needs: false, gives: false, isStatic: true, min.x, min.y, min.z, max.x, max.y, max.z);
        }
        return RuntimeRows96.Add(prefab.name, wearNTear.m_materialType.ToString(), wearNTear.m_noSupportWear, wearNTear.m_supports, isStatic: false, min.x, min.y, min.z, max.x, max.y, max.z);
    }

    /// <summary>
    /// Collider bounds in the collider's own space; unsupported collider types and mesh colliders
    /// without a mesh return false and are skipped.
    /// </summary>
    private static bool LocalBounds(Collider c, out Bounds b)
    {
        Vector3 size;
        switch (c)
        {
        default:
            b = default(Bounds);
            return false;
        case BoxCollider boxCollider:
            b = new Bounds(boxCollider.center, boxCollider.size);
            return true;
        case SphereCollider sphereCollider:
            b = new Bounds(sphereCollider.center, Vector3.one * sphereCollider.radius * 2f);
            return true;
        case CapsuleCollider capsuleCollider:
            size = Vector3.one * capsuleCollider.radius * 2f;
            // A capsule is its diameter across and its height along its axis, never less than the
            // diameter, with direction clamped to 0..2: radius 0.5, height 3 and direction 1 give
            // a size of (1, 3, 1).
            size[Mathf.Clamp(capsuleCollider.direction, 0, 2)] = Mathf.Max(capsuleCollider.height, capsuleCollider.radius * 2f);
            b = new Bounds(capsuleCollider.center, size);
            return true;
        case MeshCollider meshCollider:
            if (meshCollider.sharedMesh != null)
            {
                b = meshCollider.sharedMesh.bounds;
                return true;
            }
            b = default(Bounds);
            return false;
        }
    }

    /// <summary>
    /// Works like the loop in ReadLocation, but skips empty names and names Collapse93 already
    /// knows, and it also covers village designs because Check passes in whatever Load returned.
    /// </summary>
    private static void AddRows(BlueprintFile47 bp)
    {
        if (bp == null || ZNetScene.instance == null)
        {
            return;
        }
        foreach (string pieceName in bp.Pieces.Select((BlueprintPiece47 p) => p.Name).Where((string n) => !string.IsNullOrEmpty(n)).Distinct())
        {
            if (!Logic.Build.Collapse93.Known(pieceName))
            {
                AddRow(ZNetScene.instance.GetPrefab(pieceName));
            }
        }
    }

    /// <summary>
    /// Rows are added before RuntimeBuildings96.Check runs with the current materials; a null bp
    /// from Load is passed on as is.
    /// </summary>
    internal static RuntimeCheck96 Check(string key)
    {
        BlueprintFile47 bp = Load(key);
        AddRows(bp);
        return RuntimeBuildings96.Check(key, bp, CollapseMaterials93.Current);
    }

    /// <summary>
    /// True only on the server with a scene, a zone system and at least one location.
    /// </summary>
    internal static bool Ready()
    {
        ZNet instance = ZNet.instance;
        if (instance != null && instance.IsServer() && ZNetScene.instance != null && ZoneSystem.instance != null && ZoneSystem.instance.m_locations != null)
        {
            return ZoneSystem.instance.m_locations.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Clearing the lists flag as the pass begins means any later ListsChanged call marks a further
    /// pass.
    /// </summary>
    internal static void Start(bool onlyNew)
    {
        if (!_running && !(Plugin.Instance == null))
        {
            _running = true;
            _listsChanged = false;
            ((MonoBehaviour)Plugin.Instance).StartCoroutine(CheckAll(onlyNew));
        }
    }

    internal static bool ListsDirty => _listsChanged;

    /// <summary>
    /// Handles one key per frame by yielding null after each, and checks Ready before every key.
    /// </summary>
    private static IEnumerator CheckAll(bool onlyNew)
    {
        List<string> keys = RuntimeBuildings96.Keys(RuntimeBuildings96.LiveLists());
        RuntimeChecks96 checks = RuntimeChecks96.Current;
        int done = 0;
        float started = Time.realtimeSinceStartup;
        foreach (string key in keys)
        {
            // Losing readiness ends the pass early, without setting Done.
            if (!Ready())
            {
                _running = false;
                yield break;
            }
            // An only-new pass skips keys that already have a result.
            if (onlyNew && checks.Get(key) != null)
            {
                continue;
            }
            RuntimeCheck96 check;
            try
            {
                check = Check(key);
            }
            catch (Exception ex)
            {
                // An exception becomes a Found = false result for the key, so the pass goes on.
                check = new RuntimeCheck96
                {
                    Key = key,
                    Found = false
                };
                Plugin.Log.LogWarning("Runtime buildings: " + key + " was not checked: " + ex.Message);
            }
            checks.Set(check);
            done++;
            BuildingSources81.Split(key, out var source, out var name);
            // The note lookup uses only the name part of the key, whatever its source.
            string locationNote = (LocationNotes.TryGetValue(name, out var note) ? (" (location: " + note + ")") : "");
            Plugin.Log.LogInfo("Runtime buildings (P-VAMP-98): " + check.LogLine() + locationNote + ".");
            // Buildings that collapse are also reported to the health catalogue.
            if (check.Collapses)
            {
                HealthHooks.Report("catalogue", "Runtime building " + check.Line() + ".");
            }
            yield return null;
        }
        checks.Done = true;
        _running = false;
        // An only-new pass that checked nothing ends without a summary.
        if (done == 0 && onlyNew)
        {
            yield break;
        }
        string summary = checks.Summary(null);
        Plugin.Log.LogInfo(summary + " (" + done + " now, " + (Time.realtimeSinceStartup - started).ToString("0.0") + " s; " + RuntimeRows96.Count + " piece types the model learned from the game; materials: " + CollapseMaterials93.Current.Source + ")");
        HealthHooks.Report("catalogue", summary);
    }
}
