/*
 * Holds the fixed names of bundled layouts, maps generated location ids to the layout they are
 * built from, and lists every bundled name in a set order. The sky helpers format island numbers
 * into two-digit names, and the "stone-" prefix marks a location's re-authored form.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// P-VAMP-47 - the names authored layouts are known by: the built-in sky names and the
    /// bundled built-in interiors.
    /// </summary>
    public static class LayoutNames47
    {
        public const string Enoch = "enoch-city";
        public const string Irad = "irad-giant";
        public const string Zillah = "zillah-tower";

        public const string Swamp = "swamp-settlement";
        public const string Mountain = "mountain-settlement";
        public const string Mistlands = "mistlands-settlement";

        public const string VsVillage = "vs-village";
        public const string VsOutpost = "vs-outpost";
        public const string VsSteading = "vs-steading";
        public const string VsCamp = "vs-camp";

        public const string CampGuards = "camp-guards";
        public const string TakenTown = "taken-town";

        public const string SkyPrefix = "sky-island-";
        public const int SkyFiles = 13;

        public const string StonePrefix = "stone-";

        /// <summary>"sky-island-03" - island one is 01, and the bundled names are two digits.</summary>
        public static string Sky(int island1)
        {
            // The "00" format pads but never truncates, so 3 gives "sky-island-03" and 100 gives
            // "sky-island-100".
            return SkyPrefix + island1.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string SkyFor(int island, int files = SkyFiles)
        {
            int span = Math.Max(1, files);
            // Wraps any island number, negatives included, into 1..files. With 13 files, island 13
            // gives "sky-island-01" and island -1 gives "sky-island-13". A file count below 1
            // always gives 01.
            return Sky((((island % span) + span) % span) + 1);
        }

        /// <summary>The bundled name a generated place is built from; null if it has none.</summary>
        public static string OfLocation(string location)
        {
            string name;
            // The lookup is ordinal and case-sensitive, and a null location gives null.
            return location != null && ByLocation.TryGetValue(location, out name) ? name : null;
        }

        /// <summary>The layout name a generated place has been re-authored into.</summary>
        public static string StoneOf(string location)
        {
            string bundled = OfLocation(location);
            // For example, "VS_MeadowsVillage" maps to "vs-village" and becomes
            // "stone-vs-village".
            return bundled == null ? null : StonePrefix + bundled;
        }

        /// <summary>
        /// Every bundled name this release ships.
        /// </summary>
        public static List<string> Defaults()
        {
            List<string> names = new List<string> { Enoch, Irad, Zillah };
            for (int i = 1; i <= SkyFiles; i++) names.Add(Sky(i));
            names.AddRange(new[] { Swamp, Mountain, Mistlands, VsVillage, VsOutpost, VsSteading, VsCamp });
            // Home-town layout names are appended as they come, without the duplicate check used
            // for the stone names below.
            names.AddRange(HomeTowns60.HomeTowns60.LayoutNames);
            foreach (string location in Settlements43.Places43b.PeopledLocations)
            {
                string bundled = StoneOf(location);
                // The Contains check keeps a stone name that both location lists produce from
                // appearing twice.
                if (bundled != null && !names.Contains(bundled)) names.Add(bundled);
            }
            foreach (string location in HomeTowns60.HomeTowns60.Locations)
            {
                string bundled = StoneOf(location);
                if (bundled != null && !names.Contains(bundled)) names.Add(bundled);
            }
            names.Add(CampGuards);
            names.Add(TakenTown);
            // These names are appended without a duplicate check; only the stone names and city
            // layouts below are filtered.
            names.AddRange(Settlements43.Settlements51R.NewLayoutNames());
            names.Add("nidavellir-gate");
            names.Add("nidavellir-city");
            foreach (string city in Nidavellir100.CityLayouts100.Names)
            {
                if (!names.Contains(city)) names.Add(city);
            }
            return names;
        }

        /// <summary>
        /// Keys are matched ordinally, and only the locations listed here have a bundled or stone
        /// layout.
        /// </summary>
        public static readonly Dictionary<string, string> ByLocation = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "VS_MeadowsVillage", VsVillage },
            { "VS_ForestOutpost", VsOutpost },
            { "VS_PlainsSteading", VsSteading },
            { "VS_ClanlessCamp", VsCamp },
            { "VG_SwampSettlement", Swamp },
            { "VG_MountainSettlement", Mountain },
            { "VG_MistlandsSettlement", Mistlands },
            { "VG_HomeTown_Midgard", "home-town-midgard" },
            { "VG_HomeTown_Nidavellir", "home-town-nidavellir" },
            { "VG_HomeTown_Greenwood", "home-town-greenwood" },
            { "VG_HomeTown_Alfheim", "home-town-alfheim" }
        };
    }
}
