/*
 * Binds the Nightwarden rank settings to the server config file and turns them into one
 * RankRules67 object that callers read through Rules. Bind must run first: until then Rules
 * returns a cached default set. After that, each read of Rules joins every bound value into a
 * comma-separated signature and compares it with the last one. Only when the signature differs is
 * a new rule set built, so warnings from the threshold checks reach the log once for each new
 * combination of values.
 */
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ZaltaVel;
using ZaltaVel.Logic.Ranks67;

namespace ZaltaVel.Game.Ranks67
{
    /// <summary>
    /// P-VAMP-67: server-side BepInEx configuration of the Nightwarden ranking (0 = no points
    /// for a point value; untuned). The rules are rebuilt whenever a value changes, and any
    /// warnings from checking the thresholds go to the server log.
    /// </summary>
    internal static class Config67Ranks
    {
        internal static ConfigEntry<int> StakeLanded;
        internal static ConfigEntry<int> VampireFinalDeath;
        internal static ConfigEntry<int> CampFreed;
        internal static ConfigEntry<int> BountyStake;
        internal static ConfigEntry<int> BountyFinalDeath;
        internal static ConfigEntry<int> RevealedDrivenOff;
        internal static readonly ConfigEntry<int>[] Thresholds = new ConfigEntry<int>[12];
        internal static ConfigEntry<bool> NameTags;
        internal static ConfigEntry<float> HitRange;
        internal static ConfigEntry<float> WindowSeconds;
        internal static ConfigEntry<float> LeaveDistance;
        internal static ConfigEntry<float> CooldownMinutes;

        /// <summary>
        /// Appended to each point setting's description, so all six point entries show the same
        /// note about zero and vampires.
        /// </summary>
        const string PointsNote = " (0 = none; untuned). Vampires earn no rank points.";
        /// <summary>
        /// Appended to each of the twelve rank threshold descriptions after the rank number.
        /// </summary>
        const string RankNote = " of 12 (rank 1 is the lowest, like generation 13; untuned)."
            + " Each rank must need more than the one before (else the one before + 1 is used and the log says so).";

