using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Terrain52;
using ZaltaVel.Logic;
using static ZaltaVel.Logic.Brushes76;

namespace ZaltaVel.Game.Brush76
{
    // P-VAMP-76: the bigger brushes of Groundwork's hoe and cultivator for admins only. While the terrain lock is on, a listed brush whose radii are bigger than the vanilla size is set back to the vanilla size for a non-admin before TerrainOp.Awake runs. The vanilla sizes are read when the ZNetScene and the ObjectDB come up.
    internal static class Brush76Game
    {
        /// <summary>
        /// Radii per prefab name, using the first reading only, so radii written later are never
        /// taken as vanilla.
        /// </summary>
        private static readonly Dictionary<string, Radii> Vanilla = new Dictionary<string, Radii>(StringComparer.Ordinal);
        /// <summary>
        /// Names of the dig prefabs found on items, passed to IsListed alongside the configured
        /// list.
        /// </summary>
        private static readonly HashSet<string> DigNames = new HashSet<string>(StringComparer.Ordinal);

        internal static ConfigEntry<string> AdminOnlyBrushes;
        /// <summary>
        /// The parsed list is cached and parsed again only when the config string changes.
        /// </summary>
        private static List<string> _list;
        private static string _listFrom;
        private static bool _loggedClamp;

        internal static bool PatchReady;

