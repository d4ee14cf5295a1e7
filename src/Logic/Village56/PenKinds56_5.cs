namespace ZaltaVel.Logic.Village56
{
    /// <summary>Who struck a penned animal.</summary>
    public enum PenAttacker56_5
    {
        None,
        Player,
        Creature,
    }
}
