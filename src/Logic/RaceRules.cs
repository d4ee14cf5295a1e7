using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The game's own race list, in the game's own spelling. Normalising a typed race to one of
    /// these is how "/vgrace human" lands on the game's "Human" whatever case was typed.
    /// </summary>
    public static class RaceRules
    {
        /// <summary>The race ids, in the game's own spelling.</summary>
        public static readonly string[] RaceIds =
        {
            "Human", "Fenrir", "Skadi", "Skeleton", "Aswid",
            "Furling", "Trol", "Draugh", "Dvergar", "Sverm", "Alfar", "Trenta"
        };

        /// <summary>"none" is the reset verb.</summary>
        public const string None = "none";

        // ---- recognising what a player TYPED ----

        /// <summary>An older spelling of "Dvergar". Accepted and spelled the game's way.</summary>
        public const string LegacyDvergur = "Dvergur";

        /// <summary>
        /// Every word the dispatcher must recognise as ours: <see cref="RaceIds"/> together with
        /// <see cref="None"/> and <see cref="LegacyDvergur"/>.
        /// </summary>
        public static string[] CommandKeywords()
        {
            // "none" and "Dvergur" are added to the race ids, so both are recognised as command
            // words without being races.
            var w = new List<string>(RaceIds) { None, LegacyDvergur };
            return w.ToArray();
        }

        /// <summary>
        /// The race a typed word means, in the game's spelling, or null when it names no race.
        /// Caseless: players type any case.
        /// </summary>
        public static string Normalize(string word)
        {
            if (word == null) return null;
            word = word.Trim();
            if (word.Length == 0) return null;
            // "none" is checked before the race list and returned as the reset word itself.
            if (string.Equals(word, None, StringComparison.OrdinalIgnoreCase)) return None;
            // For example " dVERGUR " gives "Dvergar".
            if (string.Equals(word, LegacyDvergur, StringComparison.OrdinalIgnoreCase)) return "Dvergar";
            for (int i = 0; i < RaceIds.Length; i++)
                if (string.Equals(RaceIds[i], word, StringComparison.OrdinalIgnoreCase)) return RaceIds[i];
            return null;
        }

        /// <summary>True for the reset verb.</summary>
        public static bool IsNone(string race)
        {
            // Null is not "none" here; string.Equals on null and "none" is false.
            return string.Equals(race, None, StringComparison.OrdinalIgnoreCase);
        }

        // ---- the command contract ----

        /// <summary>The race names plus "none", for usage texts and refusals.</summary>
        public static string ValidList()
        {
            // The race order follows RaceIds, giving "Human, Fenrir, …, Trenta, none".
            return string.Join(", ", RaceIds) + ", " + None;
        }

        /// <summary>The usage line sent to the player, in the player's own language.</summary>
        public static string Usage(string nameUsage)
        {
            return VgLang.T("$vg_cmd_race_usage", nameUsage, ValidList());
        }

        /// <summary>
        /// Takes an already built list, for example RaceClans24.AllowedList, in place of every
        /// race.
        /// </summary>
        public static string Usage(string nameUsage, string allowedList)
        {
            return VgLang.T("$vg_cmd_race_usage", nameUsage, allowedList);
        }

        /// <summary>
        /// The name of the method behind a race selection ("Select" + the race), or null for
        /// "none" and for a word that names no race.
        /// </summary>
        public static string SelectMethod(string race)
        {
            string r = Normalize(race);
            // For example "alfar" gives "SelectAlfar". "none" and unknown words give null, since
            // there is no select method for a reset.
            return r == null || r == None ? null : SelectPrefix + r;
        }

        public const string SelectPrefix = "Select";

        // ---- the availability gate ----

        /// <summary>
        /// Whether a race hook may go on: an admin assigning a race passes (silently for the
        /// menus), a player's own selection menu is refused, and otherwise only an admin passes.
        /// </summary>
        public static RaceGate Gate(RaceHook hook, bool adminAssigning, bool localIsAdmin)
        {
            // The ward menu and the selection menu both count as menus for the silent pass below.
            bool selection = hook == RaceHook.WardMenu || hook == RaceHook.SelectionMenu;
            if (adminAssigning) return selection ? RaceGate.Silent : RaceGate.Allow;
            // This check comes before the admin check, so the player's own selection menu is
            // refused even for an admin who is not assigning.
            if (hook == RaceHook.SelectionMenu) return RaceGate.Refuse;
            if (!localIsAdmin) return RaceGate.Refuse;
            return RaceGate.Allow;
        }

        /// <summary>The refusal text key for this hook.</summary>
        public static string RefusalFor(RaceHook hook)
        {
            if (hook != RaceHook.SelectionMenu) return RefusalText;
            return "$vg_l81race_menu_closed";
        }

        public static readonly string RefusalText = "$vg_msg_race_refusal";

        // ---- is it already that race? ----

        /// <summary>Is the current race already the target? An empty current race counts as
        /// "none".</summary>
        public static bool Same(string current, string target)
        {
            string t = Normalize(target);
            if (t == null) return false;
            // An empty current race compares as "none". An unrecognised current race is compared
            // as it stands, caselessly.
            string c = !string.IsNullOrEmpty(current) ? (Normalize(current) ?? current) : None;
            return string.Equals(c, t, StringComparison.OrdinalIgnoreCase);
        }

        // ---- the plan ----

        /// <summary>
        /// The ordered steps that take a player from <paramref name="current"/> to
        /// <paramref name="target"/>. Empty when there is nothing to do: an unknown target or a
        /// player already there. "none" is one step, a reset. A player known to have no race
        /// only needs the selection; everyone else is reset first.
        /// </summary>
        public static RaceStep[] Plan(bool currentKnown, string current, string target)
        {
            string t = Normalize(target);
            if (t == null) return new RaceStep[0];
            // The same-race shortcut applies only when the current race is known. An unread race
            // always gets the steps.
            if (currentKnown && Same(current, t)) return new RaceStep[0];
            if (t == None) return new RaceStep[] { RaceStep.Reset };
            // Only a known empty race skips the reset. For example, current "Skadi" and target
            // "alfar" give Reset then Select.
            if (currentKnown && string.IsNullOrEmpty(current)) return new RaceStep[] { RaceStep.Select };
            return new RaceStep[] { RaceStep.Reset, RaceStep.Select };
        }

        /// <summary>The chat text for one attempt.</summary>
        public static string ResultText(string player, string target, bool stepsTaken,
                                                 bool afterKnown, string after, string error)
        {
            string name = string.IsNullOrEmpty(player) ? "$vg_name_race_the_player" : player;
            // An unrecognised target is shown as typed, and a null target as "?".
            string wanted = Normalize(target) ?? (target ?? "?");
            // An error takes precedence over every other outcome.
            if (error != null) return VgLang.T("$vg_cmd_race_not_changed", name, error);
            bool isNone = wanted == None;
            if (!stepsTaken)
                return isNone ? VgLang.T("$vg_cmd_race_none_already", name) : VgLang.T("$vg_cmd_race_already", name, wanted);
            // Steps ran but the resulting race could not be read, so only the attempt is reported.
            if (!afterKnown)
                return isNone ? VgLang.T("$vg_cmd_race_reset_unread", name) : VgLang.T("$vg_cmd_race_applied_unread", name, wanted);
            if (Same(after, wanted))
                return isNone ? VgLang.T("$vg_cmd_race_none_now", name) : VgLang.T("$vg_cmd_race_now", name, wanted);
            // An empty race after the attempt is shown through the no-race text key.
            return VgLang.T("$vg_cmd_race_mismatch", name, wanted, string.IsNullOrEmpty(after) ? "$vg_name_race_no_race" : after);
        }
    }
}
