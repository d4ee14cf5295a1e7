/*
 * Builds, runs and tears down a full-screen race-choice window from the offer held in State. The
 * RPC handlers only feed State. ClientUpdate runs each frame, builds the UI whenever State reports
 * Open with a Version other than the one last built, and destroys it once State is no longer open.
 * Build creates every widget and fills the index-aligned lists. Refresh repaints focus,
 * description, status and start button from _nav and State, and DrawMapRows paints the map texture
 * a few rows per frame. Choose sends the focused race to the server, whose result either closes
 * the window or is shown as the status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Game.Rov;
using ZaltaVel.Logic.Spawn60;
using ZaltaVel.Settlements;

namespace ZaltaVel.Game.Spawn60
{
    /// <summary>
    /// The choose-your-race window. It shows one card per offered race, a small map with
    /// the town each race starts in, and a scrolling description of the focused race.
    /// The chosen race is sent to the server, which answers with a result.
    /// </summary>
    internal static class ChoiceWindow60
    {
        /// <summary>
        /// Localisation tokens, each resolved through VgText.L when the UI or the description text
        /// is built.
        /// </summary>
        internal const string TokTitle = "$vg_l60window_title";
        internal const string TokSubFirst = "$vg_l60window_sub_first";
        internal const string TokSubAshes = "$vg_l60window_sub_ashes";
        internal const string TokHint = "$vg_l60window_hint";
        internal const string TokStart = "$vg_l60window_start";
        internal const string TokLocked = "$vg_l60window_locked";
        internal const string TokMapTitle = "$vg_l60window_map_title";
        internal const string TokPinMissing = "$vg_l60window_pin_missing";
        internal const string TokHeadAbout = "$vg_l60window_head_about";
        internal const string TokHeadRov = "$vg_l60window_head_rov";
        internal const string TokHeadPowers = "$vg_l60window_head_powers";
        internal const string TokHeadWeak = "$vg_l60window_head_weak";
        internal const string TokHeadRules = "$vg_l60window_head_rules";
        internal const string TokHeadEmbrace = "$vg_l60window_head_embrace";
        internal const string TokRovMissing = "$vg_l60window_rov_missing";
        internal const string TokNoPowers = "$vg_l60window_no_powers";
        internal const string TokNoWeak = "$vg_l60window_no_weak";
        internal const string TokNoRules = "$vg_l60window_no_rules";
        internal const string TokMapWait = "$vg_l60window_map_wait";

        /// <summary>
        /// The map texture is MapSize by MapSize pixels: 128 × 128 = 16384 pixels.
        /// </summary>
        private const int MapSize = 128;
        /// <summary>
        /// At 8 rows per frame, the 128 rows take 16 frames. Each frame makes 8 × 128 = 1024 pairs
        /// of biome and height lookups.
        /// </summary>
        private const int MapRowsPerFrame = 8;

        /// <summary>
        /// The client-side choice state: the offer, the open flag, the version, the waiting flag
        /// and the status. The window only reads it, and it outlives each built window.
        /// </summary>
        internal static readonly ChoiceClient60 State = new ChoiceClient60();

        /// <summary>
        /// The window's top object; null means no window is built. IsOpen and HoldsEscape test this
        /// field.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Set only when BlockInput(true) succeeded, so Destroy releases only the input block this
        /// window took.
        /// </summary>
        private static bool _blocked;
        private static List<RaceCard60> _cards;
        private static ChoiceNav60 _nav;
        private static Text _body;
        private static Text _status;
        private static Button _start;
        private static ScrollRect _scroll;
        private static Texture2D _map;
        /// <summary>
        /// The next texture row to paint; once it reaches MapSize, DrawMapRows does nothing.
        /// </summary>
        private static int _mapRow;
        /// <summary>
        /// The value ChoiceMap60 uses to convert between world and map coordinates. Painting and
        /// pin placement both use it, so the pins line up with the painted terrain.
        /// </summary>
        private static float _mapHalf;
        /// <summary>
        /// The "map loading" label, hidden once the last row is painted.
        /// </summary>
        private static Text _mapWait;

        /// <summary>
        /// The State.Version the current UI was built from; -1 means none, so the next open always
        /// builds.
        /// </summary>
        private static int _builtVersion = -1;
        /// <summary>
        /// The frame in which the window was last destroyed, read by HoldsEscape.
        /// </summary>
        private static int _closedFrame = -1;

        /// <summary>
        /// One button and one frame per card that got a layout row, indexed by that row.
        /// </summary>
        private static readonly List<Button> CardButtons = new List<Button>();
        private static readonly List<Image> CardFrames = new List<Image>();
        /// <summary>
        /// One entry per card, null for cards without a placed pin, so index i always matches
        /// _cards[i] in Refresh.
        /// </summary>
        private static readonly List<Image> PinDots = new List<Image>();
        private static readonly List<Text> PinLabels = new List<Text>();

        /// <summary>
        /// Reports whether the window's UI is built, not whether State is open. The two differ in
        /// the frames before Build succeeds.
        /// </summary>
        internal static bool IsOpen => _root != null;

        /// <summary>
        /// True while the window is open, and also for the frame in which it was closed.
        /// </summary>
        internal static bool HoldsEscape => _root != null || Time.frameCount == _closedFrame;

        /// <summary>The patches this window needs; the plugin registers them.</summary>
        internal static Type[] Patches => new[] { typeof(ChoiceMenuPatch60), typeof(ChoiceCursorPatch60) };

        /// <summary>
        /// Registers the two server-to-client messages: the offer that opens the window and the
        /// answer to a choice.
        /// </summary>
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_Spawn60_Open", OnOpen);
            VgNet.Client(rpc, "VG_Spawn60_Result", OnResult);
        }

        /// <summary>
        /// Builds no UI itself. ClientUpdate builds the window on a later frame from what
        /// State.OnOpen stored.
        /// </summary>
        private static void OnOpen(long sender, ZPackage pkg)
        {
            var text = pkg.ReadString();
            // A false return from State.OnOpen means the text was not accepted as an offer; the
            // window state is left as it was and the picker is not told.
            if (!State.OnOpen(text))
            {
                Plugin.Log.LogWarning("Choice window: the server's offer could not be read: \"" + text + "\"");
                return;
            }
            Plugin.Log.LogInfo("Choice window: offer " + text);

            // Hand the offer on to the race picker as well.
            try
            {
                RovPicker81Game.FromWindowOffer(text);
            }
            catch
            {
                // A failure here must not keep the window from opening.
            }
        }

        /// <summary>
        /// On a true return the choice was taken and the UI is torn down. Otherwise the result text
        /// is resolved for the log and Refresh shows State's new status.
        /// </summary>
        private static void OnResult(long sender, ZPackage pkg)
        {
            var result = pkg.ReadString();
            if (State.OnResult(result))
            {
                Plugin.Log.LogInfo("Choice window: the server took the choice.");
                Destroy();
                return;
            }
            Plugin.Log.LogInfo("Choice window: refused: " + VgText.Resolve(result));
            Refresh();
        }

        /// <summary>
        /// Reached from the start button and from a confirming key. It sends nothing when there are
        /// no cards, no focus, a focus that cannot be confirmed, or a refusal from State.TryChoose.
        /// </summary>
        private static void Choose()
        {
            if (_cards == null || _nav == null || _nav.Selected < 0)
            {
                return;
            }
            // A locked card is never confirmed, whatever the navigation says.
            if (!_nav.CanConfirmSelected || _cards[_nav.Selected].Locked)
            {
                return;
            }

            // TryChoose returns the payload to send, or null when State will not send a choice
            // now.
            var choice = State.TryChoose(_cards[_nav.Selected].RaceId);
            if (choice == null)
            {
                return;
            }

            VgNet.ToServer("VG_Spawn60_Choose", VgNet.Pkg(choice));
            // Repaints so the start button and status follow State after the request, for example
            // disabling the button while State.Waiting is set.
            Refresh();
        }

        /// <summary>Runs every frame on the client.</summary>
        internal static void ClientUpdate(Player p)
        {
            // Destroying here closes the window on any frame where State stops being open,
            // including after a rebuild.
            if (!State.Open)
            {
                if (_root != null)
                {
                    Destroy();
                }
                return;
            }

            // A changed State.Version triggers a full rebuild, for example a new offer arriving
            // while the window is already shown.
            if (_root == null || _builtVersion != State.Version)
            {
                // The GUI manager or front canvas may not exist yet. _builtVersion stays
                // unchanged, so the build is retried next frame.
                if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
                {
                    return;
                }
                // Destroying first frees the old root, map texture and input block before Build
                // creates new ones, so each is held only once.
                Destroy();
                Build();
                _builtVersion = State.Version;
            }

            // The map is painted a few rows per frame.
            DrawMapRows();

            // Keys runs only after a successful build, so _nav is set when it is used.
            Keys();
        }

        /// <summary>
        /// The parsed key codes, built once on first use and kept for the rest of the session.
        /// </summary>
        private static KeyCode[] _keys;

        private static void Keys()
        {
            // Each name in ChoiceKeys60.Names is parsed to a Unity KeyCode, and index i here
            // matches index i there.
            if (_keys == null)
            {
                _keys = new KeyCode[ChoiceKeys60.Names.Length];
                for (var i = 0; i < _keys.Length; i++)
                {
                    try
                    {
                        _keys[i] = (KeyCode)Enum.Parse(typeof(KeyCode), ChoiceKeys60.Names[i]);
                    }
                    catch
                    {
                        // A name that is not a KeyCode becomes None, and the loop below skips it.
                        _keys[i] = KeyCode.None;
                    }
                }
            }

            // Either shift key counts; the name and the shift state together pick the key passed
            // to the navigation.
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            for (var i = 0; i < _keys.Length; i++)
            {
                if (_keys[i] != KeyCode.None && Input.GetKeyDown(_keys[i]))
                {
                    var key = ChoiceKeys60.Of(ChoiceKeys60.Names[i], shift);
                    // A true return from _nav.Apply means the key confirms the focus. Choose runs,
                    // and the method returns so no further key is handled this frame.
                    if (_nav.Apply(key))
                    {
                        Choose();
                        return;
                    }
                    // Otherwise the key may have moved the focus, so the focus, pins and
                    // description are repainted. The loop continues, so several keys pressed in
                    // one frame are each applied in Names order.
                    Refresh();
                }
            }
        }

        /// <summary>Clears everything for a new game: a window left open is destroyed with it.</summary>
        internal static void Reset()
        {
            // The UI is destroyed before State is closed, so no frame sees a built window for a
            // closed state.
            Destroy();
            State.Close();
            RovRaceReader60.Reset();
            // Forces a rebuild on the next open even if State.Version comes back with the same
            // number.
            _builtVersion = -1;
        }

        /// <summary>
        /// Each step checks its own state, so calling this with no window built is harmless. _cards
        /// and _nav are kept, but Refresh returns early once _root is null.
        /// </summary>
        private static void Destroy()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                // Recording the frame keeps HoldsEscape true for the rest of this frame.
                _closedFrame = Time.frameCount;
            }
            if (_map != null)
            {
                UnityEngine.Object.Destroy(_map);
                _map = null;
            }
            // Any exception from releasing the block is ignored, and the flag is cleared in every
            // case so it is never released twice.
            if (_blocked)
            {
                try
                {
                    GUIManager.BlockInput(false);
                }
                catch
                {
                }
                _blocked = false;
            }

            // The lists are rebuilt by Build, so they must be emptied here or indices would no
            // longer match _cards.
            CardButtons.Clear();
            CardFrames.Clear();
            PinDots.Clear();
            PinLabels.Clear();
            _mapWait = null;
            _status = null;
            _body = null;
            _start = null;
            _scroll = null;
        }

        /// <summary>The rule settings the race cards are built from.</summary>
        private static RaceRuleSettings60 Settings()
        {
            // A missing config entry gives the defaults: an XP factor of 2 and vampire race powers
            // on.
            return new RaceRuleSettings60
            {
                HumanXpFactor = VgConfig37R.HumanXpFactor != null ? VgConfig37R.HumanXpFactor.Value : 2f,
                VampireRacePowers = VgConfig37R.VampireRaceRules == null || VgConfig37R.VampireRaceRules.Value,
                HumanStandingFactor = VgConfig37R.StandingFactorNow,
                SettlementStanding = SettlementStandingOn62()
            };
        }

        /// <summary>
        /// Whether the race cards should mention settlement standing: only when the
        /// settlements module is active and reputation is enabled.
        /// </summary>
        private static bool SettlementStandingOn62()
        {
            try
            {
                return SettlementsModule43.Active
                       && ModConfig.ReputationEnabled != null
                       && ModConfig.ReputationEnabled.Value;
            }
            catch
            {
                // If the settings cannot be read, the cards still mention it.
                return true;
            }
        }

        /// <summary>
        /// Runs only when the GUI manager and the front canvas exist. It ends with Refresh, so the
        /// first frame already shows the preferred card focused.
        /// </summary>
        private static void Build()
        {
            var gui = GUIManager.Instance;
            var offer = State.Offer;

            // RovRaceReader60.Read is passed as a function for RaceCards60 to call while building
            // the cards.
            _cards = RaceCards60.Build(offer, RovRaceReader60.Read, Settings());
            var enabled = new List<bool>();
            var selectable = new List<bool>();
            foreach (var c in _cards)
            {
                // Every card can be focused; only unlocked, selectable ones can be chosen.
                enabled.Add(true);
                selectable.Add(c.Selectable && !c.Locked);
            }

            // The two lists line up with _cards. The third argument is the card focused first.
            _nav = new ChoiceNav60(enabled, selectable, RaceCards60.Preferred(_cards, offer));

            // The full-screen backdrop at 0.82 alpha dims the game. As an Image it also takes
            // pointer clicks meant for what lies behind it.
            _root = new GameObject("VG_ChoiceWindow60", typeof(RectTransform), typeof(Image));
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            Fill(_root, 0f, 0f, 1f, 1f);
            _root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.82f);

            // The 400 × 300 size and centred anchors are replaced straight away by Fill, which
            // stretches the panel to 2–98% of the width and 3–97% of the height.
            var panel = gui.CreateWoodpanel(
                _root.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                400f, 300f, false);
            Fill(panel, 0.02f, 0.03f, 0.98f, 0.97f);

            var t = panel.transform;

            Label(t, VgText.L(TokTitle), 0.02f, 0.91f, 0.98f, 0.985f, 36, gui.ValheimOrange, TextAnchor.MiddleCenter);

            // In "ashes" mode the subtitle depends on whether the offer only allows keeping the
            // current race; any other mode, or no offer, shows the first-choice subtitle.
            var sub = offer != null && offer.Mode == "ashes"
                ? (ChoiceLayout61.AshesKeepOnly(offer) ? TokSubAshes : "$vg_l61window_sub_ashes_pick")
                : TokSubFirst;
            Label(t, VgText.L(sub), 0.02f, 0.86f, 0.98f, 0.91f, 21, gui.ValheimBeige, TextAnchor.MiddleCenter);

            // Returns top and bottom anchors in pairs, so card r uses rows[2r] and rows[2r+1]. The
            // loop stops at whichever runs out first, cards or pairs.
            var rows = ChoiceLayout61.CardRows(_cards.Count, 0.84f, 0.14f, 0.015f);
            for (var row = 0; row < _cards.Count && row * 2 + 1 < rows.Length; row++)
            {
                var card = _cards[row];
                var top = rows[row * 2];
                var bottom = rows[row * 2 + 1];

                // An orange frame behind the card's button; Refresh shows it only on the
                // focused card.
                var frame = new GameObject("VG_CardFrame60_" + card.RaceId, typeof(RectTransform), typeof(Image));
                frame.transform.SetParent(t, false);
                // The frame spans 0.025–0.255 across against the button's 0.03–0.25, plus 0.006
                // above and below. That leaves a thin orange border around the button.
                Fill(frame, 0.025f, top - 0.006f, 0.255f, bottom + 0.006f);
                var outline = frame.GetComponent<Image>();
                outline.color = gui.ValheimOrange;
                CardFrames.Add(outline);

                // Created after its frame, so it is drawn on top of it and only the border shows.
                var btn = gui.CreateButton(string.Empty, t,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 100f, 40f);
                Fill(btn, 0.03f, top, 0.25f, bottom);

                var button = btn.GetComponent<Button>();
                // Turning off Unity's automatic navigation leaves focus moves to _nav and the keys
                // above.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                // Copies the loop variable so each listener keeps its own row.
                var index = row;
                button.onClick.AddListener(() => { if (_nav.Select(index)) { Refresh(); } });

                var label = btn.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.supportRichText = true;
                    label.fontSize = 26;
                    label.alignment = TextAnchor.MiddleCenter;
                    var head = card.Number + ".  " + VgText.L(card.NameToken);
                    // A locked card shows the locked heading on its second line instead of its
                    // clan.
                    var line = card.Locked ? VgText.L("$vg_l61window_locked_head") : card.Clan;
                    label.text = head + "\n<color=#e0d0b0>" + line + "</color>";
                    Fit(label, 26);
                }

                if (card.Locked)
                {
                    Padlock(btn.transform, gui.ValheimBeige);
                }

                CardButtons.Add(button);
            }

            // The map column spans 0.27–0.62 of the panel width, between the cards and the
            // description.
            Label(t, VgText.L(TokMapTitle), 0.27f, 0.80f, 0.62f, 0.84f, 22, gui.ValheimOrange, TextAnchor.MiddleCenter);

            var map = new GameObject("VG_ChoiceMap60", typeof(RectTransform));
            map.transform.SetParent(t, false);
            Fill(map, 0.27f, 0.14f, 0.62f, 0.795f);

            // The fitter keeps the image square inside its area, so the u and v fractions of the
            // texture and of the pins line up.
            var image = new GameObject("VG_ChoiceMapImage60", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            image.transform.SetParent(map.transform, false);
            Fill(image, 0f, 0f, 1f, 1f);
            var fitter = image.GetComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = 1f;

            var towns = new List<Spawn60TownPin>();
            if (offer != null)
            {
                towns.AddRange(offer.Towns);
            }
            // Computed from the offered towns, or from an empty list when there is no offer.
            _mapHalf = ChoiceMap60.HalfSize(towns);

            // Bilinear filtering smooths the 128-pixel texture when it is stretched. Clamp stops
            // the edges from blending with the opposite side.
            _map = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false);
            _map.filterMode = FilterMode.Bilinear;
            _map.wrapMode = TextureWrapMode.Clamp;
            // A dark backdrop until the rows are painted.
            var pixels = new Color32[MapSize * MapSize];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(30, 28, 24, 255);
            }
            _map.SetPixels32(pixels);
            _map.Apply();

            // Restarts painting from the bottom row for the new texture.
            _mapRow = 0;
            image.GetComponent<RawImage>().texture = _map;

            // Shown until the last row of the map has been painted.
            _mapWait = Label(image.transform, VgText.L(TokMapWait),
                0f, 0.45f, 1f, 0.55f, 20, gui.ValheimBeige, TextAnchor.MiddleCenter);

            // The start marker, drawn before the town pins so they sit above it.
            Dot(image.transform, 0.5f, 0.5f, 10f, new Color(1f, 1f, 1f, 0.9f), "VG_ChoiceStart60");

            foreach (var card in _cards)
            {
                // Every card adds exactly one entry to each list, null when its pin is not placed,
                // so the lists stay aligned with _cards.
                if (card.Pin == null || !card.Pin.Placed)
                {
                    PinDots.Add(null);
                    PinLabels.Add(null);
                    continue;
                }

                float u, v;
                // Converts the pin's world X and Z to 0–1 fractions of the map image.
                ChoiceMap60.ToUv(card.Pin.X, card.Pin.Z, _mapHalf, out u, out v);

                // The size 18 lasts only until Refresh, which sets 28 or 16.
                var marker = Dot(image.transform, u, v, 18f, gui.ValheimBeige, "VG_ChoicePin60_" + card.Town);
                var button = marker.gameObject.AddComponent<Button>();
                button.navigation = new Navigation { mode = Navigation.Mode.None };
                button.targetGraphic = marker;
                // The pin selects by card.Index, while the card button selects by its row.
                var index = card.Index;
                button.onClick.AddListener(() => { if (_nav.Select(index)) { Refresh(); } });
                PinDots.Add(marker);

                // Built without best-fit, so Refresh's font sizes of 24 and 18 take effect instead
                // of being resized.
                var pin = Label(image.transform, card.Clan, 0f, 0f, 0f, 0f, 20, gui.ValheimBeige, TextAnchor.MiddleLeft, false);
                var rt = pin.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(u, v);
                rt.pivot = new Vector2(0f, 0.5f);
                // The label's left edge sits 16 pixels right of the pin's point, so the text
                // starts beside the dot.
                rt.anchoredPosition = new Vector2(16f, 0f);
                rt.sizeDelta = new Vector2(180f, 30f);
                PinLabels.Add(pin);
            }

            // A scroll view for the description of the focused race, built with the
            // engine's default controls.
            var scrollObject = DefaultControls.CreateScrollView(new DefaultControls.Resources());
            scrollObject.name = "VG_ChoiceText60";
            scrollObject.transform.SetParent(t, false);
            Fill(scrollObject, 0.64f, 0.14f, 0.975f, 0.84f);
            var scrollBack = scrollObject.GetComponent<Image>();
            if (scrollBack != null)
            {
                scrollBack.color = new Color(0f, 0f, 0f, 0.35f);
            }

            // Only vertical scrolling is kept; the horizontal scrollbar object is destroyed and
            // its reference cleared.
            _scroll = scrollObject.GetComponent<ScrollRect>();
            _scroll.horizontal = false;
            _scroll.scrollSensitivity = 30f;
            if (_scroll.horizontalScrollbar != null)
            {
                UnityEngine.Object.Destroy(_scroll.horizontalScrollbar.gameObject);
                _scroll.horizontalScrollbar = null;
            }

            // The content is anchored to the top and grows downwards with the text.
            var content = _scroll.content;
            // With the pivot at the top, the height Refresh sets grows the content downward.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);

            // The body is a child of the scroll content, so scrolling moves it.
            var bodyObject = gui.CreateText(string.Empty, content,
                new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero,
                gui.AveriaSerifBold, 19, gui.ValheimBeige, true, Color.black, 0f, 0f, false);
            _body = bodyObject.GetComponent<Text>();
            var bodyRt = _body.rectTransform;
            bodyRt.anchorMin = new Vector2(0f, 1f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            bodyRt.pivot = new Vector2(0.5f, 1f);
            // Indented from the left edge and kept clear of the scroll bar on the right.
            bodyRt.offsetMin = new Vector2(14f, 0f);
            bodyRt.offsetMax = new Vector2(-24f, 0f);
            // Shifts the text 5 pixels left and 8 down inside the content.
            bodyRt.anchoredPosition = new Vector2(-5f, -8f);
            _body.alignment = TextAnchor.UpperLeft;
            _body.supportRichText = true;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            _body.verticalOverflow = VerticalWrapMode.Overflow;
            // The fitter sizes the text to its preferred height; Refresh then sizes the content to
            // match.
            bodyObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Starts empty; Refresh fills it from State.Status.
            _status = Label(t, string.Empty, 0.03f, 0.075f, 0.74f, 0.125f, 20, gui.ValheimYellow, TextAnchor.MiddleLeft);

            Label(t, VgText.L(TokHint), 0.03f, 0.025f, 0.74f, 0.075f, 18, gui.ValheimBeige, TextAnchor.MiddleLeft);

            var startObject = gui.CreateButton(VgText.L(TokStart), t,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 200f, 50f);
            Fill(startObject, 0.76f, 0.03f, 0.97f, 0.115f);

            _start = startObject.GetComponent<Button>();
            _start.navigation = new Navigation { mode = Navigation.Mode.None };
            // The start button and a confirming key both go through Choose, so both apply the same
            // checks.
            _start.onClick.AddListener(Choose);

            var startLabel = startObject.GetComponentInChildren<Text>();
            if (startLabel != null)
            {
                Fit(startLabel, 26);
            }

            // Game input is blocked while the window is open.
            if (!_blocked)
            {
                // Skipped if this window already holds the block.
                try
                {
                    GUIManager.BlockInput(true);
                    // Set only after a successful call, so a failed block is never released later.
                    _blocked = true;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Choice window: input not blocked: " + e.Message);
                }
            }

            Refresh();
        }

        /// <summary>
        /// Cheap to call repeatedly. It rewrites every focus-dependent part from _nav.Selected and
        /// State, so it can follow any change.
        /// </summary>
        private static void Refresh()
        {
            // Returns early when no window is built. This covers results or keys arriving after
            // Destroy.
            if (_root == null || _cards == null || _nav == null)
            {
                return;
            }
            var gui = GUIManager.Instance;
            var cur = _nav.Selected;

            // The frames are indexed by row, so only the frame at the focused index is shown.
            for (var i = 0; i < CardFrames.Count; i++)
            {
                if (CardFrames[i] != null) CardFrames[i].enabled = i == cur;
            }

            // The focused town is marked on the map by colour, by size and by its name.
            for (var i = 0; i < PinDots.Count && i < _cards.Count; i++)
            {
                var dot = PinDots[i];
                if (dot == null)
                {
                    continue;
                }
                var focused = i == cur;
                // Focused pins are orange. Unfocused pins are beige when their card is selectable
                // and grey otherwise.
                var color = focused ? gui.ValheimOrange : (_cards[i].Selectable ? gui.ValheimBeige : new Color(0.55f, 0.55f, 0.55f, 1f));
                dot.color = color;
                // Focused pins grow to 28 × 28 and others shrink to 16 × 16. Because pins are
                // centred on their point, they grow in place.
                dot.rectTransform.sizeDelta = focused ? new Vector2(28f, 28f) : new Vector2(16f, 16f);
                if (PinLabels[i] != null)
                {
                    PinLabels[i].color = color;
                    PinLabels[i].fontSize = focused ? 24 : 18;
                }
            }

            // A focus of -1 or past the end gives an empty description.
            var body = cur >= 0 && cur < _cards.Count ? Body(_cards[cur]) : string.Empty;

            // The font size is chosen from the length of the text.
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            _body.verticalOverflow = VerticalWrapMode.Overflow;
            // WindowText73.BodySize picks the font size from the body text.
            _body.fontSize = WindowText73.BodySize(body);
            _body.text = body;

            // Rebuild the layout now so the scroll content is sized to the new text.
            Canvas.ForceUpdateCanvases();
            // Without this rebuild, preferredHeight would still describe the previous text and the
            // scroll range would be wrong.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_body.rectTransform);
            var viewport = _scroll != null ? _scroll.content : null;
            if (viewport != null)
            {
                // The content height becomes the text's preferred height plus 20, for example 600
                // → 620, which sets how far the view can scroll.
                viewport.sizeDelta = new Vector2(viewport.sizeDelta.x, _body.preferredHeight + 20f);
            }

            // An empty or null status clears the line; anything else is resolved through VgText.
            _status.text = string.IsNullOrEmpty(State.Status) ? string.Empty : VgText.Resolve(State.Status);

            if (_start != null)
            {
                // Start is clickable only when the focus can be confirmed and no answer is
                // pending.
                _start.interactable = _nav.CanConfirmSelected && !State.Waiting;
            }
        }

        /// <summary>A section heading in the description.</summary>
        private static string Head(string token)
        {
            // The leading line break gives each heading a blank line above it.
            return "\n<color=#ffcb57><size=22>" + VgText.L(token) + "</size></color>\n";
        }

        /// <summary>
        /// Assembles rich text in a fixed order: name and clan line, pin note, lock note, about,
        /// race powers and weaknesses, rules, and embrace.
        /// </summary>
        private static string Body(RaceCard60 c)
        {
            var s = new StringBuilder();

            // The name is drawn large and orange above the clan line.
            s.Append("<size=30><color=#ff9c2e>").Append(VgText.L(c.NameToken)).Append("</color></size>\n");
            s.Append(VgText.Resolve(c.ClanLine)).Append('\n');

            // Cards whose town pin is missing or not placed say so here as well as having no pin
            // on the map.
            if (c.Pin == null || !c.Pin.Placed)
            {
                s.Append("<color=#ffcb57>").Append(VgText.L(TokPinMissing)).Append("</color>\n");
            }

            // A locked card shows its lock reason. An unlocked card in a keep-only ashes offer
            // shows the generic locked note instead.
            if (c.Locked)
            {
                s.Append(Head("$vg_l61window_locked_head"))
                    .Append("<color=#ffcb57>").Append(VgText.Resolve(c.LockText)).Append("</color>\n");
            }
            else if (ChoiceLayout61.AshesKeepOnly(State.Offer))
            {
                s.Append("<color=#a0a0a0>").Append(VgText.L(TokLocked)).Append("</color>\n");
            }

            s.Append(Head(TokHeadAbout)).Append(VgText.L(c.BackgroundToken)).Append('\n');
            s.Append(VgText.L(c.TownLookToken)).Append('\n');

            // When the race data was not read, only its heading and the missing-data line appear,
            // and the powers and weaknesses sections are left out.
            if (c.Rov == null || !c.Rov.Read)
            {
                s.Append(Head(TokHeadRov)).Append(VgText.L(TokRovMissing)).Append('\n');
            }
            else
            {
                if (!string.IsNullOrEmpty(c.Rov.About))
                {
                    s.Append(Head(TokHeadRov)).Append(VgText.Resolve(c.Rov.About)).Append('\n');
                }

                s.Append(Head(TokHeadPowers));
                // An empty list gets a placeholder line, and the loop below then adds nothing.
                if (c.Rov.Powers.Count == 0)
                {
                    s.Append(VgText.L(TokNoPowers)).Append('\n');
                }
                foreach (var line in c.Rov.Powers)
                {
                    s.Append("• ").Append(VgText.Resolve(line)).Append('\n');
                }

                s.Append(Head(TokHeadWeak));
                if (c.Rov.Weaknesses.Count == 0)
                {
                    s.Append(VgText.L(TokNoWeak)).Append('\n');
                }
                foreach (var line in c.Rov.Weaknesses)
                {
                    s.Append("• ").Append(VgText.Resolve(line)).Append('\n');
                }
            }

            // The rules section appears for every card, with a placeholder when there are no
            // rules.
            s.Append(Head(TokHeadRules));
            if (c.Rules.Count == 0)
            {
                s.Append(VgText.L(TokNoRules)).Append('\n');
            }
            foreach (var line in c.Rules)
            {
                s.Append("• ").Append(VgText.Resolve(line)).Append('\n');
            }

            s.Append(Head(TokHeadEmbrace)).Append(VgText.L(c.EmbraceToken)).Append('\n');

            return s.ToString();
        }

        /// <summary>
        /// Paints a few rows of the map each frame from the world generator's biomes and
        /// heights, coloured like the minimap where it is available.
        /// </summary>
        private static void DrawMapRows()
        {
            // Returns once the last row is painted or the texture is gone, so calling it every
            // frame costs nothing after the map is done.
            if (_map == null || _mapRow >= MapSize)
            {
                return;
            }
            // Without a world generator this frame paints nothing and _mapRow does not move, so
            // painting resumes when it exists.
            var wg = WorldGenerator.instance;
            if (wg == null)
            {
                return;
            }

            // Falls back to a water level of 30 when there is no zone system.
            var water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var mm = Minimap.instance;
            // Paints at most MapRowsPerFrame rows, and fewer on the last batch if MapSize were not
            // a multiple of it.
            var end = Math.Min(MapSize, _mapRow + MapRowsPerFrame);

            for (var row = _mapRow; row < end; row++)
            {
                for (var col = 0; col < MapSize; col++)
                {
                    float x, z;
                    // Samples the world at each pixel's centre: column 0 gives u = 0.5/128 ≈
                    // 0.004, and column 127 gives ≈ 0.996.
                    ChoiceMap60.ToWorld((col + 0.5f) / MapSize, (row + 0.5f) / MapSize, _mapHalf, out x, out z);

                    Color colour;
                    // Any failure to read the world leaves a grey pixel.
                    try
                    {
                        // Only the generator is read here, so the map shows generated terrain.
                        Heightmap.Biome biome = wg.GetBiome(x, z);
                        var height = wg.GetHeight(x, z);

                        colour = BiomeColour(mm, biome);
                        if (height < water)
                        {
                            // Deeper water is drawn darker.
                            var depth = Mathf.Clamp01((water - height) / 25f);
                            colour = Color.Lerp(new Color(0.30f, 0.50f, 0.65f), new Color(0.10f, 0.22f, 0.40f), depth);
                        }
                        else
                        {
                            // Higher land is drawn a little lighter.
                            colour *= Mathf.Lerp(0.85f, 1.10f, Mathf.Clamp01((height - water) / 80f));
                        }
                        colour.a = 1f;
                    }
                    catch
                    {
                        // A failed read yields a mid grey, and the row still advances.
                        colour = new Color(0.30f, 0.30f, 0.30f, 1f);
                    }

                    // Unity's texture rows run from the bottom.
                    _map.SetPixel(col, row, colour);
                }
            }

            // The texture is uploaded once per batch, not once per pixel.
            _mapRow = end;
            _map.Apply();

            // Hides the waiting label when the final batch completes.
            if (_mapRow >= MapSize && _mapWait != null)
            {
                _mapWait.gameObject.SetActive(false);
            }
        }

        /// <summary>The minimap's own colour for a biome, or a plain stand-in where it is not available.</summary>
        private static Color BiomeColour(Minimap mm, Heightmap.Biome biome)
        {
            // The minimap colour is used when a minimap exists and the call does not throw.
            // Otherwise the colour comes from ChoiceMap60 by biome name.
            if (mm != null)
            {
                try
                {
                    return mm.GetPixelColor(biome);
                }
                catch
                {
                }
            }
            // The returned array holds red, green and blue at indices 0–2; alpha is forced to 1.
            var c = ChoiceMap60.BiomeColour(biome.ToString());
            return new Color(c[0], c[1], c[2], 1f);
        }

        // ----- helpers ------------------------------------------------------------

        /// <summary>A padlock drawn from plain bars on a locked card.</summary>
        private static void Padlock(Transform card, Color color)
        {
            // A 30 × 38 box pinned to the middle of the card's left edge, 14 pixels in, so it sits
            // beside the centred text.
            var lock_ = new GameObject("VG_ChoicePadlock61", typeof(RectTransform));
            lock_.transform.SetParent(card, false);
            var rt = lock_.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(14f, 0f);
            rt.sizeDelta = new Vector2(30f, 38f);

            // The shackle: two sides and a top.
            Bar(lock_.transform, 0.2f, 0.5f, 0.32f, 0.95f, color);
            Bar(lock_.transform, 0.68f, 0.5f, 0.8f, 0.95f, color);
            Bar(lock_.transform, 0.2f, 0.85f, 0.8f, 0.97f, color);

            // The body, then its keyhole.
            Bar(lock_.transform, 0f, 0f, 1f, 0.55f, color);
            // Added after the body, so the dark keyhole is drawn over it.
            Bar(lock_.transform, 0.42f, 0.14f, 0.58f, 0.38f, new Color(0.12f, 0.09f, 0.06f, 1f));
        }

        /// <summary>One part of the <see cref="Padlock"/>.</summary>
        private static void Bar(Transform parent, float x0, float y0, float x1, float y1, Color color)
        {
            // Each part stretches over the given fraction of the padlock box through Fill.
            var go = new GameObject("VG_ChoicePadlockPart61", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Fill(go, x0, y0, x1, y1);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Parts ignore pointer hits, so clicks on the padlock still reach the card button.
            image.raycastTarget = false;
        }

        /// <summary>
        /// Stretches the object over the given fractions of its parent. With zero offsets, the
        /// parent's size alone sets its size.
        /// </summary>
        private static void Fill(GameObject go, float x0, float y0, float x1, float y1)
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Zero offsets make the rect exactly match the anchor box.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Creates wrapping rich text placed by fractions of the parent. Best-fit is on unless fit
        /// is false, as for pin labels whose size Refresh changes.
        /// </summary>
        private static Text Label(Transform parent, string text, float x0, float y0, float x1, float y1, int size, Color color, TextAnchor anchor, bool fit = true)
        {
            var gui = GUIManager.Instance;
            // The 100 × 30 size passed here is replaced by Fill straight after.
            var go = gui.CreateText(text, parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                gui.AveriaSerifBold, size, color, true, Color.black, 100f, 30f, false);
            Fill(go, x0, y0, x1, y1);
            var t = go.GetComponent<Text>();
            t.alignment = anchor;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // With fit, the text shrinks to fit its box and is truncated vertically, instead of
            // the overflow set just above.
            if (fit)
            {
                Fit(t, size);
            }
            return t;
        }

        /// <summary>
        /// Turns on best-fit between a minimum and size. A null text is ignored.
        /// </summary>
        private static void Fit(Text txt, int size)
        {
            if (txt == null)
            {
                return;
            }
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            txt.verticalOverflow = VerticalWrapMode.Truncate;
            txt.resizeTextForBestFit = true;
            // The minimum is 12 unless size is smaller. A size of 26 fits between 12 and 26, while
            // a size of 10 stays fixed at 10.
            txt.resizeTextMinSize = Math.Min(12, size);
            txt.resizeTextMaxSize = size;
            txt.fontSize = size;
        }

        /// <summary>
        /// Places a square image centred on the point (u, v) of its parent. Refresh can resize it
        /// without moving its centre.
        /// </summary>
        private static Image Dot(Transform parent, float u, float v, float size, Color color, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            // Anchoring both corners to one point with zero position keeps the dot on that
            // fraction of the map whatever the map's pixel size.
            rt.anchorMin = rt.anchorMax = new Vector2(u, v);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(size, size);

            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }
    }
}
