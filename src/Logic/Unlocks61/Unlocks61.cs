/*
 * Holds the fixed protocol words and localisation tokens for race unlocks, the parsing of the
 * "unlock" admin command, the server-side check on reported boss kills, and the types a parsed
 * condition is held in. A condition is a list of groups and each group a list of terms. Its
 * validity comes only from its Errors list, so adding any error makes it invalid. Split turns raw
 * command arguments into an action plus name arguments and the name grammar to read them with.
 * AcceptBossReport combines the sender, prefab and zdo checks into one yes or no.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>Fixed protocol words. Boss and biome ids are SOURCE names, not translation keys.</summary>
    public static class Ids61Unlocks
    {
        public const string Section = "RaceUnlocks";
        public const string RpcBossDeath = "VG_Unlocks61_BossDeath";
        public const string RpcAdmin = "VG_Unlocks61_Admin";
        public const string HitKey = "vg_u61_hit";
        public const string RegisterField = "raceUnlocks";
        public const string CommandWord = "unlock";
        public const string HelpToken = "$vg_cmd_s5_help_unlock";
        public const string LogUnlock = "race_unlock";
        public const string LogProgress = "race_unlock_progress";
        public const string LogAdmin = "race_unlock_admin";
        public const string LogConfig = "race_unlock_config";
        public const string HealthCategory = "race_unlocks";
        public const string TokWhen = "$vg_l61unlocks_when";
        public const string TokNever = "$vg_l61unlocks_never";
        public const string TokAny = "$vg_l61unlocks_any";
        public const string TokDone = "$vg_l61unlocks_done";
        public const string TokBoss = "$vg_l61unlocks_boss";
        public const string TokBosses = "$vg_l61unlocks_bosses";
        public const string TokHours = "$vg_l61unlocks_hours";
        public const string TokMissions = "$vg_l61unlocks_missions";
        public const string TokStanding = "$vg_l61unlocks_standing";
        public const string TokStandingNone = "$vg_l61unlocks_standing_none";
        public const string TokCamps = "$vg_l61unlocks_camps";
        public const string TokBiome = "$vg_l61unlocks_biome";
        public const string TokWhenLines = "$vg_l62unlocks_when_lines";
        public const string TokTodo = "$vg_l62unlocks_todo";
        public const string TokBossDone = "$vg_l62unlocks_boss_done";
        public const string TokBiomeDone = "$vg_l62unlocks_biome_done";
        public const string TokStandingDone = "$vg_l62unlocks_standing_done";
        public const string MsgUnlocked = "$vg_l61unlocks_msg_unlocked";
        public const string RefuseLocked = "$vg_l61unlocks_refuse_locked";
        public const string Usage = "$vg_l61unlocks_usage";
        public const string BadRace = "$vg_l61unlocks_bad_race";
        public const string ListHead = "$vg_l61unlocks_list_head";
        public const string ListOn = "$vg_l61unlocks_list_on";
        public const string ListOff = "$vg_l61unlocks_list_off";
        public const string ListNone = "$vg_l61unlocks_list_none";
        public const string ListProgress = "$vg_l61unlocks_list_progress";
        public const string ListLocked = "$vg_l61unlocks_list_locked";
        public const string ListTaken = "$vg_l61unlocks_list_taken";
        public const string GiveOk = "$vg_l61unlocks_give_ok";
        public const string GiveHad = "$vg_l61unlocks_give_had";
        public const string TakeOk = "$vg_l61unlocks_take_ok";
        public const string TakeNone = "$vg_l61unlocks_take_none";
        public const string Unknown = "$vg_l61unlocks_unknown";
        public const string UiRace = "$vg_l61unlocks_ui_race";
        public const string UiList = "$vg_l61unlocks_ui_list";
        public const string UiGive = "$vg_l61unlocks_ui_give";
        public const string UiTake = "$vg_l61unlocks_ui_take";
        public const string UiHint = "$vg_l61unlocks_ui_hint";
        // Biome tokens, in the order of UnlockBiomes61.Ids.
        public static readonly string[] BiomeTokens = new string[] {
            "$vg_l62unlocks_biome_meadows","$vg_l62unlocks_biome_blackforest","$vg_l62unlocks_biome_swamp",
            "$vg_l62unlocks_biome_mountain","$vg_l62unlocks_biome_plains","$vg_l62unlocks_biome_mistlands",
            "$vg_l62unlocks_biome_ashlands","$vg_l62unlocks_biome_deepnorth","$vg_l62unlocks_biome_ocean" };
        // Boss tokens, in the order of UnlockBosses61.Ids.
        public static readonly string[] BossTokens = new string[] {
            "$vg_l61unlocks_boss_eikthyr","$vg_l61unlocks_boss_gd_king","$vg_l61unlocks_boss_bonemass",
            "$vg_l61unlocks_boss_dragon","$vg_l61unlocks_boss_goblinking","$vg_l61unlocks_boss_seekerqueen",
            // Hildir's quest bosses.
            "$vg_l61unlocks_boss_fader","$vg_l61unlocks_boss_skeleton_hildir",
            "$vg_l61unlocks_boss_fenring_cultist_hildir","$vg_l61unlocks_boss_goblinbrute_hildir",
            "$vg_l61unlocks_boss_goblinshaman_hildir",
            "$vg_l61unlocks_boss_enoch","$vg_l61unlocks_boss_irad","$vg_l61unlocks_boss_zillah",
            "$vg_l61unlocks_boss_seaserpent" };
    }

    /// <summary>
    /// Pure helpers for the unlock command; they keep no state.
    /// </summary>
    public static class UnlockCommand61
    {
        /// <summary>How far from its sender a reported boss death may be.</summary>
        public const float BossReportMaxDistance = 250f;

        /// <summary>
        /// The word is trimmed and lower-cased in invariant culture, so " GIVE " gives Give; on
        /// failure the result is false and action is left as List.
        /// </summary>
        public static bool TryAction(string word, out UnlockAction61 action)
        {
            action = UnlockAction61.List;
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case "list": action = UnlockAction61.List; return true;
                case "give": action = UnlockAction61.Give; return true;
                case "take": action = UnlockAction61.Take; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The reverse of TryAction; any value other than Take or Give renders as "list".
        /// </summary>
        public static string ActionWord(UnlockAction61 a)
        {
            switch (a)
            {
                case UnlockAction61.Take: return "take";
                case UnlockAction61.Give: return "give";
                default: return "list";
            }
        }

        /// <summary>The name grammars. For the list the name runs to the end; for give and take
        /// it ends at one of the race keywords below.</summary>
        public static readonly CommandNameSpec ListSpec = new CommandNameSpec("unlock", NameTerminator.None);
        public static readonly CommandNameSpec RaceSpec = new CommandNameSpec("unlock", NameTerminator.Keyword,
            "Dvergar", "Trenta", "Alfar", "Human", "Dvergur");

        /// <summary>Splits <c>unlock [action] [name...] [race]</c> out of the full argument list.
        /// Returns the message to show, or null when the split succeeded.</summary>
        public static string Split(string[] a, string nameUsage, out UnlockAction61 action,
            out string[] targetArgs, out CommandNameSpec spec)
        {
            // Outputs are set first so every early return leaves them defined.
            targetArgs = new string[0];
            spec = ListSpec;
            string usage = VgLang.T(Ids61Unlocks.Usage, nameUsage ?? "");
            // Needs at least a leading word, an action and one name word; ["unlock","list"]
            // returns the usage text. a[0] itself is not checked.
            if (a == null || a.Length < 3 || !TryAction(a[1], out action)) { action = UnlockAction61.List; return usage; }
            // Rebuilt as "unlock" plus everything after the action:
            // ["unlock","give","Ann","Dvergar"] gives ["unlock","Ann","Dvergar"]. The race stays
            // in, since it is the keyword that ends a RaceSpec name.
            var targets = new System.Collections.Generic.List<string> { "unlock" };
            for (int i = 2; i < a.Length; i++) targets.Add(a[i]);
            if (action != UnlockAction61.List)
            {
                // Give and take need both a name and a race, so at least four entries.
                if (a.Length < 4) return usage;
                string race = a[a.Length - 1];
                // The last word must be a race that UnlockRules61.LockableRace accepts; the
                // refusal echoes it cut to 32 characters.
                if (UnlockRules61.LockableRace(race) == null)
                    return VgLang.T(Ids61Unlocks.BadRace, race.Length > 32 ? race.Substring(0, 32) : race);
                spec = RaceSpec;
            }
            targetArgs = targets.ToArray();
            return null;
        }

        /// <summary>Whether the server may accept a reported boss kill: the sender must be online and
        /// near, the prefab a known boss not yet counted, and, when the boss's zdo is known, its
        /// prefab must agree.</summary>
        public static bool AcceptBossReport(bool senderOnline, float senderDistance, float maxDistance,
            string prefab, bool zdoKnown, bool zdoPrefabMatches, bool alreadyCounted)
        {
            if (!Sender22.NearOwnPosition(senderOnline, senderDistance, maxDistance)) return false;
            // FromPrefab is null for prefabs that are not bosses and for a phase suffix that does
            // not fit the boss.
            if (UnlockBosses61.FromPrefab(prefab) == null || alreadyCounted) return false;
            // With no zdo to compare, the prefab check alone decides.
            return !zdoKnown || zdoPrefabMatches;
        }
    }

    public sealed class UnlockTerm61
    {
        /// <summary>
        /// Boss and Biome terms read Name; every other kind reads Need.
        /// </summary>
        public UnlockKind61 Kind;
        public string Name;   // boss/biome word, canonicalised
        public double Need;   // threshold value
    }

    public sealed class UnlockGroup61
    {
        public bool Any;      // joined with "or"
        public List<UnlockTerm61> Terms = new List<UnlockTerm61>();
    }

    public sealed class UnlockCondition61
    {
        /// <summary>
        /// Never makes Met false and Lines empty, whatever the groups hold.
        /// </summary>
        public bool Never;
        /// <summary>
        /// Derived, not stored: one entry in Errors is enough to make the condition invalid.
        /// </summary>
        public bool Valid { get { return Errors.Count == 0; } }
        /// <summary>
        /// With no groups, Met returns true for any record.
        /// </summary>
        public bool Free { get { return Valid && !Never && Groups.Count == 0; } }
        public string Race = "";
        public string Text = "";                 // canonical rendering
        public List<UnlockGroup61> Groups = new List<UnlockGroup61>();
        public List<string> Errors = new List<string>();
    }
}
