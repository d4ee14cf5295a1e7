using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Photo94
{
    // A point or direction in the world, without the engine's types.
    public struct V94
    {
        public float X, Y, Z;
        public V94(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static V94 operator +(V94 a, V94 b) { return new V94(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V94 operator -(V94 a, V94 b) { return new V94(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V94 operator *(V94 a, float s) { return new V94(a.X * s, a.Y * s, a.Z * s); }
        public float Length { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    }

    // One camera: where it stands, what it looks at, which way is up, its clip planes and
    // how far it stands off.
    public sealed class PhotoView94
    {
        public string Name = "";
        public V94 Pos, Target, Up;
        public float Near, Far, Distance;
    }

    // The five fixed views of a sheet: four round the piece at the elevation, one from above.
    public static class PhotoCamera94
    {
        public static readonly string[] Labels = { "FRONT", "RIGHT", "BACK", "LEFT", "TOP" };

        // The views of the box from min to max: far enough off that the box's sphere fills
        // `fill` of the narrower field of view.
        public static List<PhotoView94> Views(V94 min, V94 max, float fovDeg, float aspect, float elevationDeg, float fill)
        {
            V94 c = (min + max) * 0.5f;
            float r = Math.Max(0.5f, (max - min).Length * 0.5f);
            double half = fovDeg * Math.PI / 360.0;
            double narrow = aspect < 1f ? Math.Atan(Math.Tan(half) * aspect) : half;
            float d = (float)(r / (Math.Max(0.05f, fill) * Math.Sin(narrow)));
            double el = elevationDeg * Math.PI / 180.0;
            List<PhotoView94> views = new List<PhotoView94>();
            for (int i = 0; i < 4; i++)
            {
                // Front looks from -Z, then round by quarter turns: right (+X), back (+Z), left (-X).
                double yaw = i * Math.PI / 2.0;
                V94 dir = new V94((float)(Math.Sin(yaw) * Math.Cos(el)), (float)Math.Sin(el), (float)(-Math.Cos(yaw) * Math.Cos(el)));
                views.Add(View(Labels[i], c + dir * d, c, new V94(0f, 1f, 0f), d, r));
            }
            views.Add(View(Labels[4], c + new V94(0f, d, 0f), c, new V94(0f, 0f, 1f), d, r));
            return views;
        }

        private static PhotoView94 View(string name, V94 pos, V94 target, V94 up, float d, float r)
        {
            return new PhotoView94 { Name = name, Pos = pos, Target = target, Up = up, Distance = d, Near = Math.Max(0.1f, d - 2f * r), Far = d + 2f * r };
        }
    }

    // The render settings a shot takes: shadows reaching past the piece, full detail.
    public static class PhotoRender94
    {
        public static float ShadowDistance(float current, float distance, float radius)
        {
            return Math.Max(current, distance + radius);
        }

        public static float Lod(float current)
        {
            return Math.Max(current, 2f);
        }
    }

    // The time of day, weather and HUD on the machine taking the photos.
    public sealed class PhotoEnv94
    {
        public bool DebugTimeOn;
        public float DebugTime;
        public string ForceEnv = "";
        public bool HudHidden;

        // Daylight, clear weather and no HUD.
        public static PhotoEnv94 Photo()
        {
            return new PhotoEnv94 { DebugTimeOn = true, DebugTime = Ids94photo.PhotoTimeOfDay, ForceEnv = Ids94photo.PhotoEnvironment, HudHidden = true };
        }

        // What changes from a to b, one line a setting.
        public static List<string> Diff(PhotoEnv94 a, PhotoEnv94 b)
        {
            List<string> d = new List<string>();
            if (a == null || b == null) return d;
            if (a.DebugTimeOn != b.DebugTimeOn || a.DebugTime != b.DebugTime)
                d.Add("time of day " + (a.DebugTimeOn ? a.DebugTime.ToString("0.##", CultureInfo.InvariantCulture) : "running") + " -> "
                    + (b.DebugTimeOn ? b.DebugTime.ToString("0.##", CultureInfo.InvariantCulture) : "running"));
            if ((a.ForceEnv ?? "") != (b.ForceEnv ?? ""))
                d.Add("weather " + (string.IsNullOrEmpty(a.ForceEnv) ? "as it comes" : a.ForceEnv) + " -> " + (string.IsNullOrEmpty(b.ForceEnv) ? "as it comes" : b.ForceEnv));
            if (a.HudHidden != b.HudHidden) d.Add("HUD " + (a.HudHidden ? "hidden" : "shown") + " -> " + (b.HudHidden ? "hidden" : "shown"));
            return d;
        }
    }
}
