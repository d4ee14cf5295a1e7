namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>The level of the city a point is on; None is outside it.</summary>
    public enum CityLevel100 { None, GateHall, Market, LivingHalls, ForgeDeep, Lake, Mines, Outside }

    /// <summary>How warm a level of the city is.</summary>
    public enum Climate100 { None, Cold, Mild, Warm }

    /// <summary>Where a "vg city tp" goes; Bad is a word it does not know.</summary>
    public enum CityTp100 { Spawn, Gate, City, Bad }

    /// <summary>Which city the world carries: the gate to the underground city or the old town above.</summary>
    public enum CityWorld100 { Gate, OldTown }

    /// <summary>Whether a player may build at a spot in the city.</summary>
    public enum BuildVerdict100 { Allowed, Outsider, NotLivingHalls }

    /// <summary>What stands at a post: a guard or an archer.</summary>
    public enum PostKind100 { Guard, Archer }
}
