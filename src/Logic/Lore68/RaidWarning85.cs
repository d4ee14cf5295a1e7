using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Lore68
{
    /// <summary>Raid-warning nights and tokens.</summary>
    public static class RaidWarning85
    {
        public const string TokOtherRaid = "$vg_l85texts_raid_warning_other";
        public static int WarningNight(double timeSeconds, double dayLengthSeconds) => Thralls43c1.NightIndex(timeSeconds, dayLengthSeconds);
        /// <summary>
        /// The raid falls on the night after the warning.
        /// </summary>
        public static int RaidNight(int warningNight) => warningNight + 1;

        /// <summary>On the current night the moon as it stands decides; otherwise the
        /// moon's rhythm, when enabled.</summary>
        public static bool RaidUnderBloodMoon(int raidNight, int currentNightDay, bool moonNow, bool moonEnabled, int every) =>
            currentNightDay >= 0 && raidNight == currentNightDay ? moonNow : moonEnabled && BloodMoon37.ByRhythm(raidNight, every);

        /// <summary>
        /// Null when no raid is coming. A blood-moon raid gets the lore token and any other raid
        /// gets TokOtherRaid.
        /// </summary>
        public static string Token(bool raidComing, bool bloodMoonRaid) =>
            raidComing ? (bloodMoonRaid ? "$vg_l68lore_raid_warning" : TokOtherRaid) : null;
    }
}
