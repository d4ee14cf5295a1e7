using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Logic.Quests67
{
    public static class QuestRules67
    {
        /// <summary>
        /// A trader within 64 m of the home point counts as the home town's own trader.
        /// </summary>
        public const float HomeTownSelfRadius = 64f;       // his home must be ANOTHER settlement
        public const float TraderTalkDistance = 10f;       // talk range at the trader
        public const double ScanSeconds = 5.0;

        public static string LecternDetail(string town)
        {
            return Ids67Quests.LecternPrefix + town;
        }

        // ---------- the transitions ----------

        // One feat's claim over one step.
        public static bool FeatFinishes(Quest67Record r, Feat67 f)
        {
            if (r == null || f == null) return false;
            if (r.Finished) return false;

            switch (f.Kind)
            {
                case FeatKind67.CodexOpened:
                    // Compares without case against "lectern:" plus the record's town, e.g.
                    // "lectern:" + town.
                    return r.Step == 1 && string.Equals(f.Detail, LecternDetail(r.Town),
                        StringComparison.OrdinalIgnoreCase);
                case FeatKind67.MissionFinished:
                    return r.Step == 3;
                case FeatKind67.CodexPageRead:
                    return r.Step == 4 && string.Equals(f.Detail, "reveals", StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        // Returns the player's reason id, or null to accept.
        public static string TraderRefusal(Quest67Record r, bool traderOk, float talkDist,
            bool placeKnown, bool homeKnown, float placeFromHome, bool placeIsNearest, float nearestRadius)
        {
            // The order of the checks decides which reason the player gets when several apply.
            if (r == null || r.Finished) return "not_on_step_5";
            if (r.Step != 5) return "not_on_step_5";
            if (!traderOk) return "not_a_settlement_trader";
            if (float.IsNaN(talkDist) || talkDist > TraderTalkDistance) return "not_near_the_trader";
            if (!placeKnown) return "trader_has_no_settlement";
            // With no known home point, any settlement trader in talk range is accepted and no
            // distance check is made.
            if (!homeKnown) return null;
            // NaN counts as the home town so an unknown distance is never accepted here.
            if (float.IsNaN(placeFromHome) || placeFromHome <= HomeTownSelfRadius)
                return "home_town_trader";
            if (placeIsNearest || placeFromHome <= nearestRadius) return null;
            return "too_far_from_home";
        }

        // ---------- the compass ----------

        /// <summary>
        /// Which of the eight octants the target lies in, N = 0, clockwise. Plain
        /// polar angle, wraps at the ends. North is +z, east is +x.
        /// </summary>
        public static int Direction(float fromX, float fromZ, float toX, float toZ)
        {
            // Atan2(dx, dz) gives a bearing from north, clockwise. A target due east gives 90°,
            // and (90 + 22.5) / 45 floors to 2, which is E.
            double ang = Math.Atan2(toX - fromX, toZ - fromZ) * 180.0 / Math.PI;
            if (ang < 0) ang += 360.0;
            // Bearings of 337.5° and above reach 8, which wraps to 0 (N). For example, 350° gives
            // floor(372.5 / 45) = 8, and 8 % 8 = 0.
            return (int)(Math.Floor((ang + 22.5) / 45.0) % 8);
        }

        // ---------- the text ----------

        // The clan name of a known town, else the text as given.
        public static string TownName(string town)
        {
            int ix = Spawn60Contract.IndexOfTown(town);
            // Falls back to the raw text, or "" for null.
            return ix < 0 ? (town ?? "") : Spawn60Contract.ClanNames[ix];
        }

        /// <summary>
        /// The head line, then per step its mark and title, and for the current step
        /// the hint with its extras when hints are wanted.
        /// </summary>
        public static List<string> Lines(QuestState67 s, bool withHints, float playerX, float playerZ,
            bool playerKnown)
        {
            List<string> lines = new List<string>();
            if (s == null || !s.Has) return lines;

            string town = TownName(s.Town);
            // This is the number of finished steps; step 6 (done) shows 5.
            int current = Math.Min(5, s.Step - 1);

            lines.Add(VgLang.T(Ids67Quests.TokHead, current, 5));

            for (int n = 1; n <= 5; n++)
            {
                // Once the quest is done (step 6), every step is marked done and no hint is shown.
                string mark = n < s.Step ? Ids67Quests.TokMarkDone
                    : (n == s.Step ? Ids67Quests.TokMarkNow : Ids67Quests.TokMarkTodo);
                lines.Add(VgLang.T(mark, Ids67Quests.StepTitles[n - 1]));

                // Only the current step gets the hint.
                if (n == s.Step && withHints)
                {
                    lines.Add(VgLang.T(Ids67Quests.StepHints[n - 1], town));

                    if (n == 2)
                    {
                        lines.Add(VgLang.T(Ids67Quests.TokParts,
                            s.Workbench ? Ids67Quests.TokPartYes : Ids67Quests.TokPartNo,
                            s.Bed ? Ids67Quests.TokPartYes : Ids67Quests.TokPartNo));
                    }

                    // The arrow to the nearest settlement.
                    if (n == 5 && s.HasNearest && playerKnown)
                    {
                        double dist = Math.Sqrt(
                            (double)(s.NearestX - playerX) * (s.NearestX - playerX) +
                            (double)(s.NearestZ - playerZ) * (s.NearestZ - playerZ));
                        // Rounds to the nearest 10 m, e.g. 1234 m shows as 1230.
                        int metres = (int)(Math.Round(dist / 10.0) * 10.0);
                        int dir = Direction(playerX, playerZ, s.NearestX, s.NearestZ);
                        lines.Add(VgLang.T(Ids67Quests.TokWhere, metres, Ids67Quests.DirTokens[dir]));
                    }
                }
            }

            return lines;
        }
    }
}
