using System;

namespace ZaltaVel.Logic
{
    /// <summary>Pure compass-offset math — heading conventions and the strip clamp.</summary>
    public static class CompassRules
    {
        private const double Rad2Deg = 57.29577951308232;

        /// <summary>
        /// Compass heading in degrees: 0 = North (+Z), 90 = East (+X).
        /// </summary>
        public static float Yaw(float dx, float dz)
        {
            // Atan2 takes (dx, dz), not (dz, dx), which puts 0 on +Z. Example: dx=1, dz=0 gives
            // 90. The result lies in -180..180.
            return (float)(Math.Atan2(dx, dz) * Rad2Deg);
        }

        public static float Delta(float from, float to)
        {
            // C# % keeps the sign of the dividend, so d starts in (-360, 360). Example: from 350
            // to 10 gives -340, which folds to +20.
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        /// <returns>strip x; <paramref name="offStrip"/> = true when the target is beyond ±span/2.</returns>
        public static float StripX(float relative, float span, float width, out bool offStrip)
        {
            // A floor of 1 keeps the later division from hitting zero for a tiny or zero span.
            float half = Math.Max(1f, span * 0.5f);
            offStrip = Math.Abs(relative) > half;
            float clamped = Math.Max(-half, Math.Min(half, relative));
            // Example: span 180, width 400, relative 45 gives half 90 and x = 45/90 * 200 = 100.
            return (clamped / half) * (width * 0.5f);
        }
    }
}
