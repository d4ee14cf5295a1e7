using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>ValheimCityBuilder + World Edit: pure constants and rules. No game state is touched here.</summary>
    public static class Vcb51V
    {
        /// <summary>Town mod plugin id.</summary>
        public const string CityBuilderGuid = "rusty.valheimcitybuilder";

        /// <summary>World Edit plugin id.</summary>
        public const string WorldEditGuid = "rusty.worldedit";

        /// <summary>Config section for the city builder links.</summary>
        public const string Section = "ValheimCityBuilder";

        /// <summary>Global key that makes World Edit admins-only.</summary>
        public const string NoCreatorGlobalKey = "cb_nocreator";

        /// <summary>ZDO key holding the city builder's building type.</summary>
        public const string BuildingKey = "anno_bld";

        /// <summary>The city builder's building type ids.</summary>
        public const int Warehouse = 1;

        public const int Watchtower = 24;

        /// <summary>Default town radius in metres.</summary>
        public const float DefaultTownRadius = 45f;

        public const int VictimTownsfolk = 3;
        public const string VictimName = "townsfolk";

        /// <summary>Sentinels for a value that could not be read.</summary>
        public const int NoInt = int.MinValue;
        public const long NoLong = long.MinValue;

        // Town identity: the tag in the top bits and the warehouse position rounded to whole metres
        // in two 24-bit fields.
        private const long TownTag = 8521654919915110400L;
        /// <summary>
        /// Adding this offset (2^23) before masking to 24 bits maps rounded coordinates from
        /// -8388608 to 8388607 onto 0..16777215, so negative positions get their own field values.
        /// </summary>
        private const int Offset = 8388608;
        /// <summary>Villager prefabs the city builder spawns.</summary>
        public static readonly string[] TownsfolkPrefabs = { "AnnoViking" };

        /// <summary>Role keys a townsperson may carry.</summary>
        public static readonly string[] RoleKeys = { "anno_settler", "anno_job", "anno_soldier", "anno_kind", "anno_archer", "anno_scout", "anno_hero", "anno_svil", "anno_overseer" };

        /// <summary>
        /// Merges the built-in names with a comma-separated extra list. Entries are trimmed and
        /// blanks dropped, and each duplicate is kept once (ordinal, case-sensitive). Built-in
        /// names come first, in their given order, and null inputs give an empty or partial list.
        /// </summary>
        public static List<string> Names(IEnumerable<string> builtIn, string extraCsv)
        {
            List<string> list = new List<string>();
            if (builtIn != null) foreach (string n in builtIn) Add(list, n);
            if (!string.IsNullOrEmpty(extraCsv))
                foreach (string n in extraCsv.Split(',')) Add(list, n);
            return list;
        }

        private static void Add(List<string> list, string n)
        {
            n = (n ?? "").Trim();
            if (n.Length > 0 && !list.Contains(n)) list.Add(n);
        }

        /// <summary>Exact name or 'Name(Clone)'.</summary>
        public static bool IsListed(string prefabName, IEnumerable<string> names)
        {
            if (string.IsNullOrEmpty(prefabName) || names == null) return false;
            // Matching on "name(" means "AnnoViking(Clone)" counts but "AnnoVikingChief" does not;
            // the comparison is ordinal and case-sensitive.
            foreach (string n in names)
                if (!string.IsNullOrEmpty(n) && (prefabName == n || prefabName.StartsWith(n + "(", StringComparison.Ordinal)))
                    return true;
            return false;
        }

        /// <summary>
        /// True when the callback reports any one key present; it stops at the first hit. A null
        /// key list or a null callback gives false.
        /// </summary>
        public static bool HasAnyKey(IEnumerable<string> keys, Func<string, bool> present)
        {
            if (keys == null || present == null) return false;
            foreach (string k in keys)
                if (present(k)) return true;
            return false;
        }

        /// Townsfolk = enabled + listed + not a player + alive + role when required.
        public static bool IsTownsfolk(bool enabled, bool listed, bool isPlayer, bool dead,
            bool requireRole, bool hasRole)
        {
            return enabled && listed && !isPlayer && !dead && (!requireRole || hasRole);
        }

        /// <summary>Building type from the int, long or string reading of the ZDO value, in that order; 0 if none.</summary>
        public static int BuildingType(int asInt, long asLong, string asString)
        {
            // A reading of 0 counts as unread just like the sentinel. For example, int 0 with
            // string "7" gives 7.
            if (asInt != NoInt && asInt != 0) return asInt;
            // Long values are taken only strictly inside the int range, so exactly int.MaxValue
            // falls through to the string reading.
            if (asLong != NoLong && asLong != 0 && asLong > int.MinValue && asLong < int.MaxValue) return (int)asLong;
            int s;
            if (!string.IsNullOrEmpty(asString) && int.TryParse(asString.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out s))
                return s;
            return 0;
        }

        /// <summary>
        /// Distance on the ground plane only. Height is ignored, so a point 10 m straight above a
        /// warehouse is at distance 0.
        /// </summary>
        public static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Plain data for one city-builder object: its position, its building type, and whether
        /// CountWithin counts it as a seer.
        /// </summary>
        public sealed class TownZdo
        {
            public float X, Y, Z;
            public int Type;
            public bool Seer;
        }

        /// Index of the nearest entry of a type within the flat radius; -1 if none.
        public static int NearestOfType(IList<TownZdo> zdos, float x, float z, float radius, int type)
        {
            // The radius is inclusive. On equal distances the earlier index wins because a tie is
            // skipped.
            int found = -1;
            float best = float.MaxValue;
            if (zdos == null) return -1;
            for (int i = 0; i < zdos.Count; i++)
            {
                TownZdo o = zdos[i];
                if (o == null || o.Type != type) continue;
                float d = Flat(o.X, o.Z, x, z);
                if (d > radius || d >= best) continue;
                found = i;
                best = d;
            }
            return found;
        }

        /// <summary>
        /// With seers true the type argument is ignored and only entries with Seer set are counted.
        /// The radius is inclusive.
        /// </summary>
        public static int CountWithin(IList<TownZdo> zdos, float x, float z, float radius, int type, bool seers = false)
        {
            int n = 0;
            if (zdos == null) return 0;
            foreach (TownZdo z0 in zdos)
            {
                if (z0 == null) continue;
                if ((seers ? z0.Seer : z0.Type == type) && Flat(z0.X, z0.Z, x, z) <= radius) n++;
            }
            return n;
        }

        /// A settlement with a warehouse near and no anchor of its own uses the town as its anchor.
        public static bool UseTownAnchor(bool enabled, bool hasOwnAnchor, bool warehouseNear)
        {
            return enabled && !hasOwnAnchor && warehouseNear;
        }

        /// <summary>
        /// Seers always make a town watch. Watchtowers count only when watchtowersWarn is set.
        /// </summary>
        public static bool TownWatches(int seers, int watchtowers, bool watchtowersWarn)
        {
            return seers > 0 || (watchtowersWarn && watchtowers > 0);
        }

        /// <summary>
        /// Example: x = 10.4 and z = -3.6 round to 10 and -4, giving fields 8388618 and 8388604.
        /// The first field is shifted left 24 bits under the tag. Math.Round rounds halves to even,
        /// so 2.5 becomes 2.
        /// </summary>
        public static long TownKey(float x, float z)
        {
            long a = ((long)Math.Round(x) + Offset) & 0xFFFFFFL;
            long b = ((long)Math.Round(z) + Offset) & 0xFFFFFFL;
            return TownTag | (a << 24) | b;
        }

        /// <summary>
        /// Compares only the top 16 bits of the key with TownTag; the two position fields below
        /// them are ignored.
        /// </summary>
        public static bool IsTownKey(long key)
        {
            return (key & -281474976710656L) == TownTag;
        }

        /// <summary>Whether the vampire's distance lies in the reveal band around a town of this radius.</summary>
        public static bool InBand(float vampireDistance, float townRadius, float extraMeters)
        {
            return VillageRules.InRevealBand(vampireDistance, townRadius, extraMeters);
        }

        /// <summary>
        /// Town witnesses carry village key 0, and a missing object is never counted as a villager.
        /// </summary>
        public static VillageRules.WitnessFacts Witness(bool exists, bool isPlayer, bool townsfolk, float distanceToWarehouse)
        {
            return new VillageRules.WitnessFacts
            {
                Exists = exists, IsPlayer = isPlayer, IsVillager = exists && townsfolk,
                VillageKey = 0, DistanceToCentre = distanceToWarehouse
            };
        }

        /// <summary>
        /// Without a warehouse the town key and radius are reported as 0. The reason is never null.
        /// </summary>
        public static VillageRules.RevealReportFacts TownReport(bool senderIsVampire, string reason, long reportedKey,
            bool warehouseExists, float x, float z, float townRadius, float vampireDistance, float extraMeters)
        {
            return new VillageRules.RevealReportFacts
            {
                SenderIsVampire = senderIsVampire,
                Reason = reason ?? "",
                ReportedKey = reportedKey,
                StoneExists = warehouseExists,
                StoneKey = warehouseExists ? TownKey(x, z) : 0,
                StoneRadius = warehouseExists ? townRadius : 0f,
                VampireDistance = vampireDistance,
                ExtraMeters = extraMeters
            };
        }

        // ------------------------------ Health and compatibility report -----------------------------
        public static string HealthLine(bool cityBuilder, bool worldEdit, bool enabled)
        {
            return "ValheimCityBuilder: " + (cityBuilder ? "installed" : "not installed")
                + ", World Edit " + (worldEdit ? "installed" : "not installed") + "; "
                + (enabled ? "townsfolk count as mortals and towns as raid targets ([ValheimCityBuilder] Enabled)."
                           : "links off ([ValheimCityBuilder] Enabled = false).");
        }

        /// <summary>Status line for the no-creator key. Returns null when the key is already set by someone else.</summary>
        public static string NoCreatorLine(bool keySet, bool setByZenmenia)
        {
            // This is checked before keySet, so a key this mod set reports as such even though the
            // key is set.
            if (setByZenmenia)
                return "World Edit: global key cb_nocreator set by Blóðætt ([ValheimCityBuilder] ServerSetsNoCreatorKey): World Edit is admins-only.";
            if (keySet) return null;
            return "WARNING: global key cb_nocreator is not set, so any player with World Edit can " +
                   "clear lair pieces and dig past [LairProtection]. Run setkey cb_nocreator on the server, " +
                   "or set [ValheimCityBuilder] ServerSetsNoCreatorKey = true.";
        }
    }
}
