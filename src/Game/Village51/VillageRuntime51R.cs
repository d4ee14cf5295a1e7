using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZaltaVel.Logic;
using LayoutBuilder = ZaltaVel.Settlements.World.LayoutBuilder;
using Settlement = ZaltaVel.Logic.Settlements43.Settlements51R;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using GameObject = UnityEngine.GameObject;
using Transform = UnityEngine.Transform;
using TerrainComp = global::TerrainComp;
using TerrainOp = global::TerrainOp;
using ZNet = global::ZNet;
using Utils = global::Utils;

namespace ZaltaVel.Game.Village51;

/// <summary>The village's runtime side: the layout's floor ops as terrain modifiers and as applied terrain
/// operations, the pieces created as ZDOs, and the installed building designs the village can be built from.</summary>
internal static class VillageRuntime51R
{
    /// <summary>The name the floor ops' children carry in the container.</summary>
    internal const string TerrainChild = "VG_R51Terrain_";

    /// <summary>Once per session: the layout pieces are checked only once.</summary>
    private static bool _prepared;

    internal const int MaxPlanBuildFiles = 500;

    /// <summary>The whole-building source, built on first use.</summary>
    private static Logic.Build.WholeBuildingSource81 _source;

    /// <summary>Adds the layout's floor ops as terrain modifiers under the container; returns how many were added.</summary>
    internal static int AddTerrain(Transform container, string layoutName)
    {
        if (container == null) return 0;
        var b = Layouts47.Layouts47Game.Get(layoutName);
        // Returns 0 for a missing container, an unknown layout or one that is not planned.
        if (b == null || !Settlement.IsPlanned(layoutName)) return 0;
        var n = 0;
        // The layout's ops come first, then the life game's; children are named with a running
        // index from 0.
        foreach (var o in Logic.Build.VillageRealise51R.TerrainOps(b).Concat(Game.Village56.LifeGame56_2.TerrainOps(layoutName)))
        {
            var go = new GameObject(TerrainChild + n++);
            // Local placement: each child sits at the op's X and Z offset from the container, at
            // height 0.
            go.transform.SetParent(container, false);
            go.transform.localPosition = new Vector3(o.X, 0f, o.Z);
            var modifier = go.AddComponent<TerrainModifier>();
            // Levelling modifiers get sort order 0 and paint-only ones 1, so levelling sorts
            // first.
            modifier.m_sortOrder = o.LevelOn ? 0 : 1;
            modifier.m_level = o.LevelOn;
            modifier.m_levelRadius = o.Radius;
            modifier.m_levelOffset = o.Level;
            modifier.m_square = false;
            // Smoothing needs levelling and a smooth radius beyond the level radius: radius 4 with
            // smooth radius 6 smooths; 6 with 4 does not.
            modifier.m_smooth = o.LevelOn && o.SmoothRadius > o.Radius;
            modifier.m_smoothRadius = o.SmoothRadius;
            modifier.m_smoothPower = 3f;
            // A modifier only paints when a tile name is given.
            modifier.m_paintCleared = !string.IsNullOrEmpty(o.Paint);
            modifier.m_paintType = Paint(o.Paint);
            modifier.m_paintRadius = o.PaintRadius;
        }
        return n;
    }

    /// <summary>The floor's tile, by its name.</summary>
    internal static TerrainModifier.PaintType Paint(string p)
    {
        // Names are matched case-sensitively; null, empty and unknown names give Dirt.
        switch (p)
        {
            case "Paved": return TerrainModifier.PaintType.Paved;
            case "Cultivate": return TerrainModifier.PaintType.Cultivate;
            default: return TerrainModifier.PaintType.Dirt;
        }
    }

