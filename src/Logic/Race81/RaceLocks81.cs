using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Race81
{
    /// <summary>One peer's pick policy, as the host sent it.  Unknown means
    /// no line has arrived yet.</summary>
    public sealed class RaceLocks81
    {
        /// <summary>The races open to the peer.</summary>
        public readonly HashSet<string> Open =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Locked races → the text that explains the lock.</summary>
        public readonly Dictionary<string, string> LockedText =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stays false until FromOffer receives a non-null offer; while it is false, IsOpen admits
        /// only none and Human.
        /// </summary>
        public bool Known;

        public static RaceLocks81 Unknown() { return new RaceLocks81(); }

        /// <summary>Built from the peer's offer plus the extra allowed
        /// races.  A null offer leaves the policy unknown.</summary>
        public static RaceLocks81 FromOffer(Spawn60Offer offer,
            IEnumerable<string> extraAllowed)
        {
            var l = new RaceLocks81();
            if (offer == null) return l;
            l.Known = true;
            foreach (string race in offer.Races)
            {
                string v = RaceRules.Normalize(race);
                // "none" is skipped because IsOpen already treats it as open.
                if (v != null && v != "none") l.Open.Add(v);
            }
            foreach (Spawn60LockedRace locked in offer.Locked)
            {
                string v = RaceRules.Normalize(locked != null ? locked.Race : null);
                // Open wins: a race that is both offered and listed as locked stays open with no
                // lock text.
                if (v == null || v == "none" || l.Open.Contains(v))
                    continue;
                // Null text is stored as empty, so Reason falls back to the generic locked token.
                l.LockedText[v] = locked.Text ?? "";
            }
            // Extra allowed races that are not first races are open.
            if (extraAllowed != null)
                foreach (string extra in extraAllowed)
                {
                    string v = RaceRules.Normalize(extra);
                    if (v == null || v == "none"
                        || Spawn60Contract.IndexOfRace(v) >= 0) continue;
                    l.Open.Add(v);
                }
            return l;
        }

        /// <summary>From the receiving side: the offer line plus the
        /// extra-allowed list.  A null or non-"first" offer leaves the
        /// policy unknown.</summary>
        public static RaceLocks81 Parse(string offerLine, string extraCsv)
        {
            Spawn60Offer offer = Spawn60Offer.Parse(offerLine);
            // Only a "first" mode offer yields a known policy.
            if (offer == null || offer.Mode != "first")
                return Unknown();
            return FromOffer(offer, SplitCsv(extraCsv));
        }

        public static List<string> SplitCsv(string csv)
        {
            var list = new List<string>();
            foreach (string part in (csv ?? "").Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                // Entries longer than 32 characters are dropped, and duplicates are removed by
                // exact case. For example, "a, b,,a" gives { "a", "b" }.
                if (t.Length > 0 && t.Length <= 32 && !list.Contains(t))
                    list.Add(t);
            }
            return list;
        }

        public bool IsOpen(string race)
        {
            string key = RaceRules.Normalize(race);
            // No clan and human are always open; anything else only when
            // the policy is known and lists it.
            if (key == null) return false;
            // These are exact-case comparisons against the normalized key.
            if (key == "none" || key == "Human")
                return true;
            return Known && Open.Contains(key);
        }

        /// <summary>Why the pick is refused, or null when it is open.</summary>
        public string Reason(string race)
        {
            if (IsOpen(race)) return null;
            // While the policy is unknown the answer is "waiting", never lock text.
            if (!Known) return Ids81Race.TokWaiting;
            string key = RaceRules.Normalize(race);
            string text;
            if (key != null && LockedText.TryGetValue(key, out text)
                && !string.IsNullOrEmpty(text)) return text;
            // A known lock with no text, or empty text, gets the generic token.
            return "$vg_l61window_locked_unknown";
        }
    }

    /// <summary>One picker row: which race, whether it is locked, and
    /// why.</summary>
    public sealed class PickerRow81
    {
        public string Race;
        public bool Locked;
        public string Lines;
    }

    /// <summary>Pure verdict logic of the race picker.</summary>
    public static class RovPicker81
    {
        /// <summary>The human race id, always allowed.</summary>
        public const string Human = "Human";

        /// <summary>The race a Select* method's NAME declares, or
        /// null for any other method.</summary>
        public static string RaceOfSelectMethod(string methodName)
        {
            // The prefix check is ordinal and case-sensitive, and so is the tail match, so
            // "selectHuman" gives null.
            if (methodName == null || !methodName.StartsWith("Select",
                StringComparison.Ordinal)) return null;
            string tail = methodName.Substring("Select".Length);
            foreach (string race in RaceRules.RaceIds)
                if (string.Equals(race, tail, StringComparison.Ordinal))
                    return race;
            return null;
        }

        /// <summary>The Select* method name of every catalogued race.</summary>
        public static List<string> SelectMethodNames()
        {
            var names = new List<string>();
            foreach (string race in RaceRules.RaceIds)
                names.Add(RaceRules.SelectMethod(race));
            return names;
        }

        public static PickVerdict81 Select(string race, bool assigning,
            RaceLocks81 locks)
        {
            // An assignment in progress bypasses the locks entirely.
            if (assigning) return PickVerdict81.Allow;
            // Unknown locks refuse as well.
            if (!(locks ?? RaceLocks81.Unknown()).IsOpen(race))
                return PickVerdict81.Refuse;
            return PickVerdict81.Allow;
        }

        /// <summary>The race's display name: its name token for a first
        /// race, the normalized race word otherwise.</summary>
        public static string RaceName(string race)
        {
            // Falls back to the raw race, then to empty for null.
            string key = RaceRules.Normalize(race) ?? race ?? "";
            int index = Spawn60.Spawn60Contract.IndexOfRace(key);
            return index >= 0 ? Spawn60.RaceCards60.NameTokens[index] : key;
        }

        /// <summary>The toast when Select refuses: the race and the reason
        /// when its row is visible, the closed-menu text otherwise.</summary>
        public static string RefusalText(string race, RaceLocks81 locks)
        {
            // A hidden race gives the closed-menu text, so its lock reason is never revealed.
            if (RaceHide82.Picker(race, locks) != RaceShow82.Hidden)
                return VgLang.T("$vg_l61unlocks_refuse_locked",
                    RaceName(race),
                    (locks ?? RaceLocks81.Unknown()).Reason(race) ?? "");
            return Ids81Race.TokMenuClosed;
        }

        /// <summary>The picker rows this peer's policy warrants, with the
        /// reason of each locked one.</summary>
        public static List<PickerRow81> Grey(RaceLocks81 locks)
        {
            locks = locks ?? RaceLocks81.Unknown();
            var rows = new List<PickerRow81>();
            foreach (string race in RaceHide82.PickerRows(locks))
            {
                // A null reason means the race is open, so the row is unlocked with no text.
                string reason = locks.Reason(race);
                rows.Add(new PickerRow81
                {
                    Race = race,
                    Locked = reason != null,
                    Lines = reason,
                });
            }
            return rows;
        }

        /// <summary>
        /// Matches runs of letters only, so digits and punctuation split words.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Word =
            new System.Text.RegularExpressions.Regex(@"[A-Za-z]+",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>The race a label's words name, when they name exactly
        /// one; null when none or several.</summary>
        public static string RaceInLabel(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            string race = null;
            // The word "none" is skipped: it is as often plain English as
            // it is the clan-less code.
            foreach (System.Text.RegularExpressions.Match m in Word.Matches(label))
            {
                string word = m.Value;
                if (string.Equals(word, "none", StringComparison.OrdinalIgnoreCase))
                    continue;
                string named = RaceRules.Normalize(word);
                if (named == null || named == "none") continue;
                // Two different races make the label ambiguous. The same race repeated, as in
                // "Human or Human", still returns it.
                if (race != null && race != named) return null;
                race = named;
            }
            return race;
        }

        /// <summary>The allowed races that are not first races, as a
        /// comma-separated list without duplicates.</summary>
        public static string ExtraAllowed(IList<string> allowed)
        {
            var extras = new List<string>();
            if (allowed != null)
                foreach (string race in allowed)
                {
                    string v = RaceRules.Normalize(race);
                    if (v != null && v != "none"
                        && Spawn60.Spawn60Contract.IndexOfRace(v) < 0
                        && !extras.Contains(v))
                        extras.Add(v);
                }
            // Duplicates are removed by normalized value; no allowed extras give an empty string.
            return string.Join(",", extras.ToArray());
        }

        /// <summary>What to do with a reported race change: keep it when
        /// it is no clan, human, the one being assigned or chosen in the
        /// window, or open to the player; otherwise revert it, or hold
        /// while a recent revert is cooling down.</summary>
        public static Backstop81 Backstop(string reported, bool changed,
            RaceLocks81 locksForPlayer, string adminAssigning,
            string windowChosen, bool cooling)
        {
            // An unchanged race is kept without any further checks.
            if (!changed) return Backstop81.Keep;
            // An empty report counts as none. An unrecognized word is kept as trimmed text, which
            // IsOpen rejects, so it is reverted unless it was assigned or chosen.
            string race = string.IsNullOrEmpty(reported)
                ? "none"
                : RaceRules.Normalize(reported) ?? reported.Trim();
            if (race == "none" || race == Human) return Backstop81.Keep;
            if (adminAssigning != null && string.Equals(
                RaceRules.Normalize(adminAssigning), race,
                StringComparison.OrdinalIgnoreCase))
                return Backstop81.Keep;
            if (windowChosen != null && string.Equals(
                RaceRules.Normalize(windowChosen), race,
                StringComparison.OrdinalIgnoreCase))
                return Backstop81.Keep;
            if ((locksForPlayer ?? RaceLocks81.Unknown()).IsOpen(race))
                return Backstop81.Keep;
            // Hold is only returned where a revert would otherwise happen.
            return cooling ? Backstop81.Hold : Backstop81.Revert;
        }

        /// <summary>True while the last revert is less than the cooldown
        /// ago; negative infinity means there was none.</summary>
        public static bool Cooling(double lastRevert, double now)
        {
            // For example, with the last revert at 100, now 110 is cooling and now 115 is not.
            return !double.IsNegativeInfinity(lastRevert)
                && now - lastRevert < Ids81Race.RevertCooldownSeconds;
        }
    }
}
