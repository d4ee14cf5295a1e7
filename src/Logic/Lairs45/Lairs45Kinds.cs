namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>An admin's hold on a lair door: none (the blood moon decides), open or closed.</summary>
    public enum DoorOverride45 { None, Open, Closed }

    /// <summary>What a player's use of a lair door does.</summary>
    public enum DoorUse45 { Close, OpenMoon, Shut, OpenInside }

    /// <summary>An admin's hold on the sky stair: none (the blood moon decides), up or down.</summary>
    public enum StairOverride45 { None, Up, Down }

    /// <summary>What a "vg stair ..." line asks for.</summary>
    public enum StairCommand45 { None, NotMine = None, Usage, Toggle, Up, Down, Reset }

    /// <summary>Where the sky stair is in its cycle.</summary>
    public enum StairPhase45 { Down, Rising, Up, Sinking }

    /// <summary>What a "vg lair ..." line asks for.</summary>
    public enum LairCommand45 { NotMine, Usage, List, Tp, DoorOpen, DoorClose, DoorReset }

    /// <summary>What stands where a sky island's part should regrow.</summary>
    public enum SkyBlocker45 { None, Stub, Other }

    /// <summary>What to do about a sky island's missing part.</summary>
    public enum SkyRegrow45 { Present, StartTimer, Waiting, ClearStub, Blocked, PlayerNear, Regrow }

    /// <summary>The role of a sky island's part.</summary>
    public enum SkyRole45 { Deck, Body, Peak, Rock, Ore, Tree, Bush, Berry, Pickable }

    /// <summary>Where a point stands against the world's edge.</summary>
    public enum EdgeZone45 { Land, EdgeWater, PushOut, Beyond }

    /// <summary>What a part of Enoch's city is.</summary>
    public enum EnochPartKind45 { Structure, Rock, Spawner, Chest, Altar, Door }

    /// <summary>What a part of a giant's layout is.</summary>
    public enum GiantKind45 { Giant, Stone, Grausten, Ice, Snow, Deck, Light, Spot, Chest, Altar, Door }

    /// <summary>Who a haven panel answers to, or a refusal.</summary>
    public enum HavenAccess45 { Refused, Owner, ClanMember, Admin }

    /// <summary>What a lair's protection covers.</summary>
    public enum ProtectKind45 { Piece, Destructible, Container, Pickable, Tree, MineRock, Spawner, Character, Target }

    /// <summary>The answer to a buyback offer at a totem.</summary>
    public enum Offer45 { Ok, Off, NotVampire, NotBetrayed, UnknownTotem, TooFar }

    /// <summary>One piece of a spiral stair: where it stands, its yaw, its walk heights at the inner and outer rows and its ends.</summary>
    public sealed class StairPiece48
    {
        public float X, Y, Z, Yaw;
        public bool Landing;
        public bool Corner;
        public float WalkIn, WalkOut;
        public float InX, InZ, OutX, OutZ;
    }
}
