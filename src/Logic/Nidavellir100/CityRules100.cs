/// <summary>
/// The Gate's rules that belong to people rather than to the ground: who
/// respawns in the Hall, where portals may be placed and used, and who is
/// given the cloak.
/// </summary>
namespace ZaltaVel.Logic.Nidavellir100
{
    public static class CityRules100
    {
        /// <summary>Whether a body respawns in the Hall: in the Gate world,
        /// a Dvergar with no bed point, coming back from the dead or with no
        /// logout point.</summary>
        public static bool RespawnInHall(bool gateWorld, bool isDvergar,
            bool afterDeath, bool haveLogoutPoint, bool haveBedPoint)
        {
            // A bed point always keeps a body out of the Hall. A logout point only counts when not
            // coming back from the dead.
            return gateWorld && isDvergar && !haveBedPoint
                && (afterDeath || !haveLogoutPoint);
        }

        /// <summary>No portal may be placed in the city, nor used when
        /// either end is in it.</summary>
        public static bool RefusePortalPlace(bool placeInCity)
        {
            return placeInCity;
        }

        public static bool RefusePortalUse(bool portalInCity, bool targetInCity)
        {
            // One end in the city is enough to refuse.
            return portalInCity || targetInCity;
        }

        /// <summary>A Dvergar in the city gets the cloak when it hasn't had
        /// it yet.</summary>
        public static bool GiveCloak(bool isDvergar, bool inCity, bool hadCloak)
        {
            // The cloak is given again on each call for as long as hadCloak stays false.
            return isDvergar && inCity && !hadCloak;
        }
    }
}
