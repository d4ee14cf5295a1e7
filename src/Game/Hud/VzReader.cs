/*
 * Reads another plugin's vampire state and ability timers through reflection, finding its
 * controller type by name, and can show or hide that plugin's HUD components. Init runs once on
 * first use. It resolves the controller's static Local property and instance members, wraps each
 * in a FastGet where possible, and fetches the plugin's ConfigFile by GUID. Each reader takes the
 * object returned by Controller, tries the FastGet path first and then plain reflection, and
 * returns a fixed fallback on any missing member or exception. Ability descriptors are resolved
 * lazily on their first Read and marked Broken if that fails.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic.Vz70;

namespace ZaltaVel.Game.Hud
{
    internal static class VzReader
    {
        /// <summary>
        /// Describes one ability: the controller property Name, the config keys for its level and
        /// cooldown with their defaults, and member handles filled in by the first Read. Resolved
        /// means resolution was attempted. Broken means resolution or a later read failed, and
        /// after that Read returns at once.
        /// </summary>
        internal sealed class Ability
        {
            public string Name;
            public string Button;
            public string LevelKey;
            public string CooldownKey;
            public float DefaultLevel;
            public float DefaultCooldown;
            public PropertyInfo Prop;
            public MemberInfo ReadyAt;
            public MemberInfo ActiveField;
            public FieldInfo Clock;
            public MemberInfo ClockActive;
            public MemberInfo ClockReadyAt;
            public bool Resolved;
            public bool Broken;
            public FastGet<object> FastProp, FastClock;
            public FastGet<bool> FastActive;
            public FastGet<float> FastReadyAt;
        }

        internal sealed class AbilityState
        {
            public bool Readable;
            public bool Active;
            public float ReadyAt;
        }

        /// <summary>
        /// DefaultLevel and DefaultCooldown are used when the other plugin's config is absent or
        /// lacks the key. BloodRage has no cooldown key, so its cooldown is always the 60 s
        /// default.
        /// </summary>
        internal static readonly Ability Dash = new Ability { Name = "Dash", Button = "VampirizmDash", LevelKey = "Dash level", CooldownKey = "Dash cooldown", DefaultLevel = 10f, DefaultCooldown = 2f };
        internal static readonly Ability BloodRage = new Ability { Name = "BloodRage", Button = "VampirizmBloodRage", LevelKey = "Blood rage level", CooldownKey = null, DefaultLevel = 20f, DefaultCooldown = 60f };
        internal static readonly Ability Invisibility = new Ability { Name = "Invisibility", Button = "VampirizmInvisibility", LevelKey = "Invisibility level", CooldownKey = "Invisibility cooldown", DefaultLevel = 25f, DefaultCooldown = 2f };
        internal static readonly Ability BatForm = new Ability { Name = "BatForm", Button = "VampirizmBatForm", LevelKey = "Bat form level", CooldownKey = "Bat form cooldown", DefaultLevel = 50f, DefaultCooldown = 2f };

        internal const string VampirizmGuid = "com.igentuman.vampirizm";
        internal const string OrbPrefab = "VampirizmOrb";
        internal const float BloodRageDuration = 90f;
        /// <summary>
        /// _init makes Init run only once. _failed records that the controller type was not found
        /// or that reflection threw; it makes Controller return null, so every reader falls back.
        /// </summary>
        private static bool _init, _failed;
        private static Type _controllerType;
        private static PropertyInfo _local, _isActiveVampire, _canChange, _level, _state, _capacity, _orb;
        private static MemberInfo _blood;
        private static PropertyInfo _swarm, _swarmMode, _swarmRemaining;
        private static ConfigFile _vzConfig;
        private static FastGet<object> _localF, _stateF, _orbF, _swarmF, _swarmModeF;
        private static FastGet<bool> _isActiveVampireF, _canChangeF;
        private static FastGet<float> _levelF, _capacityF, _bloodF, _swarmRemainingF;
        /// <summary>
        /// Holds the last swarm mode value and its text, so ToString runs only when the mode
        /// changes.
        /// </summary>
        private static object _lastSwarmMode;
        private static string _lastSwarmModeText = "None";
        /// <summary>
        /// Holds the last right-hand drop prefab that was checked and whether its name matched
        /// OrbPrefab, so the name comparison runs only when the item changes.
        /// </summary>
        private static GameObject _orbCheckedPrefab;
        private static bool _orbCheckedIsOrb;

        /// <summary>
        /// Both caches also store null results, so a missing type or a missing _root field is
        /// looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, FieldInfo> RootFieldCache = new Dictionary<Type, FieldInfo>();

        internal static bool Failed { get { return _failed; } }

        private static void Init()
        {
            if (_init) return;
            // Set before the try, so an Init that throws is not retried on every call.
            _init = true;
            try
            {
                _controllerType = VgReflect.TypeByName("Vampirizm.Core.VampireController");
                if (_controllerType == null) { _failed = true; Plugin.Log.LogWarning("HUD: Vampirizm controller type not found; Vampirizm runes show '?'."); return; }
                _local = AccessTools.Property(_controllerType, "Local");
                _isActiveVampire = AccessTools.Property(_controllerType, "IsActiveVampire");
                _canChange = AccessTools.Property(_controllerType, "CanChange");
                _level = AccessTools.Property(_controllerType, "Level");
                _state = AccessTools.Property(_controllerType, "State");
                _capacity = AccessTools.Property(_controllerType, "Capacity");
                _orb = AccessTools.Property(_controllerType, "Orb");
                // Blood is looked up on the State property's type, and the swarm members on the
                // Orb and Swarm property types. Each is found only if its parent property was
                // found, and stays null otherwise.
                var stateType = _state == null ? null : _state.PropertyType;
                if (stateType != null) _blood = MemberByName70.FieldOrProperty(stateType, "Blood");
                if (_orb != null)
                {
                    _swarm = AccessTools.Property(_orb.PropertyType, "Swarm");
                    if (_swarm != null) { _swarmMode = AccessTools.Property(_swarm.PropertyType, "Mode"); _swarmRemaining = AccessTools.Property(_swarm.PropertyType, "Remaining"); }
                }
                BepInEx.PluginInfo vzInfo;
                // Config values come from the plugin's own ConfigFile when it is registered under
                // VampirizmGuid. Otherwise ConfigFloat returns its fallbacks.
                if (Chainloader.PluginInfos.TryGetValue(VampirizmGuid, out vzInfo) && vzInfo.Instance != null) _vzConfig = vzInfo.Instance.Config;
                _localF = FastGet<object>.For(_local);
                _isActiveVampireF = FastGet<bool>.For(_isActiveVampire);
                _canChangeF = FastGet<bool>.For(_canChange);
                _levelF = FastGet<float>.For(_level);
                _capacityF = FastGet<float>.For(_capacity);
                _stateF = FastGet<object>.For(_state);
                // Blood may be a field or a property, so it goes through Fast, which picks the
                // matching FastGet overload.
                _bloodF = Fast<float>(_blood);
                _orbF = FastGet<object>.For(_orb);
                _swarmF = FastGet<object>.For(_swarm);
                _swarmModeF = FastGet<object>.For(_swarmMode);
                _swarmRemainingF = FastGet<float>.For(_swarmRemaining);
            }
            catch (Exception e) { _failed = true; Plugin.Log.LogWarning("HUD: Vampirizm reflection failed: " + e.Message); }
        }

        internal static object Controller()
        {
            Init();
            if (_failed || _local == null) return null;
            // Local is static, so its getter is called with a null target.
            try { return _localF != null ? _localF.Get(null) : _local.GetValue(null, null); }
            catch { return null; }
        }

        /// <summary>
        /// Shared path for simple controller properties: a null member, a null object, a value of
        /// another type or any exception gives the fallback. Example: if Level is missing, Level(c)
        /// returns -1.
        /// </summary>
        private static T Get<T>(PropertyInfo p, FastGet<T> fast, object o, T fallback)
        {
            if (p == null || o == null) return fallback;
            try
            {
                if (fast != null) return fast.Get(o);
                var v = p.GetValue(o, null);
                return v is T ? (T)v : fallback;
            }
            catch { return fallback; }
        }

        internal static bool IsActiveVampire(object c) { return Get(_isActiveVampire, _isActiveVampireF, c, false); }
        /// <summary>
        /// CanChange defaults to true while IsActiveVampire defaults to false. An unreadable
        /// controller therefore reads as a non-vampire that is allowed to change.
        /// </summary>
        internal static bool CanChange(object c) { return Get(_canChange, _canChangeF, c, true); }
        internal static float Level(object c) { return Get(_level, _levelF, c, -1f); }
        internal static float Capacity(object c) { return Get(_capacity, _capacityF, c, 0f); }

        internal static float Blood(object c)
        {
            // Reads State and then Blood on it. -1 means unreadable, including when State is null
            // or Blood is not a float.
            if (c == null || _state == null || _blood == null) return -1f;
            try
            {
                var st = _stateF != null ? _stateF.Get(c) : _state.GetValue(c, null);
                return st == null ? -1f : (_bloodF != null ? _bloodF.Get(st) : (float)MemberByName70.Read(_blood, st));
            }
            catch { return -1f; }
        }

#pragma warning disable CS0618
        internal static AbilityState Read(object c, Ability a) { return Read(c, a, new AbilityState()); }

        internal static AbilityState Read(object c, Ability a, AbilityState r)
        {
            // Cleared first so that every early return reports Readable false. Passing r in lets
            // callers reuse one AbilityState instead of allocating a new one each read.
            r.Readable = false;
            r.Active = false;
            r.ReadyAt = 0f;
            if (c == null || a.Broken) return r;
            try
            {
                if (!a.Resolved)
                {
                    // Marked as resolved before the lookups, so resolution is attempted only once;
                    // the failure paths set Broken.
                    a.Resolved = true;
                    a.Prop = AccessTools.Property(_controllerType, a.Name);
                    var ab = a.Prop == null ? null : a.Prop.PropertyType;
                    if (ab == null) { a.Broken = true; return r; }
                    // Two layouts are accepted. In one, the ability object has a _clock field
                    // whose type has Active and ReadyAt; in the other, the ability object has
                    // _active and _readyAt members directly. Missing members on the chosen layout
                    // mark the ability Broken.
                    a.Clock = AccessTools.Field(ab, "_clock");
                    if (a.Clock != null)
                    {
                        a.ClockActive = MemberByName70.FieldOrProperty(a.Clock.FieldType, "Active");
                        a.ClockReadyAt = MemberByName70.FieldOrProperty(a.Clock.FieldType, "ReadyAt");
                        if (a.ClockActive == null || a.ClockReadyAt == null) { a.Broken = true; return r; }
                    }
                    else
                    {
                        a.ReadyAt = MemberByName70.FieldOrProperty(ab, "_readyAt");
                        a.ActiveField = MemberByName70.FieldOrProperty(ab, "_active");
                        if (a.ReadyAt == null || a.ActiveField == null) { a.Broken = true; return r; }
                    }
                    a.FastProp = FastGet<object>.For(a.Prop);
                    a.FastClock = FastGet<object>.For(a.Clock);
                    // The fast getters point at whichever layout was found, so the read below
                    // branches on Clock in the same way.
                    a.FastActive = Fast<bool>(a.Clock != null ? (MemberInfo)a.ClockActive : a.ActiveField);
                    a.FastReadyAt = Fast<float>(a.Clock != null ? (MemberInfo)a.ClockReadyAt : a.ReadyAt);
                }
                // Each read walks from the controller to the ability object and, if there is one,
                // to its clock. A null at any step returns Readable false without marking Broken.
                var o = a.FastProp != null ? a.FastProp.Get(c) : a.Prop.GetValue(c, null);
                if (o == null) return r;
                if (a.Clock != null)
                {
                    var clock = a.FastClock != null ? a.FastClock.Get(o) : a.Clock.GetValue(o);
                    if (clock == null) return r;
                    r.Active = a.FastActive != null ? a.FastActive.Get(clock) : (bool)MemberByName70.Read(a.ClockActive, clock);
                    r.ReadyAt = a.FastReadyAt != null ? a.FastReadyAt.Get(clock) : (float)MemberByName70.Read(a.ClockReadyAt, clock);
                }
                else
                {
                    r.Active = a.FastActive != null ? a.FastActive.Get(o) : (bool)MemberByName70.Read(a.ActiveField, o);
                    r.ReadyAt = a.FastReadyAt != null ? a.FastReadyAt.Get(o) : (float)MemberByName70.Read(a.ReadyAt, o);
                }
                r.Readable = true;
            }
            catch (Exception e) { a.Broken = true; Plugin.Log.LogWarning("HUD: cannot read Vampirizm " + a.Name + ": " + e.Message); }
            return r;
        }
#pragma warning restore CS0618

        /// <summary>
        /// Returns null for a null member or for one that is neither a field nor a property. A null
        /// result makes callers use MemberByName70.Read instead.
        /// </summary>
        private static FastGet<T> Fast<T>(MemberInfo m)
        {
            var f = m as FieldInfo;
            if (f != null) return FastGet<T>.For(f);
            var p = m as PropertyInfo;
            return p == null ? null : FastGet<T>.For(p);
        }

        /// <summary>
        /// Levels and cooldowns come from the Abilities section of the other plugin's config.
        /// Example: Cooldown(Dash) reads Abilities / Dash cooldown and gives 2 if that entry is not
        /// found.
        /// </summary>
        internal static float RequiredLevel(Ability a) { return ConfigFloat("Abilities", a.LevelKey, a.DefaultLevel); }
        internal static float Cooldown(Ability a)
        {
            if (a.CooldownKey != null) return ConfigFloat("Abilities", a.CooldownKey, a.DefaultCooldown);
            return a.DefaultCooldown;
        }

        internal static float ConfigFloat(string section, string key, float fallback)
        {
            // Init is needed here because it is what fetches the other plugin's ConfigFile.
            Init();
            if (_vzConfig == null || key == null) return fallback;
            // Any exception during the lookup also gives the fallback.
            try { ConfigEntry<float> e; return _vzConfig.TryGetEntry(section, key, out e) ? e.Value : fallback; }
            catch { return fallback; }
        }

        internal static bool OrbEquipped(Player p)
        {
            // Compares the drop prefab's name with OrbPrefab. No player, no right-hand item or no
            // prefab means the orb is not equipped.
            var it = p == null ? null : p.GetRightItem();
            var prefab = it == null ? null : it.m_dropPrefab;
            if (prefab == null) return false;
            if (prefab != _orbCheckedPrefab)
            {
                _orbCheckedPrefab = prefab;
                _orbCheckedIsOrb = prefab.name == OrbPrefab;
            }
            return _orbCheckedIsOrb;
        }

        internal static bool OrbSwarm(object c, out string mode, out float remaining)
        {
            mode = "None";
            remaining = 0f;
            // All five members must have resolved; otherwise mode stays None, remaining stays 0
            // and the result is false.
            if (c == null || _orb == null || _swarm == null || _swarmMode == null || _swarmRemaining == null) return false;
            try
            {
                var orb = _orbF != null ? _orbF.Get(c) : _orb.GetValue(c, null);
                var sw = orb == null ? null : (_swarmF != null ? _swarmF.Get(orb) : _swarm.GetValue(orb, null));
                if (sw == null) return false;
                var m = _swarmModeF != null ? _swarmModeF.Get(sw) : _swarmMode.GetValue(sw, null);
                if (m == null) mode = "None";
                else
                {
                    // Equals compares the boxed mode values, so an unchanged mode reuses the
                    // cached string.
                    if (!m.Equals(_lastSwarmMode))
                    {
                        _lastSwarmMode = m;
                        _lastSwarmModeText = m.ToString();
                    }
                    mode = _lastSwarmModeText;
                }
                // On the slow path, remaining is cast straight to float. A value of another type
                // throws, and the method returns false.
                remaining = _swarmRemainingF != null ? _swarmRemainingF.Get(sw) : (float)_swarmRemaining.GetValue(sw, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds a component on the Hud object by type name. Hiding disables it and deactivates its
        /// root: the Transform in its _root field if that field exists and is set, otherwise the
        /// child named childName under childParent. Showing only re-enables the component.
        /// </summary>
        internal static void SetVampirizmHud(global::Hud hud, string componentType, string childName, Transform childParent, bool hide)
        {
            if (hud == null) return;
            try
            {
                Type t;
                if (!TypeCache.TryGetValue(componentType, out t))
                    TypeCache[componentType] = t = VgReflect.TypeByName(componentType);
                if (t == null) return;
                var comp = hud.GetComponent(t) as Behaviour;
                if (comp == null) return;
                if (hide)
                {
                    // Each write happens only when the state differs, so repeated calls with the
                    // same arguments change nothing.
                    if (comp.enabled) comp.enabled = false;
                    Transform root = null;
                    FieldInfo rootField;
                    if (!RootFieldCache.TryGetValue(t, out rootField))
                    {
                        try { rootField = AccessTools.Field(t, "_root"); } catch { rootField = null; }
                        RootFieldCache[t] = rootField;
                    }
                    try { root = (rootField != null ? rootField.GetValue(comp) : null) as Transform; } catch { }
                    if (root == null && childParent != null) root = childParent.Find(childName);
                    if (root != null && root.gameObject.activeSelf) root.gameObject.SetActive(false);
                }
                else if (!comp.enabled) comp.enabled = true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("HUD: could not toggle " + componentType + ": " + e.Message); }
        }

        internal static void Reset()
        {
        }
    }
}
