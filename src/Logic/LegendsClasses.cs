using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The Valheim Legends classes by their ids and names. A class is just an int on the player,
    /// so what a vampire does with one is pure rules.
    /// </summary>
    public static class LegendsClasses
    {
        /// <summary>The Valheim Legends version tested as supported</summary>
        public const string TestedVersion = "0.7.13";

        /// <summary>the id of no class (not a playable class)</summary>
        public const int None = 0;

        // Class ids
        public const int Berserker = 1;
        /// <summary>
        /// The ids are not contiguous (6 and 12 to 15 are unused), so lookups go through Table
        /// rather than indexing.
        /// </summary>
        public const int Druid = 2;
        public const int Metavoker = 3;
        public const int Mage = 4;
        public const int Priest = 5;
        public const int Monk = 7;
        public const int Ranger = 8;
        public const int Duelist = 9;
        public const int Enchanter = 10;
        public const int Rogue = 11;
        public const int Shaman = 16;
        public const int Valkyrie = 32;

        /// <summary>the display name for a class, "class n" for an unknown id</summary>
        public static string Name(int id)
        {
            // A linear scan over the short table. Id 0 gives "None"; an unknown id such as 6 gives
            // "class 6".
            foreach (KeyValuePair<int, string> e in Table)
            {
                if (e.Key == id) { return e.Value; }
            }
            return "class " + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>One class by its name with no spaces ("Metavoker"), case-insensitive; None is never parsed</summary>
        public static bool TryParse(string s, out int id)
        {
            // id is None whenever the result is false.
            id = None;
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            // Surrounding whitespace is ignored; inner spaces are not, so "Meta voker" fails.
            string v = s.Trim();
            foreach (KeyValuePair<int, string> e in Table)
            {
                // Skipping None means "none" never parses as a class.
                if (e.Key != None && string.Equals(e.Value, v, StringComparison.OrdinalIgnoreCase))
                {
                    id = e.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>One class per comma- or semicolon-separated item, by its name with no spaces ("Metavoker"); the unknown items come back in unknown</summary>
        public static HashSet<int> ParseList(string list, List<string> unknown = null)
        {
            HashSet<int> o = new HashSet<int>();
            if (string.IsNullOrEmpty(list)) { return o; }
            // Duplicates collapse in the set, and blank items are skipped. Example: "Priest,,mage;
            // Priest" gives {5, 4}. Unknown items are added to unknown trimmed, only when a list
            // was passed.
            string[] tokens = list.Split(new char[] { ',', ';' });
            for (int i = 0; i < tokens.Length; i++)
            {
                string v = tokens[i];
                if (string.IsNullOrWhiteSpace(v)) { continue; }
                int id;
                if (TryParse(v, out id)) { o.Add(id); }
                else { unknown?.Add(v.Trim()); }
            }
            return o;
        }

        /// <summary>
        /// True for the Valheim Legends skill ids: 781 and 791 through 795.
        /// </summary>
        public static bool IsLegendsSkill(int skillType)
        {
            // Both ends are inclusive: 791 and 795 count, 790 and 796 do not.
            return skillType == 781 || (skillType >= 791 && skillType <= 795);
        }

        static KeyValuePair<int, string> P(int id, string name) { return new KeyValuePair<int, string>(id, name); }

        /// <summary>
        /// Any new class needs its constant and an entry here, or Name and TryParse will not know
        /// it.
        /// </summary>
        static readonly KeyValuePair<int, string>[] Table =
        {
            P(None, "None"),
            P(Berserker, "Berserker"),
            P(Druid, "Druid"),
            P(Metavoker, "Metavoker"),
            P(Mage, "Mage"),
            P(Priest, "Priest"),
            P(Monk, "Monk"),
            P(Ranger, "Ranger"),
            P(Duelist, "Duelist"),
            P(Enchanter, "Enchanter"),
            P(Rogue, "Rogue"),
            P(Shaman, "Shaman"),
            P(Valkyrie, "Valkyrie"),
        };
    }
}