        /// <summary>
        /// Every entry gets its description through here, so each one is marked admin-only for the
        /// configuration manager; range stays null for entries without a limit, such as NameTags.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Until this runs, all entries are null and Rules uses RankRules67.Defaults() instead of
        /// the config file.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            StakeLanded = cfg.Bind("Nightwarden", "PointsStakeLanded", 3,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for each stake landed" +
                      " on a vampire" + PointsNote, new AcceptableValueRange<int>(0, 1000)));
            VampireFinalDeath = cfg.Bind("Nightwarden", "PointsVampireFinalDeath", 10,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for a vampire's final" +
                      " death (ashes) they caused" + PointsNote, new AcceptableValueRange<int>(0, 1000)));
            CampFreed = cfg.Bind("Nightwarden", "PointsCampFreed", 4,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for a Bloodreaver camp" +
                      " they helped free" + PointsNote, new AcceptableValueRange<int>(0, 1000)));
            BountyStake = cfg.Bind("Nightwarden", "PointsBountyStake", 3,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for a bounty claimed by" +
                      " staking the target (on top of the stake's own points)" + PointsNote,
                    new AcceptableValueRange<int>(0, 1000)));
            BountyFinalDeath = cfg.Bind("Nightwarden", "PointsBountyFinalDeath", 5,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for a bounty claimed by" +
                      " the target's final death (on top of the final death's own points)"
                      + PointsNote, new AcceptableValueRange<int>(0, 1000)));
            RevealedDrivenOff = cfg.Bind("Nightwarden", "PointsRevealedDrivenOff", 2,
                Admin("P-VAMP-67: Nightwarden rank points a mortal gets for driving a revealed" +
                      " vampire off from a settlement (see DrivenOff*)" + PointsNote,
                    new AcceptableValueRange<int>(0, 1000)));
            // Creates keys Rank1 to Rank12, each defaulting to the matching slot of
            // RankRules67.DefaultThresholds; the 1 to 1,000,000 range keeps a threshold from being
            // zero or negative, but rising order is checked later by RankRules67.Build.
            for (int i = 0; i < 12; i++)
                Thresholds[i] = cfg.Bind("Nightwarden", "Rank" + (i + 1),
                    RankRules67.DefaultThresholds[i], Admin("P-VAMP-67: total rank points for" +
                    $" Nightwarden rank {i + 1}" + RankNote,
                    new AcceptableValueRange<int>(1, 1000000)));
            NameTags = cfg.Bind("Nightwarden", "NameTags", true,
                Admin("P-VAMP-67: show a mortal's Nightwarden rank as a tag after their name" +
                      " where other players see it (hover and over-head name). A vampire's" +
                      " former rank is never shown as a tag."));
            HitRange = cfg.Bind("Nightwarden", "DrivenOffHitRange", 30f,
                Admin("P-VAMP-67: a mortal's hit on a revealed vampire inside a settlement it" +
                      " is revealed to counts when the hunter is this close (metres).",
                    new AcceptableValueRange<float>(1f, 200f)));
            WindowSeconds = cfg.Bind("Nightwarden", "DrivenOffWindowSeconds", 120f,
                Admin("P-VAMP-67: the vampire is driven off when it leaves that settlement at" +
                      " most this long after the last counted hit (seconds); every mortal who" +
                      " hit it in that time gets the points.",
                    new AcceptableValueRange<float>(5f, 3600f)));
            LeaveDistance = cfg.Bind("Nightwarden", "DrivenOffLeaveDistance", 60f,
                Admin("P-VAMP-67: the vampire has left the settlement when it is this far from" +
                      " the settlement's heart (metres; the settlement itself is 48 m).",
                    new AcceptableValueRange<float>(48f, 500f)));
            // 24 * 60 caps the cooldown at one day (1440 minutes); 0 lets the same vampire count
            // again at once.
            CooldownMinutes = cfg.Bind("Nightwarden", "DrivenOffCooldownMinutes", 30f,
                Admin("P-VAMP-67: the same vampire driven from the same settlement counts again" +
                      " only after this long (minutes).",
                    new AcceptableValueRange<float>(0f, 24 * 60f)));
        }

        /// <summary>The rules out of the bound values. Built again when a value changes (re-read
        /// at the point of use), so a corrected set is kept until the value changes again.</summary>
        static string _sig;
        static RankRules67 _rules;

        /// <summary>
        /// Rebuilds the signature string on every read, so a change made in the config file shows
        /// up the next time a caller reads the rules.
        /// </summary>
        internal static RankRules67 Rules
        {
            get
            {
                // StakeLanded stands in for all entries being bound. Once Bind has run, _sig is
                // still null, so the first real read never matches and the cached defaults are
                // replaced.
                if (StakeLanded == null) return _rules ?? (_rules = RankRules67.Defaults());
                int[] t = new int[12];
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < t.Length; i++)
                {
                    // Falls back to the built-in threshold for any slot whose entry is missing.
                    t[i] = Thresholds[i]?.Value ?? RankRules67.DefaultThresholds[i];
                    sb.Append(t[i]).Append(',');
                }
                // Every bound value is in the signature, including NameTags and the four
                // driven-off floats, so changing any one of them leads to a rebuild.
                sb.Append(StakeLanded.Value).Append(',').Append(VampireFinalDeath.Value).Append(',')
                  .Append(CampFreed.Value).Append(',').Append(BountyStake.Value).Append(',')
                  .Append(BountyFinalDeath.Value).Append(',').Append(RevealedDrivenOff.Value)
                  .Append(',').Append(NameTags.Value).Append(',').Append(HitRange.Value).Append(',')
                  .Append(WindowSeconds.Value).Append(',').Append(LeaveDistance.Value)
                  .Append(',').Append(CooldownMinutes.Value);
                string sig = sb.ToString();
                // On a match the cached rules are returned and nothing is logged again, which
                // keeps repeated reads from repeating the same warnings.
                if (_rules != null && sig == _sig) return _rules;
                _sig = sig;
                // Build receives only the thresholds, the point values and NameTags; its Warnings
                // hold what it reported while checking the thresholds.
                RankRules67 r = RankRules67.Build(t, StakeLanded.Value, VampireFinalDeath.Value,
                    CampFreed.Value, BountyStake.Value, BountyFinalDeath.Value,
                    RevealedDrivenOff.Value, NameTags.Value);
                // The driven-off distances and times are not passed to Build, so they are set on
                // the result afterwards.
                r.HitRange = HitRange.Value;
                r.WindowSeconds = WindowSeconds.Value;
                r.LeaveDistance = LeaveDistance.Value;
                r.CooldownMinutes = CooldownMinutes.Value;
                foreach (string w in r.Warnings) Plugin.Log.LogWarning(w);
                // The rules are cached only after they are complete and their warnings are logged.
                _rules = r;
                return r;
            }
        }
    }
}
