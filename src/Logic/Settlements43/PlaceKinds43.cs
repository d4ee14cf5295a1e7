namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>What a settlement place is: the peopled kinds, the camp, a VV town or a home town.</summary>
    public enum PlaceKind43
    {
        None,
        MeadowsVillage,
        ForestOutpost,
        PlainsSteading,
        SwampSettlement,
        MountainSettlement,
        MistlandsSettlement,
        Camp,
        VvTown,
        HomeTown,
    }

    /// <summary>
    /// A place's state as stored under vg_s43_place_state: 0 peopled, 1 taken over, 2 freed. Empty
    /// tags the raiders' camp totem.
    /// </summary>
    public enum PlaceState43
    {
        Peopled = 0,
        TakenOver = 1,
        Freed = 2,
        Empty = 3,
    }

    /// <summary>What can happen to a place; Takeover43b.Next turns one into the next state.</summary>
    public enum PlaceEvent43
    {
        AllDead,
        AdminTakeover,
        TotemBroken,
        AdminFree,
        Repopulated,
        AdminRepopulate,
    }

    /// <summary>A character near a place, as read for the head count.</summary>
    public struct PersonRef43
    {
        public string Prefab;
        public float X, Z;
        public int SettlerState;
        public bool Villager;
        public float Health;
    }

    /// <summary>A settler of a fallen place, as read to see whether it flees.</summary>
    public struct Survivor53
    {
        public string Prefab;
        public float X, Z;
        public int State;
        public float Health;
        public bool Caravan;
        public int RefugeeState;
    }

    /// <summary>A raid report's kind as the client sends it: 1 a hit, 2 loot.</summary>
    public enum RaidReportKind
    {
        Attack = 1,
        Loot = 2,
    }

    public enum RaidVerdict
    {
        Ok,
        Unknown,
        Off,
        TooFar,
        NotAPlayer,
        NotATarget,
        NoPlace,
        Taken,
    }

    /// <summary>The admin's "settlement" words of the takeover pass.</summary>
    public enum SettlementCommand43b
    {
        None,
        Usage,
        List,
        Build,
        Tp,
        Free,
        Repopulate,
        Takeover,
    }
}
