using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Valheim Legends integration: the install state of the mod's member hooks and the
    /// startup line for the log. A hook installs only when the Valheim Legends mod is
    /// running and the member is found.
    /// </summary>
    public static class LegendsHookRules
    {
        /// <summary>What the mod's member hook does, by whether the mod and the member are there</summary>
        public static LegendsHookState Decide(bool modPresent, bool memberFound)
        {
            // A missing mod is reported before a missing member, so memberFound is ignored then.
            if (!modPresent) { return LegendsHookState.SkippedModMissing; }
            return memberFound ? LegendsHookState.Installed : LegendsHookState.SkippedMemberMissing;
        }

        /// <summary>The startup line for the log</summary>
        public static string SummaryLine(bool modPresent, string version, int total, int installed,
            IList<string> skipped)
        {
            // With the mod absent, installed and skipped are not used and every hook is counted as
            // skipped.
            if (!modPresent)
            {
                return "Valheim Legends hooks: none installed (Valheim Legends is not installed; "
                    + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " hooks skipped).";
            }
            System.Text.StringBuilder o = new System.Text.StringBuilder("Valheim Legends hooks: ");
            o.Append(installed.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/')
                .Append(total.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" installed");
            // A version other than the tested one is named in the line.
            if (!string.IsNullOrEmpty(version) && version != LegendsClasses.TestedVersion)
            {
                o.Append(" (Valheim Legends ").Append(version).Append(", tested with ")
                    .Append(LegendsClasses.TestedVersion).Append(')');
            }
            // The skipped names are joined as given, and nothing is printed for a null or empty
            // list.
            if (skipped != null && skipped.Count > 0) { o.Append("; skipped: ").Append(string.Join(", ", skipped)); }
            o.Append('.');
            return o.ToString();
        }
    }
}