    /// <summary>Once per session: checks which pieces of the new village layouts can be resolved to prefabs
    /// and logs how many.</summary>
    internal static void PrepareClones()
    {
        if (_prepared) return;
        // Set before the work, so a failed check is not repeated this session.
        _prepared = true;
        var pieces = 0;
        try
        {
            foreach (var village in Settlement.NewLayoutNames())
            {
                var file = Layouts47.Layouts47Game.Get(village);
                if (file == null) continue;
                foreach (var p in file.Pieces)
                    if (LayoutBuilder.ResolveName(p.Prefab) != null) pieces++;
            }
            Plugin.Log.LogInfo("Villages (P-VAMP-51): the town growths' kit parts are ready to build (" + pieces + " pieces checked).");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Villages (P-VAMP-51): the house pieces were not prepared: " + e.Message); }
    }

    /// <summary>PlanBuild's blueprint folders (read from its config file when it exists) and the configured
    /// extra folders.</summary>
    internal static List<string> PlanBuildFolders()
    {
        var exe = Path.GetDirectoryName(BepInEx.Paths.ExecutablePath) ?? "";
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "marcopogo.PlanBuild.cfg");
        // Without a PlanBuild config file both folder values are read from empty text.
        var cfg = File.Exists(file) ? File.ReadAllText(file) : "";
        var folders = Logic.Build.PlanBuild81.Folders(exe,
            Logic.Build.PlanBuild81.CfgValue(cfg, "Save directory"),
            Logic.Build.PlanBuild81.CfgValue(cfg, "Search directory"),
            BepInEx.Paths.ConfigPath);
        // Extra folders are ';'-separated and trimmed; blank entries are skipped and duplicates
        // are not removed.
        foreach (var f in Config81.PlanBuildFolders.Split(';')) if (f.Trim().Length > 0) folders.Add(f.Trim());
        return folders;
    }

    /// <summary>The source of whole buildings: Vikings Village's buildings, game locations by name and, on the
    /// server, the house catalogue's designs. Built on first use.</summary>
    internal static Logic.Build.IBlueprintSource51R Designs()
    {
        if (_source != null) return _source;
        // Only the server lists the house catalogue's designs.
        var server = ZNet.instance == null || ZNet.instance.IsServer();
        var buildings = new InstalledBuildings(server);
        _source = new Logic.Build.WholeBuildingSource81(buildings);
        Plugin.Log.LogInfo("Village buildings (P-VAMP-81): " + buildings.Vv + " Vikings Village buildings"
            + (server ? ", " + buildings.Pb + " PlanBuild files" : "")
            + (buildings.Loc > 0 ? ", " + buildings.Loc + " game locations by name" : "") + ".");
        if (buildings.Vv == 0) Plugin.Log.LogWarning("Village buildings: no Vikings Village buildings found; plots without a PlanBuild building stay empty yards.");
        return _source;
    }

    /// <summary>Discards the cached source and the catalogue's own, so the next use reads them again.</summary>
    internal static void Forget()
    {
        // The next Designs call builds a new source, so every file is read again.
        _source = null;
        Catalogue92.Catalogue92Server.Forget();
    }

    /// <summary>The installed buildings: Vikings Village's .vvb files (templates left out), the game locations
    /// of the runtime lists and of the Dvergr survey, and on the server the house catalogue's designs. Each
    /// building is read and analysed when it is first asked for.</summary>
    private sealed class InstalledBuildings : Logic.Build.IWholeBuildings81
    {
        internal int Vv, Pb, Loc;
        internal const string LocationPath = "location:";
        public int Count => _paths.Count;
        /// <summary>
        /// Keys are compared ordinally, so they are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Logic.Build.BuildingInfo81> _info = new Dictionary<string, Logic.Build.BuildingInfo81>(StringComparer.Ordinal);
        private readonly Dictionary<string, Logic.Layouts47.BlueprintFile47> _files = new Dictionary<string, Logic.Layouts47.BlueprintFile47>(StringComparer.Ordinal);

