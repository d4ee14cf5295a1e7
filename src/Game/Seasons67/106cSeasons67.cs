/*
 * Declares the admin-only season settings and, on the client, the parts that show a season sheet
 * on settlement boards. Config67Seasons.Bind registers the entries, with one points entry per feat
 * kind kept in a dictionary. Settings copies their current values into a SeasonSettings67 and
 * falls back to built-in defaults for any entry Bind has not created. SeasonClient67 learns from
 * server messages which boards are home boards and adds a button to those boards. It sends a
 * throttled sheet request for the clicked board and shows the returned lines in the board window.
 * Reset empties the client state.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Text;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Seasons67;

namespace ZaltaVel.Game.Seasons67
{
    // every config entry here is marked admin-only for ConfigurationManager
    internal static class Config67Seasons
    {
        internal static ConfigEntry<int> LengthDays;
        internal static ConfigEntry<int> DailyHour;
        internal static ConfigEntry<int> TopPlayers;
        internal static ConfigEntry<bool> DailyMessage;
        internal static ConfigEntry<bool> NameTags;
        internal static ConfigEntry<float> RaidHelpRadius;

        /// <summary>
        /// Every entry goes through here so ConfigurationManager shows it as admin-only. The range
        /// is optional, and null leaves the value unconstrained.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        private static string Pts(string text)
        {
            // Builds the shared description for each points entry; for example, Pts("each
            // diablerie") yields a text ending with the note that 0 gives no season points.
            return "P-VAMP-67 (untuned): season points for " + text + ". 0 = this gives no season points.";
        }

        /// <summary>
        /// The bound default for each points entry comes from SeasonRules67, so a new config file
        /// starts with the rules' own values.
        /// </summary>
        private static int Def(FeatKind67 k) { return SeasonRules67.DefaultPoints()[k]; }

        internal static void Bind(ConfigFile cfg)
        {
            // Bind must run before Settings for the file's values to take effect; until then
            // Settings uses the same defaults written here.
            LengthDays = cfg.Bind("Seasons", "LengthDays", 56,
                Admin("P-VAMP-67: how long a season lasts (real days) from vg season start. It ends by " +
                      "itself when the time is up (or early with vg season end): titles go to the top 3 players " +
                      "and to the players who scored for the top vampire clan and the top race clan; the final " +
                      "boards go to the archive (vg season history). Nothing else in the world changes.",
                    new AcceptableValueRange<int>(1, 3650)));
            DailyMessage = cfg.Bind("Seasons", "DailyMessage", true,
                Admin("P-VAMP-67: while a season runs, a short top-3 message to everyone once a real day (from DailyHour)."));
            DailyHour = cfg.Bind("Seasons", "DailyHour", 18,
                Admin("P-VAMP-67: the hour (the server's local time, 0-23) from which the daily top-3 message is sent (once per day; a server that was down then sends it later that day).",
                    new AcceptableValueRange<int>(0, 23)));
            NameTags = cfg.Bind("Seasons", "NameTags", true,
                Admin("P-VAMP-67: show a player's newest season title as a short tag on their name where Valheim shows player names. false = titles only in vg status and on the scoreboard."));
            TopPlayers = cfg.Bind("Seasons", "TopPlayers", 10,
                Admin("P-VAMP-67: players shown on the players' board (scoreboard, vg season status, the archive).",
                    new AcceptableValueRange<int>(3, 50)));
            RaidHelpRadius = cfg.Bind("Seasons", "RaidHelpRadius", 60f,
                Admin("P-VAMP-67: players this near the raided base (metres) when a Bloodreaver raid is beaten back share the raid points (the raided player always does).",
                    new AcceptableValueRange<float>(10f, 300f)));
            // Each feat kind's entry is stored under its kind in Points, which Settings copies by
            // key.
            Points[FeatKind67.SeatHour] = cfg.Bind("Seasons", "PointsSeatHour", Def(FeatKind67.SeatHour),
                Admin(Pts("each whole hour an online player holds an elder seat"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.Diablerie] = cfg.Bind("Seasons", "PointsDiablerie", Def(FeatKind67.Diablerie),
                Admin(Pts("each diablerie"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.RaidBeaten] = cfg.Bind("Seasons", "PointsRaidBeaten", Def(FeatKind67.RaidBeaten),
                Admin(Pts("a Bloodreaver raid beaten back, at a player's own base or at a settlement (the raided player and every player within RaidHelpRadius when the last raider falls before dawn)"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.CampFreed] = cfg.Bind("Seasons", "PointsCampFreed", Def(FeatKind67.CampFreed),
                Admin(Pts("breaking the war totem of a Bloodreaver camp or of a place Bloodreavers took"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.CaptiveRescued] = cfg.Bind("Seasons", "PointsCaptiveRescued", Def(FeatKind67.CaptiveRescued),
                Admin(Pts("each captive freed by breaking a camp's war totem"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.BountyStake] = cfg.Bind("Seasons", "PointsBountyStake", Def(FeatKind67.BountyStake),
                Admin(Pts("a bounty's stake share paid"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.BountyFinalDeath] = cfg.Bind("Seasons", "PointsBountyFinalDeath", Def(FeatKind67.BountyFinalDeath),
                Admin(Pts("a bounty's final-death share paid"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.MissionFinished] = cfg.Bind("Seasons", "PointsMissionFinished", Def(FeatKind67.MissionFinished),
                Admin(Pts("a mission board job finished (shared, personal, totem or work-spot job)"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.CaravanEscorted] = cfg.Bind("Seasons", "PointsCaravanEscorted", Def(FeatKind67.CaravanEscorted),
                Admin(Pts("a trading caravan escorted home (each escort paid)"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.SettlementUpgraded] = cfg.Bind("Seasons", "PointsSettlementUpgraded", Def(FeatKind67.SettlementUpgraded),
                Admin(Pts("the delivery that completes a settlement house or hall upgrade"), new AcceptableValueRange<int>(0, 1000)));
            Points[FeatKind67.BloodMoonSurvived] = cfg.Bind("Seasons", "PointsBloodMoonSurvived", Def(FeatKind67.BloodMoonSurvived),
                Admin(Pts("being online and alive when a Blood Moon night ends at dawn"), new AcceptableValueRange<int>(0, 1000)));
            // P-VAMP-73: a Blood Hunt target that dies to the hunting vampire scores for the season
            Points[FeatKind67.BloodHunt] = cfg.Bind("Seasons", "PointsBloodHunt", Def(FeatKind67.BloodHunt),
                Admin(Pts("each Vampirizm Blood Hunt target that dies to the hunting vampire (P-VAMP-73; only while a season runs, so the points are time-limited to the season; [BloodHunts] SeasonPoints false = none)"), new AcceptableValueRange<int>(0, 1000)));
        }

        /// <summary>
        /// Built fresh on each call from the current entry values. RaidHelpRadius is not part of
        /// it.
        /// </summary>
        internal static SeasonSettings67 Settings()
        {
            var s = new SeasonSettings67
            {
                LengthDays = LengthDays?.Value ?? 56,
                DailyMessage = DailyMessage?.Value ?? true,
                DailyHour = DailyHour?.Value ?? 18,
                NameTags = NameTags?.Value ?? true,
                TopPlayers = TopPlayers?.Value ?? 10,
            };
            // Only kinds with a bound entry are written; any other kind keeps what the new
            // SeasonSettings67 already holds.
            foreach (var kv in Points)
                if (kv.Value != null) s.Points[kv.Key] = kv.Value.Value;
            return s;
        }

        /// <summary>
        /// A static initializer, so the dictionary exists before Bind fills it even though it is
        /// declared last.
        /// </summary>
        private static readonly Dictionary<FeatKind67, ConfigEntry<int>> Points = new Dictionary<FeatKind67, ConfigEntry<int>>();
    }

    // what a client can render: settlement home boards (shown under their own board
    // button) and the season sheet a board click asks for
    internal static class SeasonClient67
    {
        /// <summary>
        /// Kind name passed to BoardWindow40.Show for this sheet.
        /// </summary>
        internal const string Kind = "season67";
        /// <summary>
        /// Board ids the server has marked as home boards; only these get the season button.
        /// </summary>
        private static readonly HashSet<ZDOID> HomeBoards = new HashSet<ZDOID>();
        /// <summary>
        /// Earliest time the next sheet request may be sent.
        /// </summary>
        private static float _nextAsk;

        internal static void OnHomeBoard(long sender, ZPackage pkg)
        {
            ZDOID board = pkg.ReadZDOID();
            // A true flag adds the board and false removes it. Past 64 entries the whole set is
            // emptied before the add, which caps its size. Boards dropped this way lose their
            // button until the server marks them again.
            if (pkg.ReadBool()) { if (HomeBoards.Count > 64) HomeBoards.Clear(); HomeBoards.Add(board); }
            else HomeBoards.Remove(board);
        }

        internal static void Buttons(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>> buttons, ZDOID board)
        {
            // Boards with no id, or not marked as home boards, get no button.
            if (board.IsNone() || !HomeBoards.Contains(board)) return;
            buttons.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>(
                VgText.L("$vg_l67seasons_ui_button"), delegate { Ask(board); }));
        }

        private static void Ask(ZDOID board)
        {
            // Allows at most one request per second; clicks in between are dropped.
            if (UnityEngine.Time.time < _nextAsk) return;
            _nextAsk = UnityEngine.Time.time + 1f;
            VgNet.ToServer("VG_Season67_SheetAsk", VgNet.Pkg(board));
        }

        internal static void OnSheet(long sender, ZPackage pkg)
        {
            ZDOID board = pkg.ReadZDOID();
            // Caps the line count at 400 whatever the package claims; lines beyond that are left
            // unread.
            int count = Math.Min(pkg.ReadInt(), 400);
            var sb = new StringBuilder();
            string header = "";
            for (int i = 0; i < count; i++)
            {
                // Each line is resolved through VgText, and its angle brackets are swapped for
                // look-alike characters so the text cannot form markup tags. The first line
                // becomes the window header and the rest form the body, one per line.
                string line = VgText.Resolve(pkg.ReadString()).Replace("<", "‹").Replace(">", "›");
                if (i == 0) header = line;
                else sb.Append(line).Append('\n');
            }
            // The package is read in full before this check, so nothing is shown without a local
            // player.
            if (Player.m_localPlayer == null) return;
            // The back button asks MissionClient43b3 to reread the same board.
            var buttons = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>(VgText.L("$vg_l67seasons_ui_back"),
                    delegate { ZaltaVel.Settlements.Part43b3.MissionClient43b3.Reread(board); }),
            };
            Game.Board40.BoardWindow40.Show(Kind, header, sb.ToString(), buttons);
        }

        /// <summary>
        /// Clears the home boards and the throttle, so a new session starts with no buttons and can
        /// ask at once.
        /// </summary>
        internal static void Reset()
        {
            HomeBoards.Clear();
            _nextAsk = 0f;
        }
    }
}
