/*
 * Runs the client side of the admin panel: it turns a server snapshot into a Jotunn wood-panel
 * card, lets the admin preview a change, and sends back only a request describing the action.
 * OnOpen parses the snapshot and builds either the full card or the short back-only card. It then
 * calls FillTargets, which starts a cascade: OnTarget, FillGenerations, FillSeats, FillPaths and
 * FillSires, ending in Changed. Each step refills the next dropdown from lists computed out of the
 * stored snapshot. All state lives in static fields: _building mutes dropdown listeners while code
 * fills them, and _waiting holds most senders back until OnResult or Close clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using Splatform;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Game.Admin26;
using ZaltaVel.Game.Hud;
using ZaltaVel.Game.TestAs78;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Admin78;
using ZaltaVel.Logic.Unlocks61;
using G = Jotunn.Managers.GUIManager;

namespace ZaltaVel.Game.Admin29
{
    /// <summary>
    /// The admin panel. It edits a preview locally, sends an ACTION (never a state)
    /// to the server, and shows the server's reason.
    /// </summary>
    internal static class AdminPanelClient29
    {
        /// <summary>
        /// Size of the full card. Build puts the title at y 428.5 and the bottom button row at
        /// -423.5, both within the half-height of 473.5 measured from the card's centre.
        /// </summary>
        private const float W = 760f, H = 947f;
        /// <summary>
        /// Layout for Row: labels are right-aligned to the left of centre at LabelX, dropdowns are
        /// centred at FieldX with width FieldW, and each row moves y down by RowH.
        /// </summary>
        private const float LabelX = -235f, FieldX = 95f, FieldW = 470f, RowH = 50f;

        /// <summary>
        /// Non-null exactly while a card (full or back-only) exists. IsOpen, HoldsEscape, Changed
        /// and UpdateButtons all test it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The last full snapshot. Every option list, summary and button check reads it. Only
        /// OnOpen for a full card and OnResult on the full card replace it; the back-only card
        /// leaves it untouched.
        /// </summary>
        private static PanelSnapshot _snap;
        /// <summary>
        /// Set by Send, SendSpawnReset60, SendUnlock61 and SendBack82. Cleared by OnOpen, OnResult
        /// and Close. While it is set, those senders return early and SetButton disables the action
        /// buttons.
        /// </summary>
        private static bool _waiting;
        // True while we fill the dropdowns ourselves, so their events are ignored.
        private static bool _building;
        // True once we blocked game input, so the matching unblock has to happen.
        private static bool _blocked;
        // True when this card holds only the test-as-player toggle (player testing).
        private static bool _backOnly;

        /// <summary>
        /// These controls are only assigned in Build, so they keep their last objects between cards
        /// until the next Build replaces them.
        /// </summary>
        private static Dropdown _target, _clan, _gen, _seat, _path, _sire;
        private static Text _seatLabel, _bloodValue, _summary, _hint, _status, _state;
        private static Slider _blood;
        private static Toggle _setBlood;
        private static Button _make, _apply, _cure, _torpor, _wake, _frenzy, _resetSpawn;
        private static Dropdown _unlockRace;
        private static Button _unlockList, _unlockGive, _unlockTake;
        private static Button _testAs;

        /// <summary>
        /// Mirrors _snap.Players in the same order, so the target dropdown's value is also the
        /// index into this list.
        /// </summary>
        private static readonly List<PanelPlayer> Targets = new List<PanelPlayer>();
        /// <summary>
        /// These option lists run parallel to the options of their dropdowns: the dropdown value
        /// indexes them in the Selected* readers, and ItemOk reads them for hover reasons.
        /// </summary>
        private static List<PanelOption<int>> _gens = new List<PanelOption<int>>();
        private static List<PanelOption<string>> _seats = new List<PanelOption<string>>();
        private static List<PanelOption<string>> _paths = new List<PanelOption<string>>();
        private static List<PanelOption<long>> _sires = new List<PanelOption<long>>();
        // The frame the panel closed, to tell Esc-to-close from pause-to-close.
        private static int _closedFrame = -1;
        /// <summary>
        /// Reports whether any card exists, whether full or back-only.
        /// </summary>
        internal static bool IsOpen { get { return _root != null; } }

        // True for a frame the panel closed on, so that a menu closer does not also
        // run the thing behind it the same Esc or P press.
        internal static bool HoldsEscape { get { return _root != null || Time.frameCount == _closedFrame; } }

        #region Receive

        /// <summary>
        /// The package holds one string, the snapshot JSON. An unparseable snapshot, or no local
        /// player yet, ends the call without any change.
        /// </summary>
        internal static void OnOpen(long sender, ZPackage pkg)
        {
            PanelSnapshot s = AdminPanel29.FromJson(pkg.ReadString());
            if (s == null || Player.m_localPlayer == null)
            {
                return;
            }
            // Without Jotunn's GUI instance or front canvas no card can be built, so the admin
            // gets a message line instead.
            if (G.Instance == null || G.CustomGUIFront == null)
            {
                VgClient.Show(VgText.L("$vg_cmd_p29_panel_no_gui"));
                return;
            }
            // A full card and the shorter back-only card look nothing alike, so a
            // new state means a new card.
            if (_root != null && _backOnly != s.BackOnly)
            {
                // Close resets _backOnly, so the checks below then see no open card and build the
                // right kind.
                Close();
            }
            // The back-only card needs no snapshot data, so _snap keeps whatever it held before.
            if (s.BackOnly)
            {
                if (_root == null)
                {
                    BuildBackOnly82();
                }
                _waiting = false;
                SetStatus("");
                return;
            }
            _snap = s;
            if (_root == null)
            {
                Build();
            }
            _waiting = false;
            SetStatus("");
            // On first open the admin themselves is preselected (the snapshot's AdminId, or the
            // local id when that is 0). If no player in the list has that id, FillTargets falls
            // back to the first entry.
            FillTargets(s.AdminId != 0 ? s.AdminId : Player.m_localPlayer.GetPlayerID());
        }

        /// <summary>
        /// The result package holds two strings in order: the message token, then the refreshed
        /// snapshot JSON, which may fail to parse.
        /// </summary>
        internal static void OnResult(long sender, ZPackage pkg)
        {
            string message = pkg.ReadString();
            string refreshed = pkg.ReadString();
            _waiting = false;
            string line = VgText.Resolve(message);
            Plugin.Log.LogInfo("Admin panel: " + line);
            // With no card open the reply still reaches the admin, as a plain message.
            if (_root == null)
            {
                VgClient.Show(line);
                return;
            }
            SetStatus(line);
            // The back-only card has no dropdowns to refresh. Its mode change arrives separately
            // through OnTestAsChanged.
            if (_backOnly)
            {
                return;
            }
            PanelSnapshot fresh = AdminPanel29.FromJson(refreshed);
            if (fresh != null)
            {
                _snap = fresh;
                // The current target is kept by id across the refresh, even if its position in the
                // new player list moved.
                FillTargets(SelectedTarget() == null ? 0 : SelectedTarget().Id);
            }
            else
            {
                // No fresh snapshot: the buttons still need redrawing, because _waiting was just
                // cleared.
                UpdateButtons();
            }
        }

        /// <summary>
        /// The server asks this client to set its own blood to a percent of its
        /// capacity; the outcome goes back to the server.
        /// </summary>
        internal static void OnBlood(long sender, ZPackage pkg)
        {
            // The percent is read as a float. BloodAmount turns it into an amount using this
            // player's own capacity, which only this client reads.
            float percent = pkg.ReadSingle();
            string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "?";
            string line;
            try
            {
                // A null controller means the local player has no vampire state, so the reply is
                // the matching token rather than an attempt to set blood.
                object controller = VzReader.Controller();
                string token = controller == null
                    ? VgLang.T("$vg_cmd_s5_blood_no_vampirizm", name)
                    : AdminClient26.SetBlood(name, AdminPanel29.BloodAmount(percent,
                        VzReader.Capacity(controller)));
                line = token;
            }
            catch (Exception e)
            {
                line = VgLang.T("$vg_cmd_s5_blood_failed", name, e.GetBaseException().Message);
            }
            Plugin.Log.LogInfo("Admin panel blood: " + VgText.Resolve(line));
            // Every path through this method reaches this send, whether the blood was set, there
            // was no controller, or an exception was caught.
            VgNet.ToServer("VG_AdminBloodResult", VgNet.Pkg(line));
        }

        #endregion

        #region Actions

        /// <summary>
        /// Drops the click while a reply is pending or before any full snapshot has arrived.
        /// </summary>
        private static void Send(PanelAction action)
        {
            if (_waiting || _snap == null)
            {
                return;
            }
            // Request returns null when no target is selected; nothing is sent and _waiting stays
            // clear.
            PanelRequest r = Request(action);
            if (r == null)
            {
                return;
            }
            // _waiting is set before UpdateButtons, so the redraw disables every action button and
            // shows the waiting hint before the packet leaves.
            _waiting = true;
            SetStatus(VgText.L("$vg_ui_p29_waiting"));
            UpdateButtons();
            VgNet.ToServer("VG_AdminPanelAction", VgNet.Pkg(r.ToJson()));
        }

        /// <summary>
        /// Reset the target's spawn. Own packet, never the shared panel action.
        /// </summary>
        private static void SendSpawnReset60()
        {
            PanelPlayer target = SelectedTarget();
            if (_waiting || target == null)
            {
                return;
            }
            _waiting = true;
            SetStatus(VgText.L("$vg_ui_p29_waiting"));
            UpdateButtons();
            // The packet carries only the target id. Clan, generation and the other choices do not
            // apply to a spawn reset.
            VgNet.ToServer("VG_Spawn60_Reset", VgNet.Pkg(target.Id));
        }

        /// <summary>
        /// List, give, or take a race's unlocks for the dropdown's target: own
        /// packet, never the shared panel action.
        /// </summary>
        private static void SendUnlock61(UnlockAction61 action)
        {
            PanelPlayer target = SelectedTarget();
            if (_waiting || target == null)
            {
                return;
            }
            string[] races = UnlockRules61.LockableRaces;
            // Clamping keeps the read from races in range even if the dropdown value drifts; with
            // no dropdown, the first race is used.
            int index = _unlockRace != null ? Mathf.Clamp(_unlockRace.value, 0, races.Length - 1) : 0;
            _waiting = true;
            SetStatus(VgText.L("$vg_ui_p29_waiting"));
            UpdateButtons();
            // The packet holds the action word, the target id and the race id from LockableRaces,
            // not the displayed label. Dropdown order matches that array.
            VgNet.ToServer("VG_Unlocks61_Admin",
                VgNet.Pkg(UnlockCommand61.ActionWord(action), target.Id, races[index]));
        }

        /// <summary>
        /// Flip the test-as-player mode for the sender. The local mirror arrives
        /// with the server's reply.
        /// </summary>
        private static void SendTestAs78()
        {
            // Sends the opposite of the mirrored mode. Unlike the other senders, it leaves
            // _waiting unset and does not redraw the buttons.
            if (_waiting)
            {
                return;
            }
            SetStatus(VgText.L("$vg_ui_p29_waiting"));
            TestAs78Client.SendSet(!TestAs78Client.TestingAsPlayer);
        }

        /// <summary>
        /// Back to admin: only from the back-only card.
        /// </summary>
        private static void SendBack82()
        {
            if (_waiting)
            {
                return;
            }
            // _waiting is cleared again when OnTestAsChanged swaps cards through Close, or when
            // OnResult arrives.
            _waiting = true;
            SetStatus(VgText.L("$vg_ui_p29_waiting"));
            TestAs78Client.SendSet(false);
        }

        /// <summary>
        /// The test-as-player mode changed: swap to the other card, or relabel the
        /// toggle on this one. The two cards are never open at once.
        /// </summary>
        internal static void OnTestAsChanged()
        {
            // With no card open there is nothing to swap or relabel. The next open picks its kind
            // from the snapshot.
            if (_root == null)
            {
                return;
            }
            bool asPlayer = TestAs78Client.TestingAsPlayer;
            // Leaving player mode from the back-only card: the full card needs a fresh snapshot,
            // so the same panel command the hotkey sends is issued, and OnOpen builds the card.
            if (_backOnly && !asPlayer)
            {
                Close();
                VgNet.ToServer("VG_Command", VgNet.Pkg("panel"));
                return;
            }
            // Entering player mode from the full card: the back-only card needs no data, so it is
            // built locally, provided the GUI still exists.
            if (!_backOnly && asPlayer)
            {
                Close();
                if (G.Instance != null && G.CustomGUIFront != null)
                {
                    BuildBackOnly82();
                }
                return;
            }
            // The card already matches the mode, so only the toggle's text changes. Build also
            // runs this once, after creating the toggle.
            if (_testAs != null)
            {
                // Rebrand in place: the text names the way back, and the hint the
                // other way. Labels bind once at build, so reassign both.
                bool asPlayerNow = TestAs78Client.TestingAsPlayer;
                Text label = _testAs.GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    label.text = VgText.L(asPlayerNow ? "$vg_l78_btn_admin"
                        : "$vg_l78_btn_player");
                }
                PanelButtonHint29 hint = _testAs.GetComponent<PanelButtonHint29>();
                if (hint != null)
                {
                    hint.Reason = VgText.L("$vg_l78_btn_hint");
                }
            }
        }

        #endregion

        #region Update and close

        /// <summary>
        /// Opens on the configured key, but not while typing or while a game menu
        /// is open. Esc, death or a lost player close the open panel.
        /// </summary>
        internal static void ClientUpdate(Player p)
        {
            // While a card is open, the method only looks for reasons to close and returns, so the
            // open hotkey is never checked in the same call.
            if (_root != null)
            {
                if (p == null || p.IsDead() || Input.GetKeyDown(KeyCode.Escape))
                {
                    Close();
                }
                return;
            }
            ConfigEntry<KeyboardShortcut> key = VgConfig29.PanelKey;
            // A missing config entry or a main key of None leaves the panel with no hotkey.
            if (key == null || key.Value.MainKey == KeyCode.None || !key.Value.IsDown())
            {
                return;
            }
            // The hotkey is ignored while chat, the console, the game menu, the inventory or a
            // text prompt is showing, so typing the key does not open the panel.
            if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
                Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible())
            {
                return;
            }
            // Nothing is built here. The request goes to the server as the panel command, and the
            // card appears when OnOpen receives a snapshot.
            VgNet.ToServer("VG_Command", VgNet.Pkg("panel"));
        }

        /// <summary>
        /// Can run with nothing open: each step checks its own flag, so repeated calls do no
        /// further work.
        /// </summary>
        internal static void Close()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                // Recording the frame lets HoldsEscape stay true for the rest of the frame in
                // which Esc closed the card.
                _closedFrame = Time.frameCount;
            }
            if (_blocked)
            {
                // Errors from unblocking are swallowed so that the flags below are always reset.
                try { G.BlockInput(false); } catch { }
                _blocked = false;
            }
            _waiting = false;
            // The next OnOpen starts from a clean state. _snap and the control fields keep their
            // old values until the next Build.
            _backOnly = false;
        }

        #endregion

        #region Back-only card

        /// <summary>
        /// The card for an admin testing as a player: the title, a hint, and the
        /// way back. No dropdowns, no targets.
        /// </summary>
        private static void BuildBackOnly82()
        {
            // A smaller card, 460 by 250, built on the same front canvas as the full card.
            G ui = G.Instance;
            _root = ui.CreateWoodpanel(G.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, 460f, 250f, true);
            _root.name = "VG_AdminPanel_BackOnly";
            _backOnly = true;
            Transform p = _root.transform;
            Label(p, VgText.L("$vg_ui_p29_title"), 0f, 85f, 400f, 34f, 24, ui.ValheimOrange);
            Label(p, VgText.L("$vg_l78_btn_hint"), 0f, 33f, 400f, 50f, 15, ui.ValheimYellow);
            // A new status label, so that later SetStatus calls write to this card.
            _status = Label(p, "", 0f, -20f, 400f, 40f, 15, ui.ValheimBeige);
            // With _hint null, SetHint does nothing on this card.
            _hint = null;
            _testAs = null;
            // Of the parts PanelTestAs82 lists for this card, only BackToAdmin gets a control,
            // placed near the bottom.
            foreach (PanelPart82 part in PanelTestAs82.Buttons(backOnly: true))
            {
                if (part == PanelPart82.BackToAdmin)
                {
                    _testAs = Btn(p, "$vg_l78_btn_admin", 0f, -80f, SendBack82);
                }
            }
            // The hook eats the toggle's clicks, like the full card's own.
            try
            {
                // _blocked is set only after BlockInput succeeds, so Close never unblocks input
                // that was not blocked.
                G.BlockInput(true);
                _blocked = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Admin panel: input not blocked: " + e.Message);
            }
        }

        #endregion

        #region Build

        /// <summary>
        /// Lays the card out from the top downward, moving y as each row is placed. Dropdown
        /// contents come later, from FillTargets.
        /// </summary>
        private static void Build()
        {
            G ui = G.Instance;
            _root = ui.CreateWoodpanel(G.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "VG_AdminPanel";
            Transform p = _root.transform;

            // Starts just below the top edge: half of H is 473.5.
            float y = 428.5f;
            Label(p, VgText.L("$vg_ui_p29_title"), 0f, y, 700f, 34f, 26, ui.ValheimOrange);
            y -= 45f;
            _state = Label(p, "", 0f, y, 700f, 26f, 15, ui.ValheimBeige);
            y -= 45f;

            // Each Row call places one labelled dropdown at the current y and then lowers y by
            // RowH (50), so the six rows sit 50 apart.
            _target = Row(p, "$vg_ui_p29_target", ref y, _ => OnTarget());
            _clan = Row(p, "$vg_ui_p29_clan", ref y, _ => OnClan());
            _gen = Row(p, "$vg_ui_p29_generation", ref y, _ => OnGeneration());
            _seat = Row(p, "$vg_ui_p29_seat", ref y, _ => OnSeat());
            // Finds the label Row named after its token, so FillSeats can hide and show it
            // together with the seat dropdown.
            _seatLabel = _seat.transform.parent.Find("VG_Label_$vg_ui_p29_seat")
                ?.GetComponent<Text>();
            // Path and sire feed no later dropdown, so a change to them only refreshes the
            // preview.
            _path = Row(p, "$vg_ui_p29_path", ref y, _ => Changed());
            _sire = Row(p, "$vg_ui_p29_sire", ref y, _ => Changed());

            // -------------------------------------------------- blood
            Label(p, VgText.L("$vg_ui_p29_blood"), LabelX, y, 200f, 30f, 18, ui.ValheimBeige,
                TextAnchor.MiddleRight);
            GameObject onOff = ui.CreateToggle(p, 28f, 28f);
            Place(onOff, -126f, y);
            _setBlood = onOff.GetComponent<Toggle>();
            // Starts off. Changed keeps the slider disabled until this toggle is on.
            _setBlood.isOn = false;
            _setBlood.onValueChanged.AddListener(_ => Changed());
            Label(p, VgText.L("$vg_ui_p29_set_blood"), -40f, y, 130f, 30f, 15,
                ui.ValheimBeige, TextAnchor.MiddleLeft);

            // A stock Unity slider, then given the game's look. If styling fails, the slider still
            // works and the failure is only logged at debug level.
            GameObject bg = UnityEngine.UI.DefaultControls.CreateSlider(
                new UnityEngine.UI.DefaultControls.Resources());
            bg.transform.SetParent(p, false);
            Place(bg, 165f, y, 230f, 20f);
            _blood = bg.GetComponent<Slider>();
            try { ui.ApplySliderStyle(_blood); } catch (Exception e)
            {
                Plugin.Log.LogDebug("Admin panel: slider style not applied: " + e.Message);
            }
            // The slider holds a whole-number percent from 0 to 100. Request sends it as
            // BloodPercent.
            _blood.minValue = 0f; _blood.maxValue = 100f; _blood.wholeNumbers = true;
            _blood.value = 100f;
            _blood.onValueChanged.AddListener(_ => Changed());
            _bloodValue = Label(p, "100 %", 300f, y, 70f, 30f, 16, ui.ValheimBeige,
                TextAnchor.MiddleRight);
            y -= 60f;

            // The summary is drawn 20 units below y with a top-anchored 80-high box, so multi-line
            // previews grow downward.
            _summary = Label(p, "", 0f, y - 20f, 680f, 80f, 16, Color.white, TextAnchor.UpperCenter);
            y -= 95f;
            _hint = Label(p, "", 0f, y, 680f, 46f, 15, ui.ValheimYellow);
            y -= 50f;
            _status = Label(p, "", 0f, y, 680f, 56f, 15, ui.ValheimBeige);
            // An empty hint shows the default explanation token.
            SetHint("");

            // -------------------------------------------------- buttons
            float by = -423.5f;
            _make = Btn(p, "$vg_ui_p29_make", -255f, by, () => Send(PanelAction.Make));
            _apply = Btn(p, "$vg_ui_p29_apply", -85f, by, () => Send(PanelAction.Apply));
            _cure = Btn(p, "$vg_ui_p29_cure", 85f, by, () => Send(PanelAction.Cure));

            _torpor = Btn(p, "$vg_ui_p28_torpor", -255f, by + 52f, () => Send(PanelAction.Torpor));
            _wake = Btn(p, "$vg_ui_p28_wake", -85f, by + 52f, () => Send(PanelAction.Wake));
            _frenzy = Btn(p, "$vg_ui_p28_frenzy", 85f, by + 52f, () => Send(PanelAction.Frenzy));
            _resetSpawn = Btn(p, "$vg_l60server_ui_reset", 255f, by + 52f, SendSpawnReset60);

            // The close button is not stored, so UpdateButtons never disables it, even while
            // waiting.
            Btn(p, "$vg_ui_p29_close", 255f, by, Close);

            // -------------------------------------------------- unlocks
            // The target's unlocks at a catalog race, listed, given, or taken.
            // One row above the card's buttons.
            _unlockRace = ui.CreateDropDown(p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-255f, by + 104f), 16, 160f, 36f).GetComponent<Dropdown>();
            List<Dropdown.OptionData> opts = new List<Dropdown.OptionData>();
            foreach (string race in UnlockRules61.LockableRaces)
            {
                opts.Add(new Dropdown.OptionData(
                    VgText.Resolve(Unlocks61Server.RaceToken(race))));
            }
            _unlockRace.AddOptions(opts);
            _unlockRace.value = 0;
            _unlockRace.RefreshShownValue();
            // The panel's own buttons, exactly like its neighbours.
            _unlockList = Btn(p, "$vg_l61unlocks_ui_list", -85f, by + 104f,
                () => SendUnlock61(UnlockAction61.List));
            _unlockGive = Btn(p, "$vg_l61unlocks_ui_give", 85f, by + 104f,
                () => SendUnlock61(UnlockAction61.Give));
            _unlockTake = Btn(p, "$vg_l61unlocks_ui_take", 255f, by + 104f,
                () => SendUnlock61(UnlockAction61.Take));
            // Test-as-player: the admin's toggle for THEMSELVES, one row above the
            // unlocks row.
            _testAs = Btn(p, "$vg_l78_btn_player", -255f, by + 156f, SendTestAs78);
            // Runs the mode check once the toggle exists, so its label matches the current mode.
            OnTestAsChanged();

            // -------------------------------------------------- the clans
            _building = true;
            _clan.ClearOptions();
            List<Dropdown.OptionData> clans = new List<Dropdown.OptionData>();
            foreach (string clan in VampireClans24.AllIds)
            {
                clans.Add(new Dropdown.OptionData(VgText.Resolve(VampireClans24.Show(clan))));
            }
            _clan.AddOptions(clans);
            _building = false;

            // The ui hook swallows clicks inside the panel, so the world does not
            // shoot through it.
            try
            {
                // Same blocking as the back-only card. _blocked records it so that Close undoes
                // it.
                G.BlockInput(true);
                _blocked = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Admin panel: input not blocked: " + e.Message);
            }
        }

        /// <summary>
        /// Every label is anchored at the card's centre, so x and y are offsets from the middle.
        /// Text wraps horizontally and may overflow its box vertically.
        /// </summary>
        private static Text Label(Transform parent, string text, float x, float y, float w,
                                  float h, int size, Color color, TextAnchor anchor = TextAnchor.MiddleCenter)
        {
            GameObject o = G.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(x, y), G.Instance.AveriaSerifBold, size,
                color, true, Color.black, w, h, false);
            Text t = o.GetComponent<Text>();
            t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// A labelled dropdown, and after it the next row's y.
        /// </summary>
        private static Dropdown Row(Transform parent, string labelToken, ref float y,
                                    Action<int> changed)
        {
            // The label object's name is built from the token, which is how Build finds the seat
            // label afterwards.
            Label(parent, VgText.L(labelToken), LabelX, y, 200f, 30f, 18,
                G.Instance.ValheimBeige, TextAnchor.MiddleRight)
                .gameObject.name = "VG_Label_" + labelToken;
            GameObject o = G.Instance.CreateDropDown(parent, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(FieldX, y), 16, FieldW, 32f);
            Dropdown d = o.GetComponent<Dropdown>();
            // Fills done by code set _building, so only a user's pick runs the cascade.
            d.onValueChanged.AddListener(i => { if (!_building) { changed(i); } });
            // The game's dropdown never paints a disabled option grey on its own,
            // so the reason rides as a hover over each open list ITEM (the toggle
            // inside it, the same trick as every button).
            Toggle item = d.template != null ? d.template.GetComponentInChildren<Toggle>(true) : null;
            if (item != null && item.GetComponent<PanelItemHint29>() == null)
            {
                item.gameObject.AddComponent<PanelItemHint29>();
            }
            // Moves the caller's y down one row.
            y -= RowH;
            return d;
        }

        private static Button Btn(Transform parent, string token, float x, float y, Action click)
        {
            GameObject o = G.Instance.CreateButton(VgText.L(token), parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, y), 160f, 42f);
            Button b = o.GetComponent<Button>();
            b.onClick.AddListener(() => click());
            // Every button gets a hint component; SetButton and UpdateButtons write its Reason.
            o.AddComponent<PanelButtonHint29>();
            return b;
        }

        /// <summary>
        /// Size changes only when both w and h are positive, so the default -1 keeps the control's
        /// own size.
        /// </summary>
        private static void Place(GameObject go, float x, float y, float w = -1f, float h = -1f)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);
            if (w > 0 && h > 0)
            {
                rt.sizeDelta = new Vector2(w, h);
            }
        }

        #endregion

        #region Reading the controls

        /// <summary>
        /// Null when the target dropdown does not exist or its value is outside Targets, for
        /// example with an empty player list.
        /// </summary>
        private static PanelPlayer SelectedTarget()
        {
            return _target != null && _target.value >= 0 && _target.value < Targets.Count
                ? Targets[_target.value] : null;
        }

        private static string SelectedClan()
        {
            // Falls back to the first clan id rather than null, so requests always carry a clan.
            return _clan != null && _clan.value >= 0 && _clan.value < VampireClans24.AllIds.Length
                ? VampireClans24.AllIds[_clan.value] : VampireClans24.AllIds[0];
        }

        private static int SelectedGeneration()
        {
            // 12 is the fallback generation, the same default OnTarget uses for mortals.
            return _gen != null && _gen.value >= 0 && _gen.value < _gens.Count
                ? _gens[_gen.value].Value : 12;
        }

        private static string SelectedSeat()
        {
            // A seat counts only at generation 3. At generation 5, for example, this returns ""
            // even if the hidden seat dropdown holds a value.
            return SelectedGeneration() == 3 && _seat.value >= 0 && _seat.value < _seats.Count
                ? _seats[_seat.value].Value : "";
        }

        private static string SelectedPath()
        {
            // An out-of-range path gives "", and an out-of-range sire (below) gives 0.
            return _path.value >= 0 && _path.value < _paths.Count ? _paths[_path.value].Value : "";
        }

        private static long SelectedSire()
        {
            return _sire.value >= 0 && _sire.value < _sires.Count ? _sires[_sire.value].Value : 0;
        }

        #endregion

        #region Filling

        /// <summary>
        /// Rebuilds the target list from the snapshot and reselects keepId. With no match, pick
        /// stays 0; with repeated ids, the last match wins.
        /// </summary>
        private static void FillTargets(long keepId)
        {
            _building = true;
            Targets.Clear();
            Targets.AddRange(_snap.Players);
            List<Dropdown.OptionData> opts = new List<Dropdown.OptionData>();
            int pick = 0;
            for (int i = 0; i < Targets.Count; i++)
            {
                opts.Add(new Dropdown.OptionData(VgText.Resolve(AdminPanel29.PlayerLabel(Targets[i]))));
                if (Targets[i].Id == keepId)
                {
                    pick = i;
                }
            }
            _target.ClearOptions();
            _target.AddOptions(opts);
            // The value is set while muted, then OnTarget runs exactly once to cascade through the
            // other rows.
            _target.value = pick;
            _target.RefreshShownValue();
            _building = false;
            OnTarget();
        }

        /// <summary>
        /// Aligns the editors with the chosen target, then lets FillGenerations refill everything
        /// below.
        /// </summary>
        private static void OnTarget()
        {
            PanelPlayer target = SelectedTarget();
            _building = true;
            // A vampire keeps their own clan; a mortal changes to whatever is picked.
            if (target != null && target.Vampire)
            {
                int clanIndex = Array.IndexOf(VampireClans24.AllIds, target.Clan);
                // A clan id that is not in AllIds falls back to the first clan.
                _clan.value = clanIndex >= 0 ? clanIndex : 0;
                _setBlood.isOn = false;
            }
            _clan.RefreshShownValue();
            _building = false;
            _state.text = target != null ? VgText.Resolve(AdminPanel29.PlayerLabel(target)) : "";
            // A vampire keeps its own generation if it is allowed; a mortal starts from 12.
            FillGenerations(target != null && target.Vampire ? target.Generation : 12);
        }

        private static void OnClan()
        {
            // Keeps the current generation under the new clan when it is still allowed there.
            FillGenerations(SelectedGeneration());
        }

        private static void OnGeneration()
        {
            // On a new generation, the seat choice goes back to the target's own seat, if any.
            FillSeats(SelectedTarget() == null ? "" : SelectedTarget().SeatId ?? "");
        }

        private static void OnSeat()
        {
            // A new seat can change which paths and sires are allowed, so both lists are rebuilt
            // while keeping the current picks where possible.
            FillPaths(SelectedPath());
            FillSires(SelectedSire());
            Changed();
        }

        /// <summary>
        /// Choice order: keep if it is allowed; otherwise 12 even if 12 is disabled; otherwise
        /// index 0. For example, with keep 3 not allowed and 12 present, generation 12 is picked.
        /// </summary>
        private static void FillGenerations(int keep)
        {
            PanelPlayer target = SelectedTarget();
            _gens = AdminPanel29.Generations(_snap, target == null ? 0 : target.Id, SelectedClan());
            int pick = Index(_gens, o => o.Value == keep && o.Ok);
            if (pick < 0)
            {
                pick = Index(_gens, o => o.Value == 12);
            }
            Fill(_gen, _gens.ConvertAll(o => Option(o.Label, o.Ok)), Math.Max(0, pick));
            // Always refills seats, and through them paths, sires and the preview.
            FillSeats(target == null ? "" : target.SeatId ?? "");
        }

        /// <summary>
        /// The seat list is rebuilt at every generation, but the row is shown only at generation 3.
        /// Choice order: keep if allowed, then the first allowed seat, then index 0.
        /// </summary>
        private static void FillSeats(string keep)
        {
            PanelPlayer target = SelectedTarget();
            bool choosable = SelectedGeneration() == 3;
            _seat.gameObject.SetActive(choosable);
            if (_seatLabel != null)
            {
                _seatLabel.gameObject.SetActive(choosable);
            }
            _seats = AdminPanel29.SeatsFor(_snap, target == null ? 0 : target.Id, SelectedClan());
            int pick = Index(_seats, o => o.Value == keep && o.Ok);
            if (pick < 0)
            {
                pick = Index(_seats, o => o.Ok);
            }
            Fill(_seat, _seats.ConvertAll(o => Option(o.Label, o.Ok)), Math.Max(0, pick));
            PanelPlayer t = SelectedTarget();
            // Unlike OnSeat, this resets path and sire to the target's own values, or to empty and
            // 0 for a mortal, instead of keeping the current picks.
            FillPaths(t != null && t.Vampire ? t.Path : "");
            FillSires(t != null && t.Vampire ? t.SireId : 0);
            Changed();
        }

        private static void FillPaths(string keep)
        {
            _paths = AdminPanel29.Paths(_snap, SelectedClan(), SelectedGeneration(), SelectedSeat());
            // Path matching ignores Ok, so a disabled current path stays selected and Check
            // reports it.
            int pick = Index(_paths, o => o.Value == (keep ?? ""));
            Fill(_path, _paths.ConvertAll(o => Option(o.Label, o.Ok)), Math.Max(0, pick));
        }

        private static void FillSires(long keep)
        {
            PanelPlayer target = SelectedTarget();
            _sires = AdminPanel29.Sires(_snap, target == null ? 0 : target.Id, SelectedClan(),
                SelectedGeneration());
            // A sire is kept only while it is allowed; otherwise the first entry is chosen.
            int pick = Index(_sires, o => o.Value == keep && o.Ok);
            Fill(_sire, _sires.ConvertAll(o => Option(o.Label, o.Ok)), Math.Max(0, pick));
        }

        private static int Index<T>(List<T> list, Predicate<T> p)
        {
            return list.FindIndex(p);
        }

        private static Dropdown.OptionData Option(string packedLabel, bool ok)
        {
            // A disabled option is SHOWN greyed, with its reason behind it in _hint.
            string label = VgText.Resolve(packedLabel);
            // Greying uses rich-text colour on the label; the option itself can still be picked.
            return new Dropdown.OptionData(ok ? label : "<color=#8a8a8a>" + label + "</color>");
        }

        /// <summary>
        /// Clamping turns an empty list's pick into 0. Writes are muted so the fill does not
        /// cascade.
        /// </summary>
        private static void Fill(Dropdown dd, List<Dropdown.OptionData> opts, int pick)
        {
            _building = true;
            dd.ClearOptions();
            dd.AddOptions(opts);
            dd.value = Mathf.Clamp(pick, 0, Math.Max(0, opts.Count - 1));
            dd.RefreshShownValue();
            _building = false;
        }

        #endregion

        #region Request and state

        /// <summary>
        /// Returns null without a selected target. Otherwise it takes every control's current
        /// reading; BloodPercent is always filled, and SetBlood tells whether it applies.
        /// </summary>
        private static PanelRequest Request(PanelAction action)
        {
            PanelPlayer target = SelectedTarget();
            if (target == null)
            {
                return null;
            }
            return new PanelRequest
            {
                Action = action,
                TargetId = target.Id,
                Clan = SelectedClan(),
                Generation = SelectedGeneration(),
                SeatId = SelectedSeat(),
                Path = SelectedPath(),
                SireId = SelectedSire(),
                SetBlood = _setBlood.isOn,
                BloodPercent = _blood.value
            };
        }

        private static void Changed()
        {
            // Ignored with no card, during a fill by code, or on the back-only card, whose blood
            // and summary fields do not exist.
            if (_root == null || _building || _backOnly)
            {
                return;
            }
            _bloodValue.text = _blood.value.ToString("0", CultureInfo.InvariantCulture) + " %";
            // The slider is editable only while set-blood is on. Its value stays in the request
            // but is flagged off.
            _blood.interactable = _setBlood.isOn;

            PanelPlayer target = SelectedTarget();
            // The preview uses Apply for a vampire and Make for a mortal, matching the button the
            // admin would use.
            PanelRequest r = Request(target != null && target.Vampire ? PanelAction.Apply : PanelAction.Make);
            if (r == null)
            {
                _summary.text = "";
                UpdateButtons();
                return;
            }
            // An allowed request shows its summary; anything else shows the refusal reason in the
            // same place.
            PanelCheck check = AdminPanel29.Check(_snap, r, true);
            _summary.text = check == PanelCheck.Ok
                ? VgText.Resolve(AdminPanel29.Summary(_snap, r))
                : VgText.Resolve(AdminPanel29.Refusal(check, _snap, r));
            UpdateButtons();
        }

        /// <summary>
        /// Before running the shared check, each action button first tests whether the target kind
        /// fits. A wrong kind is given a fixed check, so the full check runs only for a fitting
        /// target.
        /// </summary>
        private static void UpdateButtons()
        {
            if (_root == null || _backOnly)
            {
                return;
            }
            PanelPlayer target = SelectedTarget();
            SetButton(_make, PanelAction.Make,
                target != null && !target.Vampire ? AdminPanel29.Check(_snap, Request(PanelAction.Make), true)
                    : PanelCheck.MakeNeedsMortal, "$vg_ui_p29_make_needs_mortal");
            SetButton(_apply, PanelAction.Apply,
                target != null && target.Vampire ? AdminPanel29.Check(_snap, Request(PanelAction.Apply), true)
                    : PanelCheck.NeedsVampire, "$vg_ui_p29_needs_vampire");
            // Cure needs only a vampire target and skips the shared check.
            SetButton(_cure, PanelAction.Cure,
                target != null && target.Vampire
                    ? PanelCheck.Ok
                    : PanelCheck.NeedsVampire, "$vg_ui_p29_needs_vampire");
            SetButton(_torpor, PanelAction.Torpor,
                target != null && target.Vampire ? AdminPanel29.Check(_snap, Request(PanelAction.Torpor), true)
                    : PanelCheck.NeedsVampire, "$vg_ui_p29_needs_vampire");
            SetButton(_wake, PanelAction.Wake,
                target != null && target.Vampire ? AdminPanel29.Check(_snap, Request(PanelAction.Wake), true)
                    : PanelCheck.NeedsVampire, "$vg_ui_p29_needs_vampire");
            SetButton(_frenzy, PanelAction.Frenzy,
                target != null && target.Vampire ? AdminPanel29.Check(_snap, Request(PanelAction.Frenzy), true)
                    : PanelCheck.NeedsVampire, "$vg_ui_p29_needs_vampire");
            // Spawn reset: any chosen player at all, never the shared panel check.
            if (_resetSpawn != null)
            {
                // A spawn reset needs only a selected target and no pending reply.
                _resetSpawn.interactable = target != null && !_waiting;
                PanelButtonHint29 hint = _resetSpawn.GetComponent<PanelButtonHint29>();
                if (hint != null)
                {
                    hint.Reason = _waiting ? VgText.L("$vg_ui_p29_waiting")
                        : VgText.L("$vg_l60server_ui_reset_hint");
                }
            }
            // The unlock buttons: one target, no shared check at all, exactly like
            // the spawn reset above. While one panel command runs the others wait,
            // as every button here does.
            foreach (Button unlockButton in new[] { _unlockList, _unlockGive, _unlockTake })
            {
                if (unlockButton == null)
                {
                    continue;
                }
                unlockButton.interactable = target != null && !_waiting;
                PanelButtonHint29 hint = unlockButton.GetComponent<PanelButtonHint29>();
                if (hint != null)
                {
                    hint.Reason = _waiting ? VgText.L("$vg_ui_p29_waiting")
                        : VgText.L("$vg_l61unlocks_ui_hint");
                }
            }
        }

        /// <summary>
        /// A button is enabled only for Ok while nothing is pending. Its hint shows, in priority
        /// order, waiting, then wrong target, then the refusal from the check.
        /// </summary>
        private static void SetButton(Button b, PanelAction action, PanelCheck check,
                                      string wrongTargetToken)
        {
            if (b == null)
            {
                return;
            }
            bool on = check == PanelCheck.Ok && !_waiting;
            b.interactable = on;
            PanelButtonHint29 hint = b.GetComponent<PanelButtonHint29>();
            if (hint == null)
            {
                return;
            }
            if (_waiting)
            {
                hint.Reason = VgText.L("$vg_ui_p29_waiting");
            }
            else if (check == PanelCheck.MakeNeedsMortal || check == PanelCheck.NeedsVampire)
            {
                // The means is right, THIS target is the wrong one for it: say
                // which, instead of one wrong-target token for every button.
                hint.Reason = VgText.L(wrongTargetToken);
            }
            else
            {
                // This branch is reached only with a target selected, since a missing target
                // yields MakeNeedsMortal or NeedsVampire above, so Request is not null here.
                hint.Reason = on ? "" : VgText.Resolve(
                    AdminPanel29.Refusal(check, _snap, Request(action)));
            }
        }

        private static void SetStatus(string text)
        {
            if (_status != null)
            {
                // Null becomes empty text. Before any card exists there is no status label, and
                // the call does nothing.
                _status.text = text ?? "";
            }
        }

        /// <summary>
        /// One explanation line for the whole panel: what the bar shows by default,
        /// or the reason of the control under the cursor.
        /// </summary>
        internal static void SetHint(string text)
        {
            if (_hint != null)
            {
                // Empty text restores the default explanation rather than leaving the bar blank.
                _hint.text = string.IsNullOrEmpty(text) ? VgText.L("$vg_ui_p29_hint_default") : text;
            }
        }

        /// <summary>
        /// The reason an open dropdown item shows: its option for that index. dd
        /// picks the dropdown whose item is under the cursor.
        /// </summary>
        internal static bool ItemOk(Dropdown dd, int index, out string reason)
        {
            // Dropdowns without an option list (target, clan, unlock race) report every item as
            // allowed, with no reason.
            reason = "";
            if (dd == _gen)
            {
                return Pick(_gens, index, out reason);
            }
            if (dd == _seat)
            {
                return Pick(_seats, index, out reason);
            }
            if (dd == _sire)
            {
                return Pick(_sires, index, out reason);
            }
            // Any dropdown other than path returns true here; path goes through Pick like the
            // others.
            return dd != _path || Pick(_paths, index, out reason);
        }

        private static bool Pick<T>(List<PanelOption<T>> list, int index, out string reason)
        {
            reason = "";
            // An index outside the list, such as a stale hover after a refill, counts as allowed
            // with no reason.
            if (index < 0 || index >= list.Count)
            {
                return true;
            }
            reason = VgText.Resolve(list[index].Reason);
            return list[index].Ok;
        }

        #endregion
    }
}
