/*
 * Declares site check outcomes, spacing roles, water rules and world kinds.
 */
namespace ZaltaVel.Logic
{
    public enum SiteCheck
    {
        Ok,
        NotSite,
        AlreadyBuilt,
        Skipped,
        Claimed,
        TooFar,
        NearCentre,
        NearBossOrLair,
        OverlapsLocation,
        Ashlands
    }

    public enum SpacingRole50
    {
        None,
        Lair,
        Zenmenia,
        VanillaDungeon,
        VanillaFort,
        VanillaBossAltar,
        /// <summary>
        /// SkyIsland is 6 here but 16 in WorldKind44, so the two enums cannot be cast into each
        /// other by value.
        /// </summary>
        SkyIsland
    }

    public enum WaterRule44
    {
        /// <summary>
        /// Exempt is 0, so an unset WaterRule44 is Exempt rather than Land.
        /// </summary>
        Exempt,
        Land,
        Shore,
        OverWater
    }

    public enum WorldKind44
    {
        /// <summary>
        /// None is 0; HomeTown, the last, is 17.
        /// </summary>
        None,
        TownHamletMeadows,
        TownHamletForest,
        TownFishing,
        TownMarket,
        MeadowsVillage,
        ForestOutpost,
        PlainsSteading,
        SwampSettlement,
        MountainSettlement,
        MistlandsSettlement,
        Camp,
        BossAltar,
        ElderCitadel,
        SeaReef,
        VampireLair,
        SkyIsland,
        HomeTown
    }
}
