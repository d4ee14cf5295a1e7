/*
 * Recognises the runestone recipe by its trimmed shared name and keeps it disabled while Norse
 * Demigods is installed.
 */
using System;

namespace ZaltaVel.Logic
{
    public static class RunestoneRules
    {
        public static bool IsRunestoneRecipe(string itemSharedName, string runestoneSharedName)
        {
            if (string.IsNullOrEmpty(itemSharedName) || string.IsNullOrEmpty(runestoneSharedName))
                return false;
            // After trimming, the comparison is exact and case-sensitive; a null or empty name on
            // either side is never a match.
            return string.Equals(itemSharedName.Trim(), runestoneSharedName.Trim(), StringComparison.Ordinal);
        }

        /// <summary>The runestone recipe is hidden while Norse Demigods is installed.</summary>
        public static bool Hide(bool norseDemigodsInstalled)
        {
            return norseDemigodsInstalled;
        }

        public static bool RecipeEnabled(bool norseDemigodsInstalled, bool currentlyEnabled)
        {
            // This only disables: a recipe that is currently off always stays off.
            return currentlyEnabled && !Hide(norseDemigodsInstalled);
        }
    }
}
