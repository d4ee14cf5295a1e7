namespace ZaltaVel.Logic.Race81
{
    /// <summary>What the server does with a reported race change: keep it, set it back to Human,
    /// or hold while the last set-back is cooling down.</summary>
    public enum Backstop81
    {
        Keep,
        Revert,
        Hold
    }
}
