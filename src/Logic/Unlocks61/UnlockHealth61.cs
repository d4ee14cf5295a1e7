using System.Collections.Generic;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>
    /// Admin readout of the parsed [RaceUnlocks] section. There is no
    /// gameplay change: the file still decides everything.
    /// </summary>
    public static class UnlockHealth61
    {
        /// <summary>
        /// "race unlocks on; Human: free; ..." or, with
        /// <see cref="UnlockRules61.Errors"/>, "WARNING: ... N error(s) in [RaceUnlocks]: ...". A fixed line when there
        /// are no rules at all (the file was not read yet).
        /// </summary>
        public static string Line(UnlockRules61 r)
        {
            // Rules not read yet give a fixed line instead of per-race rows.
            if (r == null) return "race unlocks: [RaceUnlocks] not read";
            string on = r.Enabled ? "on" : "off (every race is open)";
            List<string> rows = new List<string>();
            foreach (string race in UnlockRules61.LockableRaces)
            {
                UnlockCondition61 c = r.Of(race);
                // Invalid is tested before Never and Free, so a bad value always reads as ERROR.
                string what = c == null ? "-"
                    : !c.Valid ? "ERROR (locked: only an admin gives it)"
                    : c.Never ? "never (only an admin gives it)"
                    : c.Free ? "free" : c.Text.Trim();
                rows.Add(race + ": " + what);
            }
            List<string> errors = r.Errors;
            // Human is always listed free because it is not lockable; errors follow the rows,
            // joined by " | ".
            string line = "race unlocks " + on + "; Human: free; " + string.Join("; ", rows.ToArray());
            if (errors.Count == 0) return line;
            return "WARNING: " + line + ". " + errors.Count.ToString() + " error(s) in [RaceUnlocks]: " + string.Join(" | ", errors.ToArray());
        }
    }
}
