namespace ZaltaVel.Logic
{
    /// <summary>
    /// P-VAMP-28 7.1 / 7.2: what happens to a companion of the Companions of Northarun mod when the man
    /// turns vampire and when he is cured.
    ///
    /// While he is a vampire, an active companion is put away and its species is kept.
    /// When he is a man again, the kept companion is brought back by name, if his herd record still
    /// has it; otherwise the record is dropped so he can adopt again.
    ///
    /// No game object: the decisions work on plain values only.
    /// </summary>
    public static class Companions28
    {
        /// <summary>What to ask of the mod this tick.</summary>
        public enum Step
        {
            /// <summary>Nothing is owed.</summary>
            Nothing = 0,
            /// <summary>The man is a vampire and has a companion: put it away, keeping it for the cure.</summary>
            Dismiss = 1,
            /// <summary>The man is a vampire and his companion is already put away: wait for the cure.</summary>
            Wait = 2,
            /// <summary>The man is a man again: give him back the companion he kept.</summary>
            Restore = 3,
            /// <summary>He is a man and a companion is already with him: drop the record.</summary>
            AlreadyActive = 4,
            /// <summary>He is a man again but the kept companion cannot be brought back.</summary>
            CannotRestore = 5
        }

        /// <summary>
        /// One reading. <paramref name="keptSpecies"/> and <paramref name="activeNow"/> are species
        /// names, empty when none.
        /// </summary>
        public static Step Tick(bool isVampire, string keptSpecies, string activeNow, bool canDismiss,
                                bool canRestore, bool herdHasKept)
        {
            // Null and empty both mean none, so callers may pass either.
            bool hasActive = !string.IsNullOrEmpty(activeNow);
            bool hasKept = !string.IsNullOrEmpty(keptSpecies);

            // An active companion always comes first for a vampire. Dismiss is asked only when the
            // mod can do it; otherwise nothing is owed and a later tick asks again.
            if (isVampire)
            {
                if (hasActive)
                {
                    return canDismiss ? Step.Dismiss : Step.Nothing;
                }
                // Wait and Nothing both leave everything as it is; Wait only says a record is
                // still held.
                return hasKept ? Step.Wait : Step.Nothing;
            }

            // A man with no kept record has nothing to restore, even if a companion is active.
            if (!hasKept)
            {
                return Step.Nothing;
            }
            // A companion he has now wins over the kept one: the record is dropped rather than
            // swapped.
            if (hasActive)
            {
                return Step.AlreadyActive;
            }
            // Both the mod's ability and the herd record must hold; either missing gives
            // CannotRestore, which drops the record.
            return canRestore && herdHasKept ? Step.Restore : Step.CannotRestore;
        }

        /// <summary>
        /// What to keep on the player after a dismissal: whatever was already kept, otherwise the
        /// species being put away, so the record is not overwritten.
        /// </summary>
        public static string Keep(string keptSpecies, string dismissedSpecies)
        {
            // The first kept species wins: kept "wolf", dismissed "boar" keeps "wolf". Kept empty
            // and dismissed null gives "", never null.
            return string.IsNullOrEmpty(keptSpecies) ? dismissedSpecies ?? "" : keptSpecies;
        }

        /// <summary>
        /// True when the dismissal is the first one since turning vampire (nothing was kept yet).
        /// </summary>
        public static bool IsEmbraceDismissal(string keptSpecies)
        {
            // Must be given the value read before Keep rewrites the record.
            return string.IsNullOrEmpty(keptSpecies);
        }

        /// <summary>
        /// Whether Dark Mend's hurt makes a companion leave (7.3 / 7.5): it does not.
        /// </summary>
        public static bool DarkMendMakesLeave()
        {
            return false;
        }
    }
}
