/*
 * Keeps the client's copy of one upgrade job, which OnJob fills from a server packet. Section and
 * Buttons add the job's lines and a deliver button, but only to the trader board whose ZDOID
 * matches the stored one. Deliver sends the held counts of the still-needed items. OnResult
 * removes the credited goods, pays coins and shows the outcome. LastJobItems passes the same needs
 * to the drop-chest delivery, and Reset clears the job along with the chest's state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Missions = ZaltaVel.Logic.Settlements43.Missions43b;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b3;
using ZaltaVel.Game.Board40;

namespace ZaltaVel.Game.Village51;

/// <summary>The client's half of the upgrade deliveries: the board's "Need:" lines with what the village
/// has got so far, and the deliver command, sent by name from the inventory and answered by the server.</summary>
internal static class UpgradeClient53_2
{
    /// <summary>
    /// The board this job belongs to; Section and Buttons ignore any other board, and OnResult
    /// rereads this one.
    /// </summary>
    private static ZDOID _board = ZDOID.None;
    private static bool _has, _building, _hall;
    private static int _tier, _coins, _standing;
    private static readonly List<UpgradeNeed53_2> _needs = new List<UpgradeNeed53_2>();
    /// <summary>
    /// Indexed by tier; index 0 is never read, because Section clamps the tier into 1..3.
    /// </summary>
    private static readonly string[] TierTokens = { "", "$vg_l532_tier_1", "$vg_l532_tier_2", "$vg_l532_tier_3" };
    /// <summary>
    /// The board delivery's own cooldown, separate from the drop chest's.
    /// </summary>
    private static float _nextSend;

    internal static void OnJob(long sender, ZPackage pkg)
    {
        _board = pkg.ReadZDOID();
        _has = pkg.ReadBool();
        _tier = pkg.ReadInt();
        // Negative coin and standing values from the packet are raised to zero.
        _coins = Math.Max(0, pkg.ReadInt());
        _standing = Math.Max(0, pkg.ReadInt());
        // Fields are read in the order the server writes them; the need list sits between standing
        // and the two building flags.
        var list = pkg.ReadString();
        _building = pkg.ReadBool();
        _hall = pkg.ReadBool();
        _needs.Clear();
        // The list holds slash-separated item=count=got triples, so a=10=4/b=5=5 yields two needs
        // if both names pass Missions.IsName; empty parts are skipped.
        foreach (var part in (list ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split(new[] { '=' });
            // A part is dropped unless it has exactly three fields, a known item name and two
            // integers parsed with the invariant culture.
            if (kv.Length != 3 || !Missions.IsName(kv[0])
                || !int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)
                || !int.TryParse(kv[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)) continue;
            _needs.Add(new UpgradeNeed53_2 { Item = kv[0], Count = c, Got = g });
        }
        // A job with no readable needs counts as no job, so the board shows no Need lines and no
        // button.
        if (_needs.Count == 0) _has = false;
    }

    /// <summary>
    /// Angle brackets are replaced by look-alike characters so item names cannot open rich-text
    /// tags in the board text.
    /// </summary>
    private static string Safe(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>The item's localized name, or the item itself when it is not known.</summary>
    private static string ItemName(string item)
    {
        var shared = SettlerWork.SharedName(item);
        // Falls back to the raw item when either the shared name or Localization is missing.
        return shared == null || Localization.instance == null ? item : Localization.instance.Localize(shared);
    }

    /// <summary>The job's lines on the trader's board.</summary>
    internal static void Section(StringBuilder sb, ZDOID board)
    {
        if (board != _board) return;
        if (_has)
        {
            // The tier is clamped into 1..3 before indexing TierTokens, so tier 0 shows as tier 1
            // and tier 7 as tier 3.
            sb.Append("<b><color=#FFB75B>")
              .Append(VgText.Resolve(VgLang.T(_hall ? "$vg_l552_board_head_hall" : "$vg_l532_board_head",
                  VgText.L(TierTokens[Math.Max(1, Math.Min(3, _tier))]))))
              .Append("</color></b>\n");
            // Each need shows got over count, with got capped at count: Got 12 of Count 10 shows
            // as 10/10.
            foreach (var n in _needs)
                sb.Append(VgText.Resolve(VgLang.T("$vg_l532_board_need", Safe(ItemName(n.Item)), Math.Min(n.Got, n.Count), n.Count))).Append('\n');
            // The standing part of the reward is named only when it is positive.
            sb.Append(VgText.Resolve(_standing > 0 ? VgLang.T("$vg_l532_board_reward", _coins, _standing) : VgLang.T("$vg_l532_board_reward_coins", _coins)))
              .Append("\n\n");
        }
        else if (_building)
            sb.Append(VgText.L(_hall ? "$vg_l552_board_building_hall" : "$vg_l532_board_building")).Append("\n\n");
    }

    /// <summary>The deliver button on the trader's board while the job asks for goods.</summary>
    internal static void Buttons(List<KeyValuePair<string, Action>> buttons, ZDOID board)
    {
        // The button appears only on the job's own board while the job still asks for goods.
        if (board != _board || !_has) return;
        buttons.Add(new KeyValuePair<string, Action>(VgText.L("$vg_l532_btn_deliver"), () => Deliver(board)));
    }

    /// <summary>Deliver: the still-needed goods the player holds go to the server, which answers with the result.</summary>
    internal static void Deliver(ZDOID target)
    {
        var player = Player.m_localPlayer;
        // The same one-second throttle as the chest; presses inside the window are dropped without
        // a message.
        if (player == null || target.IsNone() || UnityEngine.Time.time < _nextSend) return;
        _nextSend = UnityEngine.Time.time + 1f;

        var inv = player.GetInventory();
        var items = new List<KeyValuePair<string, int>>();
        foreach (var need in _needs)
        {
            // Needs whose Left is zero or less are skipped, so only missing goods are offered.
            if (need.Left <= 0) continue;
            var name = SettlerWork.SharedName(need.Item);
            var have = name == null ? 0 : inv.CountItems(name, -1, true);
            // The full held count is offered; the amount actually removed comes later from the
            // server's reply in OnResult.
            if (have > 0) items.Add(new KeyValuePair<string, int>(need.Item, have));
        }
        if (items.Count == 0)
        {
            VgClient.Show(VgText.L("$vg_l532_msg_nothing"));
            return;
        }

        var pkg = new ZPackage();
        // Packet layout: target id, item count, then name and count pairs; the chest sends the
        // same layout under the same RPC name.
        pkg.Write(target);
        pkg.Write(items.Count);
        foreach (var item in items)
        {
            pkg.Write(item.Key);
            pkg.Write(item.Value);
        }
        VgNet.ToServer("VG_P532UpgradeDeliver", pkg);
    }

    internal static void OnResult(long sender, ZPackage pkg)
    {
        var verdict = (UpgradeVerdict53_2)pkg.ReadInt();
        // The item count is clamped to 0..16, each amount to 0..9999 and the coins to at most
        // 1,000,000 before use.
        var n = Math.Max(0, Math.Min(pkg.ReadInt(), 16));
        var given = new List<KeyValuePair<string, int>>();
        for (var i = 0; i < n; i++) given.Add(new KeyValuePair<string, int>(pkg.ReadString(), Math.Max(0, Math.Min(pkg.ReadInt(), 9999))));
        var coins = Math.Max(0, Math.Min(pkg.ReadInt(), 1_000_000));
        pkg.ReadInt(); // standing, not used by the client
        var allIn = pkg.ReadBool();

        var player = Player.m_localPlayer;
        // The chest flag is read and cleared before the player check, so it never carries over
        // into the next result.
        var asked = UpgradeChest53_6.AskedAtChest;
        UpgradeChest53_6.AskedAtChest = false;
        if (player == null) return;

        if (verdict != UpgradeVerdict53_2.Ok)
        {
            // Refusals are shown by token, and an empty token means no message is shown.
            var token = Houses53_2.RefusalToken(verdict);
            // At the drop chest, a place without an upgrade gets its own message.
            if (token.Length == 0 && asked && verdict == UpgradeVerdict53_2.NotPlace) token = "$vg_l532_msg_no_upgrade";
            if (token.Length > 0) VgClient.Show(VgText.L(token));
            return;
        }

        var credited = 0;
        try
        {
            var inv = player.GetInventory();
            foreach (var item in given)
            {
                var shared = SettlerWork.SharedName(item.Key);
                if (shared == null || item.Value <= 0) continue;
                // Only what the inventory still holds is removed, so goods dropped after sending
                // make credited smaller than the server's count.
                var add = Math.Min(item.Value, inv.CountItems(shared, -1, true));
                inv.RemoveItem(shared, add, -1, true);
                credited += add;
            }
            // Coins are paid inside the same try, so if a removal throws, no coins are paid and
            // only a warning is logged.
            MissionClient43b3.GiveCoins(player, coins);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Upgrade delivery: reward not given: " + e.Message); }

        // credited is the total removed across all entries: removals of 3 and 5 show 8.
        VgClient.Show(VgText.Resolve(VgLang.T("$vg_l532_msg_delivered", credited, coins)) + (allIn ? "\n" + VgText.L("$vg_l532_msg_all_in") : ""));
        // An open mission board is reread so that its Need lines show the new totals.
        if (BoardWindow40.Kind == "mission" && !_board.IsNone()) MissionClient43b3.Reread(_board);
    }

    /// <summary>The items the current job asks for.</summary>
    internal static IEnumerable<string> LastJobItems()
    {
        // Returns a new list, empty while no job is held.
        return !_has ? new List<string>() : _needs.Select(n => n.Item).ToList();
    }

    internal static void Reset()
    {
        // Also resets the drop chest's cooldown and flag. Tier, coins, standing and hall stay as
        // they are until the next OnJob overwrites them.
        UpgradeChest53_6.Reset();
        _board = ZDOID.None;
        _has = _building = false;
        _needs.Clear();
        _nextSend = 0f;
    }
}
