/// <summary>
/// The Gate's entry rules at 100: who has leave to be inside, and when one
/// without it is sent out.
/// </summary>
namespace ZaltaVel.Logic.Nidavellir100
{
    public static class Gate100
    {
        public const int DefaultStandingToEnter = 20;

        public const float DefaultCheckSeconds = 3f;
        public const float DefaultGraceSeconds = 5f;

        public const float NearRadius = 160f;

        /// <summary>How long the refusal message shows.</summary>
        public const float RefuseMessageSeconds = 3f;

        public static bool IsDvergar(string race)
        {
            // The race is compared only after RaceRules.Normalize.
            return RaceRules.Normalize(race) == "Dvergar";
        }

        /// <summary>Whether a soul is let to be in the Gate: a Dvergar, an
        /// admin, or standing at or above the set line.</summary>
        public static bool HasLeave(string race, int standing, bool isAdmin, int threshold)
        {
            // Admins and Dvergar pass at any standing. The line is inclusive, so a standing of
            // exactly 20 passes.
            return isAdmin || IsDvergar(race) || standing >= threshold;
        }

        /// <summary>Whether a soul is to be sent out: in the city, with no
        /// leave, and the grace over.</summary>
        public static bool SendOut(bool inCity, bool hasLeave, float secondsInsideWithoutLeave, float grace)
        {
            // The grace is inclusive: with a grace of 5, a soul is sent out at exactly 5 seconds.
            // A grace of 0 sends it out at once.
            return inCity && !hasLeave && secondsInsideWithoutLeave >= grace;
        }
    }
}
