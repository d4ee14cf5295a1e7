using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// P-VAMP-24-COM pure decisions: what a companion may do to a vampire.
    /// A companion may treat a vampire player as an enemy once that vampire is revealed, unless the
    /// vampire is the companion's own owner or is dead, and a vampire may not recruit a companion.
    ///
    /// No Unity objects and nothing game specific, so tests can cover every rule without Valheim.
    /// </summary>
    public static class CompanionRules24
    {
        /// <summary>A companion will not be recruited by a vampire.</summary>
        public const string MsgRecruitRefused = "$vg_msg_companion_refused";

        /// <summary>True when the player may recruit a companion.</summary>
        public static bool RecruitAllowed(bool isVampire)
        {
            // Only vampirism decides here; a missing local player is handled before this is asked,
            // so the gate never refuses without a player.
            return !isVampire;
        }

        /// <summary>
        /// True when the companion may treat the target as an enemy: the target is a player and a
        /// vampire, revealed, not the companion's owner, and not dead.
        /// </summary>
        public static bool HostileTo(bool targetIsPlayer, bool targetIsVampire, bool targetRevealed, bool targetIsOwner, bool targetDead)
        {
            // All five must hold; any single false keeps the companion peaceful, so an unknown
            // value defaults to no hostility.
            return targetIsPlayer && targetIsVampire && targetRevealed && !targetIsOwner && !targetDead;
        }

        /// <summary>
        /// True when a hit may pass the companion mod's damage guard: exactly one side of the hit is a
        /// companion, and the hostility between them allows it.
        /// </summary>
        public static bool LetHitThrough(bool attackerIsCompanion, bool victimIsCompanion, bool hostile)
        {
            // Companion on companion (both true) and two non-companions (both false) never pass,
            // whatever the hostility says.
            return attackerIsCompanion != victimIsCompanion && hostile;
        }

        /// <summary>
        /// True when a target at <paramref name="distance"/> lies within a positive
        /// <paramref name="range"/>; a negative distance means no target.
        /// </summary>
        public static bool InAggroRange(float distance, float range)
        {
            // A range of 0 or less turns aggro off; the edge counts, so 10 is within 10. Any
            // negative distance, such as -1, means no target.
            return range > 0f && distance >= 0f && distance <= range;
        }
        /// <summary>
        /// P-VAMP-24-COM: whether Companions of Northarun is installed and how many rule hooks are in, as
        /// one line for a server note and the log. <paramref name="skipped"/> lists what could not be
        /// installed; null or empty means all installed.
        /// </summary>
        public static string SummaryLine(bool installed, string version, int total, int ok, IList<string> skipped)
        {
            if (!installed)
            {
                return "Companions of Northarun not installed: companion rules for vampires are off.";
            }
            // An empty version adds nothing, so there is no double space before the colon, e.g. ":
            // 3/5 hooks installed."
            string ver = string.IsNullOrEmpty(version) ? "" : " " + version;
            string line = string.Format("Companions of Northarun{0}: {1}/{2} hooks installed", ver, ok, total);
            if (skipped != null && skipped.Count > 0)
            {
                // Entries keep their given order, e.g. two entries give "...; skipped: a; b." with
                // the final period added below.
                line += "; skipped: " + string.Join("; ", new List<string>(skipped).ToArray());
            }
            return line + ".";
        }
    }
}
