/*
 * Hides settlement traders whose stall is closed and brings them back when it opens again, by
 * prefixing Trader.Update. For each settlement trader with a ZDO, Stalls99.Shown decides
 * visibility from two timestamps stored on that ZDO. Hiding turns off every enabled renderer,
 * collider and light under the trader and records them in Hidden, keyed by the trader's instance
 * id. Showing turns back on exactly those recorded components. While the trader is hidden, Update
 * returns false, so the prefix skips the trader's own Update.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b3;

namespace ZaltaVel.Game.Village99
{
    internal static class StallClient99
    {
        internal static readonly Type[] Patches = { typeof(TraderUpdatePatch99) };

        /// <summary>
        /// Shared by all traders; one entry for each trader that is currently hidden, holding the
        /// components this code turned off.
        /// </summary>
        private static readonly Dictionary<int, List<Component>> Hidden =
            new Dictionary<int, List<Component>>();

        /// <summary>
        /// Returns true, so vanilla Update runs, for null or non-settlement traders and for traders
        /// with no valid ZDO. Otherwise it acts only on a change of state: hidden→shown restores,
        /// shown→hidden hides, and a steady state does nothing.
        /// </summary>
        internal static bool Update(Trader trader)
        {
            if (trader == null || !TraderStock43b3.IsSettlementTrader(trader)) return true;

            ZNetView view = trader.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return true;

            bool show = Stalls99.Shown(z.GetLong("vg_l542_away", 0L),
                                       z.GetLong("vg_l542_visit", 0L));
            int id = trader.GetInstanceID();
            // Presence in Hidden is the record of whether this trader is hidden, not the
            // components' current enabled state.
            bool wasHidden = Hidden.TryGetValue(id, out List<Component> parts);

            if (show && wasHidden)
            {
                Show(parts);
                Hidden.Remove(id);
            }
            else if (!show && !wasHidden)
                Hidden[id] = Hide(trader);
            return show;
        }

        private static List<Component> Hide(Trader trader)
        {
            var parts = new List<Component>();
            // Only components that were enabled are turned off and recorded, so a part that was
            // already disabled stays disabled after Show.
            foreach (Renderer r in trader.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; parts.Add(r); }
            foreach (Collider c in trader.GetComponentsInChildren<Collider>(true))
                if (c.enabled) { c.enabled = false; parts.Add(c); }
            foreach (Light l in trader.GetComponentsInChildren<Light>(true))
                if (l.enabled) { l.enabled = false; parts.Add(l); }
            Animator anim = trader.GetComponentInChildren<Animator>();
            // Calls SetBool("Stand", false) on the trader's first active Animator.
            if (anim != null && anim.isActiveAndEnabled) anim.SetBool("Stand", false);

            // Closes the store window if it is open on this trader, so the player cannot keep
            // trading at a hidden stall.
            if (StoreGui.instance != null && StoreGui.IsVisible()
                && StoreGui.instance.m_trader == trader)
                StoreGui.instance.Hide();

            // Checked before the new entry is added, so pruning starts once 65 traders are already
            // recorded, and it never drops the entry being created.
            if (Hidden.Count > 64) Prune();
            return parts;
        }

        private static void Prune()
        {
            var drop = new List<int>();
            foreach (var kv in Hidden)
                if (kv.Value.TrueForAll(p => p == null)) drop.Add(kv.Key);
            foreach (int id in drop) Hidden.Remove(id);
        }

        private static void Show(List<Component> parts)
        {
            // Only what is still there: a destroyed renderer comes back as null.
            foreach (Component c in parts)
            {
                if (c == null) continue;
                if (c is Renderer r) r.enabled = true;
                else if (c is Collider col) col.enabled = true;
                else if (c is Light l) l.enabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(Trader), "Update")]
    internal static class TraderUpdatePatch99
    {
        private static bool Prefix(Trader __instance)
        {
            try
            {
                // Active is read on every call here, so turning Settlements off lets all traders
                // update normally. Hidden components are not restored by this path.
                return !SettlementsModule43.Active || StallClient99.Update(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Settlement trader stall: " + ex.Message);
                // On an exception the vanilla Update runs, so a failure never freezes a trader.
                return true;
            }
        }
    }
}
