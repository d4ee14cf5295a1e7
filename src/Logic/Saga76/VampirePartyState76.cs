namespace ZaltaVel.Logic.Saga76
{
    /// <summary>Where a party member is, as <see cref="SagaPartyRow76.State"/> carries it: beside the
    /// player, stowed, or away.</summary>
    public static class VampirePartyState76
    {
        public const int Here = 0;
        public const int Stowed = 1;
        public const int Away = 2;
    }
}
