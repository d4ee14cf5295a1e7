using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    // Rules for villages and village economics. Static values in/out so every rule has
    // a unit test and no Unity or BepInEx type appears here.
    public static class VillageRules
    {
        // ------------------------------------------------------------------
        // REVEAL REPORT: what crosses the wire and how the host judges it
        // ------------------------------------------------------------------
        //
        // A client's claim is not trusted. A hacked client could report any village it likes, so
        // the host checks every claim against the stone it names and only asks the witnesses to
        // bear it out once the claim alone has passed.

        public const string ReasonMistEscape  = "mist_escape";
        public const string ReasonMistReturn  = "mist_return";
        public const string ReasonMistReform  = "mist_reform";
        public const string ReasonBatForm     = "bat_form";
        public const string ReasonBloodRage   = "blood_rage";
        public const string ReasonDash        = "dash";
        /// <summary>
        /// The bare prefix, not a whole reason. IsRevealTrigger sends anything that starts with it
        /// to NdAbilityReveals, which is why it is not in RevealTriggers.
        /// </summary>
        public const string ReasonNdPrefix    = "nd:";
        public const string ReasonFeed        = "feed";
        public const string ReasonSun         = "sun";
        public const string ReasonDarkMend    = "dark_mending";
        public const string ReasonFrenzy      = "frenzy";
        // Reasons that never reveal.
        public const string NonTriggerBloodSense  = "blood_sense";
        public const string NonTriggerInvisibility = "invisibility";

        /// <summary>
        /// Each entry must match the whole reason, ordinally and with case. A reason with different
        /// case or extra spaces is unknown. "nd:" tokens are never judged through this list.
        /// </summary>
        public static readonly string[] RevealTriggers = new string[]
        {
            ReasonMistEscape, ReasonMistReturn, ReasonMistReform, ReasonBatForm,
            ReasonBloodRage, ReasonDash, ReasonFeed, ReasonSun, ReasonDarkMend, ReasonFrenzy
        };

        // Powers that exist to hide. Every other one breaks cover.
        public static readonly string[] InvisibleNdAbilities = new string[]
        {
            "AbilitySenseCreatures"
        };

        /// <summary>
        /// WitnessInside and InsideVillage both use this margin. A stone of radius 40 accepts a
        /// point up to 50 metres from its centre.
        /// </summary>
        public const float WitnessMargin = 10f;

        /// <summary>
        /// Added on top of the sender's own slack. With radius 40 and 5 metres of slack, a sender
        /// up to 48 metres out is still in band.
        /// </summary>
        public const float PositionTolerance = 3f;

        public const float RaidMargin = 10f;

        // How many witnesses the host reads.
        public const int MaxWitnesses = 8;

        /// <summary>
        /// Victim kinds are plain ints. ReputationLoss charges only VictimVillager.
        /// </summary>
        public const int VictimPlayer = 0;
        public const int VictimVillager = 1;

        /// <summary>
        /// Null or empty never reveals. An "nd:" token reveals unless its ability is listed as
        /// invisible, so an ability missing from the list breaks cover. A bare "nd:" leaves an
        /// empty name and does not reveal.
        /// </summary>
        public static bool IsRevealTrigger(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            if (reason.StartsWith(ReasonNdPrefix, StringComparison.Ordinal))
                return NdAbilityReveals(reason.Substring(ReasonNdPrefix.Length));
            return Array.IndexOf(RevealTriggers, reason) >= 0;
        }

        // "Namespace.AbilitySenseCreatures" becomes "AbilitySenseCreatures", so the decision is
        // keyed on the ability name alone.
        public static bool NdAbilityReveals(string abilityTypeName)
        {
            if (string.IsNullOrEmpty(abilityTypeName)) return false;
            string name = abilityTypeName;
            // Only the text after the last dot is kept. A name ending in a dot leaves an empty
            // name that is not in the list, so it reveals.
            int dot = name.LastIndexOf('.');
            if (dot >= 0) name = name.Substring(dot + 1);
            return Array.IndexOf(InvisibleNdAbilities, name) < 0;
        }

        // The full "nd:" token for an ability type name. The prefix is what keeps the host able
        // to tell a power from a moment.
        public static string NdReason(string abilityTypeName)
        {
            // Null becomes an empty name and gives the bare prefix, which IsRevealTrigger treats
            // as not revealing.
            string name = abilityTypeName ?? "";
            int dot = name.LastIndexOf('.');
            if (dot >= 0) name = name.Substring(dot + 1);
            return ReasonNdPrefix + name;
        }

        // Flat two-dimensional distance: height is ignored.
        public static float Distance2D(float x1, float z1, float x2, float z2)
        {
            // Squares and their sum are taken in double. For example, (0,0) to (3,4) gives 5.
            double dx = x1 - x2, dz = z1 - z2;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // The sender is judged with its own ring, its own slack and the position tolerance.
        public static bool InRevealBand(float distanceToCentre, float radius, float extraMeters)
        {
            // A zero or negative radius, or a negative distance, is never in band. Negative slack
            // counts as 0, so slack can only widen the ring.
            if (radius <= 0f || distanceToCentre < 0f) return false;
            return distanceToCentre <= radius + Math.Max(0f, extraMeters) + PositionTolerance;
        }

        // Margin beyond the ring a witness may stand.
        public static bool WitnessInside(float distanceToCentre, float radius)
        {
            return radius > 0f && distanceToCentre >= 0f && distanceToCentre <= radius + WitnessMargin;
        }

        public static bool InsideVillage(float distanceToCentre, float radius)
        {
            return radius > 0f && distanceToCentre >= 0f && distanceToCentre <= radius + WitnessMargin;
        }

        /// <summary>
        /// A null list and null entries are skipped. Returns true at the first village whose ring
        /// plus WitnessMargin holds the point.
        /// </summary>
        public static bool InsideAnyVillage(float x, float z, IEnumerable<VillageGeometry> villages)
        {
            if (villages == null) return false;
            foreach (var v in villages)
            {
                if (v == null) continue;
                if (InsideVillage(Distance2D(x, z, v.X, v.Z), v.Radius)) return true;
            }
            return false;
        }

        // A raid never begins with the anchor or the player inside a village.
        public static bool RaidAllowed(bool anchorInVillage, bool playerInVillage)
        {
            return !anchorInVillage && !playerInVillage;
        }

        // One witness, judged on its own. A known village key must be the named village.
        public static bool WitnessValid(WitnessFacts w, long villageKey, float radius)
        {
            // A witness flagged as both villager and player is rejected. VillageKey 0 means
            // unknown, so such a witness is judged on distance alone.
            if (w == null || !w.Exists || !w.IsVillager || w.IsPlayer) return false;
            if (w.VillageKey != 0 && w.VillageKey != villageKey) return false;
            return WitnessInside(w.DistanceToCentre, radius);
        }

        /// <summary>
        /// The claim is checked first: vampire, reason, stone, key, then band. The reported key
        /// must be non-zero and equal the key the host reads at the stone. validWitnesses stays 0
        /// whenever an earlier check rejects.
        /// </summary>
        public static RevealVerdict Validate(RevealReportFacts f, out int validWitnesses)
        {
            validWitnesses = 0;
            if (f == null || !f.SenderIsVampire) return RevealVerdict.NotVampire;
            if (!IsRevealTrigger(f.Reason)) return RevealVerdict.UnknownReason;
            if (!f.StoneExists || f.StoneRadius <= 0f) return RevealVerdict.NoStone;
            if (f.StoneKey == 0 || f.StoneKey != f.ReportedKey) return RevealVerdict.KeyMismatch;

            // Band belongs to the sender, not the witnesses.
            if (!InRevealBand(f.VampireDistance, f.StoneRadius, f.ExtraMeters))
                return RevealVerdict.TooFar;

            int n = 0;
            if (f.Witnesses != null)
            {
                int cap = MaxWitnesses;
                // Only the first MaxWitnesses entries are read. Entries beyond them never add to
                // the count, and invalid entries within the cap still use up a slot.
                for (int i = 0; i < f.Witnesses.Count && i < cap; i++)
                    if (WitnessValid(f.Witnesses[i], f.StoneKey, f.StoneRadius)) n++;
            }
            validWitnesses = n;
            if (n <= 0) return RevealVerdict.NoWitness;

            return RevealVerdict.Ok;
        }

        public enum RevealVerdict
        {
            Ok, NotVampire, UnknownReason, NoStone, KeyMismatch, TooFar, NoWitness
        }

        public sealed class WitnessFacts
        {
            public bool Exists;
            public bool IsVillager;         // the folk; never a boss, never a player
            public bool IsPlayer;
            public long VillageKey;         // 0 = the world does not know one
            public float DistanceToCentre;  // from the village stone the witness names
        }

        public sealed class RevealReportFacts
        {
            public bool SenderIsVampire;
            public string Reason = "";
            public bool StoneExists;
            public long StoneKey;           // the village the vampire is in, as the host reads it
            public long ReportedKey;        // the village the client claims
            public float StoneRadius;
            public float VampireDistance;
            public float ExtraMeters;       // the sender's own slack
            public List<WitnessFacts> Witnesses = new List<WitnessFacts>();
        }

        // ------------------------------------------------------------------
        // village key lists
        // ------------------------------------------------------------------

        // Distinct non-zero keys, sorted, comma-separated.
        public static string FormatKeys(IEnumerable<long> keys)
        {
            // Null input gives "", which ParseKeys turns back into an empty list.
            if (keys == null) return "";
            var list = new List<long>();
            foreach (long key in keys)
                if (key != 0 && !list.Contains(key)) list.Add(key);
            list.Sort();
            var parts = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
                parts[i] = list[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(",", parts);
        }

        // Unparsable, zero and repeated entries are dropped.
        public static List<long> ParseKeys(string csv)
        {
            var list = new List<long>();
            if (string.IsNullOrEmpty(csv)) return list;
            foreach (string part in csv.Split(','))
            {
                long key;
                // Each entry is trimmed, so "1, 2" yields both keys. Keys keep their first-seen
                // order; unlike FormatKeys, nothing is sorted.
                if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out key)
                    && key != 0 && !list.Contains(key))
                    list.Add(key);
            }
            return list;
        }

        public static bool Contains(string csv, long key)
        {
            // Zero is never a member, as in both ParseKeys and FormatKeys.
            return key != 0 && ParseKeys(csv).Contains(key);
        }

        // ------------------------------------------------------------------
        // FEED -> village reputation grant
        // ------------------------------------------------------------------

        public enum FeedEventKind { Sip, DrainStarted, Killed }

        // only a killed villager costs a settlement reputation
        public static int ReputationLoss(FeedEventKind kind, int victimKind, int configuredLoss)
        {
            // Sips and drain starts cost nothing. A negative configured loss becomes 0, so a kill
            // never raises reputation.
            if (kind != FeedEventKind.Killed || victimKind != VictimVillager) return 0;
            return Math.Max(0, configuredLoss);
        }

        // Reputation never drops below 0.
        public static int ApplyLoss(int rep, int loss)
        {
            // A negative loss counts as 0. For example, reputation 3 with a loss of 5 gives 0.
            return Math.Max(0, rep - Math.Max(0, loss));
        }

        // a grant at a village whose reputation was already 0 changed nothing
        public static bool GrantApplied(int repBefore, int repAfter)
        {
            return repAfter < repBefore;
        }
    }

    public sealed class VillageGeometry
    {
        public long Key;
        public float X, Z;
        public float Radius;
        public string Name = "";
    }
}
