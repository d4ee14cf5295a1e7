/*
 * Stores settlement layouts as ordered lists of prefab placements and provides named layouts that
 * LayoutBuilder builds from layout keys. ForLocation maps a location name to a layout key through
 * LayoutNames47 and builds that layout, or yields null when there is no mapping.
 */
namespace ZaltaVel.Settlements.World
{
    using System.Collections.Generic;
    using Logic.Layouts47;

    internal class SettlementLayout
    {
        public string Name { get; }
        /// <summary>
        /// Parts keep insertion order; the field is readonly but the list contents can still
        /// change.
        /// </summary>
        public readonly List<Part> Parts = new List<Part>();

        public SettlementLayout(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Shorthand for yaw-only placement at unit scale; for example, rotY 90 stores Euler (0,
        /// 90, 0) and RotationY 90.
        /// </summary>
        public void Add(string prefab, float x, float y, float z, float rotY = 0f)
        {
            Add(prefab, new UnityEngine.Vector3(x, y, z),
                new UnityEngine.Vector3(0f, rotY, 0f), 1f);
        }

        public void Add(string prefab, UnityEngine.Vector3 position,
            UnityEngine.Vector3 euler, float scale)
        {
            // RotationY is copied from euler.y, so the two always match for parts added here.
            Parts.Add(new Part
            {
                Prefab = prefab,
                Position = position,
                RotationY = euler.y,
                Euler = euler,
                Scale = scale
            });
        }

        internal struct Part
        {
            public string Prefab;
            public UnityEngine.Vector3 Position;
            public float RotationY;
            public UnityEngine.Vector3 Euler;
            public float Scale;
        }
    }

    internal static class Layouts
    {
        public static SettlementLayout MeadowsVillage()
        {
            return LayoutBuilder.FromLayout("vs-village");
        }
        public static SettlementLayout ForestOutpost()
        {
            return LayoutBuilder.FromLayout("vs-outpost");
        }
        public static SettlementLayout ClanlessCamp()
        {
            return LayoutBuilder.FromLayout("vs-camp");
        }
        public static SettlementLayout PlainsSteading()
        {
            return LayoutBuilder.FromLayout("vs-steading");
        }

        public static SettlementLayout ForLocation(string location)
        {
            string layout = LayoutNames47.OfLocation(location);
            // A null key returns null without calling LayoutBuilder, so callers must handle a
            // missing layout.
            return layout == null ? null : LayoutBuilder.FromLayout(layout);
        }
    }
}
