using System;

namespace ZaltaVel.Logic
{
    public static class HavenRules
    {
        public const string UndercroftPiece = "OdinsUndercroft";
        public const string MinicroftPiece = "OdinsMinicroft";
        public const string InteriorEnvironment = "OU_Undercroft";

        /// <summary>Height of the interior above its entrance when no usable value is given.</summary>
        public const float DefaultInteriorHeight = 1200f;

        /// <summary>Horizontal reach of the interior around its entrance.</summary>
        public const float InteriorRadius = 45f;

        public const float BandBelow = 10f;
        public const float BandAbove = 40f;

        public static bool CreatesCroft(string prefabName) =>
            prefabName == UndercroftPiece || prefabName == MinicroftPiece;

        public static bool MayBuild(string prefabName, bool isVampire) =>
            isVampire || !CreatesCroft(prefabName);

        /// <summary>True when a non-vampire may not select this croft piece on the hammer menu.</summary>
        public static bool HideFromMenu(string prefabName, bool isVampire) =>
            !MayBuild(prefabName, isVampire);

        public static bool InInteriorBand(float dx, float dz, float heightAboveEntrance, float interiorHeight)
        {
            // NaN, zero or a negative height falls back to 1200, so the band is never measured at
            // the entrance itself.
            if (float.IsNaN(interiorHeight) || interiorHeight <= 0f) interiorHeight = DefaultInteriorHeight;

            // Comparing squared distances avoids a square root: 45 squared is 2025.
            if (dx * dx + dz * dz > InteriorRadius * InteriorRadius) return false;

            // With the default height the band runs from 1190 to 1240 above the entrance, so 1195
            // passes and 1185 fails. A NaN height above the entrance fails both comparisons.
            var above = heightAboveEntrance - interiorHeight;
            return above >= -BandBelow && above <= BandAbove;
        }

        /// <summary>
        /// True when the player stands in the interior. The interior environment wins; else a
        /// known interior-box test wins; else the measured band stands in.
        /// </summary>
        public static bool InsideInterior(string environmentName, bool? interiorBox, bool inBand)
        {
            // Ordinal match, so the environment name must be spelled exactly as
            // InteriorEnvironment.
            if (string.Equals(environmentName, InteriorEnvironment, StringComparison.Ordinal)) return true;
            if (interiorBox.HasValue) return interiorBox.Value;
            return inBand;
        }

        public static float SunIntensity(float intensity, bool insideInterior) =>
            insideInterior ? 0f : intensity;

        /// <summary>Sheltered when Vampirizm says so or when inside the interior.</summary>
        public static bool Sheltered(bool vampirizmSheltered, bool insideInterior) =>
            vampirizmSheltered || insideInterior;
    }

}
