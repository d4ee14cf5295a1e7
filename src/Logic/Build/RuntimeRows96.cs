using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Build
{
    /// <summary>P-VAMP-101: a prefab's material, collapse flags and solid footprint taken from the live game at first
    /// use and added to <see cref="Collapse93.Rows"/>.</summary>
    public static class RuntimeRows96
    {
        /// <summary>
        /// Holds only the prefabs added here, so Clear removes these rows and leaves the other rows
        /// in place.
        /// </summary>
        static readonly HashSet<string> Added = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Adds a row with the live bounds (minimum and maximum corner); false when the prefab already has a row
        /// or the bounds are not finite or inverted.</summary>
        public static bool Add(string prefab, string material, bool needs, bool gives, bool isStatic,
            float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            // An existing row is never replaced, whether it came from the live game or not.
            if (string.IsNullOrEmpty(prefab) || Collapse93.Rows.ContainsKey(prefab)) return false;
            foreach (var v in new[] { minX, minY, minZ, maxX, maxY, maxZ })
                if (float.IsNaN(v) || float.IsInfinity(v)) return false;
            // Equal minimum and maximum corners are accepted, giving a zero-size box.
            if (maxX < minX || maxY < minY || maxZ < minZ) return false;
            var collapsesAsMaterial = !string.IsNullOrEmpty(material) && Array.IndexOf(CollapseMaterials93.Names, material) >= 0;
            // A static prefab gets no material, never needs support and always gives it. A
            // material not in CollapseMaterials93.Names is stored as null.
            Collapse93.Rows[prefab] = new Collapse93.Row
            {
                Material = isStatic || !collapsesAsMaterial ? null : material,
                Needs = needs && !isStatic, Gives = gives || isStatic, Static = isStatic,
                Min = new V49(minX, minY, minZ), Max = new V49(maxX, maxY, maxZ)
            };
            Added.Add(prefab);
            return true;
        }

        /// <summary>How many prefabs the live discovery has adopted since start-up.</summary>
        public static int Count { get { return Added.Count; } }

        /// <summary>Whether a prefab's row came from the live game.</summary>
        public static bool IsAdded(string prefab) { return prefab != null && Added.Contains(prefab); }

        /// <summary>Removes the adopted rows again.</summary>
        public static void Clear()
        {
            foreach (var n in Added) Collapse93.Rows.Remove(n);
            Added.Clear();
        }
    }
}
