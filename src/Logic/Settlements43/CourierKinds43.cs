namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// A courier's stop as stored under vg_s43_cstop; 0 is none. Age is an old kind that reads as a
    /// banner.
    /// </summary>
    public enum StopKind43
    {
        None,
        Banner,
        VsPlace,
        VvTown,
        Age,
    }

    public enum CaravanVerdict43
    {
        Ok,
        NoCourier,
        TooFar,
        NotOnRoad,
        NoAttacker,
        NoSender,
        NoStop,
    }

    /// <summary>The answer to a courier's "where is my place" ask.</summary>
    public enum CourierPlaceVerdict44
    {
        Ok,
        NoCourier,
        NotTravelling,
        TooFar,
        NoPlace,
        Busy,
        ReturnHome,
        ReturnToGate,
    }

    /// <summary>Why a courier's destination is gone.</summary>
    public enum CourierGone48
    {
        None,
        PlaceGone,
        TakenOver,
        DropChestGone,
    }

    /// <summary>What a courier does with the goods.</summary>
    public enum CourierPlan48
    {
        Deliver,
        ReturnHome,
        DropAtHomeGate,
    }

    /// <summary>The kinds of things the settlement index keeps; None is never indexed.</summary>
    public enum SearchKind44
    {
        None,
        Container,
        Door,
        Bed,
        CraftingStation,
        Turret,
        Beehive,
        CookingStation,
        Fermenter,
        MeadHall,
        Tameable,
        ItemDrop,
        WearNTear,
        Raider,
        Settler,
        Banner,
        Heart,
        Site,
        BuildChest,
    }

    /// <summary>In the order of Traders43b.Defaults and ConfigKeys.</summary>
    public enum TradeBiome43
    {
        Meadows,
        BlackForest,
        Plains,
        Swamp,
        Mountain,
        Mistlands,
    }
}
