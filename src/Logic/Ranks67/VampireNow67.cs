namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>
    /// Where a hit vampire stands now, as <see cref="DrivenOff67.Tick"/> asks for it. The default
    /// value is an offline vampire.
    /// </summary>
    public struct VampireNow67
    {
        public bool Online;
        public bool Helpless;
        public float X, Z;
    }
}
