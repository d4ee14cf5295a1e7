namespace ZaltaVel.Logic.Race81
{
    /// <summary>Whether a Select* call of the race picker may run.</summary>
    public enum PickVerdict81
    {
        Allow,
        Refuse
    }
}
