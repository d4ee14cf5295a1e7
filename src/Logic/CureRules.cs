/*
 * Gates a cure: non-vampires are refused first, and force then bypasses the embrace and window
 * checks.
 */
namespace ZaltaVel.Logic
{
    /// <summary>Pure gates for removing vampirism.</summary>
    public static class CureRules
    {
        public static CureCheck Check(bool isVampire, long embracedUtc, long nowUtc, float windowMinutes,
            bool force)
        {
            if (!isVampire) return CureCheck.NotVampire;
            if (force) return CureCheck.Ok;
            if (embracedUtc <= 0L) return CureCheck.NeverEmbraced;
            // The time difference is compared in seconds, so a 10-minute window gives 600 and a
            // gap of 599 passes.
            return nowUtc - embracedUtc < windowMinutes * 60f ? CureCheck.Ok : CureCheck.WindowClosed;
        }
    }
}
