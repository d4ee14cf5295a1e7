using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.World
{
    /// <summary>
    /// Turns a layout file into a settlement layout and places it: into a location container (the
    /// world places the location later) or straight into the world in front of a player.
    /// </summary>
    internal static class LayoutBuilder
    {
        /// <summary>The layout of this name as the machine builds it (P-VAMP-47), or null when no
        /// file holds it.</summary>
        internal static SettlementLayout FromLayout(string name)
        {
            LayoutFile47 file = Layouts47Game.Get(name);
            if (file == null) return null;
            var layout = new SettlementLayout(name);
            foreach (LayoutPiece47 p in file.Pieces)
            {
                if (p == null || string.IsNullOrEmpty(p.Prefab)) continue;
                layout.Add(p.Prefab, new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]),
                    new Vector3(p.Rot[0], p.Rot[1], p.Rot[2]), p.Scale);
            }
            // the place's own prefabs (heart, board, trader, seer, settlers, totem) stand on its
            // markers, each under its Data, as Settlements51R.ToLayout43 reads them.
            foreach (LayoutMarker47 m in file.Markers)
                if (m.Type == "heart" || m.Type == "board" || m.Type == "trader" || m.Type == "seer" || m.Type == "spawn" || m.Type == "totem")
                    layout.Add(m.Data, m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1]);
            return layout;
        }

        /// <summary>
        /// The prefab a layout piece is built from: its hardened copy (the "VS_loc_" name that
        /// never wears) where the scene holds one, else the piece itself; null when the scene knows
        /// neither.
        /// </summary>
        internal static string ResolveName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return null;
            if (!prefab.StartsWith(SettlerBeds52_2.HardenedPrefix, System.StringComparison.Ordinal))
            {
                string hardened = SettlerBeds52_2.HardenedPrefix + prefab;
                if (ZNetScene.instance.GetPrefab(hardened) != null) return hardened;
            }
            return ZNetScene.instance.GetPrefab(prefab) != null ? prefab : null;
        }

        /// <summary>Builds every part the scene knows under the container, in the container's own
        /// space; returns how many were built.</summary>
        internal static int BuildInto(Transform parent, SettlementLayout layout)
        {
            if (parent == null || layout == null) return 0;
            int built = 0;
            foreach (SettlementLayout.Part part in layout.Parts)
            {
                GameObject prefab = Prefab(part.Prefab);
                if (prefab == null) continue;
                GameObject go = Object.Instantiate(prefab, parent, false);
                go.transform.localPosition = part.Position;
                go.transform.localRotation = Quaternion.Euler(part.Euler);
                go.transform.localScale = Vector3.one * part.Scale;
                built++;
            }
            return built;
        }

        /// <summary>Builds the layout in the world at a point and a turn; returns how many parts
        /// were built.</summary>
        internal static int BuildAt(Vector3 where, Quaternion rotation, SettlementLayout layout)
        {
            if (layout == null) return 0;
            int built = 0;
            foreach (SettlementLayout.Part part in layout.Parts)
            {
                GameObject prefab = Prefab(part.Prefab);
                if (prefab == null) continue;
                GameObject go = Object.Instantiate(prefab, where + rotation * part.Position,
                    rotation * Quaternion.Euler(part.Euler));
                go.transform.localScale = Vector3.one * part.Scale;
                built++;
            }
            return built;
        }

        private static GameObject Prefab(string name)
        {
            string resolved = ResolveName(name);
            return resolved != null ? ZNetScene.instance.GetPrefab(resolved) : null;
        }
    }
}
