using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Holy;
using ZaltaVel.Game.Hud;

namespace ZaltaVel.Game.Gear
{
    // Epic Loot's life steal, aimed at Vampirizm (P-VAMP-36): for a vampire the
    // gains become blood, a vampire gives the attacker nothing, and only a
    // living target gives any.
    //
    // An effect is recognised by its handler on the call stack, so every mod
    // that gives the same effect through Epic Loot is covered; a heal sent
    // from another player's game counts when it comes soon enough after the
    // local hit and the player wears one of the heal effects.
    internal static class EpicBlood36Game
    {
        internal static Type[] Patches
        {
            get
            {
                return new[]
                {
                    typeof(EpicBloodHitPatch36),
                    typeof(EpicBloodHealPatch36),
                    typeof(EpicBloodUseHealthPatch36),
                };
            }
        }

        /// <summary>
        /// Treated as enabled until the config has been bound.
        /// </summary>
        internal static bool On { get { return VgConfig36.Enabled == null || VgConfig36.Enabled.Value; } }

        internal static void NoteHit(Character target)
        {
            if (target == null) return;
            // The target's state is captured now, because the heal arrives later without the
            // target.
            _lastPrefab = Utils.GetPrefabName(target.gameObject);
            _lastVampire = HolyNpc.IsVampire(target);
            _lastBloodless = EpicBlood36.IsBloodless(_lastPrefab, _lastVampire,
                VgConfig36.BloodlessSet);
            _lastHitAt = Time.time;
        }

        /// <summary>
        /// Which of the given effects the current call runs through: the
        /// first stack frame that EpicBlood36.EffectOfFrame recognises as
        /// one of them, or null. The first find is logged once.
        /// </summary>
        internal static string EffectOnStack(IEnumerable<string> effects)
        {
            try
            {
                // Skips this method and its direct caller, and reads frames without file info.
                var frames = new StackTrace(2, false).GetFrames();
                if (frames == null) return null;
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    var type = method?.DeclaringType;
                    if (type == null) continue;
                    var effect = EpicBlood36.EffectOfFrame(type.Assembly.GetName().Name,
                        type.FullName, method.Name, effects);
                    if (effect != null)
                    {
                        if (!_loggedHook)
                        {
                            _loggedHook = true;
                            Plugin.Log.LogInfo("Epic Loot blood drain (P-VAMP-36): found the " + effect +
                                " effect on the stack as " + type.FullName + "." + method.Name + ".");
                        }
                        return effect;
                    }
                }
            }
            catch { }
            return null;
        }

        private static readonly string[] AllEffects =
            { "LifeSteal", "LifeStealLowHealth", "LifeAfterKill", "Bloodlust" };

        static bool WearsHealEffect(Player p)
        {
            foreach (var e in EpicBlood36.HealEffects)
                if (GearEpicLootGame.Read(p, e) > 0f) return true;
            return false;
        }

        internal static bool OnHeal(Character c, long sender, float hp)
        {
            // Returning true lets the game's own heal run. Only local-player heals are considered,
            // and only when the Epic Loot bridge is present.
            if (!On || hp <= 0f || !(c is Player p) || p != Player.m_localPlayer ||
                GearEpicLootGame.Bridge == null) return true;
            // Sender 0, or the player's own UID, counts as local.
            bool remote = sender != 0 && ZNet.instance != null && sender != ZNet.GetUID();
            // The stack is checked only for local heals, since a remote heal's stack never holds
            // the handler.
            bool effect = !remote && EffectOnStack(EpicBlood36.HealEffects) != null;
            if (!EpicBlood36.IsEffectHeal(effect, remote, Time.time - _lastHitAt,
                VgConfig36.RemoteHealWindow.Value, remote && WearsHealEffect(p)))
                return true;
            // BloodInstead adds blood and skips the health gain. Nothing skips the heal entirely.
            // Any other outcome heals normally.
            switch (EpicBlood36.Heal(VgState.IsVampire(p), _lastVampire, _lastBloodless))
            {
                case EpicBlood36.Outcome.BloodInstead:
                    AddBlood(EpicBlood36.BloodFor(hp, VgConfig36.BloodPerHealth.Value));
                    return false;
                case EpicBlood36.Outcome.Nothing:
                    return false;
                default:
                    return true;
            }
        }

        internal static bool OnUseHealth(Character c, float hp)
        {
            if (!On || hp <= 0f || !(c is Player p) || p != Player.m_localPlayer ||
                !VgState.IsVampire(p)) return true;
            if (EffectOnStack(new[] { "Bloodlust" }) == null) return true;
            var vz = VzReader.Controller();
            // -1 stands for no controller found.
            float blood = vz != null ? VzReader.Blood(vz) : -1f;
            if (!EpicBlood36.BloodlustInBlood(true, hp, blood,
                VgConfig36.BloodPerHealth.Value, out float cost))
                return true;
            // Health is spared only if SpendBlood was actually invoked. If the method is missing
            // or throws, the original UseHealth runs.
            return !Call(vz, "SpendBlood", cost);
        }

        static void AddBlood(float amount)
        {
            if (amount <= 0f) return;
            var vz = VzReader.Controller();
            // Blood goes only to an active Vampirizm vampire.
            if (vz == null || !VzReader.IsActiveVampire(vz)) return;
            float before = VzReader.Blood(vz), capacity = VzReader.Capacity(vz);
            // A negative current blood is treated as 0 when working out the gain.
            float gained = EpicBlood36.AddClamped(before, amount, capacity) - Math.Max(0f, before);
            if (gained > 0f) Call(vz, "AddBlood", gained);
        }

        static bool Call(object vz, string method, float amount)
        {
            try
            {
                // Looked up by name with a single float parameter on every call.
                var m = vz == null ? null : AccessTools.Method(vz.GetType(), method, new Type[] { typeof(float) });
                if (m == null) return false;
                m.Invoke(vz, new object[] { amount });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Epic Loot blood drain: " + method + " failed: " +
                    e.GetBaseException().Message);
                return false;
            }
        }

        static string _lastPrefab = "";
        /// <summary>
        /// Starts well in the past, so no hit looks recent before the first one.
        /// </summary>
        static float _lastHitAt = -100f;
        static bool _lastVampire, _lastBloodless;
        static bool _loggedHook;
    }

    // Remembers what the last hit was: the heal it triggers arrives later
    // and no longer carries the target.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class EpicBloodHitPatch36
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only hits by the local player on another character are recorded.
                if (hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer &&
                    __instance != Player.m_localPlayer) EpicBlood36Game.NoteHit(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    internal static class EpicBloodHealPatch36
    {
        /// <summary>
        /// Runs ahead of other mods' prefixes on the heal.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance, long sender, float hp)
        {
            // On any exception the heal runs normally.
            try { return EpicBlood36Game.OnHeal(__instance, sender, hp); }
            catch { return true; }
        }
    }

    // Bloodlust spends health through UseHealth; for a vampire it costs blood
    // instead.
    [HarmonyPatch(typeof(Character), nameof(Character.UseHealth))]
    internal static class EpicBloodUseHealthPatch36
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance, float hp)
        {
            try { return EpicBlood36Game.OnUseHealth(__instance, hp); }
            catch { return true; }
        }
    }
}
