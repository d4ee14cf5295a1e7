/*
 * Registers a mountain location whose prefab carries two built halves: the gate from the
 * nidavellir-gate layout, and the city from every layout in CityLayouts100.Names. Register runs
 * once: it reads the inside weathers, copies a door pair from a game location into an inactive
 * holder, fills the location container, and hands it to Jotunn's ZoneManager. Refill rebuilds the
 * same halves. Fill places layout pieces and decorations, then puts teleport doors at layout
 * markers and links them. The Harmony patches share Zone and GenerationMode: they seat each placed
 * city 4000 m up, choose gate or old town per generation pass, skip the old town's pass when told
 * to, and veto poor gate spots.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Nidavellir100
{
    /*
     * P-VAMP-100: Nidavellir — the Great Gate — the city of the mountain
     *
     * One location, VG_Nidavellir_Gate, a mountain spot next to the Black Forest. On a new
     * world the city generates with it: the Great Gate on the mountain and, high above the
     * world in a zone the players never meet, the city itself with the hall. The gate's doors
     * are copied from Mistlands_DvergrTownEntrance1's door pair; a world without that location
     * gets doors made by Calravia. An old world keeps the P-VAMP-47 town and never sees the
     * gate.
     *
     * The city is cut off from the world (see Logic Nidavellir100.City100); the gate's doors
     * lead in and out, the city's exit leads back to the gate.
     */
    internal static class CityGame100
    {
        /// <summary>
        /// Child names Refill looks up and destroys before rebuilding; CityPlacePatch100 finds the
        /// city half by CityChild to move it.
        /// </summary>
        internal const string GateChild = "VG_Gate100";
        internal const string CityChild = "VG_City100";

        /// <summary>
        /// Set before Register runs, so a second RegisterLocation call does nothing even when the
        /// first one threw.
        /// </summary>
        static bool _registered;
        /// <summary>
        /// _root is the location container Refill rebuilds; _holder is the inactive parent of the
        /// copied doors; _doorOut and _doorIn stay null when no door pair could be copied, and Door
        /// then builds its own trigger.
        /// </summary>
        static GameObject _root, _holder, _doorOut, _doorIn;
        /// <summary>
        /// The registered zone location, read by the generation patches to set the gate's quantity
        /// and to recognise its asset; null means registration did not complete.
        /// </summary>
        internal static ZoneSystem.ZoneLocation Zone;
        /// <summary>
        /// Zeroed at the start of each Fill, so they count only the latest build; placed and
        /// missing pieces and decorations are all counted.
        /// </summary>
        internal static int ScenerPieces, MissingPieces;
        /// <summary>
        /// Defaults that ReadEnvironments overwrites during Register.
        /// </summary>
        internal static string ColdEnv = "Caves";
        internal static string MildEnv = "InfectedMine";
        /// <summary>
        /// Stays OldTown until GateWorldDecide100 decides at the start of a generation pass;
        /// OldTownSkip100 reads it.
        /// </summary>
        internal static CityWorld100 GenerationMode = CityWorld100.OldTown;
        /// <summary>
        /// Height cap in metres that StandOn applies to decorations only, not to layout pieces.
        /// </summary>
        const float DecoMaxHeight = 5f;  // P-VAMP-304: a world fern on the gate's floor was biome-sized

        internal static void RegisterLocation()
        {
            if (_registered) { return; }
            _registered = true;
            // Any exception from Register is logged here and not rethrown, so the rest of the
            // plugin keeps loading without the gate.
            try { Register(); }
            catch (Exception ex) { Plugin.Log.LogError("P-VAMP-100: the Great Gate (VG_Nidavellir_Gate) is not registered: " + ex.Message); }
        }

        static void Register()
        {
            // Both layouts must be loaded; if either is missing, nothing is registered and Zone
            // stays null, which turns every patch below into a pass-through.
            var gate = Layouts47Game.Get("nidavellir-gate");
            var city = Layouts47Game.Get("nidavellir-city");
            if (gate == null || city == null)
            {
                Plugin.Log.LogWarning("P-VAMP-100: the layouts nidavellir-gate / nidavellir-city are not loaded; the Great Gate is not registered (new worlds keep the old Nidavellir town).");
                return;
            }

            // Weathers and door templates must be ready before Fill, because Door clones
            // _doorOut/_doorIn while building.
            ReadEnvironments();
            LoadDoorTemplates();

            // The container's children become the location prefab, so everything Fill adds here
            // ships with every placed gate.
            var root = ZoneManager.Instance.CreateLocationContainer("VG_Nidavellir_Gate");
            _root = root;
            Fill(root.transform);

            // Levelled, paved ground under the gate, done once here.
            var ground = new GameObject("VG_Gate100_ground");
            ground.transform.SetParent(root.transform, false);
            // The modifier sits 1 m toward -z of the gate's centre; it levels a 14 m radius,
            // smooths out to 20 m and paints 13 m paved.
            ground.transform.localPosition = new Vector3(0f, 0f, -1f);
            var tm = ground.AddComponent<TerrainModifier>();
            tm.m_level = true; tm.m_levelRadius = 14f; tm.m_levelOffset = 0f;
            tm.m_square = false; tm.m_smooth = true; tm.m_smoothRadius = 20f; tm.m_smoothPower = 3f;
            tm.m_paintCleared = true; tm.m_paintType = TerrainModifier.PaintType.Paved; tm.m_paintRadius = 13f;

            // Mountain spots only, uniqueness ours (never a coin flip with another location's),
            // in group vg_nidavellir_gate.
            float minD, maxD;
            // Config100.Band supplies the min/max distance range used below and printed in the
            // success log.
            Config100.Band(out minD, out maxD);
            // Quantity 1 is only the starting value; GateWorldDecide100 overwrites m_quantity
            // before each generation pass.
            var cfg = new LocationConfig
            {
                Biome = Heightmap.Biome.Mountain,
                Quantity = 1,
                Group = "vg_nidavellir_gate",
                Priotized = true,
                ExteriorRadius = 16f,
                ClearArea = true,
                RandomRotation = false,
                MinAltitude = 20f,
                MaxAltitude = 1000f,
                MinDistance = minD,
                MaxDistance = maxD,
                MaxTerrainDelta = 20f,
                MinDistanceFromSimilar = 0.01f
            };
            var custom = new CustomLocation(root, false, cfg);
            // Unique placement and an 18 m no-build radius are set on the created objects after
            // construction, since the config above does not carry them.
            if (custom.ZoneLocation != null) { custom.ZoneLocation.m_unique = true; }
            if (custom.Location != null) { custom.Location.m_noBuild = true; custom.Location.m_noBuildRadiusOverride = 18f; }
            ZoneManager.Instance.AddCustomLocation(custom);
            // Kept so the patches can compare asset IDs and set the quantity later.
            Zone = custom.ZoneLocation;

            // Ties the location name to the gate layout followed by every city layout name.
            Layouts47Game.MapLocation("VG_Nidavellir_Gate",
                new[] { "nidavellir-gate" }.Concat(CityLayouts100.Names).ToArray());
            // Refill is handed over for the gate layout and each city layout, so any of them can
            // trigger a rebuild of both halves.
            Layouts47Game.Built("nidavellir-gate", Refill);
            foreach (var name in CityLayouts100.Names)
            {
                Layouts47Game.Built(name, Refill);
            }

            Plugin.Log.LogInfo("P-VAMP-100: the Great Gate VG_Nidavellir_Gate registered (Mountain next to the Black Forest, " + minD.ToString("0") + "-" + maxD.ToString("0") +
                " m, new worlds only; " + ScenerPieces + " scenery pieces, " + MissingPieces + " missing; doors " +
                (_doorOut != null ? "from Mistlands_DvergrTownEntrance1" : "made by Calravia") + "; weather cold '" + ColdEnv + "', mild '" + MildEnv + "').");
        }

        /// <summary>Editor: the file changed, replaces the children.</summary>
        internal static void Refill()
        {
            // Nothing to rebuild when registration never reached the container.
            if (_root == null) { return; }
            var t = _root.transform;
            foreach (var n in new[] { GateChild, CityChild })
            {
                var ch = t.Find(n);
                // DestroyImmediate, not Destroy: Fill creates children with the same names
                // straight away, and a deferred destroy would leave two of each, so a later
                // Find(CityChild) could hit the stale one.
                if (ch != null) { UnityEngine.Object.DestroyImmediate(ch.gameObject); }
            }
            Fill(t);
        }

        static void Fill(Transform rt)
        {
            // Both counters restart here, so a Refill does not add to the previous build's
            // numbers.
            ScenerPieces = MissingPieces = 0;
            // The city half is built at local origin next to the gate; CityPlacePatch100 moves it
            // to its own spot when the location awakes.
            var gateT = new GameObject(GateChild);
            gateT.transform.SetParent(rt, false);
            var cityT = new GameObject(CityChild);
            cityT.transform.SetParent(rt, false);

            var gateLayout = Layouts47Game.Get("nidavellir-gate");
            var cityLayout = Layouts47Game.Get("nidavellir-city");
            Build(gateT.transform, gateLayout);
            foreach (var name in CityLayouts100.Names)
            {
                // The city layout was already fetched above and is reused; other names are looked
                // up. Each loaded layout gets its own child named VG_City100_ plus the layout
                // name.
                var lay = name == "nidavellir-city" ? cityLayout : Layouts47Game.Get(name);
                if (lay == null) { Plugin.Log.LogWarning("P-VAMP-100: the city file " + name + " is not loaded; that part of the city is missing."); continue; }
                var part = new GameObject("VG_City100_" + name);
                part.transform.SetParent(cityT.transform, false);
                Build(part.transform, lay);
            }

            // the gate's outer door goes to the city's hall; the city's gate-door goes the
            // other way; the city's exit leads back to the gate
            var gateMarks = Layouts100.Marks(gateLayout);
            var cityMarks = Layouts100.Marks(cityLayout);
            // Only the gate's outer door uses the outside template; both city doors use the inside
            // one.
            var toCity = Door(gateT.transform, gateMarks, "gate-out", true);
            var fromCity = Door(cityT.transform, cityMarks, "gate-in", false);
            var out2 = Door(cityT.transform, cityMarks, "exit", false);
            // Links: the gate door targets the city's gate-door, and both city doors target the
            // gate door. A door that was not created keeps a null target, and the CityDoor100 tag
            // records which role each one has.
            if (toCity != null) { toCity.m_targetPoint = fromCity; toCity.m_enterText = "$vg_p100_city"; toCity.gameObject.AddComponent<CityDoor100>().Kind = CityDoor100.Out; }
            if (fromCity != null) { fromCity.m_targetPoint = toCity; fromCity.m_enterText = "$vg_p100_place_gate"; fromCity.gameObject.AddComponent<CityDoor100>().Kind = CityDoor100.In; }
            if (out2 != null) { out2.m_targetPoint = toCity; out2.m_enterText = "$vg_p100_place_gate"; out2.gameObject.AddComponent<CityDoor100>().Kind = CityDoor100.Exit; }
            // A missing exit marker is not reported; only the gate-out/gate-in pair is checked.
            if (toCity == null || fromCity == null) { Plugin.Log.LogWarning("P-VAMP-100: the gate's doors are missing (layout markers gate-out / gate-in); nobody can enter the city."); }
        }

        static void Build(Transform parent, LayoutFile47 l)
        {
            // A null layout adds nothing and counts nothing.
            if (l == null) { return; }
            // Missing prefab ids are collected in a set, so each id is warned about once per
            // layout while MissingPieces counts every occurrence.
            var missing = new HashSet<string>();
            foreach (var p in l.Pieces)
            {
                var prefab = PrefabManager.Instance.GetPrefab(p.Prefab);
                if (prefab == null) { MissingPieces++; missing.Add(p.Prefab); continue; }
                var inst = UnityEngine.Object.Instantiate(prefab, parent);
                inst.name = p.Prefab;
                inst.transform.localPosition = new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]);
                inst.transform.localRotation = Quaternion.Euler(p.Rot[0], p.Rot[1], p.Rot[2]);
                // A scale of 1, zero or negative leaves the prefab's own scale; otherwise the
                // prefab's scale is multiplied, e.g. scale 2 on a (1,1,1) prefab gives (2,2,2).
                if (p.Scale != 1f && p.Scale > 0f)
                {
                    inst.transform.localScale = prefab.transform.localScale * p.Scale;
                }
                // Show's result counts as lit, and so does any Light in the children (inactive
                // ones included) or a Fireplace on the root; Scenery receives that combined flag.
                bool lit = ForgeGame100.Show(inst, p.Part);
                PeopleGame100.Scenery(inst, p.Prefab, p.Part, lit
                    || inst.GetComponentInChildren<Light>(true) != null || inst.GetComponent<Fireplace>() != null);
                ForgeGame100.Warm(parent, l.Name, p.Prefab, p.Part, inst.transform.localPosition);
                ScenerPieces++;
            }
            foreach (var m in Layouts100.Decos(l))
            {
                var id = Layouts100.DecoPrefab(m);
                var prefab = PrefabManager.Instance.GetPrefab(id);
                if (prefab == null) { MissingPieces++; missing.Add(id); continue; }
                var inst = UnityEngine.Object.Instantiate(prefab, parent);
                inst.name = id;
                inst.transform.localPosition = new Vector3(m.Pos[0], m.Pos[1], m.Pos[2]);
                // Decorations take only the yaw Rot[1]; pitch and roll are dropped, and a missing
                // or one-element Rot gives yaw 0.
                inst.transform.localRotation = Quaternion.Euler(0f, (m.Rot != null && m.Rot.Length > 1) ? m.Rot[1] : 0f, 0f);
                PeopleGame100.Scenery(inst, id, null, false);
                /*
                 * P-VAMP-304: decorations stand on the layout's own floor line, so nothing
                 * floats or sinks. A decoration taller than DecoMaxHeight is scaled down from
                 * the bottom: it is scenery, not part of the map.
                 */
                StandOn(inst, parent, m.Pos[1]);
                // StandOn runs after Scenery, so its bounds walk sees the instance as Scenery left
                // it.
                ScenerPieces++;
            }
            foreach (var m in missing)
            {
                Plugin.Log.LogWarning("P-VAMP-100: " + l.Name + ": piece '" + m + "' not found, skipped.");
            }
        }

        /*
         * Fits one decoration: its mesh bounds (every mesh of the piece, through the placed
         * transform) set its height, it is scaled down from its bottom if taller than
         * DecoMaxHeight (never up), and it is moved so that its bottom rests on the floor
         * line y — the stored pos[1] of its layout marker.
         */
        static void StandOn(GameObject go, Transform parent, float y)
        {
            // Heights are gathered in the parent's space, the same space as the marker's floor
            // line y.
            float bottom = float.MaxValue, top = float.MinValue;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                if (mesh == null) { continue; }
                var b = mesh.bounds;
                // The three bits of i choose min or max on x, y and z, so the eight values of i
                // cover the eight corners of the mesh's box; each corner is carried into world
                // space and then into parent space.
                for (int i = 0; i < 8; i++)
                {
                    var c = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);
                    float cy = parent.InverseTransformPoint(
                        mf.transform.TransformPoint(c)).y;
                    bottom = Math.Min(bottom, cy);
                    top = Math.Max(top, cy);
                }
            }
            // No mesh with bounds was found, so the decoration is left where it was placed.
            if (bottom == float.MaxValue) { return; }
            float height = top - bottom;
            if (height > DecoMaxHeight)
            {
                // Worked case: y = 2, bottom 1.5, top 11.5 gives height 10 and f = 0.5. The pivot
                // sits at y, so after scaling the bottom moves to 2 + (1.5 - 2) * 0.5 = 1.75.
                float f = DecoMaxHeight / height;
                go.transform.localScale *= f;
                bottom = y + (bottom - y) * f;
                height = DecoMaxHeight;
            }
            // The lift is y - bottom. In the worked case that is 0.25, which puts the bottom on y.
            // An unscaled piece with bottom 1.2 and y 2 moves up 0.8.
            go.transform.localPosition += new Vector3(0f, y - bottom, 0f);
            Plugin.Log.LogInfo("P-VAMP-100: decoration " + go.name + ": " +
                height.ToString("0.0") + " m tall, its bottom stood on " + y.ToString("0.##") + " m.");
        }

        static Teleport Door(Transform parent, Dictionary<string, CityMark100> marks, string key, bool outside)
        {
            // No marker for the key means no door and a null return, which Fill treats as a
            // missing door.
            if (!marks.TryGetValue(key, out var m)) { return null; }
            var tmpl = outside ? _doorOut : _doorIn;
            GameObject d;
            if (tmpl != null)
            {
                // The clone is parented under the built half, so it inherits that half's active
                // state and placement.
                d = UnityEngine.Object.Instantiate(tmpl, parent);
            }
            else
            {
                // The mod's own: an invisible trigger with the game's prompt text.
                d = new GameObject("VG_CityDoor100");
                d.transform.SetParent(parent, false);
                var bc = d.AddComponent<BoxCollider>();
                bc.isTrigger = true;
                // A 3 x 3 m trigger, 0.6 m deep, carrying the game's enter or exit prompt
                // depending on the side.
                bc.size = new Vector3(3f, 3f, 0.6f);
                d.AddComponent<Teleport>().m_hoverText = outside ? "$location_enter" : "$location_exit";
            }
            d.name = "VG_CityDoor100_" + key;
            // Marker position is local to the half, and only the marker's yaw is applied.
            d.transform.localPosition = new Vector3(m.X, m.Y, m.Z);
            d.transform.localRotation = Quaternion.Euler(0f, m.Yaw, 0f);
            // Both branches put the Teleport on the root object: copies come from a Teleport's own
            // GameObject, and the trigger adds one directly.
            return d.GetComponent<Teleport>();
        }

        static void LoadDoorTemplates()
        {
            // Templates are loaded only once per session; a later call keeps whatever the first
            // one found, doors or none.
            if (_holder != null) { return; }
            _holder = new GameObject("VG_City100_templates");
            // An inactive, persistent holder keeps the copied doors dormant and alive across scene
            // loads; clones made from them by Door are parented elsewhere and follow their new
            // parent's state.
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            var zl = ZoneManager.Instance.GetZoneLocation("Mistlands_DvergrTownEntrance1");
            if (zl == null)
            {
                Plugin.Log.LogWarning("P-VAMP-100: Mistlands_DvergrTownEntrance1 not found; the gate's doors are Calravia's own (to be checked in game).");
                return;
            }
            try
            {
                // The location's prefab asset is loaded for the copy and released in the finally
                // block whether or not the copy succeeds.
                zl.m_prefab.Load();
                var asset = zl.m_prefab.Asset;
                if (asset == null) { return; }
                var root = asset.transform;
                Teleport keep = null, keepTo = null;
                foreach (var t in asset.GetComponentsInChildren<Teleport>(true))
                {
                    // Teleports more than 1000 m above the asset's root are skipped, so the kept
                    // door is the lower one, with a set target. That target becomes the partner
                    // copied as _doorIn.
                    if (t == null || root.InverseTransformPoint(t.transform.position).y > 1000f) { continue; }
                    if (t.m_targetPoint == null) { continue; }
                    keep = t; keepTo = t.m_targetPoint; break;
                }
                if (keep == null || keepTo == null)
                {
                    Plugin.Log.LogWarning("P-VAMP-100: Mistlands_DvergrTownEntrance1 has no door pair; the gate's doors are Calravia's own.");
                    return;
                }
                // The lower door becomes the outside template and its partner the inside one,
                // matching Door's outside flag.
                _doorOut = Copy(keep.gameObject);
                _doorIn = Copy(keepTo.gameObject);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("P-VAMP-100: the door copy failed (" + ex.Message + "); the gate's doors are Calravia's own."); }
            finally { try { zl.m_prefab.Release(); } catch { } }
        }

        static GameObject Copy(GameObject src)
        {
            var obj = UnityEngine.Object.Instantiate(src, _holder.transform);
            obj.name = src.name;
            // Each ZNetView component in the copy is removed, so the templates and every door
            // cloned from them carry none.
            foreach (var z in obj.GetComponentsInChildren<ZNetView>(true)) { UnityEngine.Object.DestroyImmediate(z); }
            var tp = obj.GetComponent<Teleport>();
            // The copy's target still points into the source asset; it is cleared so Fill's links
            // are the only ones.
            if (tp != null) { tp.m_targetPoint = null; }
            return obj;
        }

        /*
         * The inside weathers: from the .cfg, else from the game's own locations
         * (MountainCave02 for the cold one, Mistlands_DvergrTownEntrance1 for the mild one),
         * and they fall back to these constants.
         */
        static void ReadEnvironments()
        {
            // Each weather is resolved in order: configured value, then the named location's
            // interior environment, then the constant fallback.
            ColdEnv = Pick(Config100.ColdEnvironment?.Value, "MountainCave02", "Caves");
            MildEnv = Pick(Config100.MildEnvironment?.Value, "Mistlands_DvergrTownEntrance1", "InfectedMine");
        }

        static string Pick(string configured, string location, string fallback)
        {
            // A non-empty config value wins without loading anything.
            if (!string.IsNullOrEmpty(configured)) { return configured; }
            var zl = ZoneManager.Instance.GetZoneLocation(location);
            if (zl == null) { return fallback; }
            try
            {
                zl.m_prefab.Load();
                var loc = zl.m_prefab.Asset != null ? zl.m_prefab.Asset.GetComponent<Location>() : null;
                // A location whose Location component has an empty interior environment falls
                // through to the fallback, just as a missing location or a load error does.
                if (loc != null && !string.IsNullOrEmpty(loc.m_interiorEnvironment)) { return loc.m_interiorEnvironment; }
            }
            catch (Exception d) { Plugin.Log.LogDebug("P-VAMP-100: " + location + "'s inside weather not read: " + d.Message); }
            finally { try { zl.m_prefab.Release(); } catch { } }
            return fallback;
        }

        // cached instance walk (10 s): the paths read this every tick
        internal static bool TryGate(out Vector3 at)
        {
            at = Vector3.zero;
            // _gateCheckedAt starts at -1000, so the first call walks at once; after that, placed
            // locations are rescanned at most every 10 s of real time, and calls in between return
            // the cached answer.
            if (Time.realtimeSinceStartup - _gateCheckedAt > 10f)
            {
                _gateCheckedAt = Time.realtimeSinceStartup;
                // Cleared before the walk, so a gate no longer listed reports false after the next
                // rescan, while _gateAt keeps its old value.
                _gateKnown = false;
                var zs = ZoneSystem.instance;
                if (zs?.m_locationInstances != null)
                {
                    foreach (var li in zs.m_locationInstances.Values)
                    {
                        // The first instance with the gate's name wins; other gates in the table
                        // are not looked at.
                        if (ZaltaVel.Game.HomeTowns60Game.HomeTowns60Game.LocName(li) == "VG_Nidavellir_Gate")
                        {
                            _gateAt = li.m_position;
                            _gateKnown = true;
                            break;
                        }
                    }
                }
            }
            at = _gateAt;
            return _gateKnown;
        }

        internal static void ResetCache()
        {
            // Forces the next TryGate call to rescan, and makes calls before then report no gate.
            _gateCheckedAt = -1000f;
            _gateKnown = false;
        }

        // the city's points, from the gate
        internal static bool TryPoints(Vector3 gate, out Vector3 origin, out Vector3 outside, out Vector3 spawn, out Vector3 hall)
        {
            // Returns true in every case: markers only refine the points, and without them the
            // fixed offsets stand.
            float ox, oz;
            City100.Origin(gate.x, gate.z, out ox, out oz);
            origin = new Vector3(ox, 0f, oz);
            float sx, sy, sz;
            City100.SpawnSpot(ox, oz, out sx, out sy, out sz);
            spawn = new Vector3(sx, sy, sz);
            // Default outside point is 1.5 m up and 4 m toward +z of the gate; the gate-out
            // marker's landing, added to the gate position, replaces it.
            outside = gate + new Vector3(0f, 1.5f, 4f);
            // the city's floor is 4000 m up (see CityPlacePatch100)
            hall = new Vector3(ox, 4100.5f, oz);
            CityMark100 go, res;
            if (Layouts100.Marks(Layouts47Game.Get("nidavellir-gate")).TryGetValue("gate-out", out go))
            {
                go.Landing(out var lx, out var ly, out var lz);
                outside = gate + new Vector3(lx, ly, lz);
            }
            if (Layouts100.Marks(Layouts47Game.Get("nidavellir-city")).TryGetValue("gate-in", out res))
            {
                res.Landing(out var lx, out var ly, out var lz);
                // With a gate-in marker the hall is the marker's landing added to the city origin
                // at height 4000, the floor CityPlacePatch100 sets, e.g. landing y 0.5 gives
                // 4000.5.
                hall = new Vector3(ox + lx, 4000f + ly, oz + lz);
            }
            return true;
        }

        private static bool _gateKnown;
        private static Vector3 _gateAt;
        private static float _gateCheckedAt = -1000f;

        internal static bool TryHomeTown(out Vector3 at)
        {
            // Same as TryGate: the home town counts as the gate's position.
            return TryGate(out at);
        }

        internal static bool TryHomeSpawn(out Vector3 spot)
        {
            spot = Vector3.zero;
            // Fails only when no gate is known, since TryPoints itself does not fail; the spawn is
            // City100's spawn spot for that gate's city origin.
            if (!TryGate(out Vector3 gate) || !TryPoints(gate, out _, out _, out spot, out _)) { return false; }
            return true;
        }

        /// <summary>Whether the world's placed locations hold one of this name.</summary>
        internal static bool InTable(ZoneSystem zs, string name)
        {
            // A missing system or table counts as not placed.
            if (zs?.m_locationInstances == null) { return false; }
            foreach (var li in zs.m_locationInstances.Values)
            {
                if (ZaltaVel.Game.HomeTowns60Game.HomeTowns60Game.LocName(li) == name) { return true; }
            }
            return false;
        }

        /// <summary>A generation pass that places nothing: it writes an empty count.</summary>
        internal static IEnumerator Skip(ZPackage pkg)
        {
            // Writing 0 then rewinding to position 0 leaves the package ready for its reader to
            // get the zero count first.
            pkg.Write(0);
            pkg.SetPos(0);
            yield break;
        }
    }

    /// <summary>A door of the Great Gate's pair.</summary>
    internal sealed class CityDoor100 : MonoBehaviour
    {
        /// <summary>
        /// Role codes set on the door objects by Fill: the gate's outer door, the city's gate-door,
        /// and the city's exit.
        /// </summary>
        internal const int Out = 0, In = 1, Exit = 2;
        public int Kind;        // Out / In / Exit
    }

    /// <summary>
    /// Seats the city of each placed gate at the gate's own city origin, 4000 m up, and tells
    /// the client where the gate is.
    /// </summary>
    [HarmonyPatch(typeof(Location), "Awake")]
    internal static class CityPlacePatch100
    {
        static void Postfix(Location __instance)
        {
            try
            {
                // Runs for every Location awake, and returns early unless the prefab's name is the
                // gate's.
                if (__instance == null || Utils.GetPrefabName(__instance.gameObject) != "VG_Nidavellir_Gate") { return; }
                var gate = __instance.transform.position;
                var city = __instance.transform.Find(CityGame100.CityChild);
                float ox, oz;
                // The origin depends only on the gate's x and z, the same call TryPoints makes, so
                // the city's seat and the hall point agree.
                City100.Origin(gate.x, gate.z, out ox, out oz);
                if (city != null)
                {
                    // The city half is moved in world space to 4000 m up with no rotation,
                    // whatever the gate's own rotation is.
                    city.position = new Vector3(ox, 4000f, oz);
                    city.rotation = Quaternion.identity;
                    CityBuild100.Decorate(city);
                }
                // Reported even when the city child is missing.
                CityClient100.SeenGate(gate);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("P-VAMP-100: the city could not be placed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Decides before each generation pass which Nidavellir the world gets and sets the gate's
    /// quantity from that.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
    internal static class GateWorldDecide100
    {
        static void Prefix(ZoneSystem __instance)
        {
            try
            {
                // If a generation coroutine is already running, the decision made when it started
                // is kept.
                if (__instance.m_generateLocationsCoroutine != null) { return; }
                // Without a registered gate there is no quantity to set, and GenerationMode keeps
                // its value.
                if (CityGame100.Zone == null) { return; }
                // The decision takes the underground setting and whether the old town or the gate
                // is already placed; the gate's quantity then follows from the chosen mode.
                bool old = CityGame100.InTable(__instance, "VG_HomeTown_Nidavellir");
                bool has = CityGame100.InTable(__instance, "VG_Nidavellir_Gate");
                CityGame100.GenerationMode = CityWorlds100.Decide(Config100.UndergroundOn, old, has);
                CityGame100.Zone.m_quantity = CityWorlds100.GateQuantity(CityGame100.GenerationMode);
                // Clears the gate position cache and the site refusal counter, so each pass starts
                // with a fresh lookup and the strictest site rule.
                CityGame100.ResetCache();
                GateSiteGuard100.Reset();
                Plugin.Log.LogInfo("P-VAMP-100: " + (CityGame100.GenerationMode == CityWorld100.Gate
                    ? "this world gets Nidavellir under the mountain (the Great Gate" + (has
                        ? " is placed already)." : " is placed before the old town; the old town only if no spot is found).")
                    : "this world keeps the old Nidavellir town" + (old ? " (an old world)." : " ([Nidavellir] Underground is off).")));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("P-VAMP-100: the world decision failed (" + ex.Message + "); the gate's quantity is unchanged."); }
        }
    }

    /// <summary>
    /// The old town's generation pass is skipped when the gate will exist or already stands:
    /// it ends at once with an empty count, no town is placed.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsTimeSliced", new Type[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) })]
    internal static class OldTownSkip100
    {
        static bool Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location, ZPackage iterationsPkg, ref IEnumerator __result)
        {
            try
            {
                // Only the old town's pass is touched; every other location runs the game's own
                // pass.
                if (location == null || LocNames101.Of(location) != "VG_HomeTown_Nidavellir") { return true; }
                if (!CityWorlds100.SkipOldTown(CityGame100.GenerationMode, CityGame100.InTable(__instance, "VG_Nidavellir_Gate"))) { return true; }
                Plugin.Log.LogInfo("P-VAMP-100: the Great Gate stands; the old Nidavellir town is not placed in this world.");
                // Returning false with this coroutine replaces the game's pass, so the old town is
                // placed nowhere in this world.
                __result = CityGame100.Skip(iterationsPkg);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-100: old town check skipped: " + ex.Message);
                // On error the game's own pass runs, so the old town can still be placed.
                return true;
            }
        }
    }

    /// <summary>
    /// Refuses the gate's candidate spots that its site rule (Logic Nidavellir100.GateSite100)
    /// turns down; the rule is relaxed in stages as refusals pile up, so some gate is placed.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class GateSiteGuard100
    {
        /// <summary>
        /// Refusals counted since the last Reset; the count picks the relax stage passed to the
        /// site rule.
        /// </summary>
        static int _refused;

        internal static void Reset() { _refused = 0; }

        static bool Prefix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, Vector3 p, bool maxGroup, ref bool __result)
        {
            try
            {
                var zone = CityGame100.Zone;
                // Grouped checks and other locations' assets go to the game's own test untouched.
                if (maxGroup || zone == null || !(zone.m_prefab.m_assetID == assetID)) { return true; }
                var wg = WorldGenerator.instance;
                if (wg == null) { return true; }
                // The rule receives the spot, the relax stage, and lookups for biome name and
                // terrain height at any x/z.
                string why = GateSite100.Refusal(p.x, p.z, ZaltaVel.Logic.HomeTowns60.HomeTowns60.RelaxStage(_refused),
                    (float x, float zz) => wg.GetBiome(x, zz, 0.02f, false).ToString(),
                    (float x, float zz) => wg.GetHeight(x, zz));
                // A null reason means the spot passes the rule, and the game's own range check
                // still runs.
                if (why == null) { return true; }
                _refused++;
                // Logged only when the count reaches exactly 3000 or 8000, not on each refusal.
                if (_refused == 3000 || _refused == 8000)
                {
                    Plugin.Log.LogInfo("P-VAMP-100: the Great Gate: " + _refused + " spots refused by its site rule (" + why + "); the rule is relaxed now.");
                }
                // Reporting a location in range makes the game reject this candidate spot and try
                // another.
                __result = true;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("P-VAMP-100 gate site rule skipped: " + ex.Message);
                // On error the game's own check decides, with no refusal counted.
                return true;
            }
        }
    }

}