        internal static void Bind(ConfigFile cfg)
        {
            AdminOnlyBrushes = cfg.Bind("TerrainTools", "AdminOnlyBrushes", Brushes76.DefaultAdminOnlyBrushes,
                new ConfigDescription("P-VAMP-76: Groundwork's bigger brushes are for admins only while AdminOnly is on (names, comma separated: the hoe and cultivator pieces of Groundwork.yml, and terrainDig = the pickaxes' dig). A non-admin's hoe, cultivator or pickaxe still works, at the vanilla size. The server decides who is an admin (its admin list). An empty list = no block.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static List<string> List()
        {
            // Before Bind runs, the default list is used.
            string value = AdminOnlyBrushes?.Value ?? Brushes76.DefaultAdminOnlyBrushes;
            if (_list == null || _listFrom != value) { _list = TerrainTools52.ParseList(value); _listFrom = value; }
            return _list;
        }

        internal static Radii Read(TerrainOp.Settings s)
        {
            return new Radii(s.m_levelRadius, s.m_raiseRadius, s.m_smoothRadius, s.m_paintRadius);
        }

        private static void Write(TerrainOp.Settings s, Radii r)
        {
            s.m_levelRadius = r.Level;
            s.m_raiseRadius = r.Raise;
            s.m_smoothRadius = r.Smooth;
            s.m_paintRadius = r.Paint;
        }

        private static void Remember(GameObject prefab)
        {
            if (prefab == null) return;
            TerrainOp op = prefab.GetComponent<TerrainOp>();
            // Keeping the first reading means a later Awake cannot record radii that Check has
            // already set back.
            if (op == null || op.m_settings == null || Vanilla.ContainsKey(prefab.name)) return;
            Vanilla[prefab.name] = Read(op.m_settings);
        }

        /// <summary>The hoe, the cultivator or another brush prefab the list names, when the world comes up; the radii as Groundwork planted them, before anything can write them.</summary>
        internal static void RememberVanilla(ZNetScene zs)
        {
            if (zs == null) return;
            // terrainDig is skipped here because the dig prefabs are taken from the items in
            // RememberDig.
            foreach (string brush in Brushes76.GroundworkBrushes) if (brush != "terrainDig") Remember(zs.GetPrefab(brush));
            foreach (string brush in List()) if (brush != "terrainDig") Remember(zs.GetPrefab(brush));
            // ObjectDB may not be up yet; RememberDig then returns and runs again from the
            // ObjectDB.Awake patch.
            RememberDig(ObjectDB.instance);
        }

        /// <summary>Every pickaxe spawns its dig when it digs; the radius it was planted with, before anything can write it.</summary>
        internal static void RememberDig(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            foreach (GameObject item in db.m_items)
            {
                // An item without an ItemDrop, shared data or spawn-on-hit prefab yields null and
                // is skipped.
                GameObject dig = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_spawnOnHitTerrain : null;
                if (dig == null) continue;
                DigNames.Add(dig.name);
                Remember(dig);
            }
        }

        private static string PrefabName(GameObject go)
        {
            string name = go != null ? go.name : "";
            // Instance names carry "(Clone)". Example: "Hoe(Clone)" becomes "Hoe"; anything after
            // the suffix is dropped as well.
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
        }

        /// <summary>Puts a bigger brush than the vanilla size back for a non-admin; whether it was set back.</summary>
        internal static bool Check(TerrainOp op)
        {
            if (op == null || op.m_settings == null) return false;
            // With the lock off, no brush is set back for anyone.
            if (!TerrainLock52Game.LockOn) return false;
            string name = PrefabName(op.gameObject);
            if (!Brushes76.IsListed(name, List(), DigNames)) return false;
            // A brush with no vanilla reading is left as it is.
            if (!Vanilla.TryGetValue(name, out Radii planted)) return false;
            Radii asked = Read(op.m_settings);
            if (!Brushes76.Bigger(asked, planted)) return false;
            // The admin check comes last, so it runs only for a listed brush that is actually
            // oversized.
            if (TerrainLock52Game.MayUse("$vg_l76_big_brush")) return false;
            Write(op.m_settings, Brushes76.Clamp(asked, planted));
            try
            {
                TerrainOp other;
                // The settings that ObjectDB holds under the same name are also set back when they
                // are a different object and bigger. A failure here is ignored because the
                // instance is already set back.
                if (ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(name, out other) && other != null && other.m_settings != null && !ReferenceEquals(other.m_settings, op.m_settings) && Brushes76.Bigger(Read(other.m_settings), planted))
                    Write(other.m_settings, Brushes76.Clamp(Read(other.m_settings), planted));
            }
            catch { }
            // The static flag limits this to one log line per session.
            if (!_loggedClamp) { _loggedClamp = true; Plugin.Log.LogInfo("P-VAMP-76: a bigger brush (" + name + ": " + asked + ") was set back to the vanilla size (" + planted + ") for a non-admin."); }
            return true;
        }

        internal static bool GroundworkInstalled
        {
            // Returns false when the chainloader cannot be read.
            get { try { return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("sighsorry.Groundwork"); } catch { return false; } }
        }

        /// <summary>One line about the installation, for the log and the health report.</summary>
        internal static void ReportHealth()
        {
            try
            {
                string line = Brushes76.HealthLine(GroundworkInstalled, TerrainLock52Game.LockOn, List(), PatchReady, Vanilla.Count);
                Game.Health.HealthHooks.Report("partner", line);
                // A warning also goes to the log, in addition to the health report.
                if (line.StartsWith("WARNING", StringComparison.Ordinal)) Plugin.Log.LogWarning(line);
            }
            catch (Exception e)
            {
                Game.Health.HealthHooks.Report("partner", "Groundwork bigger brushes (P-VAMP-76): check failed (" + e.GetBaseException().Message + ")");
            }
        }
    }

    // Fires when the ZNetScene comes up; the radii are still Groundwork's own then. Priority first.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class BrushVanillaPatch76
    {
        /// <summary>
        /// Running first among the postfixes reads the radii before other postfixes can change
        /// them.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ZNetScene __instance)
        {
            try { Brush76Game.RememberVanilla(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-76: reading the vanilla brush sizes failed: " + e.GetBaseException().Message); }
        }
    }

    // Every dig prefab the pickaxes spawn, read when the ObjectDB comes up.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class BrushDigPatch76
    {
        [HarmonyPriority(Priority.First)]
        private static void Postfix(ObjectDB __instance)
        {
            try { Brush76Game.RememberDig(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-76: reading the pickaxe dig sizes failed: " + e.GetBaseException().Message); }
        }
    }

    // The radii, checked before the brush applies them; priority last, after Groundwork.
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class BrushSizePatch76
    {
        private static bool Prepare()
        {
            // Harmony calls Prepare while patching this class; the flag tells the health line that
            // the patch was taken up.
            Brush76Game.PatchReady = true;
            return true;
        }

        /// <summary>
        /// Last priority, after Groundwork, so its prefix has set the radii before they are
        /// checked.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("sighsorry.Groundwork")]
        private static void Prefix(TerrainOp __instance)
        {
            // Failures are swallowed so TerrainOp.Awake always runs; the result of Check is not
            // needed here.
            try { Brush76Game.Check(__instance); } catch { }
        }
    }
}
