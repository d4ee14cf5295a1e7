/*
 * Declares spawner kinds and PlacedLocation, a named circle given by centre X and Z and a Radius.
 */
namespace ZaltaVel.Logic
{
    public enum SpawnerKind
    {
        /// <summary>
        /// None, value 0, is the default of an unset SpawnerKind; BearDen, the last, is 21.
        /// </summary>
        None,
        BatRoost,
        VoltureRoost,
        WolfDen,
        UlvLair,
        BonePile,
        DraugrPile,
        DeathsquitoSwarm,
        TwitcherSwarm,
        CharredPyre,
        BoarWallow,
        AsksvinNest,
        FireGeyser,
        OozerVat,
        AbominationRoot,
        GhostUrn,
        TickCluster,
        LeechPool,
        WraithLantern,
        NeckPond,
        GolemCairn,
        BearDen
    }

    public struct PlacedLocation
    {
        public string Name;

        /// <summary>
        /// No Y coordinate is stored, so height is not part of a location.
        /// </summary>
        public float X;
        public float Z;
        public float Radius;
    }
}
