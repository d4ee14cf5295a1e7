/*
 * Decides whether the city watch reveals a vampire.
 */
namespace ZaltaVel.Logic.Nidavellir100
{
    /// <summary>Vampire-watch reveal in Nidavellir 1.0.0.</summary>
    public static class Watch100
    {
        /// <summary>
        /// Dvergar count only when testDvergar is set; the gate hall, garlic reach, a watchman and
        /// no earlier reveal are all required.
        /// </summary>
        public static bool Reveal(bool vampire, bool dvergar, bool testDvergar, CityLevel100 level, float garlicDistance, float radius, int watchmen, bool alreadyRevealed) =>
            vampire && !alreadyRevealed && (!dvergar || testDvergar) && level == CityLevel100.GateHall
            && garlicDistance <= radius && watchmen > 0;
    }
}
