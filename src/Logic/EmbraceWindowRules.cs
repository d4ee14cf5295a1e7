using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The embrace window in in-game time: it runs out after one in-game day, measured by the world's
    /// own day length.
    /// </summary>
    public static class EmbraceWindowRules
    {
        /// <summary>
        /// 1800 game seconds, which is a 30-minute day.
        /// </summary>
        public const double FallbackDayLengthSeconds = 1800.0;

        public const string SealedText = "$vg_msg_embrace_sealed";
        public const string CureRefusedSealedText = "$vg_msg_embrace_cure_sealed";
        public const string CureNoEffectText = "$vg_msg_embrace_cure_no_effect";

        /// <summary>A non-positive or non-finite length falls back to a 30-minute day.</summary>
        public static double DayLength(double worldDayLength)
        {
            return worldDayLength > 0
                && !double.IsNaN(worldDayLength)
                && !double.IsInfinity(worldDayLength)
                ? worldDayLength
                : FallbackDayLengthSeconds;
        }

        public static double Elapsed(double embraceGameTime, double gameNow)
        {
            // A clock that reads earlier than the stamp counts as zero elapsed time, never a
            // negative amount.
            return Math.Max(0.0, gameNow - embraceGameTime);
        }

        public static bool Expired(double embraceGameTime, double gameNow, double dayLength)
        {
            // The window closes at exactly one day (>=), not one second after it.
            return Elapsed(embraceGameTime, gameNow) >= DayLength(dayLength);
        }

        public static double Remaining(double embraceGameTime, double gameNow, double dayLength)
        {
            return Math.Max(0.0, DayLength(dayLength) - Elapsed(embraceGameTime, gameNow));
        }

        /// <summary>
        /// The cure's decision: a force (the cure altar) overrides both the seal and the clock, and the seal
        /// beats the clock. A missing stamp (0) therefore reads as expired.
        /// </summary>
        public static CureCheck CheckCure(
            bool isVampire,
            bool sealedFlag,
            double embraceGameTime,
            double gameNow,
            double dayLength,
            bool force)
        {
            if (!isVampire) return CureCheck.NotVampire;
            if (force) return CureCheck.Ok;
            if (sealedFlag) return CureCheck.Sealed;
            // A stamp of 0 is treated as "expired" once gameNow reaches one day length.
            if (Expired(embraceGameTime, gameNow, dayLength)) return CureCheck.WindowClosed;
            return CureCheck.Ok;
        }

        /// <summary>Game seconds as in-game clock time, not seconds: "1m", "6m", "2h 14m".</summary>
        public static string InGameTimeText(double gameSeconds, double dayLength)
        {
            // Converts the share of a day into clock minutes. With a 1800 s day, 75 s is
            // 75/1800*1440 = 60 minutes, shown as "1h 00m". A single second is 0.8 minutes and
            // rounds up to "1m".
            double minutes = Math.Max(0.0, gameSeconds) / DayLength(dayLength) * 24.0 * 60.0;
            // The small epsilon keeps an exact minute from rounding up to the next one through
            // floating-point noise.
            int total = (int)Math.Ceiling(minutes - 1e-6);
            int hours = total / 60;
            int mins = total % 60;
            // Under one hour only minutes are shown. Otherwise the minutes are zero-padded to two
            // digits.
            return hours <= 0
                ? VgLang.T("$vg_word_embrace_time_m", mins)
                : VgLang.T("$vg_word_embrace_time_hm", hours, mins.ToString("00"));
        }

        /// <summary>The tooltip body for the Fresh value, built from the remaining window time.</summary>
        public static string TooltipText(double remainingGameSeconds, double dayLength)
        {
            return VgLang.T("$vg_se_embrace_fresh_live_tip", InGameTimeText(remainingGameSeconds, dayLength));
        }
    }
}
