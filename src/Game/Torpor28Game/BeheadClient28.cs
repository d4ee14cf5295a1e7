/*
 * Client side of beheading. A Character.Damage prefix passes each hit to OnHit. When the local
 * player hits another player, the feature is on, and FinalDeath28.CanBehead returns Ok, OnHit
 * sends VG_Behead with the victim's ZDOID to the server, at most once per second. OnFx reads an
 * incoming ZDOID and position and plays the found character's crit and hit effects at its top
 * point. HoverPrompt returns a localized prompt only while an axe or a two-handed weapon is held.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Torpor28Game
{
    internal static class BeheadClient28
    {
        /// <summary>
        /// Starts at -10 so the first qualifying hit is never throttled.
        /// </summary>
        private static float _lastReport = -10f;

        internal static bool WeaponIsAxe(ItemDrop.ItemData w)
        {
            return w?.m_shared != null && w.m_shared.m_skillType == Skills.SkillType.Axes;
        }

        internal static bool WeaponIsTwoHanded(ItemDrop.ItemData w)
        {
            return w?.m_shared != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        }

        internal static void OnHit(Character target, HitData hit)
        {
            Player self = Player.m_localPlayer;
            if (self == null || !(target is Player victim) || victim == self || hit == null || hit.GetAttacker() != self)
            {
                return;
            }

            if (!(VgConfig28.BeheadEnabled?.Value ?? true))
            {
                return;
            }
            ItemDrop.ItemData weapon = self.GetCurrentWeapon();
            // A hit counts as heavy only while an attack is running and it is the secondary
            // attack.
            bool heavy = self.m_currentAttack != null && self.m_currentAttackIsSecondary;
            ZDO zdo = VgState.Zdo(victim);
            // Any result other than Ok drops the hit without a message.
            if (FinalDeath28.CanBehead(heavy, WeaponIsAxe(weapon), WeaponIsTwoHanded(weapon), false,
                    VgState.IsVampire(victim), VgState.IsTorpid(zdo) || VgState.IsStaked(zdo), victim.IsDead(),
                    Vector3.Distance(self.transform.position, victim.transform.position), VgClient.ActionsBlocked) != BeheadCheck.Ok)
            {
                return;
            }
            // The throttle is checked after the rules, so only qualifying hits count. Example:
            // hits at 5.0 s and 5.4 s send one report; a hit at 6.1 s sends another.
            if (Time.time - _lastReport < 1f)
            {
                return;
            }
            _lastReport = Time.time;
            VgNet.ToServer("VG_Behead", VgNet.Pkg(victim.GetZDOID()));
            Plugin.Log.LogInfo("Beheading of " + victim.GetPlayerName() + " reported to the server.");
        }

        internal static void OnFx(long sender, ZPackage pkg)
        {
            // The read order must match the sender: the ZDOID first, then x, y and z as singles.
            ZDOID id = pkg.ReadZDOID();
            Vector3 hint = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                Vector3 head = c != null ? c.GetTopPoint() : hint + Vector3.up * 0.3f;
                if (c != null)
                {
                    c.m_critHitEffects?.Create(head, Quaternion.identity);
                    c.m_hitEffects?.Create(head, Quaternion.identity);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Beheading effect not shown: " + ex.Message);
            }
        }

        internal static string HoverPrompt(Player self)
        {
            // An empty string means no prompt is shown.
            if (self == null || !(VgConfig28.BeheadEnabled?.Value ?? true))
            {
                return "";
            }
            ItemDrop.ItemData w = self.GetCurrentWeapon();
            if (!WeaponIsAxe(w) && !WeaponIsTwoHanded(w))
            {
                return "";
            }
            return VgText.L("$vg_hover_p28_behead");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class BeheadHitPatch28
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Exceptions are logged and swallowed, so damage is still applied even if the check
            // fails.
            try
            {
                BeheadClient28.OnHit(__instance, hit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Beheading check failed: " + ex.Message);
            }
        }
    }
}
