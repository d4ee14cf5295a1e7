using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>Pure rules of the warning bell: what it may be built from, who counts as inside its radius, and the cooldown between rings.</summary>
    public static class BellRules
    {
        /// <summary>The bell piece. One fixed internal id for every language and every recipe.</summary>
        public const string Prefab = "VG_WarningBell";

        /// <summary>The game's bell holder prefab.</summary>
        public const string SourcePrefab = "fader_bellholder";

        /// <summary>The bell item.</summary>
        public const string BellItem = "Bell";

        /// <summary>The bell's sound effect prefab.</summary>
        public const string SoundPrefab = "sfx_fader_bell";

        public static readonly string[] FallbackSources = { "iron_pole", "wood_pole2" };

        public const string FaderStandPrefix = SourcePrefab;

        /// <summary>How often the bell rescans for vampires.</summary>
        public const float RescanSeconds = 5f;

        /// <summary>How often a built bell pings.</summary>
        public const float PingSeconds = 20f;

        /// <summary>True when the prefab name is set and does not start with the fader stand's prefix.</summary>
        public static bool SafeFromFaderAltar(string prefabName)
        {
            // Null or empty names are rejected. The prefix check is ordinal and case-sensitive.
            return !string.IsNullOrEmpty(prefabName) && !prefabName.StartsWith(FaderStandPrefix, StringComparison.Ordinal);
        }

        /// <summary>True for instances of the bell itself, not its stand or its ringer.</summary>
        public static bool IsBell(string prefabName)
        {
            // Exact ordinal equality, so a name with any suffix does not match.
            return prefabName == Prefab;
        }

        /// <summary>Whether this player may place the piece: a vampire may not place the bell; everything else is allowed.</summary>
        public static bool MayBuild(string prefabName, bool isVampire)
        {
            // Non-vampires may build everything, and a vampire is blocked only from the bell.
            return !isVampire || !IsBell(prefabName);
        }

        /// <summary>True hides the bell from a vampire's build menu.</summary>
        public static bool HideFromMenu(string prefabName, bool isVampire)
        {
            return !MayBuild(prefabName, isVampire);
        }

        /// <summary>True when a player is within `radius` of the bell. A negative radius is treated as zero.</summary>
        public static bool WithinRadius(float bx, float by, float bz, float px, float py, float pz, float radius)
        {
            if (radius < 0f) radius = 0f;
            // Uses doubles and squared distances, so no square root is taken. The boundary counts
            // as inside: a distance of exactly `radius` is in range.
            double dx = px - bx;
            double dy = py - by;
            double dz = pz - bz;
            return dx * dx + dy * dy + dz * dz <= (double)radius * radius;
        }

        /// <summary>True when at least `cooldownSeconds` have passed since the last ring - and always for the first ring (`lastRingTicks` is 0). Ticks are DateTime ticks (100 ns); the comparison runs in that same unit.</summary>
        public static bool CooldownOver(long lastRingTicks, long nowTicks, float cooldownSeconds)
        {
            // 0 means the bell has never rung.
            if (lastRingTicks <= 0L) return true;
            if (nowTicks < lastRingTicks) return true; // clock skew or a stale timestamp must not block ringing
            if (cooldownSeconds < 0f) cooldownSeconds = 0f;
            // For example, 30 s gives 300,000,000 ticks. A negative cooldown counts as 0, so any
            // later tick passes.
            long cooldownTicks = (long)(cooldownSeconds * (float)TimeSpan.TicksPerSecond);
            return nowTicks - lastRingTicks >= cooldownTicks;
        }

        /// <summary>The newer of the ZDO stamp and the server's memory.</summary>
        public static long EffectiveLastRing(long zdoTicks, long serverMemoTicks)
        {
            // Whichever copy saw the later ring wins; both at 0 means the bell has never rung.
            return Math.Max(zdoTicks, serverMemoTicks);
        }

        /// <summary>The ring decision: a vampire is in range and the cooldown has passed.</summary>
        public static bool ShouldRing(long lastRingTicks, long nowTicks, float cooldownSeconds, bool vampireInRange)
        {
            return vampireInRange && CooldownOver(lastRingTicks, nowTicks, cooldownSeconds);
        }

        /// <summary>Only vampires trigger the bell. With invisibility detection any vampire does; otherwise one in mist or invisible does not.</summary>
        public static bool Triggers(bool isVampire, bool inMist, bool vampirizmInvisible, bool detectsInvisible)
        {
            if (!isVampire) return false;
            // Detection overrides both mist and invisibility.
            if (detectsInvisible) return true;
            return !inMist && !vampirizmInvisible;
        }

        /// <summary>True when the server writes the ring timestamp: no owner, the server is the owner, or the owner is offline.</summary>
        public static bool ServerWritesKey(long ownerUid, long serverUid, bool ownerOnline)
        {
            // An offline owner cannot write, so the server takes over.
            return ownerUid == 0L || ownerUid == serverUid || !ownerOnline;
        }

        /// <summary>With a creator recorded and online the ring is theirs; otherwise the nearest player rings. 0 means "no creator".</summary>
        public static long ChooseRinger(long ownerUid, bool ownerOnline, long nearestPlayerUid)
        {
            // The nearest player's uid is returned as given, including when a creator is recorded
            // but offline.
            return ownerUid != 0L && ownerOnline ? ownerUid : nearestPlayerUid;
        }

        /// <summary>Who gets the bell's ping: the creator while online, otherwise nobody.</summary>
        public static long PingTarget(long creatorPlayerId, IEnumerable<long> onlinePlayerIds)
        {
            // 0 means no ping. A creator who is offline or absent from the list gets none.
            if (creatorPlayerId == 0L || onlinePlayerIds == null) return 0L;
            foreach (long online in onlinePlayerIds)
            {
                if (online == creatorPlayerId) return creatorPlayerId;
            }

            return 0L;
        }
    }
}
