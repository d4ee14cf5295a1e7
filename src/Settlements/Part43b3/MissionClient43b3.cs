/*
 * Client side of the mission board. Read asks the server for a board's jobs, at most once a
 * second. OnBoard takes the reply, caches the board and both jobs, and builds the window text and
 * buttons, with the other board modules' sections and buttons in a fixed order. A hand-in button
 * calls HandIn, which checks the inventory and sends a delivery request. OnResult then removes the
 * surrendered items, pays the coins and re-reads the board if its window is still open. The static
 * fields are shared by all of these, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Admin26;
using ZaltaVel.Game.Board40;
using ZaltaVel.Game.Board67;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village54;
using ZaltaVel.Game.Village55;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Part53_4;

namespace ZaltaVel.Settlements.Part43b3 {
    // The mission board's window on the client: reads the board's jobs from the server, shows the shared and the
    // personal job with the other boards' sections and buttons, hands in delivery jobs and pays the rewards.
    internal static class MissionClient43b3 {
        internal const string Kind = "mission";
        /// <summary>
        /// The board last asked about or shown. HandIn sends to it, and OnResult compares against
        /// it to decide whether to re-read.
        /// </summary>
        private static ZDOID _board = ZDOID.None;
        /// <summary>
        /// Time.time before which Read drops calls; Reread and Reset set it to zero to let the next
        /// call through.
        /// </summary>
        private static float _nextRead;
        /// <summary>
        /// The jobs from the last Ok reply. The button lambdas read these when clicked, so a newer
        /// reply changes which job a button hands in.
        /// </summary>
        private static MissionJob43 _shared;
        private static MissionJob43 _mine;

        internal static void Read(ZDOID board) {
            // A call at 10.2 s sets the next allowed time to 11.2 s, so a call at 10.8 s is
            // dropped. A None board is dropped without touching the timer.
            if (Time.time < _nextRead || board.IsNone()) {
                return;
            }

            _nextRead = Time.time + 1f;
            _board = board;
            VgNet.ToServer("VG_MissionRead", VgNet.Pkg(board));
        }

        /// <summary>
        /// Fields are read in the order the server writes them: board, verdict, place, shared job,
        /// done, done-by name, own job, own done, standing.
        /// </summary>
        internal static void OnBoard(long sender, ZPackage pkg) {
            ZDOID board = pkg.ReadZDOID();
            MissionVerdict43 verdict = (MissionVerdict43)pkg.ReadInt();
            MissionPlace43 place = (MissionPlace43)pkg.ReadInt();
            MissionJob43 shared = MissionJob43.Unpack(pkg.ReadString());
            bool done = pkg.ReadBool();
            string by = pkg.ReadString();
            MissionJob43 mine = MissionJob43.Unpack(pkg.ReadString());
            bool mineDone = pkg.ReadBool();
            bool standing = pkg.ReadBool();

            Player p = Player.m_localPlayer;
            if (p == null) {
                return;
            }

            // A refusal shows its token, or nothing if the token is empty, and closes the window
            // only if it is the mission window. The cached jobs are left as they were.
            if (verdict != MissionVerdict43.Ok) {
                string t = Missions43b.RefusalToken(verdict); // shared townsfolk refusal clause (P-VAMP-37 part 6)
                if (t.Length > 0) {
                    VgClient.Show(VgText.L(t));
                }
                if (BoardWindow40.Kind == Kind) {
                    BoardWindow40.Close();
                }
                return;
            }

            _board = board;
            _shared = shared;
            _mine = mine;

            StringBuilder sb = new StringBuilder();
            Section(sb, "$vg_ui_p43b3_shared_head", shared, place, standing, p);
            if (shared != null && done) {
                // The name goes through TextSafe so its angle brackets cannot open or close
                // rich-text tags in the window.
                sb.Append(VgText.Resolve(VgLang.T("$vg_ui_p43b3_done_by", TextSafe(by)))).Append('\n');
            }

            sb.Append('\n');
            Section(sb, "$vg_ui_p43b3_personal_head", mine, place, standing, p);
            if (mine != null && mineDone) {
                sb.Append(VgText.L("$vg_ui_p43b3_done_you")).Append('\n');
            }

            sb.Append('\n');
            // The other boards' sections are appended in the same order as their buttons further
            // down.
            NeedsClient54_1.Section(sb, board);
            UpgradeClient53_2.Section(sb, board); // P-VAMP-53 part 2: works underway, step by step
            CaravanClient54_2.Section(sb, board);
            WorkClient55_3.Section(sb, board);
            Board67.Section(sb, board);
            if (place == MissionPlace43.VvTown) {
                sb.Append(VgText.L("$vg_ui_p43b3_town")).Append("\n\n");
            }
            else if (place == MissionPlace43.VsPlace && Reveals44.LocalShunnedAt(p.transform.position)) {
                sb.Append(VgText.L("$vg_ui_p44_board_shunned")).Append("\n\n");
            }

            sb.Append(VgText.L("$vg_ui_p43b3_bounties_hint"));

            List<KeyValuePair<string, Action>> buttons = new List<KeyValuePair<string, Action>>();
            // Only unfinished delivery jobs get a hand-in button; totem jobs have nothing to hand
            // in here.
            if (shared != null && shared.Kind == MissionKind43.Deliver && !done) {
                buttons.Add(new KeyValuePair<string, Action>(
                    VgText.L("$vg_ui_p43b3_btn_shared"), () => HandIn(MissionSlot43.Shared)));
            }
            if (mine != null && mine.Kind == MissionKind43.Deliver && !mineDone) {
                buttons.Add(new KeyValuePair<string, Action>(
                    VgText.L("$vg_ui_p43b3_btn_personal"), () => HandIn(MissionSlot43.Personal)));
            }
            NeedsClient54_1.Buttons(buttons, board);
            UpgradeClient53_2.Buttons(buttons, board);
            CaravanClient54_2.Buttons(buttons, board);
            WorkClient55_3.Buttons(buttons, board);
            Board67.Buttons(buttons, board);
            buttons.Add(new KeyValuePair<string, Action>(
                VgText.L("$vg_ui_p43b3_btn_bounties"), Bounty40Client.Read)); // the bounty board, one step away
            ZDOID historyBoard = board;
            buttons.Add(new KeyValuePair<string, Action>(
                VgText.L("$vg_l534_btn_history"), () => HistoryClient53_4.Read(historyBoard))); // P-VAMP-53 part 4
            BoardWindow40.Show(Kind, VgText.L("$vg_piece_p43b3_mission_board"), sb.ToString(), buttons);
        }

        /// <summary>
        /// Null becomes an empty string, and angle brackets are swapped for look-alike characters.
        /// </summary>
        private static string TextSafe(string s) {
            return (s ?? "").Replace("<", "‹").Replace(">", "›");
        }

        private static void Section(StringBuilder sb, string head, MissionJob43 job, MissionPlace43 place, bool standingOn, Player p) {
            sb.Append("<b><color=#FFB75B>").Append(VgText.L(head)).Append("</color></b>\n");
            if (job == null) {
                sb.Append(VgText.L("$vg_ui_p43b3_job_none")).Append('\n');
                return;
            }

            if (job.Kind == MissionKind43.Deliver) {
                string name = SettlerWork.SharedName(job.Item);
                // Falls back to the raw item id when there is no shared name or no Localization
                // instance.
                string item = name != null && Localization.instance != null ? Localization.instance.Localize(name) : job.Item;
                sb.Append(VgText.Resolve(VgLang.T("$vg_ui_p43b3_job_deliver", job.Count, TextSafe(item)))).Append('\n');
            }
            else {
                // Flat distance from the player to the job's camp, shown rounded to whole metres.
                float d = SettlementServer43.Flat(p.transform.position.x, p.transform.position.z, job.CampX, job.CampZ);
                sb.Append(VgText.Resolve(VgLang.T("$vg_ui_p43b3_job_totem", Mathf.RoundToInt(d)))).Append('\n');
                sb.Append(VgText.L("$vg_ui_p43b3_totem_hint")).Append('\n');
            }
            // This reward is computed locally for display only; the coins actually paid come from
            // the server in OnResult.
            Missions43b.Reward(job, place, standingOn, out int coins, out int standing);
            // With no standing only the coins are shown.
            sb.Append(VgText.Resolve(standing > 0
                ? VgLang.T("$vg_ui_p43b3_reward_both", coins, standing) : VgLang.T("$vg_ui_p43b3_reward_coins", coins))).Append('\n');
        }

        /// <summary>
        /// A client-side pre-check; the server gives the verdict. The request carries the whole
        /// count held, not job.Count. For example, a job for 5 with 8 carried sends 8.
        /// </summary>
        private static void HandIn(MissionSlot43 slot) {
            MissionJob43 job = slot == MissionSlot43.Shared ? _shared : _mine;
            Player p = Player.m_localPlayer;
            if (job == null || job.Kind != MissionKind43.Deliver || p == null || _board.IsNone()) {
                return;
            }

            string prefab = SettlerWork.SharedName(job.Item);
            // An item with no shared name counts as 0 carried, so any job needing at least one is
            // refused.
            int have = prefab != null ? p.GetInventory().CountItems(prefab) : 0;
            if (have < job.Count) {
                VgClient.Show(VgText.L("$vs_bounty_needitems"));
                return;
            }

            VgNet.ToServer("VG_MissionDeliver", VgNet.Pkg(_board, (int)slot, have));
        }

        internal static void OnResult(long sender, ZPackage pkg) {
            ZDOID board = pkg.ReadZDOID();
            // This int is read and discarded only to keep the package position in step.
            pkg.ReadInt();
            MissionVerdict43 v = (MissionVerdict43)pkg.ReadInt();
            string prefab = pkg.ReadString();
            // Both values are clamped, so a negative value becomes 0, surrender is capped at 9999
            // and coins at 1,000,000.
            int surrender = Math.Max(0, Math.Min(pkg.ReadInt(), 9999));
            int coins = Math.Max(0, Math.Min(pkg.ReadInt(), 1000000));

            Player p = Player.m_localPlayer;
            if (p == null) {
                return;
            }

            if (v != MissionVerdict43.Ok) {
                string t = Missions43b.RefusalToken(v); // shared townsfolk refusal clause (P-VAMP-37 part 6)
                if (t.Length > 0) {
                    VgClient.Show(VgText.L(t));
                }
                return;
            }

            try {
                if (surrender > 0 && !string.IsNullOrEmpty(prefab)) {
                    string name = SettlerWork.SharedName(prefab);
                    Inventory inv = p.GetInventory();
                    if (name != null) {
                        // Removes at most what is carried, so a smaller stack than the server's
                        // figure is emptied without asking for more.
                        inv.RemoveItem(name, Math.Min(surrender, inv.CountItems(name)));
                    }
                }
                GiveCoins(p, coins);
            }
            catch (Exception e) {
                Plugin.Log.LogWarning("Mission: reward not given: " + e.Message);
            }
            VgClient.Show(VgText.Resolve(VgLang.T("$vg_msg_p43b3_job_done", coins)));

            // Refreshes only if the mission window is still open on the same board. The timer is
            // zeroed so the one-second throttle does not swallow this read.
            if (BoardWindow40.Kind == Kind && board == _board) {
                _nextRead = 0f;
                Read(board);
            }
        }

        // Pays the coins a stack at a time into the inventory; what does not fit is dropped at the player.
        internal static void GiveCoins(Player p, int coins) {
            if (p == null || coins <= 0) {
                return;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (prefab == null) {
                Plugin.Log.LogWarning("Mission: no Coins prefab on this client.");
                return;
            }

            Inventory inv = p.GetInventory();
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // Falls back to a stack size of 999 when the prefab has no ItemDrop or shared data,
            // and never uses less than 1.
            int maxStack = drop != null ? drop.m_itemData?.m_shared != null ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 999 : 999;
            int left = coins;
            // For 2500 coins with stacks of 999, the loop adds 999, 999 and then 502. If any add
            // fails, the whole remainder is dropped at the player in one go and the loop ends.
            while (left > 0) {
                int take = Math.Min(left, maxStack);
                if (inv != null && inv.CanAddItem(prefab, take) && inv.AddItem("Coins", take, 1, 0, p.GetPlayerID(), p.GetPlayerName()) != null) {
                    left -= take;
                }
                else {
                    AdminClient26.Drop(prefab, left, p);
                    left = 0;
                }
            }
        }

        /// <summary>
        /// Forces an immediate read by clearing the throttle first.
        /// </summary>
        internal static void Reread(ZDOID board) {
            _nextRead = 0f;
            Read(board);
        }

        /// <summary>
        /// Forgets the board and both jobs, so a HandIn before the next Ok reply sends nothing.
        /// </summary>
        internal static void Reset() {
            _nextRead = 0f;
            _board = ZDOID.None;
            _mine = null;
            _shared = null;
        }
    }
}
