/*
 * Counts a character as a donor only when it is a hunter and not dead.
 */
namespace ZaltaVel.Logic
{
    public static class HunterDonorRules
    {
        public static bool IsDonor(bool isHunter, bool dead) { return isHunter && !dead; }
    }
}
