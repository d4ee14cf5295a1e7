using System;

/// <summary>
/// Whether a surface spot is where the Gate may open: always on Mountain;
/// below stage 2 also with a mountainside rising behind, ground that doesn't
/// rise in front, and Black Forest within reach. The caller supplies the
/// height and biome lookups.
/// </summary>
namespace ZaltaVel.Logic.Nidavellir100
{
    public static class GateSite100
    {
        public const float BehindDistance = 24f;
        public const float BehindRise = 6f;
        public const float FrontDistance = 16f;
        public const float FrontRise = 2f;
        public const float ForestRadius = 250f;

        /// <summary>The reason the spot is no good, or null if it's fine.</summary>
        public static string Refusal(float x, float z, int stage,
            Func<float, float, string> biomeAt, Func<float, float, float> heightAt)
        {
            // With no biome lookup, every spot passes.
            if (biomeAt == null) return null;
            if (biomeAt(x, z) != "Mountain") return "not Mountain";
            // From stage 2 on, Mountain alone is enough.
            if (stage >= 2) return null;
            // With no height lookup, both slope tests are skipped.
            if (heightAt != null)
            {
                float h = heightAt(x, z);
                // At stage 1, a rise of 3 behind is enough instead of 6.
                float need = stage == 1 ? 3f : BehindRise;
                // Behind is +z and in front is -z.
                if (heightAt(x, z + BehindDistance) < h + need)
                    return "no mountainside behind";
                if (heightAt(x, z - FrontDistance) > h + FrontRise)
                    return "ground rises in front";
            }
            // Look for Black Forest along rays, on two rings around the spot.
            float radius = stage == 1 ? 500f : ForestRadius;
            int dirs = 16;
            for (int r = 1; r <= 2; r++)
                for (int d = 0; d < dirs; d++)
                {
                    // Ray 0 points along +z, since sin 0 is 0 and cos 0 is 1.
                    double a = d * System.Math.PI * 2.0 / dirs;
                    // The inner ring is at half the radius and the outer ring at the full radius:
                    // 125 and 250 by default. That gives 32 samples in all.
                    float scale = radius * r / 2f;
                    float px = x + (float)(System.Math.Sin(a) * scale);
                    float pz = z + (float)(System.Math.Cos(a) * scale);
                    if (biomeAt(px, pz) == "BlackForest") return null;
                }
            return "no Black Forest near";
        }
    }
}
