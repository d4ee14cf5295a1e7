using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Vcb52
{
    // ValheimCityBuilder's city view must not be a shelter for a vampire. When "AnnoMode.Active" is true and the body is the local vampire and the
    // hit is owed, the hit is taken over and applied by the vampire rules here.
    //
    // The flag is read on each hit, so the takeover starts with the switch and stops the moment the view is off.
    internal static class CityView52Game
    {
        // Owned paths, per thread.
        [ThreadStatic] internal static bool OwnHit;
        /// <summary>
        /// Set only while Apply runs, so a hit raised again from inside the vampire rules falls
        /// through to the game's own path instead of being taken over a second time.
        /// </summary>
        [ThreadStatic] private static bool _inOwnPath;

        // AnnoMode.Active (ValheimCityBuilder): a public static bool, the "is the city view on" flag. Resolved once, lazily, when VCB is
        // loaded (ValheimAnno.AnnoMode is its type now; an older Plugin.CityActive property is still accepted). Re-resolved after Reset.
        private static bool _looked;
        private static FieldInfo _activeField;
        private static PropertyInfo _activeProp;

        internal static Type[] Patches
        {
            get { return new Type[] { typeof(CityViewDamagePatch52), typeof(CityViewApplyDamagePatch52) }; }
        }

        internal static bool CityViewActive()
        {
            // _looked is set before the lookup, so a failed or empty lookup is not retried on
            // every hit; only Reset starts a new one.
            if (!_looked)
            {
                _looked = true;
                try
                {
                    // Without ValheimCityBuilder both members stay null, and every call answers
                    // false until Reset.
                    if (Vcb51.Vcb51Game.CityBuilderInstalled)
                    {
                        _activeField = AccessTools.TypeByName("ValheimAnno.AnnoMode")?.GetField("Active", BindingFlags.Public | BindingFlags.Static);
                        // A field that is not a bool is dropped, and the CityActive property is
                        // tried instead.
                        if (_activeField != null && _activeField.FieldType != typeof(bool)) _activeField = null;
                        if (_activeField == null)
                        {
                            _activeProp = AccessTools.TypeByName("ValheimAnno.Plugin")?.GetProperty("CityActive", BindingFlags.Public | BindingFlags.Static);
                            if (_activeProp != null && _activeProp.PropertyType != typeof(bool)) _activeProp = null;
                        }
                        Plugin.Log.LogInfo("ValheimCityBuilder city view flag: " + (_activeField != null ? "ValheimAnno.AnnoMode.Active" : _activeProp != null ? "ValheimAnno.Plugin.CityActive" : "not found (the city view is not checked)"));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("ValheimCityBuilder city view flag unreadable: " + e.Message);
                    _activeField = null;
                    _activeProp = null;
                }
            }
            try
            {
                // The field wins when both exist, and the property is then never read.
                if (_activeField != null) return (bool)_activeField.GetValue(null);
                if (_activeProp != null) return (bool)_activeProp.GetValue(null, null);
            }
            catch { }
            // A failed read counts as the view being off, so the hit goes to the game's own path.
            return false;
        }

        // The condition of both patches: the local body, the city view on, the hit owed, not already inside our own path.
        private static bool Wants(Player p, HitData hit)
        {
            // The cheap checks come first, so the reflection read runs only for the local body
            // with the setting on.
            if (p == null || hit == null || !Vcb51.Config51V.On || p != Player.m_localPlayer || _inOwnPath) return false;
            if (!CityViewActive()) return false;
            Character attacker = hit.GetAttacker();
            bool owed = Vcb52_3.Owed(VgState.IsVampire(p), VgHunt.InSunTick, VgHunt.Staked || VgClient.InTorpor,
                attacker is Player && (Player)attacker != p, attacker != null && ZaltaVel.Game.Shared.VgRaidNpc.Is(attacker), OwnHit);
            return Vcb52_3.TakeOver(true, true, true, owed, false);
        }

        // Raw path: the general damage path is about to run. True is answered.
        internal static bool TakeOverRpc(Player p, HitData hit) { return TakeOverRaw(p, hit); }

        internal static bool TakeOverRaw(Player p, HitData hit)
        {
            try
            {
                if (!Wants(p, hit)) return false;
                ZNetView view = p.m_nview;
                // Only the owner of the player's net view applies damage; anywhere else the game's
                // path runs.
                if (view == null || !view.IsValid() || !view.IsOwner()) return false;
                Character a = hit.GetAttacker();
                // Dead, teleporting, debug-flying or at zero health: the hit is emptied and
                // answered true, so nothing lands and the game's Damage is skipped.
                if (p.IsDead() || p.IsTeleporting() || p.IsDebugFlying() || p.GetHealth() <= 0f)
                {
                    Empty(hit);
                    return true;
                }
                // A player hit with PvP off on this body is voided the same way, unless the hit
                // ignores PvP.
                if (a is Player && !p.IsPVPEnabled() && !hit.m_ignorePVP)
                {
                    Empty(hit);
                    return true;
                }
                // Difficulty and the enemy damage rate apply only to non-player attackers; a hit
                // with no attacker gets neither. Without a Game instance the difficulty factor is
                // 1.
                if (a != null && !(a is Player))
                {
                    hit.ApplyModifier(global::Game.instance != null ? global::Game.instance.GetDifficultyDamageScalePlayer(p.transform.position) : 1f);
                    hit.ApplyModifier(global::Game.m_enemyDamageRate);
                }
                // Resistance and then armor are applied here because the game's Damage, which
                // would apply them, is skipped once this answers true.
                HitData.DamageModifier damageResistance;
                hit.ApplyResistance(p.GetDamageModifiers(null), out damageResistance);
                hit.ApplyArmor(p.GetBodyArmor());
                Apply(p, hit);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("City view damage (raw): " + e.Message);
                return false;
            }
        }

        // Applied path: only the vampire rules are left. True is answered.
        internal static bool TakeOverApplied(Player p, HitData hit)
        {
            try
            {
                if (!Wants(p, hit)) return false;
                if (p.IsDead())
                {
                    Empty(hit);
                    return true;
                }
                Apply(p, hit);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("City view damage: " + e.Message);
                return false;
            }
        }

        private static void Apply(Player p, HitData hit)
        {
            // The finally clears the flag even when the rules throw, so later hits are not waved
            // through.
            _inOwnPath = true;
            try
            {
                // When the rules refuse the hit, it is emptied and health is left as it was.
                if (!DamagePatch.Rules(p, hit))
                {
                    Empty(hit);
                    return;
                }
                hit.ApplyModifier(global::Game.m_localDamgeTakenRate);
                float damage = hit.GetTotalDamage();
                float health = p.GetHealth();
                float after = Vcb52_3.HealthAfter(health, damage);
                // Health only ever goes down here. An unchanged result leaves m_lastHit alone.
                if (after < health) { p.m_lastHit = hit; p.SetHealth(after); }
                // Emptied after use, so code that reads the same HitData later sees no damage and
                // no status effect.
                Empty(hit);
            }
            finally
            {
                _inOwnPath = false;
            }
        }

        private static void Empty(HitData hit)
        {
            // All damage types become zero, and a status effect hash of 0 adds no effect.
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_statusEffectHash = 0;
        }

        internal static void Reset()
        {
            _looked = false;
            _activeField = null;
            _activeProp = null;
        }
    }

    // HarmonyBefore and priority 800, raw damage and applied damage. They only answer while the city view is on and the body is the local
    // vampire with an owed hit; every other hit is untouched.
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyBefore("rusty.worldedit")]
    internal static class CityViewDamagePatch52
    {
        /// <summary>
        /// First priority, and ahead of World Edit's patches, so the takeover decides before they
        /// see the hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || !Vcb51.Config51V.On) return true;
            // A takeover skips the game's Damage. A failure inside it answers false, so the game
            // still applies the hit.
            return !CityView52Game.TakeOverRaw(p, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyBefore("rusty.worldedit")]
    internal static class CityViewApplyDamagePatch52
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer || !Vcb51.Config51V.On) return true;
            return !CityView52Game.TakeOverApplied(p, hit);
        }
    }
}
