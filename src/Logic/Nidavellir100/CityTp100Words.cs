/// <summary>
/// The chat teleport's destination words at 100.
/// </summary>
namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>The chat words the teleport answers to: none means spawn,
    /// "gate" and "city" their places, anything else is bad.</summary>
    public static class CityTp100Words
    {
        public const string Gate = "gate";
        public const string City = "city";

        public static CityTp100 Parse(string word)
        {
            // Null or empty means Spawn. Whitespace is not trimmed, so " " is Bad.
            if (string.IsNullOrEmpty(word)) return CityTp100.Spawn;
            // Matching ignores case without depending on culture, so "GATE" counts.
            switch (word.ToLowerInvariant())
            {
                case Gate: return CityTp100.Gate;
                case City: return CityTp100.City;
                default: return CityTp100.Bad;
            }
        }
    }
}
