/*
 * Finds the demigod plugin's types and members by name through reflection, once, and wraps them so
 * the rest of the mod can read, assign and revoke a player's demigod path with no compile-time
 * reference. Resolve fills the cached Type, PropertyInfo and MethodInfo fields on first use of
 * DemigodType or Loaded. Loaded is true only when setup, revoke and the three name and list
 * properties were all found, and the calls that touch them check it first. The bat form check
 * reads Vampirizm's live controller first and falls back to a flag on the player's ZDO, whose key
 * is looked up once by reflection.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.ClanPaths
{
    /// <summary>
    /// [24] The one place that names NorseDemigods' classes. They are resolved
    /// by full name, once, and used through reflection so the mod loads without
    /// it; clan paths are off if some member is not found.
    /// </summary>
    internal static class NdInterop
    {
        /// <summary>
        /// Fallback key, used when VampireNetwork's own BatFormKey field cannot be read or is
        /// empty.
        /// </summary>
        internal const string VampirizmBatFormKey = "com.igentuman.vampirizm.batform";
        /// <summary>
        /// Set on the first read, so the reflection lookup and its warning happen at most once; the
        /// fallback, once chosen, is cached as well.
        /// </summary>
        private static bool _batKeyResolved;
        private static string _batKey;
        private static bool _resolved;
        private static Type _demigod, _defaults, _cache;
        private static PropertyInfo _defaultsList, _defaultsName, _demigodName, _myDemigod;
        private static MethodInfo _setup, _revoke;

        internal static string BatFormKey
        {
            get
            {
                if (_batKeyResolved) return _batKey;
                _batKeyResolved = true;
                try
                {
                    // Reads a static field by name. A missing field gives null through the ?.
                    // chain and an exception is swallowed; both end in the fallback below.
                    _batKey = AccessTools.Field(typeof(VampireNetwork), "BatFormKey")
                        ?.GetValue(null) as string;
                }
                catch { _batKey = null; }
                if (string.IsNullOrEmpty(_batKey))
                {
                    Plugin.Log.LogWarning(
                        "Vampirizm bat form key unreadable; using the known name.");
                    _batKey = VampirizmBatFormKey;
                }
                return _batKey;
            }
        }

        internal static Type DemigodType
        {
            get { Resolve(); return _demigod; }
        }

        internal static Type CustomUIType
        {
            get { return VgReflect.TypeByName("NorseDemigods.CustomUI"); }
        }

        internal static Type AbilityType
        {
            get { return VgReflect.TypeByName("NorseDemigods.DemigodAbility"); }
        }

        internal static bool Installed
        {
            get { return Chainloader.PluginInfos.ContainsKey("NorseDemigods"); }
        }

        internal static bool Loaded
        {
            get
            {
                Resolve();
                return _setup != null && _revoke != null && _demigodName != null
                    && _defaultsList != null && _defaultsName != null;
            }
        }

        /// <summary>
        /// The body runs at most once per process because _resolved is set before any work: a
        /// failed lookup is not retried. Without the plugin installed every field stays null, which
        /// keeps Loaded false.
        /// </summary>
        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            if (!Installed) return;
            try
            {
                _demigod = VgReflect.TypeByName("NorseDemigods.Demigod");
                _defaults = VgReflect.TypeByName("NorseDemigods.DemigodDefaults");
                _cache = VgReflect.TypeByName("NorseDemigods.Cache");
                // The cache type may be absent; only these two core types are required.
                if (_demigod == null || _defaults == null)
                {
                    Plugin.Log.LogWarning(
                        "NorseDemigods: Demigod types not found; clan paths are off.");
                    return;
                }
                _defaultsList = AccessTools.Property(_demigod, "DemigodDefaults");
                _demigodName = AccessTools.Property(_demigod, "DemigodName");
                _defaultsName = AccessTools.Property(_defaults, "Name");
                _setup = SetupTarget();
                // Matched by the exact parameter list (Player, bool), the shape Revoke invokes it
                // with.
                _revoke = AccessTools.Method(_demigod, "RevokeDemigod",
                    new[] { typeof(Player), typeof(bool) });
                _myDemigod = _cache != null
                    ? AccessTools.Property(_cache, "MyDemigod") : null;
                if (!Loaded)
                    Plugin.Log.LogWarning(
                        "NorseDemigods: some members were not found (setup "
                        + (_setup != null) + ", revoke " + (_revoke != null)
                        + "); clan paths are off.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("NorseDemigods interop failed: " + e.Message);
                // Clearing the setup method forces Loaded to false after a partial resolve, so
                // callers do not invoke half-found members.
                _setup = null;
            }
        }

        /// <summary>
        /// Looks the types up again instead of using the cached fields, so it works before Resolve
        /// has run; Setup invokes this (Player, DemigodDefaults, bool) overload.
        /// </summary>
        internal static MethodInfo SetupTarget()
        {
            Type demigod = VgReflect.TypeByName("NorseDemigods.Demigod");
            Type defaults = VgReflect.TypeByName("NorseDemigods.DemigodDefaults");
            if (demigod == null || defaults == null) return null;
            return AccessTools.Method(demigod, "SetupDemigod",
                new[] { typeof(Player), defaults, typeof(bool) });
        }

        internal static string CurrentPath(Player p)
        {
            // Null when the player has no demigod component or its name cannot be read.
            if (p == null || !Loaded) return null;
            Component c = p.GetComponent(_demigod);
            if (c == null) return null;
            try { return _demigodName.GetValue(c, null) as string; }
            catch { return null; }
        }

        /// <summary>
        /// The mod's own DemigodDefaults object for [path], null if the path is
        /// unknown to NorseDemigods.
        /// </summary>
        internal static object FindDefaults(string path)
        {
            if (!Loaded || string.IsNullOrEmpty(path)) return null;
            // DemigodDefaults is read as a static property (null target). Null entries are
            // skipped, and the first entry whose Name matches case-insensitively wins: "thor"
            // finds an entry named "Thor".
            IEnumerable list = _defaultsList.GetValue(null, null) as IEnumerable;
            if (list == null) return null;
            foreach (object d in list)
            {
                if (d == null) continue;
                if (string.Equals(_defaultsName.GetValue(d, null) as string, path,
                        StringComparison.OrdinalIgnoreCase))
                    return d;
            }
            return null;
        }

        internal static bool Assigning { get; private set; }

        /// <summary>
        /// Assign [defaults] to [p] through NorseDemigods' own SetupDemigod, with
        /// Assigning set for the duration.
        /// </summary>
        internal static bool Setup(Player p, object defaults)
        {
            if (p == null || defaults == null || !Loaded) return false;
            // The flag is raised only around the reflected call, and finally lowers it even when
            // SetupDemigod throws; the result is true only when the invoke returns a non-null
            // object.
            Assigning = true;
            try { return _setup.Invoke(null, new[] { p, defaults, true }) != null; }
            finally { Assigning = false; }
        }

        /// <summary>
        /// Remove the current Demigod through NorseDemigods' own RevokeDemigod,
        /// then forget its cached copy.
        /// </summary>
        internal static void Revoke(Player p, bool softReset = false)
        {
            if (p == null || !Loaded) return;
            _revoke.Invoke(null, new object[] { p, softReset });
            // Clears the static MyDemigod cache after the revoke; when that property was not found
            // or the write fails, this step is skipped silently.
            try { _myDemigod?.SetValue(null, null, null); } catch { }
        }

        /// <summary>Whether the local player is in Vampirizm's bat form: the controller first, then the ZDO flag.</summary>
        internal static bool LocalBatForm()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            try
            {
                // Any exception from the controller is swallowed so the ZDO flag is still
                // consulted.
                var vc = VampireController.Local;
                if (vc != null && vc.BatForm != null && vc.BatForm.Active)
                    return true;
            }
            catch { }
            // The key comes from BatFormKey, so the first call here may trigger its one-time
            // lookup.
            ZDO z = VgState.Zdo(p);
            return z != null && z.GetBool(BatFormKey, false);
        }
    }
}
