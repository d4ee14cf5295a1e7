/*
 * Runs the client side of the starter quest chain. Config67Quests binds the admin settings, logs
 * bad item entries at bind and on every change, and packs the values into a Quest67Settings with
 * built-in defaults for anything not yet bound. QuestsClient67 keeps the chain state sent by the
 * server, turns it into display lines for both the mission board section and the on-screen panel,
 * hands out reward items, and reports task 5 trader talks through a Trader.Interact postfix.
 * QuestLine67 is the single HUD panel, built when a state arrives and refreshed at most twice a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Game.Board67;
using ZaltaVel.Game.Hud;
using ZaltaVel.Logic.Quests67;

namespace ZaltaVel.Game.Quests67;

// The starter quest chain (P-VAMP-67): five short tasks that guide a fresh
// player at their home town. The client shows the short list in a panel on
// the HUD and in the mission board's description, and adds the items the
// server sends as rewards.
internal static class Config67Quests {
    /// <summary>
    /// Null until Bind runs; Settings and the client checks fall back to the same defaults
    /// meanwhile.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ShowOnScreen;
    internal static ConfigEntry<int> StepCoins;
    internal static ConfigEntry<int> FinishCoins;
    internal static ConfigEntry<int> FinishStanding;
    internal static ConfigEntry<string> FinishItems;
    internal static ConfigEntry<string> HelpItems;
    internal static ConfigEntry<float> NearHomeRadius;
    internal static ConfigEntry<float> NearestSettlementRadius;

    /// <summary>
    /// Marks an entry as admin only for the configuration manager, with an optional value range.
    /// </summary>
    static ConfigDescription Admin(string text, AcceptableValueBase range = null)
    {
        return new ConfigDescription(text, range,
            new ConfigurationManagerAttributes { IsAdminOnly = true });
    }

    internal static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("StarterQuests", "Enabled", true, Admin(
            "P-VAMP-67: every new character gets a short chain of five starter tasks at their home town "
            + "(read the codex at the lectern, build a workbench and a bed, finish a board job, learn to spot "
            + "a vampire, visit the nearest settlement's trader). false = no chain starts, and running ones "
            + "pause (nothing is shown)."));
        StepCoins = cfg.Bind("StarterQuests", "StepCoins", 10, Admin(
            "P-VAMP-67: coins for each finished starter task.",
            new AcceptableValueRange<int>(0, 999)));
        FinishCoins = cfg.Bind("StarterQuests", "FinishCoins", 100, Admin(
            "P-VAMP-67: extra coins when all five starter tasks are done.",
            new AcceptableValueRange<int>(0, 999)));
        FinishStanding = cfg.Bind("StarterQuests", "FinishStanding", 10, Admin(
            "P-VAMP-67: standing added to the home town's settlement standing when all five tasks are done "
            + "(needs [Settlements] standing on).",
            new AcceptableValueRange<int>(0, 100)));
        FinishItems = cfg.Bind("StarterQuests", "FinishItems", "ArrowFlint:20,Torch:2,Resin:10", Admin(
            "P-VAMP-67: starter items given when all five tasks are done: 'Prefab:count' separated by ',' "
            + "(at most 12; an unknown prefab is skipped on the player's client)."));
        HelpItems = cfg.Bind("StarterQuests", "HelpItems", "VG_GarlicSeeds:2", Admin(
            "P-VAMP-67: items given when task 4 (learn to spot a vampire) starts, so the player can plant "
            + "garlic. Same form as FinishItems; empty = none."));
        NearHomeRadius = cfg.Bind("StarterQuests", "NearHomeRadius", 150f, Admin(
            "P-VAMP-67: task 2: the workbench and the bed must stand this close to the home town's centre (metres).",
            new AcceptableValueRange<float>(20f, 1000f)));
        NearestSettlementRadius = cfg.Bind("StarterQuests", "NearestSettlementRadius", 1500f, Admin(
            "P-VAMP-67: task 5: a settlement this close to the home town counts (metres); the nearest "
            + "settlement always counts. Never the home town itself.",
            new AcceptableValueRange<float>(100f, 10000f)));
        ShowOnScreen = cfg.Bind("StarterQuests", "ShowOnScreen", true,
            "P-VAMP-67: show the short starter task list on screen (this player only; the mission board's "
            + "button switches it too).");
        // The lists are checked on every change and once right after binding, so bad entries reach
        // the log immediately.
        FinishItems.SettingChanged += (_, __) => WarnItems(FinishItems);
        HelpItems.SettingChanged += (_, __) => WarnItems(HelpItems);
        WarnItems(FinishItems);
        WarnItems(HelpItems);
    }

    /// <summary>
    /// Parses only to collect warnings; the parsed items are discarded.
    /// </summary>
    static void WarnItems(ConfigEntry<string> e)
    {
        List<string> warn;
        QuestItems67.Parse(e.Value, out warn);
        foreach (string w in warn)
        {
            Plugin.Log.LogWarning("[StarterQuests] " + e.Definition.Key + ": " + w + " (skipped).");
        }
    }

    /// <summary>
    /// Built fresh on each call so it reflects current values; each ?? supplies the bound default
    /// while Bind has not run.
    /// </summary>
    internal static Quest67Settings Settings()
    {
        return new Quest67Settings
        {
            Enabled = Enabled?.Value ?? true,
            StepCoins = StepCoins?.Value ?? 10,
            FinishCoins = FinishCoins?.Value ?? 100,
            FinishStanding = FinishStanding?.Value ?? 10,
            FinishItems = FinishItems?.Value ?? "ArrowFlint:20,Torch:2,Resin:10",
            HelpItems = HelpItems?.Value ?? "VG_GarlicSeeds:2",
            NearHomeRadius = NearHomeRadius?.Value ?? 150f,
            NearestRadius = NearestSettlementRadius?.Value ?? 1500f
        };
    }
}

// Client side: the local chain state sent by the server, the on screen list,
// the mission board section and toggle button, the item rewards, and the
// task 5 trader hook.
internal static class QuestsClient67
{
    /// <summary>
    /// Replaced whole by each server state message and by Reset.
    /// </summary>
    internal static QuestState67 State = new QuestState67();
    /// <summary>
    /// Starts far in the past so the first trader talk always passes the three-second throttle.
    /// </summary>
    private static float _traderSentAt = -100f;

    internal static Type[] Patches { get { return new[] { typeof(TraderTalkPatch67) }; } }

    /// <summary>
    /// Hooks the description section and the toggle button into the mission board.
    /// </summary>
    internal static void Install()
    {
        Board67.Board67.AddSection(Section);
        Board67.Board67.AddButtons(Buttons);
    }

    internal static bool Running { get { return State.Has && !State.Finished; } }

    /// <summary>
    /// Parses the new state, then makes sure the panel exists under the current HUD root; a panel
    /// failure is logged and the new state is kept.
    /// </summary>
    internal static void OnState(long sender, ZPackage pkg)
    {
        State = QuestState67.Parse(pkg.ReadString());
        try
        {
            if (global::Hud.instance != null && global::Hud.instance.m_rootObject != null)
            {
                QuestLine67.Ensure(global::Hud.instance.m_rootObject.transform);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Starter quest list not built: " + e.Message);
        }
    }

    /// <summary>
    /// Gives each parsed reward item. Unknown prefabs are skipped with a warning; when the
    /// inventory is missing, lacks room or AddItem returns null, the stack is passed to
    /// AdminClient26.Drop instead.
    /// </summary>
    internal static void OnGive(long sender, ZPackage pkg)
    {
        string raw = pkg.ReadString();
        Player p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null)
        {
            return;
        }
        List<string> warn;
        foreach (QuestItem67 it in QuestItems67.Parse(raw, out warn))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(it.Prefab);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Starter quests: no item prefab " + it.Prefab + " on this client.");
                continue;
            }
            Inventory inv = p.GetInventory();
            // The || chain stops as soon as CanAddItem fails, so AddItem runs only when room was
            // confirmed.
            if (inv == null || !inv.CanAddItem(prefab, it.Count)
                || inv.AddItem(it.Prefab, it.Count, 1, 0, p.GetPlayerID(), p.GetPlayerName(),
                    new Vector2i(-1, -1), false, false, false) == null)
            {
                Admin26.AdminClient26.Drop(prefab, it.Count, p);
            }
        }
    }

    // The display lines (local player position drives the distance hints).
    internal static List<string> Lines(bool hints)
    {
        // Without a local player the position is zero, and the last argument tells QuestRules67
        // that no player is present.
        Player p = Player.m_localPlayer;
        Vector3 pos = p != null ? p.transform.position : Vector3.zero;
        List<string> raw = QuestRules67.Lines(State, hints, pos.x, pos.z, p != null);
        List<string> resolved = new List<string>();
        foreach (string r in raw)
        {
            // Raw lines are localisation tokens or templates that VgText turns into display text.
            resolved.Add(VgText.Resolve(r));
        }
        return resolved;
    }

    /// <summary>
    /// True when SettlementServer43.Flat between the board's ZDO and the home centre is at most
    /// 150, exactly 150 included; false without a home or when the ZDO is unknown.
    /// </summary>
    private static bool HomeBoard(ZDOID board)
    {
        if (!State.HasHome || ZDOMan.instance == null)
        {
            return false;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(board);
        if (zdo == null)
        {
            return false;
        }
        Vector3 pos = zdo.GetPosition();
        return ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(pos.x, pos.z, State.HomeX, State.HomeZ) <= 150f;
    }

    /// <summary>
    /// Writes the board description part: nothing without a chain, a done note only on boards near
    /// home once finished, and otherwise a heading with the town name followed by every line after
    /// the first.
    /// </summary>
    static void Section(StringBuilder sb, ZDOID board)
    {
        if (!State.Has)
        {
            return;
        }
        if (State.Finished)
        {
            if (HomeBoard(board))
            {
                sb.Append(VgText.L("$vg_l67quests_board_done")).Append("\n\n");
            }
            return;
        }
        sb.Append("<b><color=#FFB75B>").Append(VgText.L("$vg_l67quests_board_head",
            QuestRules67.TownName(State.Town))).Append("</color></b>\n");
        List<string> lines = Lines(true);
        for (int i = 1; i < lines.Count; i++)
        {
            sb.Append(lines[i]).Append('\n');
        }
        sb.Append('\n');
    }

    /// <summary>
    /// Adds the show/hide toggle only while the chain runs; the label follows the current value,
    /// and the action flips the config entry, which LateUpdate picks up on its next frame.
    /// </summary>
    static void Buttons(List<KeyValuePair<string, Action>> buttons, ZDOID board)
    {
        if (!Running || Config67Quests.ShowOnScreen == null)
        {
            return;
        }
        bool on = Config67Quests.ShowOnScreen.Value;
        buttons.Add(new KeyValuePair<string, Action>(
            VgText.L(on ? "$vg_l67quests_ui_hide" : "$vg_l67quests_ui_show"),
            () => { Config67Quests.ShowOnScreen.Value = !Config67Quests.ShowOnScreen.Value; }));
    }

    /// <summary>
    /// Reports only on step 5, for a VS_Trader prefab with a valid net view; the server receives
    /// that trader's ZDO id.
    /// </summary>
    internal static void TraderTalk(Trader t)
    {
        if (!Running || State.Step != 5 || t == null
            || Utils.GetPrefabName(t.gameObject) != "VS_Trader")
        {
            return;
        }
        ZNetView net = t.GetComponent<ZNetView>();
        if (net == null || !net.IsValid())
        {
            return;
        }
        // Task 5 wants a trader interview, not one send per second.
        if (Time.time - _traderSentAt < 3f)
        {
            return;
        }
        _traderSentAt = Time.time;
        VgNet.ToServer("VG_L67q_Trader",
            VgNet.Pkg(net.GetZDO().m_uid));
    }

    /// <summary>
    /// Clears the chain state and re-arms the trader throttle, as at startup.
    /// </summary>
    internal static void Reset()
    {
        State = new QuestState67();
        _traderSentAt = -100f;
    }
}

// Counts a trader talk only when the local player's interaction succeeded.
[HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
internal static class TraderTalkPatch67
{
    static void Postfix(Trader __instance, Humanoid character, bool hold, bool __result)
    {
        try
        {
            // Hold interactions, failed interactions and other characters are ignored; errors only
            // reach the debug log.
            if (hold || !__result || character == null || character != Player.m_localPlayer)
            {
                return;
            }
            QuestsClient67.TraderTalk(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Starter quest trader talk: " + e.Message);
        }
    }
}

// The on screen short list: one label with a dark background on the right of
// the HUD root. Built on the first chain state in this client's session;
// LateUpdate shows or hides it.
internal sealed class QuestLine67 : MonoBehaviour
{
    /// <summary>
    /// Single shared panel; Ensure replaces it when the HUD root changes.
    /// </summary>
    static QuestLine67 _instance;
    TMP_Text _text;
    GameObject _bg;
    string _shown = "";
    /// <summary>
    /// Next Time.time at which the text may be rebuilt.
    /// </summary>
    float _nextAt;

    /// <summary>
    /// Returns early when the panel already sits under this HUD root; a panel under an older root
    /// is destroyed first. The new panel is anchored through HudUi at the right side, moved 16
    /// units left, with a 40% black backdrop behind a slightly smaller text box.
    /// </summary>
    internal static void Ensure(Transform hudRoot)
    {
        if (hudRoot == null || (_instance != null && _instance.transform.parent == hudRoot))
        {
            return;
        }
        if (_instance != null)
        {
            try { Destroy(_instance.gameObject); } catch { }
            _instance = null;
        }
        RectTransform panel = HudUi.Rect("VG_QuestLine67", hudRoot, new Vector2(300f, 150f));
        HudUi.Anchor(panel, new Vector2(1f, 0.62f), new Vector2(1f, 1f));
        panel.anchoredPosition = new Vector2(-16f, 0f);
        QuestLine67 ql = panel.gameObject.AddComponent<QuestLine67>();
        Image shade = HudUi.Img("Bg", panel, HudUi.White, new Color(0f, 0f, 0f, 0.4f),
            new Vector2(300f, 150f));
        shade.preserveAspect = false;
        ql._bg = shade.gameObject;
        ql._text = HudUi.Text("Text", panel, new Vector2(288f, 142f), 13f,
            TextAlignmentOptions.TopLeft, new Color(1f, 0.9f, 0.8f));
        ql._text.textWrappingMode = TextWrappingModes.Normal;
        panel.gameObject.SetActive(true);
        _instance = ql;
    }

    /// <summary>
    /// Visibility is checked every frame, but the lines are rebuilt at most every 0.5 seconds and
    /// written to the label only when they changed.
    /// </summary>
    void LateUpdate()
    {
        try
        {
            Player local = Player.m_localPlayer;
            bool show = local != null && !local.IsDead()
                && QuestsClient67.Running
                && Config67Quests.ShowOnScreen != null && Config67Quests.ShowOnScreen.Value;
            // SetActive is called only when visibility flips, not every frame.
            if (_bg.activeSelf != show)
            {
                _bg.SetActive(show);
                _text.gameObject.SetActive(show);
            }
            if (!show || Time.time < _nextAt)
            {
                return;
            }
            _nextAt = Time.time + 0.5f;
            string text = string.Join("\n", QuestsClient67.Lines(true).ToArray());
            if (text != _shown)
            {
                _shown = text;
                _text.text = text;
            }
        }
        catch (Exception e)
        {
            // A repeating error is logged only on frames divisible by 600, so it does not flood
            // the log.
            if (Time.frameCount % 600 == 0)
            {
                Plugin.Log.LogWarning("Starter quest list failed: " + e.Message);
            }
        }
    }
}
