/*
 * Keeps the last needs snapshot the server sent for one bulletin board and turns it into board
 * text, a deliver button, a delivery request, and the handling of the delivery result. OnNeeds
 * stores the snapshot; Section and Buttons draw only for that same board, and only once a level
 * has arrived. Deliver counts matching items in the inventory and sends their names and counts.
 * OnResult removes the accepted items only on success, pays coins and shows messages. Reset clears
 * the snapshot, so nothing shows until the next OnNeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.Board40;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements.Part43b3;

namespace ZaltaVel.Game.Village54
{
    /// <summary>P-VAMP-54.1 module 54.1 client: what the village needs shows
    ///   on the settlement's bulletin board, and bringing the need fills the
    ///   board and pays the bringer.</summary>
    internal static class NeedsClient54_1
    {
        internal static void OnNeeds(long sender, ZPackage pkg)
        {
            _board = pkg.ReadZDOID();
            // Values are clamped as they are read: the level to -1..2, the mood to -100..100, and
            // the amounts to zero or more. A level of 5 is stored as 2, and a negative coin figure
            // as 0.
            _level = Math.Max(-1, Math.Min(2, pkg.ReadInt()));
            _mood = Mathf.Clamp(pkg.ReadSingle(), -100f, 100f);
            _job = pkg.ReadBool();
            _foodWant = Mathf.Max(0f, pkg.ReadSingle());
            _foodGot = Mathf.Max(0f, pkg.ReadSingle());
            _meadWant = Mathf.Max(0f, pkg.ReadSingle());
            _meadGot = Mathf.Max(0f, pkg.ReadSingle());
            _coins = Mathf.Max(0f, pkg.ReadSingle());
            _standing = Mathf.Max(0f, pkg.ReadSingle());
        }

        private static ZDOID _board = ZDOID.None;
        /// <summary>
        /// A level of -1 means there is no snapshot, and nothing is drawn until a level of 0 or
        /// more arrives.
        /// </summary>
        private static int _level = -1;
        private static float _mood;
        private static float _foodWant;
        private static float _foodGot;
        private static float _meadWant;
        private static float _meadGot;
        private static float _coins;
        private static float _standing;
        private static bool _job;

        /// <summary>The needs card at the top of the board's lines.</summary>
        internal static void Section(StringBuilder sb, ZDOID board)
        {
            // A request for any other board draws nothing, so needs show on only one board at a
            // time.
            if (board != _board || _level < 0) return;
            sb.Append("<b><color=#FFB75B>")
              .Append(VgText.Resolve(VgLang.T("$vg_l541_board_stores",
                  VillageNeeds54.LevelToken((StoreLevel54)_level))))
              .Append("</color></b>\n")
              .Append(VgText.Resolve(VgLang.T("$vg_l541_board_mood",
                  VillageNeeds54.MoodToken(_mood))))
              .Append('\n');
            if (_job)
            {
                sb.Append(VgText.L("$vg_l541_board_job")).Append('\n');
                // Progress shows the amount received, capped at the amount wanted and rounded
                // down, over the amount wanted rounded up. Got 3.7 of 5.2 shows 3/6, and got 7 of
                // 5 shows 5/5.
                if (_foodWant > 0f)
                    sb.Append(VgText.Resolve(VgLang.T("$vg_l541_board_food",
                        Mathf.FloorToInt(Mathf.Min(_foodGot, _foodWant)),
                        Mathf.CeilToInt(_foodWant))))
                      .Append('\n');
                if (_meadWant > 0f)
                    sb.Append(VgText.Resolve(VgLang.T("$vg_l541_board_mead",
                        Mathf.FloorToInt(Mathf.Min(_meadGot, _meadWant)),
                        Mathf.CeilToInt(_meadWant))))
                      .Append('\n');
                // Invariant formatting keeps a period as the decimal mark in every locale, and the
                // optional digits drop a zero fraction, so 3 coins show as 3.
                string reward = _coins.ToString("0.#", CultureInfo.InvariantCulture);
                string standing = _standing.ToString("0.##", CultureInfo.InvariantCulture);
                // Standing is named only when it is positive; otherwise the coins-only wording is
                // used.
                sb.Append(VgText.Resolve(_standing > 0f
                    ? VgLang.T("$vg_l541_board_reward", reward, standing)
                    : VgLang.T("$vg_l541_board_reward_coins", reward)))
                  .Append('\n');
            }
            sb.Append('\n');
        }

        /// <summary>The deliver button.</summary>
        internal static void Buttons(List<KeyValuePair<string, Action>> buttons, ZDOID board)
        {
            if (board != _board || _level < 0) return;
            // The button captures the board id it was drawn for.
            buttons.Add(new KeyValuePair<string, Action>(
                VgText.L("$vg_l541_btn_deliver"), () => Deliver(board)));
        }

        private static string SharedOf(string item)
        {
            return ZaltaVel.Settlements.Npcs.SettlerWork.SharedName(item);
        }

        private static float _nextSend;

        internal static bool Deliver(ZDOID target)
        {
            Player player = Player.m_localPlayer;
            // Limited to one send per second. Refusals before the send do not start the timer.
            if (player == null || target.IsNone() || Time.time < _nextSend) return false;
            VillageNeedsSettings54 settings = Config54_1.Settings();
            if (!settings.On) return false;
            Inventory inventory = player.GetInventory();
            List<KeyValuePair<string, int>> give = new List<KeyValuePair<string, int>>();
            // Candidates are the configured food and mead items plus the chain items, with
            // duplicates removed. Each is counted by its shared name, and an item with no shared
            // name counts as zero.
            foreach (string item in settings.FoodItems.Keys.Concat(settings.MeadItems.Keys)
                .Concat(ZaltaVel.Logic.Village54.Glue54_6.ChainItemNames).Distinct())
            {
                string shared = SharedOf(item);
                int have = shared != null ? inventory.CountItems(shared) : 0;
                // Counts are capped at 9999 and at most 16 lines are sent, the same limits that
                // OnResult clamps to.
                if (have > 0) give.Add(new KeyValuePair<string, int>(item, Math.Min(have, 9999)));
                if (give.Count >= 16) break;
            }
            // If nothing matches, no packet is sent and the timer stays untouched.
            if (give.Count == 0) return false;
            _nextSend = Time.time + 1f;
            // Packet layout: target board id, line count, then a name and a count for each line.
            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(give.Count);
            foreach (KeyValuePair<string, int> g in give)
            {
                pkg.Write(g.Key);
                pkg.Write(g.Value);
            }
            VgNet.ToServer("VG_L541Deliver", pkg);
            return true;
        }

        internal static void OnResult(long sender, ZPackage pkg)
        {
            NeedsVerdict54 verdict = (NeedsVerdict54)pkg.ReadInt();
            int given = Math.Max(0, Math.Min(pkg.ReadInt(), 16));
            List<KeyValuePair<string, int>> taken = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < given; i++)
                taken.Add(new KeyValuePair<string, int>(pkg.ReadString(), Math.Max(0, Math.Min(pkg.ReadInt(), 9999))));
            int coins = Math.Max(0, Math.Min(pkg.ReadInt(), 1000000));
            int standing = Math.Max(0, pkg.ReadInt());
            // The food and mead taken are unused but must be read to keep the chain aligned.
            pkg.ReadSingle();
            pkg.ReadSingle();
            // P-VAMP-54.6: the delivery's coin chain tokens (absent from
            // older servers: the packet then reads as no chain).
            int chain = pkg.GetPos() < pkg.Size() ? Math.Max(0, Math.Min(pkg.ReadInt(), 99999)) : 0;
            Player player = Player.m_localPlayer;
            // Without a local player the reply is dropped, but only after the whole packet has
            // been read.
            if (player == null) return;
            // Items are removed only on Ok. A refusal with an empty token shows nothing.
            if (verdict != NeedsVerdict54.Ok)
            {
                string token = VillageNeeds54.RefusalToken(verdict);
                if (token.Length > 0) VgClient.Show(VgText.L(token));
                return;
            }
            try
            {
                Inventory inventory = player.GetInventory();
                foreach (KeyValuePair<string, int> t in taken)
                {
                    string shared = SharedOf(t.Key);
                    if (shared != null && t.Value > 0)
                        inventory.RemoveItem(shared, Math.Min(t.Value, inventory.CountItems(shared)));
                }
                // The reward is given as the village mission reward is.
                MissionClient43b3.GiveCoins(player, coins);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Village needs delivery: reward not given: " + e.Message); }
            // The delivered message shows when standing was gained, or when no chain
            // message follows, so a delivery always shows at least one message.
            if (standing > 0 || chain == 0)
                VgClient.Show(VgText.Resolve(VgLang.T("$vg_l541_msg_delivered",
                    standing, coins)));
            if (chain > 0)
                VgClient.Show(VgText.Resolve(VgLang.T("$vg_l546_msg_chain", chain)));
            // While the mission board window is open, its contents are reread, so the filled need
            // shows.
            if (BoardWindow40.Kind == "mission" && !_board.IsNone())
                MissionClient43b3.Reread(_board);
        }

        internal static void Reset()
        {
            // Clears the snapshot and the timer. Mood and amounts keep their old values but are
            // not shown while the level is -1.
            _board = ZDOID.None;
            _level = -1;
            _job = false;
            _nextSend = 0f;
        }
    }

}
