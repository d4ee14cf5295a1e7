using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// The second settlement pass: the place kinds, their locations and the ZDO keys a place
    /// keeps beside the hearth. Pure rules.
    /// </summary>
    public static class Places43b
    {
        // locations: the three VG settlements, the camp and the VV village site marker
        public const string SwampLocation = "VG_SwampSettlement";
        public const string MountainLocation = "VG_MountainSettlement";
        public const string MistlandsLocation = "VG_MistlandsSettlement";
        public const string CampLocation = "VS_ClanlessCamp";
        public const string VvSiteMarker = "VG_VillageSite";

        // the ZDO keys a place adds beside the hearth
        public const string KeyPlaceState = "vg_s43_place_state";
        public const string KeyClan = "vg_s43_clan";
        public const string KeyFreedDay = "vg_s43_freed_day";
        public const string KeyOwnerKind = "vg_s43_owner_kind";
        public const string KeyBannerVariant = "vg_s43_banner_variant";
        public const int BannerMortal = 0;
        public const int BannerHaven = 1;
        public const string KeyStone = "vg_s43_stone";

        /// <summary>
        /// The camp is left out of this list, matching HasPeople.
        /// </summary>
        public static readonly string[] PeopledLocations = { "VS_MeadowsVillage", "VS_ForestOutpost", "VS_PlainsSteading", SwampLocation, MountainLocation, MistlandsLocation };

        /// <summary>
        /// The seer prefabs count as settlers here too.
        /// </summary>
        public static readonly string[] SettlerPrefabs = { "VS_Settler", "VS_Seer", "VG_SwampSettler", "VG_MountainSettler", "VG_MistlandsSettler", "VG_SettlerDvergr", "VG_SettlerTrenta", "VG_SettlerAlfar", "VG_SeerDvergr", "VG_SeerTrenta", "VG_SeerAlfar" };

        /// <summary>A place's services run unless it has been taken over.</summary>
        public static bool ServicesRunning(PlaceState43 state)
        {
            // Every state except TakenOver counts as running.
            return state != PlaceState43.TakenOver;
        }

        /// <summary>The place kind of a location name; home towns and VV sites by their own test.</summary>
        public static PlaceKind43 KindOf(string location)
        {
            switch (location)
            {
                case "VS_MeadowsVillage":
                    return PlaceKind43.MeadowsVillage;
                case "VS_ForestOutpost":
                    return PlaceKind43.ForestOutpost;
                case "VS_PlainsSteading":
                    return PlaceKind43.PlainsSteading;
                case SwampLocation:
                    return PlaceKind43.SwampSettlement;
                case MountainLocation:
                    return PlaceKind43.MountainSettlement;
                case MistlandsLocation:
                    return PlaceKind43.MistlandsSettlement;
                case CampLocation:
                    return PlaceKind43.Camp;
                default:
                    // The home town test comes before the VV marker test, so a name that passes
                    // both is a HomeTown.
                    if (ZaltaVel.Logic.HomeTowns60.HomeTowns60.IsHomeTownPlace(location))
                    {
                        return PlaceKind43.HomeTown;
                    }
                    // VV sites match by an ordinal prefix, so any name beginning with the marker
                    // is a VvTown.
                    if (location == null || !location.StartsWith(VvSiteMarker, StringComparison.Ordinal))
                    {
                        return PlaceKind43.None;
                    }
                    return PlaceKind43.VvTown;
            }
        }

        /// <summary>Every place kind but none and the camp has people.</summary>
        public static bool HasPeople(PlaceKind43 k)
        {
            return k != PlaceKind43.None && k != PlaceKind43.Camp;
        }

        /// <summary>A settler prefab by name, also as a "(Clone)" instance.</summary>
        public static bool IsSettlerPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            foreach (string name in SettlerPrefabs)
            {
                // The "(" is appended so that "VS_Settler(Clone)" matches but "VS_SettlerX" does
                // not.
                if (prefab == name || prefab.StartsWith(name + "(", StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
