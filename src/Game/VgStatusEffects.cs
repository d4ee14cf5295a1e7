using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Two per-vampire status effects, torpor and the diablerist stain, so the
    // HUD shows the real remaining time. Jotunn syncs custom status effects to
    // all clients, and their ids are name.GetStableHashCode, so the hashes
    // below match on both sides.
    internal static class VgStatusEffects
    {
        internal const string TorporName = "VG_Torpor";
        internal static readonly int TorporHash = StringExtensionMethods.GetStableHashCode(TorporName);
        internal const string StainName = "VG_DiableristStain";
        internal static readonly int StainHash = StringExtensionMethods.GetStableHashCode(StainName);

        private static StatusEffect _torpor;
        private static StatusEffect _stain;

        internal static void Register()
        {
            _torpor = Create(TorporName, "$vg_se_torpor", "$vg_se_torpor_tip");
            _stain = Create(StainName, "$vg_se_stain", "$vg_se_stain_tip");
            // false means Jotunn has no mock references to fix, since these effects are built in
            // code.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_torpor, false));
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_stain, false));
            // The vanilla effects whose icons are borrowed only exist once the vanilla prefabs are
            // available.
            PrefabManager.OnVanillaPrefabsAvailable += BorrowIcons;
        }

        private static StatusEffect Create(string id, string displayName, string tooltip)
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = id;
            se.m_name = displayName;
            se.m_tooltip = tooltip;
            se.m_ttl = 30f; // placeholder; ApplyTorpor / SyncStain set the real one
            return se;
        }

        // Borrowed icons (the bundle has none of ours): the first of a line that
        // has one.
        private static readonly string[] TorporIconSources = { "Harpooned", "Encumbered", "SoftDeath", "Wet" };
        private static readonly string[] StainIconSources = { "Burning", "Poison", "Smoked", "Wet" };
        private static void BorrowIcons()
        {
            try
            {
                // An icon that is already set is never replaced.
                if (_torpor != null && _torpor.m_icon == null) _torpor.m_icon = FindIcon(TorporIconSources);
                if (_stain != null && _stain.m_icon == null) _stain.m_icon = FindIcon(StainIconSources);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not borrow status effect icons: " + e.Message);
            }
        }

        private static Sprite FindIcon(string[] names)
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            foreach (var n in names)
            {
                // Matched by asset name, not by display name.
                var prefab = db.m_StatusEffects.Find(s => s != null && s.name == n);
                if (prefab != null && prefab.m_icon != null) return prefab.m_icon;
            }
            return null;
        }

        // The template, with its icon borrowed late when it is still missing.
        private static StatusEffect Live(StatusEffect template, int hash)
        {
            // Retried on each use while the icon is still missing, in case ObjectDB was not ready
            // at the first attempt.
            if (template != null && template.m_icon == null) BorrowIcons();
            return template;
        }
        internal static void ApplyTorpor(Player p, float seconds)
        {
            var se = Live(_torpor, TorporHash);
            if (p == null || se == null) return;
            // Zero or negative seconds become 1. m_ttl is set on the template right before the
            // add.
            se.m_ttl = Mathf.Max(1f, seconds);
            // resetTime true restarts the timer when torpor is already running, so the new
            // duration takes over.
            p.GetSEMan().AddStatusEffect(TorporHash, true, 0, 0f, -1);
        }

        internal static void RemoveTorpor(Player p)
        {
            p?.GetSEMan().RemoveStatusEffect(TorporHash, true);
        }

        // Shows the stain for the time left until its UTC expiry, and removes
        // it once that has passed.
        internal static void SyncStain(Player p, long stainUntilUtc)
        {
            if (p == null) return;
            var sem = p.GetSEMan();
            // Unix seconds: an expiry 90 s from now shows 90 s on the HUD.
            long remaining = stainUntilUtc - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (remaining <= 0)
            {
                if (sem.HaveStatusEffect(StainHash)) sem.RemoveStatusEffect(StainHash, true);
                return;
            }
            var se = Live(_stain, StainHash);
            if (se == null) return;
            // m_ttl is set on every call, but the effect is only added when it is absent, so a
            // running stain keeps its own timer.
            se.m_ttl = remaining;
            if (!sem.HaveStatusEffect(StainHash)) sem.AddStatusEffect(StainHash, true, 0, 0f, -1);
        }
    }
}
