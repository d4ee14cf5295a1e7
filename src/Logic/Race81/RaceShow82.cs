namespace ZaltaVel.Logic.Race81
{
    /// <summary>#82 — how one race's row of the picker reads.</summary>
    public enum RaceShow82
    {
        Hidden,
        Greyed,
        Open
    }
}
