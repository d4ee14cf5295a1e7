namespace ZaltaVel.Logic.Settlements43
{
    // One need of a job: its kind, a token and an optional item.
    public readonly struct JobNeed43
    {
        public readonly NeedKind43 Kind;
        public readonly string Token;
        public readonly string Item;

        /// <summary>
        /// Item defaults to null, and all fields are stored exactly as given.
        /// </summary>
        public JobNeed43(NeedKind43 kind, string token, string item = null)
        {
            Kind = kind;
            Token = token;
            Item = item;
        }
    }
}
