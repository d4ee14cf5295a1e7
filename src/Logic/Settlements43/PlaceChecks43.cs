namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Whether a banner may stay where it was placed.</summary>
    public enum HavenPlace43c2
    {
        Ok,
        NotABanner,
        VampireMortalBanner,
        MortalHavenBanner,
        NotInHavenSpot,
    }

    /// <summary>Whether a settler may be assigned to a banner.</summary>
    public enum HavenAssign43c2
    {
        Ok,
        ThrallAtMortalBanner,
        Unclaimed,
        Inert,
        NotThrall,
        NotOwnersThrall,
    }

    /// <summary>Whether a standing stone may be ordered at a heart.</summary>
    public enum StoneCheck43b
    {
        Ok,
        NotPlace,
        NoPeople,
        AlreadyBuilt,
        Skipped,
        Claimed,
        TakenOver,
        TooFar,
        NearBossOrLair,
        OverlapsLocation,
        Ashlands,
    }

    /// <summary>A standing stone as the stone list shows it.</summary>
    public enum StoneListState44
    {
        None,
        Waiting,
        Building,
        Built,
        Skipped,
    }

    /// <summary>Whether a history board may be read.</summary>
    public enum HistoryVerdict53
    {
        Ok,
        Busy,
        NoBoard,
        NoPlace,
        TooFar,
    }

    /// <summary>What a location's guards stand for.</summary>
    public enum GuardTarget43b
    {
        None,
        VvTown,
        HomeTown,
        BossOrLair,
    }

    /// <summary>Why a betrayal is cleared.</summary>
    public enum BetrayalClear44
    {
        Fade,
        Pardon,
        Buyback,
    }

    /// <summary>Who the Bloodreavers fight.</summary>
    public enum FoeKind87
    {
        None,
        WildSettler,
        VvVillager,
    }

    /// <summary>The body a settler is built on.</summary>
    public enum SettlerBody72
    {
        Human,
        Dvergr,
    }

    /// <summary>How a race's villager look is made: by the plug-in itself or through Races of Valheim.</summary>
    public enum RaceLookWay73
    {
        Own,
        ViaRov,
    }
}
