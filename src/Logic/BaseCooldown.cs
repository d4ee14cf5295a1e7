namespace ZaltaVel.Logic {
    /// <summary>
    /// A struct: copies are independent, and a default one has BaseKey null and zero seconds left.
    /// </summary>
    public struct BaseCooldown {
        public string BaseKey;
        public long SecondsLeft; // whole seconds left, for the character-select tooltip
    }
}