        internal InstalledBuildings(bool server)
        {
            try
            {
                var dir = Path.GetDirectoryName(Villages41.Vv41.TemplatePath("x"));
                if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "*.vvb"))
                {
                    var name = Logic.Build.Vvb81.NameOf(f);
                    if (!Logic.Build.Vvb81.IsTemplate(name))
                    {
                        _paths[Logic.Build.BuildingSources81.Key("vv", name)] = f;
                        Vv++;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village buildings: Vikings Village's buildings were not listed: " + e.Message); }

            // The game locations of the live runtime lists and the usable buildings of the Dvergr survey.
            try
            {
                // Source order sets precedence: a key already taken by a Vikings Village file is
                // not replaced by a location, and the catalogue only fills keys still free.
                foreach (var key in Logic.Build.RuntimeBuildings96.Keys(Logic.Build.RuntimeBuildings96.LiveLists())
                    .Concat(Logic.Build.DvergrBuildings96.Survey.Where(r => r.Usable).Select(r => Logic.Build.BuildingSources81.Key("loc", r.Name))))
                    if (Logic.Build.BuildingSources81.Split(key, out var m, out var name) && m == "loc"
                        && !_paths.ContainsKey(key)) { _paths[key] = LocationPath + name; Loc++; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village buildings: the game locations of the lists were not listed: " + e.Message); }

            // Only the server lists the house catalogue's designs.
            if (!server) return;
            try
            {
                foreach (var d in Game.Catalogue92.Catalogue92Server.Designs())
                    if (d?.Entry != null && !_paths.ContainsKey(d.Entry.Key))
                        { _paths[d.Entry.Key] = d.Path; Pb++; }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village buildings: the house catalogue's designs were not listed: " + e.Message); }
        }

        /// <summary>
        /// Reads and analyses every building not read yet; buildings that fail are left out. The
        /// keys are copied to a list before reading.
        /// </summary>
        public IEnumerable<Logic.Build.BuildingInfo81> All() => _paths.Keys.ToList().Select(Get).Where(i => i != null);

        public Logic.Build.BuildingInfo81 Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Only a key with no analysis is loaded; a stored null file returns at once without
            // another read.
            if (_info.TryGetValue(key, out var i)) return i;
            Load(key);
            return _info.TryGetValue(key, out i) ? i : null;
        }

        public Logic.Layouts47.BlueprintFile47 Load(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (_files.TryGetValue(key, out var f)) return f;
            Logic.Layouts47.BlueprintFile47 d = null;
            // A location, or a key without a path, is read from the game itself.
            var path = _paths.TryGetValue(key, out var p) ? p : null;
            // A key with no path or with a location path is read from the game when its kind is a
            // runtime kind. Any other key without a path falls through and is stored as null.
            if (path == null || path.StartsWith(LocationPath, StringComparison.Ordinal))
                if (Logic.Build.BuildingSources81.Split(key, out var kkind, out var kname1) && Logic.Build.RuntimeBuildings96.IsRuntime(kkind))
                {
                    try
                    {
                        d = Game.Runtime96.RuntimeBuildings96Game.ReadLocation(kname1);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Village building " + key + " was not read: " + e.Message); d = null; }
                    // Dvergr towers get beds for settlers.
                    if (d != null && kkind == "loc" && Logic.Build.DvergrBeds98.IsTower(kname1))
                    {
                        try
                        {
                            d = Logic.Build.DvergrBeds98.WithBeds(kname1, d, out var bdg);
                            Plugin.Log.LogInfo("Village building " + key + " (Dvergr tower): " + bdg + ".");
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("Village building " + key + ": settler beds not added: " + e.Message); }
                    }
                    // Location buildings are analysed with the marker path in place of a file
                    // path.
                    if (d != null) _info[key] = Logic.Build.BuildingCheck81.Analyse(d, kkind, kname1, LocationPath + kname1);
                    // Without a zone system a failed read is not kept, so it is tried again later.
                    if (d != null || ZoneSystem.instance != null) _files[key] = d;
                    return d;
                }

            // Files: a catalogue design's own copy, else the Vikings Village or blueprint text on disk.
            if (path != null && Logic.Build.BuildingSources81.Split(key, out var kind, out var name))
                try
                {
                    // A catalogue design's own parsed copy is used before the file on disk.
                    var housePiece = kind == "pb" ? Catalogue92.Catalogue92Server.Find(key) : null;
                    if (housePiece?.File != null) d = housePiece.File;
                    else
                    {
                        var text = System.IO.File.ReadAllText(path);
                        d = kind == "vv" ? Logic.Build.Vvb81.Read(text)
                            : Logic.Layouts47.Blueprint47.Read(text, Logic.Layouts47.Blueprint47.FormatOf(path).GetValueOrDefault());
                    }
                    if (d != null) _info[key] = Logic.Build.BuildingCheck81.Analyse(d, kind, name, path);
                } catch (Exception e) { Plugin.Log.LogWarning("Village building " + key + " was not read: " + e.Message); d = null; }
            // Failures are stored as null, so each file is read at most once until Forget drops
            // the whole source.
            _files[key] = d; return d;
        }
    }

    /// <summary>Creates one piece as a bare ZDO, without instantiating its prefab.</summary>
    internal static bool CreatePiece(string prefab, bool hardened, Vector3 pos, Quaternion rot)
    {
        // Returns false without a ZDO manager or scene, for an empty name, or when the name
        // resolves to no prefab.
        if (ZDOMan.instance == null || ZNetScene.instance == null || string.IsNullOrEmpty(prefab)) return false;
        var name = hardened ? LayoutBuilder.ResolveName(prefab) : prefab;
        if (name == null) return false;
        var src = ZNetScene.instance.GetPrefab(name);
        if (src == null) return false;
        // The ZDO carries the stable hash of the resolved name, so the scene creates that prefab
        // when the ZDO comes in range.
        var hash = name.GetStableHashCode();
        var netView = src.GetComponent<ZNetView>();
        var zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
        // Flags are copied from the prefab's network view; a prefab without one is treated as
        // persistent with the default type.
        zdo.Persistent = netView == null || netView.m_persistent;
        zdo.Type = netView != null ? netView.m_type : ZDO.ObjectType.Default;
        zdo.Distant = netView != null && netView.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(rot);
        // Pieces that should not collapse are marked on their ZDO.
        if (Logic.Build.Support72.WritesNoCollapse(src.GetComponent<WearNTear>() != null)) zdo.Set("vg_l45_nosupport", true);
        return true;
    }

    /// <summary>World rotation of a piece whose layout rotation is relative to the origin's yaw.</summary>
    internal static Quaternion Rot(Logic.Layouts47.Q47 q, float originYaw) =>
        Quaternion.Euler(0f, originYaw, 0f) * new Quaternion(q.X, q.Y, q.Z, q.W);

    /// <summary>World position of a local offset from the layout origin.</summary>
    internal static Vector3 World(Vector3 origin, float originYaw, float x, float y, float z)
    {
        Logic.Build.VillageRealise51R.ToWorld(origin.x, origin.z, originYaw, x, z, out var wx, out var wz);
        // Only X and Z are turned by the origin's yaw; the height is the origin's plus the local
        // Y.
        return new Vector3(wx, origin.y + y, wz);
    }

    /// <summary>Applies the town's floor ops sent by the server to the local terrain and reports back how many
    /// were applied.</summary>
    internal static void OnTownTerrain(long sender, ZPackage pkg)
    {
        var uid = pkg.ReadZDOID();
        var n = pkg.ReadInt();
        var applied = 0;
        // At most 5000 ops are read. Field order per op is x, z, y, radius, level, smooth radius,
        // paint, paint radius.
        for (var i = 0; i < n && i < 5000; i++)
        {
            var x = pkg.ReadSingle(); var z = pkg.ReadSingle(); var y = pkg.ReadSingle();
            var radius = pkg.ReadSingle(); var level = pkg.ReadBool(); var smooth = pkg.ReadSingle();
            var paint = pkg.ReadString(); var paintRadius = pkg.ReadSingle();
            if (ApplyTerrain(new Vector3(x, y, z), radius, level, smooth, paint, paintRadius)) applied++;
        }
        // The reply carries the uid and the number applied; ops where no terrain compiler was
        // found are not counted.
        VgNet.ToServer("VG_R51TownTerrainDone", VgNet.Pkg(uid, applied));
    }

    internal static bool ApplyTerrain(Vector3 at, float radius, bool level, float smooth, string paint, float paintRadius)
    {
        // A temporary op object carries the settings to the terrain compiler and is destroyed afterwards.
        GameObject host = null;
        try
        {
            var comp = TerrainComp.FindTerrainCompiler(at);
            // No terrain compiler at that spot means the op is not applied and counts as failed.
            if (comp == null) return false;
            host = new GameObject("VG_R51Terrain_op");
            host.SetActive(false); // AddComponent does not fire Awake
            host.transform.position = at;
            var op = host.AddComponent<TerrainOp>();
            var s = op.m_settings;
            // The level height comes from the op's position, so no offset is added.
            s.m_level = level; s.m_levelRadius = radius; s.m_levelOffset = 0f;
            s.m_square = false;
            s.m_smooth = level && smooth > radius; s.m_smoothRadius = smooth; s.m_smoothPower = 3f;
            s.m_raise = false;
            s.m_paintCleared = !string.IsNullOrEmpty(paint); s.m_paintType = Paint(paint); s.m_paintRadius = paintRadius;
            comp.ApplyOperation(op);
            return true;
        }
        catch (Exception e) { Plugin.Log.LogDebug("Town terrain op not applied: " + e.Message); return false; }
        finally { if (host != null) UnityEngine.Object.Destroy(host); }
    }
}
