namespace ZaltaVel.Logic.Village54
{
    /// <summary>How full a village's stores are, as packed: 0 plenty, 1 low, 2 starving.</summary>
    public enum StoreLevel54
    {
        Plenty,
        Low,
        Starving,
    }

    /// <summary>Whether a delivery to a village's needs is taken.</summary>
    public enum NeedsVerdict54
    {
        Ok,
        Off,
        NotPlace,
        TooFar,
        Closed,
        Shunned,
        Nothing,
        Full,
        Busy,
    }

    /// <summary>One tribute payment: the night paid up to, the vials now held, the nights due and the vials paid.</summary>
    public sealed class TributeStep54
    {
        public long PaidNight;
        public int Vials;
        public int Nights;
        public int Paid;
    }

    /// <summary>Whether a vampire may take the tribute.</summary>
    public enum TributeTakeVerdict
    {
        Ok,
        Off,
        NoChest,
        TooFar,
        Busy,
        NotTaken,
        NotVampire,
        WrongClan,
        Empty,
        NoItem,
    }

    /// <summary>Whether an overseer's death report counts.</summary>
    public enum OverseerReportVerdict
    {
        Ok,
        Off,
        NotOverseer,
        NotOwner,
        NoKiller,
        TooFar,
    }

    /// <summary>What a village archer sees in a character.</summary>
    public enum ArcherKind54_3
    {
        None,
        Other,
        Raider,
        Monster,
        Vampire,
        Hunter,
        Mortal,
        Settler,
        Villager,
        Tame,
        Animal,
    }

    /// <summary>A character an archer may shoot at or must not hit.</summary>
    public sealed class ArcherTarget54_3
    {
        public ArcherKind54_3 Kind;
        public bool Revealed;
        public bool Dead;
        public float X, Y, Z;
        public float AimHeight;
    }
}
