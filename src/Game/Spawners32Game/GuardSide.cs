namespace ZaltaVel.Game.Spawners32Game
{
    /// <summary>
    /// Whose side a raised creature stands on, as its spawner wrote it to "vg_sp_side": 0 is the
    /// builder's vampire clan, 1 the hunters.
    /// </summary>
    internal enum GuardSide
    {
        Hunters = 1
    }
}
