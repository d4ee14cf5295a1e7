using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Wrappers around the Jotunn registration calls for pieces and items: a
    // piece or item without a usable icon is skipped, by name, instead of being
    // added silently broken. Every refusal is logged and reported, and the
    // counters make up the opening line of the startup report.
    internal static class VgRegister
    {
        private static int _pieces;
        private static int _items;
        private static readonly List<string> Refused = new List<string>();
        internal static IReadOnlyList<string> RefusedLines { get { return Refused; } }

        // The icon of a prefab (its piece icon, else its item's first icon), or
        // null when the prefab or the icon does not exist in this game build.
        internal static Sprite IconOf(string prefab)
        {
            // An empty or null name gives no icon without a prefab lookup.
            if (string.IsNullOrEmpty(prefab)) return null;
            var go = PrefabManager.Instance.GetPrefab(prefab);
            if (go == null) return null;
            var piece = go.GetComponent<Piece>();
            // When a prefab has both, the piece icon wins over the item icon.
            if (piece != null && piece.m_icon != null) return piece.m_icon;
            var icons = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            // Only the first slot counts: an array whose first entry is null reads as no icon,
            // whatever the later slots hold.
            return icons != null && icons.Length > 0 && icons[0] != null ? icons[0] : null;
        }

        // The first existing icon among `sources`, or null when none exists.
        internal static Sprite FirstIcon(IEnumerable<string> sources)
        {
            // Names are tried in the order Health33.IconCandidates yields them, and the first that
            // resolves wins.
            foreach (string name in Health33.IconCandidates(sources))
            {
                Sprite icon = IconOf(name);
                if (icon != null) return icon;
            }
            return null;
        }

        // The piece goes in only when a hammer can ever offer it; the
        // registration report names it otherwise. The reason itself is
        // Health33.Why, not restated here.
        internal static bool AddPiece(CustomPiece cp, params string[] iconSources)
        {
            GameObject go = cp?.PiecePrefab;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            // An icon the piece already has is kept, and the sources only fill a missing one. This
            // writes to the prefab's own Piece before the add is tried.
            if (piece != null && piece.m_icon == null) piece.m_icon = FirstIcon(iconSources);
            bool added = false;
            try
            {
                // The manager is called only once the prefab, the Piece and an icon all exist, so
                // a refused piece never reaches it.
                added = go != null && piece != null && piece.m_icon != null
                        && PieceManager.Instance.AddPiece(cp);
            }
            catch (Exception e)
            {
                // An exception from the manager leaves added false, so it ends up in the refusal
                // line like any other failure.
                Plugin.Log.LogWarning("Piece " + (go != null ? go.name : "?") + " not added: " + e.Message);
            }
            return Done("piece", go != null ? go.name : "(unnamed)",
                        Health33.Why(go != null, piece != null,
                                     piece != null && piece.m_icon != null, added), ref _pieces);
        }

        // The item goes in only when its prefab, its ItemDrop and an icon all
        // exist.
        internal static bool AddItem(CustomItem ci, params string[] iconSources)
        {
            GameObject go = ci?.ItemPrefab;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop != null ? drop.m_itemData?.m_shared : null;
            if (shared != null && (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null))
            {
                var icon = FirstIcon(iconSources);
                // When no source has an icon, the empty or null array stays as it is and the item
                // is refused below.
                if (icon != null) shared.m_icons = new[] { icon };
            }
            bool iconOk = shared != null && shared.m_icons != null
                          && shared.m_icons.Length > 0 && shared.m_icons[0] != null;
            bool added = false;
            try
            {
                added = go != null && drop != null && iconOk && ItemManager.Instance.AddItem(ci);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Item " + (go != null ? go.name : "?") + " not added: " + e.Message);
            }
            return Done("item", go != null ? go.name : "(unnamed)",
                        Health33.Why(go != null, drop != null, iconOk, added), ref _items);
        }

        // One registration sentence: counted when it lands, reported once and
        // added to Refused otherwise.
        private static bool Done(string kind, string name, Health33.Refusal why, ref int count)
        {
            // A Refusal of 0 means there is no reason to refuse.
            if (why == 0) { count++; return true; }
            string line = Health33.RefusedLine(kind, name, why);
            // Refused only grows here, and RefusedLines exposes it read-only.
            Refused.Add(line);
            Plugin.Log.LogError(line);
            HealthHooks.Report("registration", line);
            return false;
        }

        // The opening sentence of the startup report: how many pieces and items
        // were added and how many were refused. Reported even at zero.
        internal static void ReportSummary()
        {
            // Refused.Count counts pieces and items together.
            HealthHooks.Report("registration", Health33.SummaryLine(_pieces, _items, Refused.Count));
        }
    }
}
