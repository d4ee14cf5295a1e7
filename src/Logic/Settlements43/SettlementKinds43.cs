namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Why a settlement's standing changes, as a client reports it.</summary>
    public enum StandingReason
    {
        PlayerHit,
        PlayerKill,
        BountyCamp,
        BountyDelivery,
        Defense,
    }

    /// <summary>What a player asks of a settler.</summary>
    public enum SettlementAction
    {
        Recruit,
        Dismiss,
        Assign,
        Unassign,
        Donate,
    }

    public enum SettlementVerdict
    {
        Ok,
        NoSettler,
        StandingOff,
        TooFar,
        NotWild,
        NoHeart,
        PartyFull,
        Hated,
        NotEnoughCoins,
        NotFollowing,
        NotRecruiter,
        NoBanner,
        NotAssigned,
        Revealed,
        Busy,
    }

    /// <summary>"settlement spawn|find"; anything else is Usage.</summary>
    public enum SettlementCommand
    {
        Usage,
        Spawn,
        Find,
    }

    /// <summary>In the order of SettlementServer43.KindWords and KindLocations.</summary>
    public enum SettlementKind
    {
        Village,
        Outpost,
        Steading,
        Camp,
        Swamp,
        Mountain,
        Mistlands,
    }

    /// <summary>Whether a story chest may be used.</summary>
    public enum ChestUse
    {
        Use,
        Invalid,
        OpenHere,
        OpenElsewhere,
        NotOwner,
    }

    /// <summary>Where a settlement's standing gain or loss comes from.</summary>
    public enum StandingSource62
    {
        Mission,
        HunterBounty,
        Donation,
        Defense,
        NeedsDelivery,
        UpgradeDelivery,
        Escort,
        WorkJob,
        StarterQuest,
        Recruit,
        PlayerHit,
        PlayerKill,
        CaravanAmbush,
        DrainKill,
        RaidAttackOrLoot,
    }

    /// <summary>A party member's stance as stored under vs_stance: 0 follows.</summary>
    public enum Stance43
    {
        Follow,
        Hold,
        Fallback,
    }

    /// <summary>Who a villager belongs to as stored under vg_s43_owner_kind: 2 is a thrall.</summary>
    public enum OwnerKind43
    {
        Mortal = 0,
        Vampire = 1,
        Thrall = 2,
    }

    /// <summary>The kinds of a job's needs.</summary>
    public enum NeedKind43
    {
    }

    /// <summary>A settler's assigned job as stored under vs_job; 0 is none.</summary>
    public enum Job43
    {
        Lumberjack = 1,
        Miner = 2,
        Hunter = 3,
        Fisher = 4,
    }
}
