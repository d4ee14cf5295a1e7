/*
 * Resolves a spawned boss body, a seat id or a lair location to one row of the fixed seat-boss
 * table, and an item name to one row of the elder-weapon table. Every lookup is a linear,
 * case-sensitive ordinal scan that returns the first matching row, or null when nothing matches.
 * The token helpers only add a null-safe step after the lookup. NamesVanillaBoss is separate: it
 * searches free text, case-insensitively, for any of the listed boss words at a word edge.
 */
using System;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The per-seat names and the elder weapons: the body carries its seat and the
    /// seat carries the name, so no boss needs its own branch.
    /// </summary>
    public static class OwnNames84
    {
        /// <summary>
        /// The tokens in the tables below start with these prefixes: seat tokens with the first,
        /// and weapon name and description tokens with the other two.
        /// </summary>
        public const string SeatBossTokenPrefix = "$vg_name_p84_seatboss_";
        public const string WeaponNamePrefix = "$vg_item_p84_elderweapon_";
        public const string WeaponDescPrefix = "$vg_desc_p84_elderweapon_";

        /// <summary>
        /// Null or empty input returns null before the table is read.
        /// </summary>
        public static SeatBoss OfClone(string clonePrefab)
        {
            if (string.IsNullOrEmpty(clonePrefab)) { return null; }
            // Only a trailing "(Clone)" is stripped, with exact case, so "Bonemass(Clone)" becomes
            // "Bonemass". A name with any other suffix is compared as it stands.
            string vanilla = clonePrefab.EndsWith("(Clone)", StringComparison.Ordinal)
                ? clonePrefab.Substring(0, clonePrefab.Length - "(Clone)".Length)
                : clonePrefab;
            // The comparison is against each row's Clone field, which the SeatBoss constructor
            // builds from the vanilla prefab name.
            foreach (SeatBoss b in SeatBosses)
            {
                if (string.Equals(b.Clone, vanilla, StringComparison.Ordinal)) { return b; }
            }
            return null;
        }

        /// <summary>
        /// A null or unknown seat id matches no row and returns null.
        /// </summary>
        public static SeatBoss OfSeat(string seatId)
        {
            foreach (SeatBoss b in SeatBosses)
            {
                if (string.Equals(b.SeatId, seatId, StringComparison.Ordinal)) { return b; }
            }
            return null;
        }

        /// <summary>The boss whose lair is this location.</summary>
        public static SeatBoss OfLair(string location)
        {
            foreach (SeatBoss b in SeatBosses)
            {
                if (string.Equals(b.Lair, location, StringComparison.Ordinal)) { return b; }
            }
            return null;
        }

        /// <summary>
        /// Returns null both for an empty name and for a body that belongs to no seat, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static string NameToken(string clonePrefab)
        {
            SeatBoss b = OfClone(clonePrefab);
            return b != null ? b.Token : null;
        }

        /// <summary>
        /// Returns null when the seat id is not in the table.
        /// </summary>
        public static string SeatToken(string seatId)
        {
            SeatBoss b = OfSeat(seatId);
            return b != null ? b.Token : null;
        }

        /// <summary>Which weapon belongs to this item.</summary>
        public static ElderWeapon Weapon(string item)
        {
            // The match is on the weapon's own item name, not on the vanilla Source item it is
            // based on.
            foreach (ElderWeapon w in ElderWeapons)
            {
                if (string.Equals(w.Item, item, StringComparison.Ordinal)) { return w; }
            }
            return null;
        }

        /// <summary>Whether the text still names a vanilla boss, word-bounded.</summary>
        public static bool NamesVanillaBoss(string text)
        {
            // Empty or null text never names a boss.
            if (string.IsNullOrEmpty(text)) { return false; }
            foreach (string w in VanillaBossWords)
            {
                int at = text.IndexOf(w, StringComparison.OrdinalIgnoreCase);
                while (at >= 0)
                {
                    // The left edge is bounded at the start of the text or after any non-letter. A
                    // digit, apostrophe or space counts as a boundary.
                    bool left = at == 0 || !char.IsLetter(text[at - 1]);
                    // The right edge is bounded at the end of the text or before any non-letter.
                    bool right = at + w.Length >= text.Length
                        || !char.IsLetter(text[at + w.Length]);
                    // A short word also lives inside ordinary words ("Moderate"),
                    // so it needs both edges bounded.

                    if (w.Length >= 5 ? left : (left && right)) { return true; }
                    // Searching again from at + 1 tests every occurrence, not just the first. For
                    // example, "Zillah, Zil's" fails at "Zillah" because "l" follows, then matches
                    // at "Zil's" because the apostrophe is not a letter.
                    at = text.IndexOf(w, at + 1, StringComparison.OrdinalIgnoreCase);
                }
            }
            // Reached only when no word, at any of its occurrences, passes the edge test.
            return false;
        }

        /// <summary>The seat bosses: seat, vanilla prefab, lair and name token.</summary>
        public static readonly SeatBoss[] SeatBosses = new SeatBoss[]
        {
            new SeatBoss("elder_Eikthyr", "Eikthyr",
                "VG_Eikthyrnir", "$vg_name_p84_seatboss_eikthyr"),

            new SeatBoss("elder_Dragon", "Dragon",
                "VG_Dragonqueen", "$vg_name_p84_seatboss_dragon"),

            new SeatBoss("elder_Fader", "Fader",
                "VG_FaderLocation", "$vg_name_p84_seatboss_fader"),

            new SeatBoss("elder_gd_king", "gd_king",
                "VG_GDKing", "$vg_name_p84_seatboss_gd_king"),

            new SeatBoss("elder_SeekerQueen", "SeekerQueen",
                "VG_Mistlands_DvergrBossEntrance1", "$vg_name_p84_seatboss_seekerqueen"),

            new SeatBoss("elder_Fenring_Cultist_Hildir", "Fenring_Cultist_Hildir",
                "VG_Hildir_cave", "$vg_name_p84_seatboss_fenring_cultist_hildir"),

            new SeatBoss("elder_Bonemass", "Bonemass",
                "VG_Bonemass", "$vg_name_p84_seatboss_bonemass"),

            new SeatBoss("elder_GoblinKing", "GoblinKing",
                "VG_GoblinKing", "$vg_name_p84_seatboss_goblinking"),

            new SeatBoss("elder_Skeleton_Hildir", "Skeleton_Hildir",
                "VG_Hildir_crypt", "$vg_name_p84_seatboss_skeleton_hildir"),
        };

        /// <summary>The four elder weapons, each with the vanilla item it is based on.</summary>
        public static readonly ElderWeapon[] ElderWeapons = new ElderWeapon[]
        {
            new ElderWeapon("VG_Enoch_Staff", "StaffFireball",
                "Enoch", "$vg_item_p84_elderweapon_enoch_staff",
                "$vg_desc_p84_elderweapon_enoch_staff"),

            new ElderWeapon("VG_Enoch_Sword", "SwordMistwalker",
                "Enoch", "$vg_item_p84_elderweapon_enoch_sword",
                "$vg_desc_p84_elderweapon_enoch_sword"),

            new ElderWeapon("VG_Irad_Greatsword", "THSwordKrom",
                "Irad", "$vg_item_p84_elderweapon_irad_greatsword",
                "$vg_desc_p84_elderweapon_irad_greatsword"),

            new ElderWeapon("VG_Zillah_Knives", "KnifeSkollAndHati",
                "Zillah", "$vg_item_p84_elderweapon_zillah_knives",
                "$vg_desc_p84_elderweapon_zillah_knives"),
        };

        /// <summary>The vanilla boss words that must not appear in a text. The
        /// shortest appear inside ordinary words ("Moderate").</summary>
        public static readonly string[] VanillaBossWords = new string[]
        {
            "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen",
            "Seeker", "Fader", "Brenna", "Geirrhafa", "Hildir", "Kall",
            "Zil", "Thungr", "Serpent", "Dragon", "Goblin", "Fuling",
            "Krom", "Mistwalker", "Skoll", "Hati", "Fireball"
        };

        /// <summary>
        /// One row of the seat-boss table: a seat, the boss body seated there, its lair and its
        /// name token.
        /// </summary>
        public sealed class SeatBoss
        {
            public string SeatId;
            public string Clone;
            public string Vanilla;
            public string Lair;
            public string Token;   // $vg_name_p84_seatboss_*
            public SeatBoss(string seatId, string vanilla, string lair, string token)
            {
                // Clone is computed from the vanilla name, so OfClone compares against this
                // derived name, not against Vanilla itself.
                SeatId = seatId; Vanilla = vanilla; Clone = VampireBosses.CloneName(vanilla); Lair = lair; Token = token;
            }
        }

        /// <summary>
        /// One row of the elder-weapon table, looked up by Item through Weapon.
        /// </summary>
        public sealed class ElderWeapon
        {
            public string Item;
            public string Source;     // the vanilla item it is based on
            public string Elder;      // who gave it
            public string NameToken;
            public string DescToken;
            public ElderWeapon(string item, string source, string elder,
                string nameToken, string descToken)
            {
                Item = item; Source = source; Elder = elder;
                NameToken = nameToken; DescToken = descToken;
            }
        }
    }
}
