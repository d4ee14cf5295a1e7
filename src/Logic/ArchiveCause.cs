namespace ZaltaVel.Logic {
    /// <summary>
    /// Cause strings are compared as text; renaming one stops it matching records written earlier.
    /// </summary>
    public static class ArchiveCause {
        public const string Diablerie = "diablerie"; // another vampire fed to their diablerie limit
        public const string FinalDeathSun = "final_death_sun"; // killed by sunlight in torpor
        public const string FinalDeathFire = "final_death_fire"; // killed by fire in torpor
        public const string Ashes = "ashes";
        public const string Cure = "cure"; // the last Cure brew took this vampire
        /// <summary>
        /// Each cure route keeps its own value, so records can still tell them apart.
        /// </summary>
        public const string FenCure = "fen_cure";
        public const string AdminCure = "admin_cure";
        public const string VampirizmCure = "vampirizm_cure";
        public const string Admin = "admin"; // the Admin archived them by hand
        public const string NoSire = "no_sire"; // a vampire whose sire has no record
        // The victim of a Behead.
        public const string FinalDeathBehead = "final_death_behead";
    }
}
