/*
 * Builds the data for the race-choice window's cards from a spawn offer, the race rule settings
 * and a per-race page reader. Build walks the four races of Spawn60Contract in their fixed slot
 * order and makes a card for each race that is offered or named as locked. It fills each card's
 * rule lines through Rules, its second line through EmbraceLine and its map place through PinOf.
 * Offered, LockedOf and Shown share the same case-insensitive match on race ids, and Preferred
 * then picks which built card the window opens on. All members are static and keep no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Spawn60
{
    public sealed class RaceCard60
    {
        /// <summary>
        /// Position in the built list, counted only over races that got a card; Slot keeps the
        /// position in Spawn60Contract.OfferedRaces, so the two differ once an earlier race is
        /// skipped.
        /// </summary>
        public int Index;
        public int Slot;
        public string RaceId;
        public string NameToken;
        public string Clan;
        public string Town;
        /// <summary>
        /// One-based display number, always Index plus one as invariant-culture text.
        /// </summary>
        public string Number;
        /// <summary>
        /// True for offered races; a card that exists only because the race is locked has
        /// Selectable false and Locked true.
        /// </summary>
        public bool Selectable;
        public bool Locked;
        /// <summary>
        /// Stays empty for an offered card; Build fills it only for a locked one.
        /// </summary>
        public string LockText = "";
        public string BackgroundToken;
        public string EmbraceToken;
        public string TownLookToken;
        public RovRaceData60 Rov;
        public List<string> Rules = new List<string>();
        public Spawn60TownPin Pin;
        public string ClanLine;
    }

    /// <summary>
    /// The Race windows, built from the offer, the rule settings and the prefab's own text.
    /// </summary>
    public static class RaceCards60
    {
        /// <summary>
        /// Read by slot, so the order must stay Human, Dvergar, Trenta, Alfar to line up with
        /// Spawn60Contract.OfferedRaces and ClanNames.
        /// </summary>
        public static readonly string[] NameTokens = new string[]
        {
            TokRaceHuman, TokRaceDvergar, TokRaceTrenta, TokRaceAlfar
        };
        public const string TokRaceHuman = "$vg_l60window_race_human";
        public const string TokRaceDvergar = "$vg_l60window_race_dvergar";
        public const string TokRaceTrenta = "$vg_l60window_race_trenta";
        public const string TokRaceAlfar = "$vg_l60window_race_alfar";
        public const string TokClanLine = "$vg_l60window_clan_line";
        public const string TokRuleHumanXp = "$vg_l60window_rule_human_xp";
        public const string TokRuleTrentaMoon = "$vg_l60window_rule_trenta_moon";
        public const string TokRuleAlfarHome = "$vg_l60window_rule_alfar_home";
        public const string TokRuleHumanStanding = "$vg_l62human_rule_standing";
        public const string TokEmbraceHumanSame = "$vg_l61window_embrace_human_same";
        public const string TokEmbraceTrentaSun = "$vg_l61window_embrace_trenta_sun";
        public const string TokEmbraceAlfarHome = "$vg_l61window_embrace_alfar_home";
        public const string TokEmbraceHumanBoth = "$vg_l62human_embrace_both";
        public const string TokEmbraceHumanStanding = "$vg_l62human_embrace_standing";
        public const string TokLockedUnknown = "$vg_l61window_locked_unknown";

        public static bool Offered(Spawn60Offer offer, string raceId)
        {
            // A race outside the four known ones is never offered, even if the offer's list names
            // it.
            if (offer == null || offer.Races == null || Spawn60Contract.IndexOfRace(raceId) < 0)
            {
                return false;
            }
            foreach (string r in offer.Races)
            {
                if (string.Equals(r, raceId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The recorded place of one town, or null when the offer carries none for it.</summary>
        public static Spawn60TownPin PinOf(Spawn60Offer offer, string town)
        {
            if (offer == null || offer.Towns == null)
            {
                return null;
            }
            foreach (Spawn60TownPin p in offer.Towns)
            {
                // Null entries are skipped, and when a town appears twice the first entry wins.
                if (p != null && string.Equals(p.Town, town, StringComparison.OrdinalIgnoreCase))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>The human XP bonus in whole per cent, for both the card's rule line and its title.</summary>
        public static int HumanBonusPercent(RaceRuleSettings60 s)
        {
            // Null settings fall back to a factor of 2 and NaN to 1, giving 100 and 0; a factor of
            // 1.25 gives 25. A factor below 1 gives a negative number, which Rules then leaves
            // out.
            float f = s == null ? 2f : (float.IsNaN(s.HumanXpFactor) ? 1f : s.HumanXpFactor);
            return (int)Math.Round((double)((f - 1f) * 100f), MidpointRounding.AwayFromZero);
        }

        // The humans' standing bonus in whole per cent. Zero when off: no line is drawn.
        public static int HumanStandingPercent(RaceRuleSettings60 s)
        {
            // Null settings are read as the defaults of RaceRuleSettings60.
            s = s ?? new RaceRuleSettings60();
            if (!s.SettlementStanding)
            {
                return 0;
            }
            float f = Races37.ClampStandingFactor(s.HumanStandingFactor);
            // Math.Max keeps the result at zero or above, so a factor below 1 never reads as a
            // negative bonus; a clamped factor of 1.5 gives 50.
            return Math.Max(0, (int)Math.Round((double)((f - 1f) * 100f), MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Rule lines for one card, in a fixed order: human XP, human standing, Trenta, Alfar.
        /// </summary>
        public static List<string> Rules(string raceId, RaceRuleSettings60 s)
        {
            s = s ?? new RaceRuleSettings60();
            var r = new List<string>();
            // Human lines need both the canonical slot 0 and Races37's own check. They are
            // formatted with their percent, while the Trenta and Alfar lines below are added as
            // bare tokens.
            if (Spawn60Contract.IndexOfRace(raceId) == 0 && Races37.IsHuman(raceId))
            {
                int pct = HumanBonusPercent(s);
                if (pct > 0)
                {
                    r.Add(VgLang.T(TokRuleHumanXp, pct.ToString(CultureInfo.InvariantCulture)));
                }
                int standing = HumanStandingPercent(s);
                if (standing > 0)
                {
                    r.Add(VgLang.T(TokRuleHumanStanding, standing.ToString(CultureInfo.InvariantCulture)));
                }
            }
            // With VampireRacePowers off, neither of the two restriction lines is added.
            if (s.VampireRacePowers && Races37.BlockPhotosynthesis(true, raceId))
            {
                r.Add(TokRuleTrentaMoon);
            }
            if (s.VampireRacePowers && Races37.BlockAlfarTeleport(true, raceId))
            {
                r.Add(TokRuleAlfarHome);
            }
            return r;
        }

        // Four human lines: neither, XP only, standing only, both.
        static string HumanEmbrace(string normal, bool xp, bool standing)
        {
            // For example, XP on and standing off returns the race's normal embrace token
            // unchanged.
            if (!xp)
            {
                if (!standing)
                {
                    return TokEmbraceHumanSame;
                }
                return TokEmbraceHumanStanding;
            }
            if (!standing)
            {
                return normal;
            }
            return TokEmbraceHumanBoth;
        }

        /// <summary>
        /// The second line under the name, chosen by the rule settings. Null for a race that is
        /// not one of the offered races.
        /// </summary>
        public static string EmbraceLine(string raceId, RaceRuleSettings60 s)
        {
            s = s ?? new RaceRuleSettings60();
            int i = Spawn60Contract.IndexOfRace(raceId);
            if (i < 0)
            {
                return null;
            }
            // Takes the canonical spelling from OfferedRaces, so an input of "human" yields the
            // token built from "Human" lower-cased.
            string r = Spawn60Contract.OfferedRaces[i];
            string normal = "$" + Spawn60Contract.EmbraceToken(r);
            if (Races37.IsHuman(r))
            {
                return HumanEmbrace(normal, HumanBonusPercent(s) > 0, HumanStandingPercent(s) > 0);
            }
            if (Races37.BlockPhotosynthesis(true, r))
            {
                // With VampireRacePowers off, Trenta and Alfar get their own alternate lines
                // instead of the normal one.
                return s.VampireRacePowers ? normal : TokEmbraceTrentaSun;
            }
            if (Races37.BlockAlfarTeleport(true, r))
            {
                return s.VampireRacePowers ? normal : TokEmbraceAlfarHome;
            }
            return normal;
        }

        /// <summary>
        /// Whether a race has a card at all this window: it is offered, or the offer names it as
        /// locked.
        /// </summary>
        public static bool Shown(Spawn60Offer offer, string raceId)
        {
            return Offered(offer, raceId) || LockedOf(offer, raceId) != null;
        }

        /// <summary>Whether a race is one this mode's unlock holds back, and the words of how.</summary>
        public static Spawn60LockedRace LockedOf(Spawn60Offer offer, string raceId)
        {
            // In the Ashes mode no race counts as locked, whatever the offer lists.
            if (offer == null || offer.Locked == null || offer.Mode == Spawn60Contract.ModeAshes
                || Spawn60Contract.IndexOfRace(raceId) < 0)
            {
                return null;
            }
            // An offered race is never also locked; among locked entries the first match wins.
            if (Offered(offer, raceId))
            {
                return null;
            }
            foreach (Spawn60LockedRace l in offer.Locked)
            {
                if (l != null && string.Equals(l.Race, raceId, StringComparison.OrdinalIgnoreCase))
                {
                    return l;
                }
            }
            return null;
        }

        public static List<RaceCard60> Build(Spawn60Offer offer, Func<string, RovRaceData60> rov, RaceRuleSettings60 settings)
        {
            var list = new List<RaceCard60>();
            // Cards come out in slot order, not in the order offer.Races lists the races.
            for (int slot = 0; slot < Spawn60Contract.OfferedRaces.Length; slot++)
            {
                string race = Spawn60Contract.OfferedRaces[slot];
                bool offered = Offered(offer, race);
                // LockedOf is only asked for races that are not offered.
                Spawn60LockedRace locked = offered ? null : LockedOf(offer, race);
                if (!offered && locked == null)
                {
                    continue;
                }
                string town = Spawn60Contract.Towns[slot];
                RovRaceData60 data = null;
                // A missing or throwing page reader does not stop the window: the card gets an
                // empty page marked Read false.
                try
                {
                    data = rov == null ? null : rov(race);
                }
                catch
                {
                    data = null;
                }
                if (data == null)
                {
                    data = new RovRaceData60 { RaceId = race, Read = false };
                }
                // Index is taken before Add, so indices stay contiguous: with Human and Trenta
                // offered and the others neither offered nor locked, Trenta gets Index 1, Slot 2
                // and Number "2". An empty lock text falls back to TokLockedUnknown, and the clan
                // name is passed twice to the clan line.
                RaceCard60 card = new RaceCard60
                {
                    Index = list.Count,
                    Slot = slot,
                    RaceId = race,
                    NameToken = NameTokens[slot],
                    Clan = Spawn60Contract.ClanNames[slot],
                    Town = town,
                    Number = (list.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Selectable = offered,
                    Locked = locked != null,
                    LockText = locked == null ? "" : (string.IsNullOrEmpty(locked.Text) ? TokLockedUnknown : locked.Text),
                    BackgroundToken = "$" + Spawn60Contract.BackgroundToken(race),
                    EmbraceToken = EmbraceLine(race, settings),
                    TownLookToken = "$" + Spawn60Contract.TownLookToken(town),
                    Rov = data,
                    Rules = Rules(race, settings),
                    Pin = PinOf(offer, town),
                    ClanLine = VgLang.T(TokClanLine, Spawn60Contract.ClanNames[slot], Spawn60Contract.ClanNames[slot]),
                };
                list.Add(card);
            }
            return list;
        }

        /// <summary>Which card the window shows first, an offered race's card before a locked one's.</summary>
        public static int Preferred(IList<RaceCard60> cards, Spawn60Offer offer)
        {
            // Returns -1 only when there is no card at all.
            if (cards == null || cards.Count == 0)
            {
                return -1;
            }
            // First choice is the selectable card for the first race in offer.Races.
            if (offer != null && offer.Races != null && offer.Races.Count > 0)
            {
                for (int i = 0; i < cards.Count; i++)
                {
                    if (cards[i].Selectable
                        && string.Equals(cards[i].RaceId, offer.Races[0], StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            // Otherwise the first selectable card in list order.
            for (int i = 0; i < cards.Count; i++)
            {
                if (cards[i].Selectable)
                {
                    return i;
                }
            }
            // No card is selectable, so the first card is used; for cards from Build that is a
            // locked one.
            return 0;
        }
    }
}
