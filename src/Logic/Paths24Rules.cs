using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    // Pure rules for the vampire paths: which paths a vampire may follow,
    // where the seats send them, what switching costs, and the gifts.
    public static class Paths24Rules
    {
        /// <summary>
        /// A seat-path percent of 100 means full strength: Factor turns it into 1, which Scales
        /// reports as neutral.
        /// </summary>
        public const int DefaultSeatPathPercent = 100;

        // The two paths that heal from hits: Hel at every hit, Surtr while
        // Drain Blood is active (or when that requirement is waived).
        public const string HelPath = "Hel";
        public const string SurtrPath = "Surtr";

        // Extra distance a gift target may stand beyond the range.
        public const float GiftRangeTolerance = 3f;

        // The path command's keywords: the standard paths, `none`, `ready`
        // and the gift words.
        public static string[] CommandKeywords()
        {
            List<string> w = new List<string>(Clans.StandardDemigodPaths);
            w.Add("none");
            w.Add("ready");
            w.AddRange(DarkGifts35.CommandWords());
            return w.ToArray();
        }

        // default strength per generation: 1st/2nd 100 %, 3rd and 4th 90 %,
        // then 5 % less per generation down to 50 % at the 12th, 13th 40 %.
        public static float[] DefaultStrength()
        {
            // Index 0 stays 0, so the table can be indexed directly by generation 1 to 13.
            float[] t = new float[14];
            t[1] = 100f;
            t[2] = 100f;
            t[3] = 90f;
            // For example, generation 4 gets 90, generation 5 gets 85, and generation 12 gets 90 -
            // 5 * 8 = 50.
            for (int g = 4; g <= 12; g++) t[g] = 90f - 5f * (g - 4);
            t[13] = 40f;
            return t;
        }

        /// <summary>
        /// Order matters: a mortal never counts as founder, generation 2 is a founder whatever its
        /// seat, and a null or unknown seat id ends as Seatless.
        /// </summary>
        public static PathMode Mode(bool isVampire, int generation, string seatId)
        {
            if (!isVampire) return PathMode.Mortal;
            if (generation == 2) return PathMode.Founder;
            if (seatId != null && Contract24.FounderSeats.ContainsKey(seatId)) return PathMode.Founder;
            return Contract24.SeatById(seatId) != null ? PathMode.SeatHolder : PathMode.Seatless;
        }

        // every path some seat leads to, each once
        public static string[] AllVampirePaths()
        {
            // Keeps the order of Contract24.Seats, with each path at its first occurrence.
            List<string> paths = new List<string>();
            foreach (Contract24.SeatDef seat in Contract24.Seats)
                if (!paths.Contains(seat.Path)) paths.Add(seat.Path);
            return paths.ToArray();
        }

        // a mortal may only take Eir; a vampire the paths of its clan, and
        // none outside a vampire clan
        public static string[] AllowedPaths(bool isVampire, string clan)
        {
            if (!isVampire) return new string[] { "Eir" };
            // A null clan or one not listed in VampireClans gets an empty array, never null, so
            // callers can test Length.
            if (Array.IndexOf(Contract24.VampireClans, clan ?? "") < 0)
                return new string[0];
            return Contract24.PathsOf(clan);
        }

        public static bool Allowed(string path, bool isVampire, string clan)
        {
            // The match is ordinal and case-sensitive, so callers pass canonical names.
            if (string.IsNullOrEmpty(path)) return false;
            string[] allowed = AllowedPaths(isVampire, clan);
            for (int i = 0; i < allowed.Length; i++)
                if (string.Equals(allowed[i], path, StringComparison.Ordinal)) return true;
            return false;
        }

        // the sanity check: a vampire carries an allowed path (else none),
        // a mortal keeps only Eir
        public static string Validate(bool isVampire, string clan, string currentPath)
        {
            // A name that has no canonical form becomes "", meaning no path.
            string current = ClanPathRules.CanonicalPath(currentPath) ?? "";
            if (!isVampire) return current == "Eir" ? current : "";
            if (current.Length == 0) return "";
            if (!Allowed(current, true, clan)) return "";
            return current;
        }

        // the seat's own path takes the seat percent, any other path the
        // generation table; an invalid value falls back to 100, the result
        // is kept within 0..1000
        public static float StrengthPercent(bool isVampire, int generation, string seatId,
            string path, float[] table, float seatPathPercent)
        {
            // With no path the strength is 0. A mortal on Eir gets 100 whatever the table says.
            // For example, a generation-5 vampire on a path that is not its seat's gets 85 from
            // the default table, and on the seat's own path it gets seatPathPercent.
            if (string.IsNullOrEmpty(path)) return 0f;
            if (!isVampire)
                return string.Equals(path, "Eir", StringComparison.Ordinal) ? 100f : 0f;
            Contract24.SeatDef seatDef = Contract24.SeatById(seatId);
            float value;
            if (seatDef != null && string.Equals(seatDef.Path, path, StringComparison.Ordinal))
                value = seatPathPercent;
            else
                value = GenTable.Get(table, generation);
            if (float.IsNaN(value) || float.IsInfinity(value)) value = 100f;
            return Math.Max(0f, Math.Min(1000f, value));
        }

        public static float Factor(float percent)
        {
            // For example, 250 % gives a factor of 2.5. The cap of 10 matches the 1000 % ceiling
            // of StrengthPercent.
            return Math.Max(0f, Math.Min(10f, percent / 100f));
        }

        // a multiplier keeps its neutral point at 1 and a flat bonus its
        // zero at 0
        public static float ScaleMultiplier(float value, float factor)
        {
            // For example, a 1.2 multiplier at factor 0.5 becomes 1.1, and at factor 0 it becomes
            // exactly 1.
            return 1f + (value - 1f) * factor;
        }

        public static float ScaleAdditive(float value, float factor)
        {
            // For example, a flat bonus of 20 at factor 0.5 becomes 10.
            return value * factor;
        }

        // whether a factor differs from neutral at all
        public static bool Scales(float factor)
        {
            // The 0.0001 tolerance keeps float rounding from counting as scaling.
            return Math.Abs(factor - 1f) > 0.0001f;
        }

        // one in-game hour in seconds (a 1800 s day when the length is unknown)
        public static double HourSeconds(double dayLengthSec)
        {
            // A NaN, zero or negative length also takes 1800 s. For example, 1800 s / 24 = 75 s
            // per hour.
            return (dayLengthSec > 0 ? dayLengthSec : 1800.0) / 24.0;
        }

        public static double CooldownSeconds(PathMode mode, double dayLengthSec,
            float switchHours, float founderHours)
        {
            // A NaN or negative hour count means no cooldown. For example, 6 hours on an 1800-s
            // day is 450 s.
            float hours = mode == PathMode.Founder ? founderHours : switchHours;
            if (float.IsNaN(hours) || hours < 0) hours = 0;
            return hours * HourSeconds(dayLengthSec);
        }

        // path command / offer: plain checks first, the altar near-check
        // and the cooldown last
        public static PathChoice Check(PathFacts f, string wanted, out string canonical)
        {
            // This is assigned before the null check so the out value is always set.
            canonical = ClanPathRules.CanonicalPath(wanted);
            if (f == null) return PathChoice.NotVampire;
            // An unknown name is reported before NotVampire. A vampire asking for Eir gets
            // UnknownPath rather than NotClanPath.
            if (canonical == null || (f.IsVampire && canonical == "Eir")) return PathChoice.UnknownPath;
            if (!f.IsVampire) return PathChoice.NotVampire;
            if (AllowedPaths(true, f.Clan).Length == 0) return PathChoice.NoPaths;
            if (!Allowed(canonical, true, f.Clan)) return PathChoice.NotClanPath;
            if (string.Equals(canonical, f.CurrentPath ?? "", StringComparison.Ordinal))
                return PathChoice.Same;
            // Only a founder with FounderAnywhere set skips the altar. Everyone else must stand
            // near one.
            if (Mode(true, f.Generation, f.SeatId) != PathMode.Founder || !f.FounderAnywhere)
            {
                if (!f.NearAltar) return PathChoice.NeedAltar;
            }
            // the cooldown gates the CHANGE only - the first choice of a
            // path always goes through
            if (!string.IsNullOrEmpty(f.CurrentPath) && f.Now < f.ReadyAt) return PathChoice.Cooldown;
            return PathChoice.Ok;
        }

        public static string ChoiceToken(PathChoice c)
        {
            switch (c)
            {
                case PathChoice.Ok: return "$vg_msg_path_chosen";
                case PathChoice.NotVampire: return "$vg_msg_path_not_vampire";
                case PathChoice.NoPaths: return "$vg_msg_path_no_clan_paths";
                case PathChoice.NotClanPath: return "$vg_msg_path_not_clan_path";
                case PathChoice.Same: return "$vg_msg_path_same";
                case PathChoice.NeedAltar: return "$vg_msg_path_need_altar";
                case PathChoice.Cooldown: return "$vg_msg_path_cooldown";
                default: return "$vg_msg_path_unknown";
            }
        }

        /// <summary>
        /// This is never negative, so a passed ready time reads as 0.
        /// </summary>
        public static double SecondsLeft(double now, double readyAt)
        {
            return readyAt > now ? readyAt - now : 0;
        }

        public static string HoursText(double secondsLeft, double dayLengthSec)
        {
            // Any remainder below 0.1 hour shows as "0.1", never "0.0". For example, 30 s on an
            // 1800-s day is 0.4 hours.
            if (secondsLeft <= 0) return "0";
            double h = secondsLeft / HourSeconds(dayLengthSec);
            if (h < 0.1) h = 0.1;
            return h.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // offer text "path=pct,..." (space-free) and back
        public static string OfferText(bool isVampire, int generation, string clan,
            string seatId, float[] table, float seatPathPercent)
        {
            StringBuilder b = new StringBuilder();
            // A mortal's offer is always empty, even though a mortal may carry Eir.
            if (!isVampire) return "";
            string[] aps = AllowedPaths(true, clan);
            for (int i = 0; i < aps.Length; i++)
            {
                if (b.Length > 0) b.Append(',');
                // The text contains no spaces and the percent uses a '.' decimal point, for
                // example "path=87.5,other=90". ParseOffer reads this same form.
                b.Append(aps[i]).Append('=')
                 .Append(StrengthPercent(true, generation, seatId, aps[i], table,
                     seatPathPercent).ToString("0.#", CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }

        public static List<KeyValuePair<string, float>> ParseOffer(string text)
        {
            List<KeyValuePair<string, float>> list = new List<KeyValuePair<string, float>>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] pairs = text.Split(',');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                // A pair with no '=' or with an empty name is skipped. So are unknown paths and
                // unparsable numbers. Duplicates are kept in order.
                if (eq <= 0) continue;
                string path = ClanPathRules.CanonicalPath(pairs[i].Substring(0, eq));
                float pct;
                if (path != null && float.TryParse(pairs[i].Substring(eq + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out pct))
                    list.Add(new KeyValuePair<string, float>(path, pct));
            }
            return list;
        }

        // the debug 'state' readout line
        public static string DebugNote(PathMode mode, string path, float percent,
            double secondsLeft, double dayLengthSec)
        {
            string kind = mode == PathMode.Founder ? "2nd generation, switches anywhere"
                : mode == PathMode.SeatHolder ? "seat holder"
                : mode == PathMode.Mortal ? "mortal" : "seatless";
            string wait = secondsLeft > 0
                ? "next switch in " + HoursText(secondsLeft, dayLengthSec) + " in-game hours"
                : "may switch now";
            if (string.IsNullOrEmpty(path))
                return "none (" + kind + (mode == PathMode.Mortal ? "" : "; " + wait) + ")";
            return path + " at " + percent.ToString("0.#", CultureInfo.InvariantCulture)
                + "% (" + kind + (mode == PathMode.Mortal ? "" : "; " + wait) + ")";
        }

        // does the carried path drink the blow's life away - Hel at every
        // hit, Surtr while Drain Blood is active or the requirement is waived
        public static float DrainHeal(bool isVampire, string path, float damage, float sharePercent,
            bool drainActive, bool surtrNeedsDrain)
        {
            // The !(x > 0) form also turns away NaN. Zero, negative or infinite damage heals
            // nothing.
            if (!isVampire || !(damage > 0f) || !(sharePercent > 0f)
                || float.IsInfinity(damage)) return 0f;
            // The path is compared ordinally and without canonicalising, so it must already be
            // canonical.
            bool drinks = string.Equals(path, HelPath, StringComparison.Ordinal)
                || (string.Equals(path, SurtrPath, StringComparison.Ordinal)
                    && (drainActive || !surtrNeedsDrain));
            if (!drinks) return 0f;
            // For example, 40 damage at a 25 % share heals 10. The share is capped at 1000 %, so a
            // heal is at most ten times the damage.
            return damage * Math.Min(sharePercent, 1000f) / 100f;
        }

        /// <summary>
        /// The keywords are read once, when the type initialises.
        /// </summary>
        public static readonly CommandNameSpec Command =
            new CommandNameSpec("path", NameTerminator.Keyword, CommandKeywords());

        // is this status effect a Drain Blood type, by name
        public static bool IsDrainBloodName(string name)
        {
            // This is a case-insensitive substring test, so any name containing DrainBlood
            // matches.
            return !string.IsNullOrEmpty(name)
                && name.IndexOf("DrainBlood", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // does the type name belong to NorseDemigods
        public static bool IsNdTypeName(string fullName)
        {
            return !string.IsNullOrEmpty(fullName)
                && fullName.StartsWith("NorseDemigods.", StringComparison.Ordinal);
        }

        // Eir is granted to mortals only, and only once
        public static EirChoice CheckEir(bool enabled, bool isVampire, string currentPath)
        {
            if (!enabled) return EirChoice.Disabled;
            if (isVampire) return EirChoice.Vampire;
            // The stored path is canonicalised first, so any accepted spelling of Eir counts as
            // already granted.
            if (string.Equals(ClanPathRules.CanonicalPath(currentPath), "Eir", StringComparison.Ordinal))
                return EirChoice.Already;
            return EirChoice.Ok;
        }

        public static string EirToken(EirChoice c)
        {
            switch (c)
            {
                case EirChoice.Ok: return "$vg_msg_eir_granted";
                case EirChoice.Vampire: return "$vg_msg_eir_vampire";
                case EirChoice.Already: return "$vg_msg_eir_already";
                default: return "$vg_msg_eir_disabled";
            }
        }

        public static GiftChoice CheckGift(bool senderVampire, bool senderBusy, bool targetFound,
            bool targetVampire, bool self, float distance, float range, double now, double readyAt)
        {
            // The order of the checks decides which message is shown. The cooldown is checked
            // last, so a too-distant target reports TooFar even during a cooldown.
            if (!senderVampire) return GiftChoice.NotVampire;
            if (senderBusy) return GiftChoice.Busy;
            if (!targetFound) return GiftChoice.NoTarget;
            if (self) return GiftChoice.Self;
            if (!targetVampire) return GiftChoice.TargetNotVampire;
            // The 3 is the value of GiftRangeTolerance. For example, a range of 10 accepts up to
            // 13. A NaN distance fails this test.
            if (!(distance <= range + 3f)) return GiftChoice.TooFar;
            if (now < readyAt) return GiftChoice.Cooldown;
            return GiftChoice.Ok;
        }

        public static string GiftToken(GiftChoice c)
        {
            switch (c)
            {
                case GiftChoice.Ok: return "$vg_msg_bloodgift_given";
                case GiftChoice.NotVampire: return "$vg_msg_bloodgift_not_vampire";
                case GiftChoice.TargetNotVampire: return "$vg_msg_bloodgift_target_mortal";
                case GiftChoice.Self: return "$vg_msg_bloodgift_self";
                case GiftChoice.TooFar: return "$vg_msg_bloodgift_too_far";
                case GiftChoice.Cooldown: return "$vg_msg_bloodgift_cooldown";
                case GiftChoice.Busy: return "$vg_msg_bloodgift_busy";
                default: return "$vg_msg_bloodgift_no_target";
            }
        }

        public struct GiftCandidate
        {
            public int Id;
            public float Distance;
            public float Angle;
            public bool Vampire;
        }

        // the hovered vampire always wins; otherwise the nearest vampire
        // within both the range and the cone (degrees off your facing)
        public static int PickGiftTarget(IList<GiftCandidate> candidates, int hoveredId, float range, float maxAngle)
        {
            // Returns -1 when no candidate qualifies.
            if (candidates == null) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                GiftCandidate c = candidates[i];
                // A NaN distance fails !(<=) and is skipped.
                if (!c.Vampire || !(c.Distance <= range)) continue;
                // The hovered candidate still needs to be a vampire within range, but not within
                // the cone. A negative hoveredId means nothing is hovered.
                if (c.Id == hoveredId && hoveredId >= 0) return c.Id;
                if (c.Angle > maxAngle) continue;
                // The strict < lets the earlier candidate win a tie.
                if (c.Distance < bestDist) { bestDist = c.Distance; best = c.Id; }
            }
            return best;
        }

        // the grave brew heals a vampire and poisons a mortal
        public static GraveBrewOutcome GraveBrew(bool drinkerIsVampire)
        {
            return drinkerIsVampire ? GraveBrewOutcome.Heal : GraveBrewOutcome.Poison;
        }

        // the NorseDemigods inventory summary line for the log
        public static string InventoryLine(int abilityTypes, int statusEffects, int projectilePrefabs,
            int otherPrefabs, int drainEffects)
        {
            return "NorseDemigods inventory (by name, at runtime): " + abilityTypes.ToString(CultureInfo.InvariantCulture)
                + " ability types, " + statusEffects.ToString(CultureInfo.InvariantCulture)
                + " status effects, " + projectilePrefabs.ToString(CultureInfo.InvariantCulture)
                + " projectile/area prefabs, " + otherPrefabs.ToString(CultureInfo.InvariantCulture)
                + " other prefabs; Surtr's Drain Blood effect "
                + (drainEffects > 0 ? "found (" + drainEffects.ToString(CultureInfo.InvariantCulture) + ")"
                    : "NOT found (Surtr then heals from every hit of its abilities)")
                + ". Full list in the BepInEx log.";
        }

        // keeps each player's stored path valid for its clan and seat
        public sealed class Poll
        {
            /// <summary>
            /// Maps a player id to the seat seen on the last sweep. A mortal or seatless player is
            /// stored as null.
            /// </summary>
            private readonly Dictionary<long, string> _lastSeat = new Dictionary<long, string>();

            // one sweep over a player: takes the seat's path when a seat is
            // gained, drops a path the clan does not allow; true when the
            // stored path changed (the caller redraws)
            public bool Step(PlayerRecord r, out string why)
            {
                why = "";
                if (r == null) return false;
                string current = r.DemigodPath ?? "";
                string seatNow = r.IsVampire ? r.SeatId : null;
                string seatPrev;
                // A player seen for the first time only fills an empty path. See SeatPathOnGain.
                bool known = _lastSeat.TryGetValue(r.PlayerId, out seatPrev);
                // This is recorded before deciding, so the next sweep compares against this seat.
                _lastSeat[r.PlayerId] = seatNow;
                string seatPath = r.IsVampire ? Paths24Rules.SeatPathOnGain(known, seatPrev, seatNow, current) : null;
                // A seat's path also has to pass the clan check, or it is dropped to none.
                string desired = Paths24Rules.Validate(r.IsVampire, r.Bloodline, seatPath ?? current);
                if (desired == current) return false;
                why = seatPath != null && desired == seatPath ? "seat " + seatNow : "not a path of clan " + r.Bloodline;
                r.DemigodPath = desired;
                return true;
            }

            // forgets every remembered seat
            public void Clear()
            {
                // After this, every player is treated as seen for the first time.
                _lastSeat.Clear();
            }
        }

        // path when arriving on a seat: at first sight an empty path takes
        // the seat's path; a changed seat brings its path unless already carried
        public static string SeatPathOnGain(bool known, string previousSeat, string seatNow, string currentPath)
        {
            // A null or unknown seat never changes the path.
            Contract24.SeatDef seat = Contract24.SeatById(seatNow);
            if (seat == null) return null;
            if (!known)
                return string.IsNullOrEmpty(currentPath) ? seat.Path : null;
            // Staying on the same seat keeps whatever path was chosen since arriving.
            if (string.Equals(previousSeat, seatNow, StringComparison.Ordinal)) return null;
            return string.Equals(currentPath, seat.Path, StringComparison.Ordinal) ? null : seat.Path;
        }
    }
}
