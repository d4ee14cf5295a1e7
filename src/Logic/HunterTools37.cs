using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// 1.0.37 — the hunter's tools for finding a vampire: the garlic bomb, the holy bell trap, the
    /// sun lantern and the tracker lantern, which shows where vampirized creatures have been.
    /// </summary>
    public static class HunterTools37
    {
        public sealed class Settings
        {
            public float BombRadius = 5f, BombStacks = 30f;
            public float TrapRadius = 3f, TrapDamage = 30f, TrapCooldown = 60f, TrapExposureSeconds = 8f;
            public float LanternRadius = 4f, LanternSunDamagePerSecond = 5f, LanternFuelSeconds = 60f;
            public float TrackHours = 3f, TrackRadius = 50f, TrackEverySeconds = 5f;
        }

        public const string GarlicBomb          = "VG_GarlicBomb";
        public const string GarlicBombProjectile = "VG_GarlicBomb_projectile";
        public const string HolyTrap             = "VG_HolyBellTrap";
        public const string SunLantern           = "VG_SunLantern";
        public const string TrackerLantern       = "VG_TrackerLantern";

        public const string RpcGarlicBomb = "VG_GarlicBombHit";
        public const string RpcHolyTrap   = "VG_HolyTrapRing";
        public const string RpcSunLantern = "VG_SunLanternBurn";
        public const string RpcTracksAsk  = "VG_TracksAsk";
        public const string RpcTracks     = "VG_Tracks";

        /// <summary>
        /// Compares squared distance with no square root. With radius 5 and the default slack 2,
        /// anything within 7 units counts, so 49 is the limit.
        /// </summary>
        public static bool InReach(float dx, float dy, float dz, float radius, float slack = 2f)
        {
            float r = radius + slack;
            return dx * dx + dy * dy + dz * dz <= r * r;
        }

        /// <summary>A hunter's tool works only for a user who is not a vampire.</summary>
        public static bool ToolWorks(bool userIsVampire) { return !userIsVampire; }

        /// <summary>The trap rings only with a vampire close enough, and only off cooldown.</summary>
        public static bool TrapRings(double now, double readyAt, int vampiresNear)
        {
            // A vampire present at exactly readyAt already rings the trap.
            return vampiresNear > 0 && now >= readyAt;
        }

        /// <summary>
        /// A negative cooldown counts as zero, so the trap is ready again at once.
        /// </summary>
        public static double TrapNextReady(double now, float cooldown) { return now + Math.Max(0f, cooldown); }

        /// <summary>What <paramref name="seconds"/> of sun from a held lantern does, the shared resist way.</summary>
        public static float LanternBurn(float damagePerSecond, float seconds, float sunRating, float maxReduction)
        {
            // Negative damage or time counts as zero before the resist is applied, so the burn
            // never starts negative.
            return ResistRules.Reduce(Math.Max(0f, damagePerSecond) * Math.Max(0f, seconds), sunRating, maxReduction);
        }

        /// <summary>One fuel batch is this many seconds of burning.</summary>
        public static bool FuelDue(float litSeconds, float fuelSeconds) { return litSeconds >= Math.Max(1f, fuelSeconds); }

        /// <summary>Tracks show at night, to a hunter, with a lantern held — and not to a vampire by it.</summary>
        public static bool ShowTracks(bool night, bool holderIsVampire, bool holdingLantern)
        {
            return night && holdingLantern && !holderIsVampire;
        }

        /// <summary>
        /// Example: 3 hours in a 1800-second day gives 3 / 24 * 1800 = 225 seconds. A negative hour
        /// count gives 0. A day shorter than 1 second counts as 1.
        /// </summary>
        public static double HoursToGameSeconds(float hours, float dayLengthSeconds)
        {
            return Math.Max(0f, hours) / 24.0 * Math.Max(1f, dayLengthSeconds);
        }

        public struct Track
        {
            public long Vampire;
            public float X, Y, Z;
            public double GameTime;
        }

        /// <summary>Where vampirized creatures have been, within a radius, recent ones first.</summary>
        public sealed class TrackStore
        {
            private readonly List<Track> _all = new List<Track>();
            private readonly Dictionary<long, Track> _last = new Dictionary<long, Track>();

            public int Count { get { return _all.Count; } }

            /// <summary>One note per creature per interval, and only when it moved.</summary>
            public bool Note(long vampire, float x, float y, float z, double gameTime, float everySeconds)
            {
                Track last;
                if (_last.TryGetValue(vampire, out last))
                {
                    float dx = x - last.X, dz = z - last.Z;
                    if (gameTime - last.GameTime < everySeconds || dx * dx + dz * dz < 1f) return false;
                }
                var t = new Track { Vampire = vampire, X = x, Y = y, Z = z, GameTime = gameTime };
                _all.Add(t);
                _last[vampire] = t;
                return true;
            }

            /// <summary>
            /// A track exactly maxAgeSeconds old is kept. Only older ones go.
            /// </summary>
            public void Prune(double gameTime, double maxAgeSeconds)
            {
                _all.RemoveAll(t => gameTime - t.GameTime > maxAgeSeconds);
            }

            public List<Track> Near(float x, float z, float radius, double gameTime, double maxAgeSeconds, int max = 200)
            {
                var found = new List<Track>();
                foreach (var t in _all)
                {
                    // The age is checked again here, so tracks not yet pruned are still hidden
                    // once too old.
                    if (gameTime - t.GameTime > maxAgeSeconds) continue;
                    float dx = t.X - x, dz = t.Z - z;
                    // Distance is horizontal only, so height does not matter.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    found.Add(t);
                }
                // The whole store is filtered before sorting, then the newest max tracks are kept.
                return found.OrderByDescending(t => t.GameTime).Take(max).ToList();
            }
        }
    }
}
