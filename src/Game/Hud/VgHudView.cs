/*
 * Builds and drives a vampire-only overlay inside the game's HUD root. It has a row of ability
 * runes, a status panel with generation, blood and four resistance readouts, a row of timed status
 * runes, and a compass strip with markers. Ensure makes one view per game Hud object on a
 * full-screen rect whose HudGroup starts at alpha zero, and Build creates every widget once. Each
 * LateUpdate runs Tick, which checks the config toggle and vampire state, wakes the shared HudFade
 * on damage, attacks, ability changes and hazards, updates each enabled part, then sets the group
 * alpha. Text is reassigned only when a packed cache key changes, and compass markers are pooled
 * and reused from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZaltaVel.Game.ClanPaths;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hud
{
    // The game's ordinary HUD, not an Imgui window.
    internal sealed class VgHudView : MonoBehaviour
    {
        /// <summary>
        /// The live view. Ensure sets it after building, and OnDestroy clears it only if it still
        /// points at the component being destroyed.
        /// </summary>
        internal static VgHudView Instance;

        /// <summary>
        /// The game Hud this view was built under. Ensure compares it with Hud.instance to tell
        /// when the HUD was recreated and the view must be rebuilt.
        /// </summary>
        private global::Hud _hud;
        private RectTransform _root;
        /// <summary>
        /// Controls the alpha of the whole overlay. Tick writes zero while hidden and the fade
        /// value otherwise.
        /// </summary>
        private HudGroup _group;

        // Ability runes.
        private RectTransform _runesRt;
        /// <summary>
        /// One rune per ability, added to _runes in this order, which is also their left-to-right
        /// order on screen.
        /// </summary>
        private Rune _rDash, _rRage, _rInvis, _rBat, _rOrb, _rSense, _rMist;
        /// <summary>
        /// Largest orb swarm count seen since the mode last changed, used as the orb's active
        /// total. A count falling 5, 4, 3 keeps the total at 5, so the rune reads 3 of 5.
        /// </summary>
        private float _orbTotal;
        /// <summary>
        /// Time after which key labels, missing icons, and each ability's required level and
        /// cooldown are read again. It is pushed two seconds ahead at each refresh.
        /// </summary>
        private float _nextKeys;
        /// <summary>
        /// Rising-edge detection for blood rage. The start time is recorded when rage goes from
        /// inactive to active, and -1 means no start has been seen, so no active timer is shown.
        /// </summary>
        private bool _lastRageActive;
        private float _rageStart = -1f;
        /// <summary>
        /// Previous orb mode. A change resets _orbTotal to the current count.
        /// </summary>
        private string _lastOrbMode = "None";

        // The status panel and the two readouts.
        private RectTransform _frameRt;
        private TMP_Text _genText;
        private TMP_Text _bloodText;
        private Image _bloodFill;
        /// <summary>
        /// Icon and number for each resistance, indexed the same as ResNames.
        /// </summary>
        private readonly Image[] _resIcon = new Image[4];
        private readonly TMP_Text[] _resText = new TMP_Text[4];
        /// <summary>
        /// Cache keys start at the minimum value, so the first update always writes text.
        /// </summary>
        private int _shownGen = int.MinValue;
        /// <summary>
        /// Packs rounded blood into the upper 32 bits and capacity plus one into the lower bits, or
        /// holds -1 when blood is unknown.
        /// </summary>
        private long _shownBlood = long.MinValue;
        /// <summary>
        /// Per resistance: the rounded value shifted left one bit, with the low bit set while the
        /// icon is missing.
        /// </summary>
        private readonly long[] _shownRes = { long.MinValue, long.MinValue, long.MinValue, long.MinValue };

        // The status runes.
        private RectTransform _statusRt;
        /// <summary>
        /// Starts at -1 so the first UpdateStatus recomputes the label from the real bond count.
        /// </summary>
        private int _regnantCount = -1;
        private string _regnantLabel = "$vg_hud_bond_master";
        private StatusRune _sRegnant;

        // The compass.
        private RectTransform _compassRt;
        /// <summary>
        /// The dark bar of the compass. The centre line, ticks and direction labels are its
        /// children.
        /// </summary>
        private RectTransform _strip;
        /// <summary>
        /// Direction labels. Index i sits at bearing i times 45 degrees.
        /// </summary>
        private readonly TMP_Text[] _cardinal = new TMP_Text[8];
        /// <summary>
        /// Ticks every 15 degrees, 24 in all. UpdateCompass shows only those whose index is a
        /// multiple of three.
        /// </summary>
        private readonly Image[] _ticks = new Image[24];
        /// <summary>
        /// Pool of compass markers. _markerUsed counts how many were handed out this frame; it is
        /// reset before placement, and the rest are deactivated afterwards.
        /// </summary>
        private readonly List<Marker> _markers = new List<Marker>();
        private int _markerUsed;
        /// <summary>
        /// Throttles the calls that hide the replaced blood bar and ability icons to twice a
        /// second.
        /// </summary>
        private float _nextVzHide;
        /// <summary>
        /// Throttles Layout to twice a second.
        /// </summary>
        private float _nextLayout;
        /// <summary>
        /// Previous blood sense and mist states, so a change either way wakes the fade.
        /// </summary>
        private bool _lastSense;
        private bool _lastMist;
        /// <summary>
        /// Health last frame, or -1 for none. It is reset whenever the HUD is hidden, so the first
        /// visible frame wakes the fade.
        /// </summary>
        private float _lastHp = -1f;
        /// <summary>
        /// Buffer reused for GetWorldCorners in Layout.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private readonly List<Rune> _runes = new List<Rune>();

        // Each status rune stays only while its status does.
        private readonly List<StatusRune> _status = new List<StatusRune>();
        /// <summary>
        /// Status runes in display order. Each takes the next free slot when shown.
        /// </summary>
        private StatusRune _sTorpor, _sStaked, _sDowned, _sGarlic, _sHoly, _sBound;
        /// <summary>
        /// Garlic stack count last formatted. The label string is rebuilt only when it changes.
        /// </summary>
        private int _garlicShown = -1;
        private string _garlicLabel;

        // Height the status panel keeps clear of the ND pane at the bottom.
        internal const float NdClearBottom = 330;

        /// <summary>
        /// Rune slots are RuneSize plus RuneGap apart, 60 units.
        /// </summary>
        private const float RuneSize = 52;
        private const float RuneGap = 8;
        private const float FrameW = 272;
        private const float FrameH = 94;
        private const float StatusSpacing = 70;
        private const float CompassW = 640;
        private const float CompassH = 24;
        /// <summary>
        /// Degrees of heading visible across the strip, half on each side of the centre line.
        /// </summary>
        private const float CompassSpan = 180;
        /// <summary>
        /// A single AbilityState handed to every VzReader.Read call. VzInput reads what it needs
        /// from the result before the next call.
        /// </summary>
        private readonly VzReader.AbilityState _st = new VzReader.AbilityState();

        // Fades the HUD out when nothing happens.
        internal static readonly HudFade Fade = new HudFade();

        /// <summary>
        /// Candidate icon ids for each resistance, passed to HudUi.Icon, in the same order as
        /// ResNames.
        /// </summary>
        private static readonly string[][] ResIcons =
        {
            new[] { "se:Burning", "item:SurtlingCore" },
            new[] { "se:Poison", "item:Onion", "item:Turnip" },
            new[] { "item:Silver", "item:SilverOre" },
            new[] { "se:Spirit", "item:Thunderstone", "item:Wishbone" }
        };
        /// <summary>
        /// Used only to name the created objects.
        /// </summary>
        private static readonly string[] ResNames = { "Sun", "Garlic", "Silver", "Holy" };
        /// <summary>
        /// Localization keys for resistance names. They are shown next to the value while the icon
        /// is missing.
        /// </summary>
        private static readonly string[] ResShort =
            { "$vg_hud_res_sun", "$vg_hud_res_garlic", "$vg_hud_res_silver", "$vg_hud_res_holy" };
        /// <summary>
        /// Used only in object names. The visible text comes from CardinalLabels.
        /// </summary>
        private static readonly string[] Cardinals = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        private static readonly string[] CardinalLabels =
        {
            "$vg_hud_compass_n", "$vg_hud_compass_ne", "$vg_hud_compass_e", "$vg_hud_compass_se",
            "$vg_hud_compass_s", "$vg_hud_compass_sw", "$vg_hud_compass_w", "$vg_hud_compass_nw"
        };

        /// <summary>
        /// Returns early while the game HUD or its root object is missing, or while the current
        /// view already belongs to this Hud. Otherwise it discards the stale view, builds a fresh
        /// one and wakes the fade.
        /// </summary>
        internal static void Ensure()
        {
            global::Hud hud = global::Hud.instance;
            if (hud == null || hud.m_rootObject == null) return;
            if (Instance != null && Instance._hud == hud) return;

            if (Instance != null)
            {
                // Any exception from destroying the old view is swallowed, so the rebuild still
                // goes ahead.
                try { Destroy(Instance.gameObject); }
                catch { }
                Instance = null;
            }

            // The root stretches over the whole HUD root with zero offsets, so its rect size
            // matches the screen area Layout measures.
            RectTransform root = HudUi.Rect("VG_Hud", hud.m_rootObject.transform, Vector2.zero);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.pivot = new Vector2(0.5f, 0.5f);
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;

            HudGroup group = new HudGroup(root.gameObject);
            // Starts invisible, so nothing shows before Tick sets a real alpha.
            group.Alpha = 0;

            VgHudView view = root.gameObject.AddComponent<VgHudView>();
            view._hud = hud;
            view._root = root;
            view._group = group;

            // A build failure is only logged. Instance is still assigned, so Ensure won't rebuild
            // for the same Hud, and later errors in Tick are caught in LateUpdate.
            try { view.Build(); }
            catch (Exception e) { Plugin.Log.LogError("HUD build failed: " + e); }
            Instance = view;

            Fade.Trigger(Time.time);
} 

        private void OnDestroy()
        {
            // Unity destroys the old object after Ensure has already assigned the new view. This
            // check keeps that late OnDestroy from clearing the new one.
            if (Instance == this) Instance = null;
        }

        //  Building.

        private void Build()
        {
            // The rune row is placed from the bottom-right. The frame and status runes are
            // positioned by Layout relative to the root's centre, and the compass hangs from the
            // top centre.
            _runesRt = HudUi.Rect("Runes", _root, new Vector2(100, RuneSize));
            HudUi.Anchor(_runesRt, new Vector2(1, 0), new Vector2(1, 0));
            BuildRunes();

            _frameRt = HudUi.Rect("StatusFrame", _root, new Vector2(FrameW, FrameH));
            HudUi.Anchor(_frameRt, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f));
            BuildFrame();

            _statusRt = HudUi.Rect("StatusRunes", _root, new Vector2(490, 56));
            HudUi.Anchor(_statusRt, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f));
            BuildStatus();

            _compassRt = HudUi.Rect("Compass", _root, new Vector2(CompassW, 48));
            HudUi.Anchor(_compassRt, new Vector2(0.5f, 1), new Vector2(0.5f, 1));
            BuildCompass();

            // Given the game's HUD root rather than this view's root.
            VgCallLine38.Ensure(_hud.m_rootObject.transform);
        }

        /// <summary>
        /// Creates a rune's layers in drawing order: glow ring, disc, icon, radial sweep, timer
        /// text, then key label. Later siblings draw on top in Unity UI. The rune is registered in
        /// _runes, and UpdateRunes sets its position.
        /// </summary>
        private Rune AddRune(string label, string button, params string[] icons)
        {
            Rune r = new Rune { Label = label, Button = button, Icons = icons };
            r.Rt = HudUi.Rect("Rune_" + label, _runesRt, new Vector2(RuneSize, RuneSize));
            HudUi.Anchor(r.Rt, Vector2.zero, new Vector2(0.5f, 0.5f));

            r.Glow = HudUi.Img("Glow", r.Rt, HudUi.Ring, new Color(1, 0.20f, 0.15f, 0), new Vector2(62, 62));
            r.Bg = HudUi.Img("Bg", r.Rt, HudUi.Disc, new Color(0.08f, 0.02f, 0.02f, 0.8f), new Vector2(RuneSize, RuneSize));
            r.Icon = HudUi.Img("Icon", r.Rt, HudUi.Icon(icons), Color.white, new Vector2(68 * 0.52f, 68 * 0.52f));
            r.Sweep = HudUi.Filled("Sweep", r.Rt, HudUi.Disc,
                new Color(0, 0, 0, 0.65f), new Vector2(48, 48), Image.FillMethod.Radial360);
            r.Timer = HudUi.Text("Timer", r.Rt, new Vector2(RuneSize, 24), 17, TextAlignmentOptions.Center, Color.white);
            r.Key = HudUi.Text("Key", r.Rt, new Vector2(72, 18), 13, TextAlignmentOptions.Center,
                new Color(1, 0.85f, 0.6f));
            // The key label sits 32 units below the rune's centre.
            r.Key.rectTransform.anchoredPosition = new Vector2(0, -32);

            _runes.Add(r);
            return r;
        }

        private void BuildRunes()
        {
            // Orb passes an empty button, since its key text comes from a localized string. Blood
            // sense and mist escape use fixed button names.
            _rDash = AddRune("Dash", VzReader.Dash.Button,
                "item:TrophyDeer", "se:Rested");
            _rRage = AddRune("BloodRage", VzReader.BloodRage.Button,
                "item:TrophyFenring", "item:TrophyWolf", "se:Burning");
            _rInvis = AddRune("Invisibility", VzReader.Invisibility.Button,
                "item:TrophyWraith", "item:TrophyGhost", "se:Wet");
            _rBat = AddRune("BatForm", VzReader.BatForm.Button,
                "item:TrophyBat", "item:Feathers", "item:TrophyCultist");
            _rOrb = AddRune("Orb", "", "item:SurtlingCore", "item:BlackCore");
            _rSense = AddRune("BloodSense", "VgBloodSense",
                "item:Bloodbag", "se:Rested");
            _rMist = AddRune("MistEscape", "VgMistEscape",
                "item:Wisp", "se:Wet", "item:Bloodbag");
        }

        //  Rune inputs.

        private static void Clear(RuneInput i)
        {
            // Resets an input to available, readable, level zero, not blocked, not active, and all
            // timers zero. Each frame then fills only what applies.
            i.Available = true; i.Readable = true; i.Level = 0; i.RequiredLevel = 0;
            i.Blocked = false; i.Active = false;
            i.CooldownRemaining = i.CooldownTotal = i.ActiveRemaining = i.ActiveTotal = 0;
        }

        // Also refreshes the cold required level and cooldown length.
        private VzReader.AbilityState VzInput(Rune r, object c, VzReader.Ability a,
            float level, bool blocked, bool refresh)
        {
            // Fills the rune's input from the ability state. A negative level makes the rune
            // unreadable.
            VzReader.AbilityState s = VzReader.Read(c, a, _st);
            if (refresh)
            {
                // Required level and cooldown length are read only on the two-second refresh and
                // kept on the rune between refreshes.
                r.RequiredLevel = VzReader.RequiredLevel(a);
                r.Cooldown = VzReader.Cooldown(a);
            }
            RuneInput i = r.Input;
            Clear(i);
            i.Readable = s.Readable && level >= 0;
            i.Level = level;
            i.RequiredLevel = r.RequiredLevel;
            i.Blocked = blocked;
            i.Active = s.Active;
            // Remaining cooldown is ReadyAt minus now, clamped at zero. ReadyAt 105 at time 100
            // gives 5 seconds.
            i.CooldownRemaining = Mathf.Max(0, s.ReadyAt - Time.time);
            i.CooldownTotal = r.Cooldown;
            return s;
        }

        private void UpdateRunes(Player p, object c, bool blocked, ZDO zdo)
        {
            // One flag drives all two-second work in this call: required levels, cooldowns, key
            // labels and icon retries.
            bool refreshKeys = Time.time >= _nextKeys;
            if (refreshKeys) _nextKeys = Time.time + 2;
            float lvl = VzReader.Level(c);

            VzInput(_rDash, c, VzReader.Dash, lvl, blocked, refreshKeys);

            bool rageActive = VzInput(_rRage, c, VzReader.BloodRage, lvl, blocked, refreshKeys).Active;
            RuneInput rg = _rRage.Input;
            if (rageActive && !_lastRageActive) _rageStart = Time.time;
            _lastRageActive = rageActive;
            // Rage shows a fixed 90-second window from the first active frame. Active for 30
            // seconds gives 60 remaining out of 90.
            if (rageActive && _rageStart >= 0)
            {
                rg.ActiveRemaining = Mathf.Max(0, 90 - (Time.time - _rageStart));
                rg.ActiveTotal = 90;
            }

            VzInput(_rInvis, c, VzReader.Invisibility, lvl, blocked, refreshKeys);
            VzInput(_rBat, c, VzReader.BatForm, lvl, blocked, refreshKeys);

            // The orb's swarm count is used as the active count.
            RuneInput orb = _rOrb.Input;
            // The orb is available only while equipped. It is readable when OrbSwarm succeeds, and
            // active when the mode isn't "None" and the count is above zero.
            Clear(orb);
            orb.Available = VzReader.OrbEquipped(p);
            orb.Blocked = blocked;
            if (orb.Available)
            {
                string mode; float count;
                orb.Readable = VzReader.OrbSwarm(c, out mode, out count);
                orb.Active = mode != "None" && count > 0;
                // The total resets on a mode change and rises with any larger count. Mode A at
                // count 4, then mode B at 6, sets the total to 6.
                if (mode != _lastOrbMode || count > _orbTotal) _orbTotal = count;
                _lastOrbMode = mode;
                orb.ActiveRemaining = count;
                orb.ActiveTotal = _orbTotal;
            }

            RuneInput sense = _rSense.Input;
            Clear(sense);
            // Blood sense has no timers. Only its availability, blocking and active state are set.
            sense.Available = VgConfig5.S.BloodSenseEnabled;
            sense.Blocked = blocked;
            sense.Active = VgBloodSense.Active;

            RuneInput mist = _rMist.Input;
            Clear(mist);
            // Mist escape is also blocked by VgState.EscapeBlocked. Its cooldown is counted from a
            // Unix timestamp rather than game time.
            mist.Blocked = blocked || VgState.EscapeBlocked(zdo);
            mist.Active = VgMist.Active;
            mist.CooldownRemaining =
                RuneRules.SecondsLeftUnix(VgClient.MistCooldownUntilUtc,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Minutes converted to seconds. A value of 10 gives 600.
            mist.CooldownTotal = VgConfig5.S.MistEscapeCooldownMinutes * 60f;

            int shown = 0;
            // Each rune is evaluated, the fade is woken on a use transition, hidden runes are
            // deactivated, and visible ones are packed left to right with no gaps.
            foreach (Rune r in _runes)
            {
                RuneInput i = r.Input;
                RuneView v = RuneRules.Evaluate(i, r.View, false);
                if (RuneRules.IsUse(r.Last, v.State)) Fade.Trigger(Time.time);
                r.Last = v.State;

                bool on = v.State != RuneState.Hidden;
                if (r.Rt.gameObject.activeSelf != on) r.Rt.gameObject.SetActive(on);
                if (!on) continue;

                // The slot centre is shown times 60 plus 26. The third visible rune lands at x
                // 146, 44 units up.
                r.Rt.anchoredPosition = new Vector2(shown * (RuneSize + RuneGap) + RuneSize * 0.5f,
                    44);
                shown++;

                // A missing icon is retried only on the two-second refresh.
                if (r.Icon.sprite == null && refreshKeys) r.Icon.sprite = HudUi.Icon(r.Icons);
                if (refreshKeys) r.Key.text = r == _rOrb ? VgText.L("$vg_hud_rune_orb_key") : HudUi.KeyLabel(r.Button);

                Apply(r, v, i);
            }

            // The width follows the number of visible runes. At least one slot is kept, so the
            // rect never collapses to zero.
            _runesRt.sizeDelta = new Vector2(Mathf.Max(1, shown) * (RuneSize + RuneGap), 76);
        }

        // Cache keys avoid setting the text every frame. Locked names the unlock level;
        // an active rune's sweep turns red.
        private static void Apply(Rune r, RuneView v, RuneInput i)
        {
            Color icon = Color.white;
            float pulse = 0;
            Color sweep = new Color(0, 0, 0, 0.65f);

            // Locked packs the level as -1000 minus it, so level 12 gives -1012. Unknown uses -1.
            // These keep the three text forms from sharing a key with a timer.
            int timerKey = v.State == RuneState.Locked
                ? -1000 - Mathf.CeilToInt(i.RequiredLevel)
                : v.State == RuneState.Unknown ? -1 : RuneRules.TimeKey(v.TimerSeconds);
            if (timerKey != r.TimerKey)
            {
                r.TimerKey = timerKey;
                r.Timer.text = v.State == RuneState.Locked
                    ? VgText.L("$vg_hud_rune_locked", Mathf.CeilToInt(i.RequiredLevel))
                    : v.State == RuneState.Unknown ? "?" : VgText.Resolve(RuneRules.TimeText(v.TimerSeconds));
            }

            // States without a case keep a white icon and no glow.
            switch (v.State)
            {
                case RuneState.Unknown: icon = new Color(0.5f, 0.5f, 0.5f); break;
                case RuneState.Locked: icon = new Color(0.3f, 0.3f, 0.3f); break;
                case RuneState.Blocked: icon = new Color(0.4f, 0.25f, 0.25f); break;
                case RuneState.Cooldown: icon = new Color(0.6f, 0.6f, 0.6f); break;
                case RuneState.Active:
                    // The glow alpha swings between 0.3 and 1.0, with a period of about 1.26
                    // seconds.
                    pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 5);
                    sweep = new Color(0.8f, 0.05f, 0.05f, 0.35f);
                    break;
            }
            r.Icon.color = icon;
            r.Glow.color = new Color(1, 0.2f, 0.15f, pulse);
            r.Sweep.color = sweep;
            r.Sweep.fillAmount = v.Fill;
            // Locked text is drawn smaller than a timer.
            r.Timer.fontSize = v.State == RuneState.Locked ? 13 : 17;
        }

        /// <summary>
        /// Anchors and pivots the rect at the frame's top-left, so y values are negative distances
        /// down from the top edge.
        /// </summary>
        private RectTransform TopLeft(RectTransform rt, float x, float y)
        {
            HudUi.Anchor(rt, new Vector2(0, 1), new Vector2(0, 1));
            rt.anchoredPosition = new Vector2(x, y);
            return rt;
        }

        private void BuildFrame()
        {
            // Stretched to the frame's full rect, so it follows the frame's size.
            Image bg = HudUi.Img("Bg", _frameRt, HudUi.White, new Color(0, 0, 0, 0.5f),
                new Vector2(FrameW, FrameH));
            bg.preserveAspect = false;
            bg.rectTransform.anchorMin = Vector2.zero; bg.rectTransform.anchorMax = Vector2.one;
            bg.rectTransform.offsetMin = bg.rectTransform.offsetMax = Vector2.zero;

            // Rows: generation at the top, the blood bar 32 units down, resistances 56 down.
            _genText = HudUi.Text("Generation", _frameRt, new Vector2(252, 24), 20, TextAlignmentOptions.Left,
                new Color(0.95f, 0.78f, 0.5f));
            TopLeft(_genText.rectTransform, 10, -4);

            Image trough = HudUi.Img("BloodBg", _frameRt, HudUi.White,
                new Color(0.15f, 0, 0, 0.9f), new Vector2(252, 16));
            trough.preserveAspect = false;
            TopLeft(trough.rectTransform, 10, -32);
            // The fill is slightly smaller than the trough and drawn inside it, with the blood
            // text centred over both.
            _bloodFill = HudUi.Filled("BloodFill", trough.rectTransform, HudUi.White,
                new Color(0.72f, 0.05f, 0.05f, 1), new Vector2(250, 14), Image.FillMethod.Horizontal);
            _bloodText = HudUi.Text("BloodText", trough.rectTransform, new Vector2(252, 16), 13,
                TextAlignmentOptions.Center, Color.white);

            for (int i = 0; i < 4; i++)
            {
                // Four columns 64 units apart, at x 10, 74, 138 and 202, with each value 26 units
                // right of its icon.
                float x = 10 + i * 64;
                _resIcon[i] = HudUi.Img("Res" + ResNames[i], _frameRt, HudUi.Icon(ResIcons[i]),
                    Color.white, new Vector2(24, 24));
                TopLeft(_resIcon[i].rectTransform, x, -56);
                _resText[i] = HudUi.Text("ResText" + ResNames[i], _frameRt, new Vector2(38, 24), 14,
                    TextAlignmentOptions.Left, Color.white);
                TopLeft(_resText[i].rectTransform, x + 26, -56);
            }
        }

        private void UpdateFrame(Player p, object c)
        {
            int gen = VgClient.Generation;
            // Before the client has heard its generation, the player's stored one is shown.
            if (!GenerationRules.IsValid(gen)) gen = VgState.Generation(p);
            // Zero stands for an unknown generation and picks the unknown text.
            if (!GenerationRules.IsValid(gen)) gen = 0;

            if (gen != _shownGen)
            {
                _shownGen = gen;
                _genText.text = gen == 0 ? VgText.L("$vg_hud_generation_unknown") : VgText.L("$vg_hud_generation", gen);
            }

            float blood = VzReader.Blood(c);
            float cap = VzReader.Capacity(c);
            // Blood 42.4 with capacity 100 gives the upper part 42 and the lower part 101. No
            // capacity leaves the lower part 0, so a known capacity that rounds to zero still
            // differs.
            long bloodKey = blood < 0 ? -1
                : ((long)Mathf.RoundToInt(blood) << 32) | (uint)(cap > 0 ? Mathf.RoundToInt(cap) + 1 : 0);
            // The fill is set every frame. Only the text is cached.
            if (blood < 0) _bloodFill.fillAmount = 0;
            else _bloodFill.fillAmount = cap > 0 ? Mathf.Clamp01(blood / cap) : 0;
            if (bloodKey != _shownBlood)
            {
                _shownBlood = bloodKey;
                _bloodText.text = blood < 0 ? VgText.L("$vg_hud_blood_unknown")
                    : (cap > 0 ? VgText.L("$vg_hud_blood_cap", blood.ToString("0"), cap.ToString("0"))
                               : VgText.L("$vg_hud_blood", blood.ToString("0")));
            }

            Ratings res = VgResist.Local;
            // Order matches ResNames, ResIcons and ResShort.
            float[] stat = { res.Sun, res.Garlic, res.Silver, res.Holy };
            for (int i = 0; i < 4; i++)
            {
                // A missing icon is retried every 120 frames.
                if (_resIcon[i].sprite == null && Time.frameCount % 120 == 0)
                    _resIcon[i].sprite = HudUi.Icon(ResIcons[i]);
                float val = stat[i];
                // A value of 12.6 rounds to 13 and gives key 26, or 27 while the icon is missing.
                // Loading the icon therefore rewrites the text without the name.
                long key = ((long)Mathf.RoundToInt(val) << 1) | (_resIcon[i].sprite == null ? 1L : 0L);
                if (key != _shownRes[i])
                {
                    _shownRes[i] = key;
                    _resText[i].text = _resIcon[i].sprite == null
                        ? VgText.L("$vg_hud_res_value", VgText.L(ResShort[i]), val.ToString("0"))
                        : val.ToString("0");
                }
            }
        }

        //  Status runes.

        private StatusRune AddStatus(string id, string label, params string[] icons)
        {
            // The disc and icon sit 8 units above centre, and the label 20 below.
            StatusRune s = new StatusRune { Label = label, Icons = icons };
            s.Rt = HudUi.Rect("Status_" + id, _statusRt, new Vector2(StatusSpacing, 56));
            HudUi.Anchor(s.Rt, Vector2.zero, new Vector2(0.5f, 0.5f));
            HudUi.Img("Bg", s.Rt, HudUi.Disc, new Color(0.1f, 0, 0, 0.75f), new Vector2(38, 38)).rectTransform
                .anchoredPosition = new Vector2(0, 8);
            s.Icon = HudUi.Img("Icon", s.Rt, HudUi.Icon(icons), Color.white, new Vector2(28, 28));
            s.Icon.rectTransform.anchoredPosition = new Vector2(0, 8);
            s.Text = HudUi.Text("Text", s.Rt, new Vector2(StatusSpacing, 16), 12, TextAlignmentOptions.Center, Color.white);
            s.Text.rectTransform.anchoredPosition = new Vector2(0, -20);
            _status.Add(s);
            return s;
        }

        private void BuildStatus()
        {
            // Build order is also display order, since SetStatus assigns slots as it goes.
            _sTorpor = AddStatus("Torpor", "$vg_hud_status_torpor", "se:SoftDeath", "item:TrophyDraugr");
            _sStaked = AddStatus("Staked", "$vg_hud_status_staked", "se:VG_Staked", "se:Harpooned", "item:Wood");
            _sDowned = AddStatus("Downed", "$vg_hud_status_downed", "se:VG_Downed", "se:CorpseRun", "se:SoftDeath");
            _sGarlic = AddStatus("Garlic", "$vg_hud_status_garlic", "se:VG_GarlicExposure", "se:Poison");
            _sHoly = AddStatus("Holy", "$vg_hud_status_holy", "se:VG_HolyExposure", "se:Burning");
            _sBound = AddStatus("Bound", "$vg_hud_status_bound", "item:Chain", "item:IronNails");
            _sRegnant = AddStatus("BondMaster", "$vg_hud_bond_master", "item:Chain", "item:Coins");
        }

        private bool UpdateStatus(Player p, ZDO zdo)
        {
            // Returns whether any hazard rune (torpor, staked, downed, garlic or holy) is shown.
            // Bound and bond master don't count.
            long now = VgState.NowTicks();
            float Ticks(string key)
            {
                // Seconds left until a tick timestamp stored on the ZDO. With no ZDO the result is
                // zero.
                return zdo == null ? 0 : RuneRules.SecondsLeftTicks(zdo.GetLong(key, 0L), now);
            }

            float torpor = Ticks("vg_torpor_until");
            // Uses the later of the ZDO timer and the local effect.
            float staked = Mathf.Max(Ticks("vg_staked_until"), VgEffects5.Remaining(p, VgEffects5.StakedHash));
            float downed = Ticks("vg_downed_until");

            // Effect time stands in for a status ZDO not yet received locally.
            float holy = Mathf.Max(Ticks("vg_holy_exposed_until"), VgEffects5.Remaining(p, VgEffects5.HolyExposureHash));

            bool hazard = false;
            int shown = 0;
            // A rune can be on with zero seconds when a client flag says so. The label then shows
            // alone whenever TimeText returns an empty string.
            hazard |= SetStatus(_sTorpor, torpor > 0 || VgClient.InTorpor, torpor, ref shown);
            hazard |= SetStatus(_sStaked, staked > 0 || VgHunt.Staked, staked, ref shown);
            hazard |= SetStatus(_sDowned, downed > 0, downed, ref shown);
            int move = Garlic34.Shown(VgHunt.GarlicStacks);
            if (move != _garlicShown)
            {
                _garlicShown = move;
                // Formatted with invariant culture digits. Because the label is rebuilt only on
                // change, its reference stays stable for SetStatus.
                _garlicLabel = VgLang.T("$vg_hud_p34_garlic_stacks", move.ToString(CultureInfo.InvariantCulture));
            }
            hazard |= SetStatus(_sGarlic, move > 0, 0, ref shown, _garlicLabel);
            hazard |= SetStatus(_sHoly, holy > 0 || VgHunt.HolyExposed(p), holy, ref shown);
            // Bound shows only while BoundTo is set and never wakes the fade.
            SetStatus(_sBound, VgClient.BoundTo != 0L, 0, ref shown);

            int regnant = VgClient.BondCount;
            if (regnant != _regnantCount)
            {
                _regnantCount = regnant;
                // Recomputed only when the bond count changes, which keeps the reference SetStatus
                // compares stable.
                _regnantLabel = BondListRules.RuneLabel(regnant);
            }
            SetStatus(_sRegnant, regnant > 0, 0, ref shown, _regnantLabel);

            // The width follows the number of shown runes, with a minimum of one slot.
            _statusRt.sizeDelta = new Vector2(Mathf.Max(1, shown) * StatusSpacing, 56);
            return hazard;
        }

        // Returns whether this rune is shown.
        private static bool SetStatus(StatusRune s, bool on, float seconds, ref int shown,
            string label = null)
        {
            // Places a shown rune in the next slot, retries a missing icon every 120 frames, and
            // rewrites the text only when the time key changes or a different label string is
            // passed. The label comparison is by reference.
            if (s.Rt.gameObject.activeSelf != on) s.Rt.gameObject.SetActive(on);
            if (!on) return false;
            s.Rt.anchoredPosition = new Vector2(shown * StatusSpacing + StatusSpacing * 0.5f, 28);
            shown++;
            if (s.Icon.sprite == null && Time.frameCount % 120 == 0) s.Icon.sprite = HudUi.Icon(s.Icons);
            label = label ?? s.Label;
            int key = RuneRules.TimeKey(seconds);
            if (key != s.ShownKey || !ReferenceEquals(label, s.ShownLabel))
            {
                s.ShownKey = key;
                s.ShownLabel = label;
                string t = RuneRules.TimeText(seconds);
                // With time left the label and timer are joined by the timer template. Otherwise
                // the label is shown alone.
                s.Text.text = t.Length > 0 ? VgText.L("$vg_hud_status_timer", VgText.Resolve(label), VgText.Resolve(t))
                    : VgText.Resolve(label);
            }
            return true;
        }

        //  Compass.

        private void BuildCompass()
        {
            // The strip hangs from the top centre. A 2-unit centre line marks straight ahead.
            Image strip = HudUi.Img("Strip", _compassRt, HudUi.White, new Color(0, 0, 0, 0.45f),
                new Vector2(CompassW, CompassH));
            strip.preserveAspect = false;
            _strip = strip.rectTransform;
            HudUi.Anchor(_strip, new Vector2(0.5f, 1), new Vector2(0.5f, 1));
            _strip.anchoredPosition = Vector2.zero;

            Image center = HudUi.Img("Center", _strip, HudUi.White, new Color(1, 0.85f, 0.6f, 0.9f),
                new Vector2(2, CompassH));
            center.preserveAspect = false;

            for (int i = 0; i < _ticks.Length; i++)
            {
                _ticks[i] = HudUi.Img("Tick", _strip, HudUi.White, new Color(1, 1, 1, 0.4f), new Vector2(1, 6));
                _ticks[i].preserveAspect = false;
            }
            for (int i = 0; i < 8; i++)
            {
                // Even indexes (N, E, S, W) are larger and opaque. North alone is drawn red.
                bool major = i % 2 == 0;
                _cardinal[i] = HudUi.Text("Dir" + Cardinals[i], _strip, new Vector2(40, CompassH),
                    major ? 18 : 13, TextAlignmentOptions.Center,
                    i == 0 ? new Color(1, 0.35f, 0.3f) : new Color(1, 0.92f, 0.8f, major ? 1 : 0.7f));
                _cardinal[i].text = VgText.L(CardinalLabels[i]);
            }
        }

        private Marker NextMarker()
        {
            // Hands out the next pooled marker, or creates and registers a new one when the pool
            // is used up.
            if (_markerUsed < _markers.Count) return _markers[_markerUsed++];

            Marker m = new Marker();
            m.Rt = HudUi.Rect("Marker", _compassRt, new Vector2(22, 22));
            HudUi.Anchor(m.Rt, new Vector2(0.5f, 1), new Vector2(0.5f, 0.5f));
            m.Icon = HudUi.Img("Icon", m.Rt, null, Color.white, new Vector2(20, 20));
            m.Dist = HudUi.Text("Dist", m.Rt, new Vector2(70, 14), 11, TextAlignmentOptions.Center,
                new Color(1, 0.92f, 0.8f));
            m.Dist.rectTransform.anchoredPosition = new Vector2(0, -20);
            _markers.Add(m);
            _markerUsed++;
            return m;
        }

        private void PlaceMarker(float camYaw, Vector3 from, Vector3 target, Sprite sprite,
            Color color, float size, bool distance, bool hideOffStrip)
        {
            // Bearing comes from the flat XZ offset. StripX maps its difference from camera yaw
            // across the strip width and reports whether it fell off the strip.
            float bearing = CompassRules.Yaw(target.x - from.x, target.z - from.z);
            bool off;
            float x = CompassRules.StripX(CompassRules.Delta(camYaw, bearing), CompassSpan, CompassW - 16, out off);
            if (off && hideOffStrip) return;

            Marker m = NextMarker();
            if (!m.Rt.gameObject.activeSelf) m.Rt.gameObject.SetActive(true);
            m.Rt.anchoredPosition = new Vector2(x, -12);
            m.Icon.sprite = sprite != null ? sprite : HudUi.Disc;
            // Off-strip markers that aren't skipped are drawn at half alpha and three-quarter
            // size. Size 20 becomes 15.
            if (off) color.a *= 0.5f;
            m.Icon.color = color;
            float d = off ? size * 0.75f : size;
            m.Icon.rectTransform.sizeDelta = new Vector2(d, d);

            // Integer metres avoid redundant text assignments.
            int dKey = distance ? RuneRules.DistanceKey(Utils.DistanceXZ(from, target)) : -1;
            // Markers without distance use key -1 and show empty text.
            if (dKey != m.DistKey)
            {
                m.DistKey = dKey;
                m.Dist.text = dKey < 0 ? "" : VgText.Resolve(RuneRules.DistanceText(dKey));
            }
        }

        private void UpdateCompass(Player p)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            Vector3 fwd = cam.transform.forward;
            // Camera yaw, not player facing, so the strip follows the view.
            float camYaw = CompassRules.Yaw(fwd.x, fwd.z);
            // Half-span 90 degrees and 624 units usable width. A label 45 degrees to the right
            // lands at 45 / 90 × 624 × 0.5 = 156.
            float half = CompassSpan * 0.5f;
            float width = CompassW - 16;

            for (int i = 0; i < 8; i++)
                PlaceOnStrip(_cardinal[i].rectTransform, CompassRules.Delta(camYaw, i * 45), half, width, 0);
            for (int i = 0; i < _ticks.Length; i++)
                PlaceOnStrip(_ticks[i].rectTransform, CompassRules.Delta(camYaw, i * 15), half, width, -9, i % 3 == 0);

            // Restarts the pool. Markers are handed out again in placement order.
            _markerUsed = 0;
            Vector3 self = p.transform.position;

            if (VgBloodSense.Active)
            {
                IReadOnlyList<Character> targets = VgBloodSense.CurrentTargets;
                // Up to 60 living targets get small red dots. Dots off the strip are skipped.
                for (int i = 0, shown = 0; i < targets.Count && shown < 60; i++)
                {
                    Character c = targets[i];
                    if (c == null || c.IsDead()) continue;
                    PlaceMarker(camYaw, self, c.GetCenterPoint(), HudUi.Disc,
                        new Color(0.9f, 0.05f, 0.05f, 0.9f), 9, false, true);
                    shown++;
                }
            }

            Sprite lair = HudUi.PinSprite(Minimap.PinType.Boss);
            foreach (LairSpot spot in HudLairs.Known)
            {
                Vector3 pos = new Vector3(spot.X, spot.Y, spot.Z);
                float d = Utils.DistanceXZ(self, pos);
                // Lair markers are fully opaque within 1000 m and fade linearly to 0.4 at 3000 m.
                // At 2000 m the alpha is 0.7. Lerp clamps, so anything farther stays at 0.4.
                float a = d < 1000 ? 1f : Mathf.Lerp(1f, 0.4f, (d - 1000) / 2000f);
                PlaceMarker(camYaw, self, pos, lair, new Color(1, 0.85f, 0.75f, a), 20, true, false);
            }

            // The home point, when the world says where it is.
            if (HudLairs.SpawnPoint(out Vector3 spawn, out bool appointed) && appointed)
                PlaceMarker(camYaw, self, spawn, HudUi.PinSprite(Minimap.PinType.Bed),
                    new Color(0.95f, 0.7f, 0.7f, 1), 20, true, false);

            // Bonded vampires, or the regnant this player is bonded to.
            List<BondedVampire> vampires = VgClient.BondList;
            if (vampires.Count > 0 || VgClient.RegnantOf != 0L)
            {
                Sprite bond = HudUi.PinSprite(Minimap.PinType.Player);
                // One pin per bonded vampire, or a single pin for RegnantOf when the list is
                // empty.
                int pins = vampires.Count > 0 ? vampires.Count : 1;
                for (int i = 0; i < pins; i++)
                {
                    Vector3 pos;
                    if (BondPosition(vampires.Count > 0 ? vampires[i].PlayerId : VgClient.RegnantOf, out pos))
                        PlaceMarker(camYaw, self, pos, bond, new Color(1, 0.25f, 0.25f, 1), 20, true, false);
                }
            }

            // Markers not reused this frame are deactivated.
            for (int i = _markerUsed; i < _markers.Count; i++)
                if (_markers[i].Rt.gameObject.activeSelf) _markers[i].Rt.gameObject.SetActive(false);
        }

        private static void PlaceOnStrip(RectTransform rt, float rel, float half, float width, float y, bool on = true)
        {
            // Hidden when beyond the half-span or when on is false. The x offset scales linearly,
            // so rel equal to half puts the item at the right edge of the usable width.
            bool show = on && Mathf.Abs(rel) <= half;
            if (rt.gameObject.activeSelf != show) rt.gameObject.SetActive(show);
            if (!show) return;
            // x is a ratio across the strip.
            rt.anchoredPosition = new Vector2(rel / half * width * 0.5f, y);
        }

        //  Bond markers.

        // A player in view gives the position; otherwise the bond's map pin does.
        private static bool BondPosition(long id, out Vector3 pos)
        {
            // An id of 0 means no bond. The local player is excluded from the scan.
            pos = Vector3.zero;
            if (id == 0) return false;
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player o = players[i];
                if (o != null && o != Player.m_localPlayer && o.GetPlayerID() == id)
                {
                    pos = o.transform.position;
                    return true;
                }
            }
            return VgClient.BondPinPosition(id, out pos);
        }

        //  Visibility.

        // Open menus hide the HUD.
        private static bool MenusOpen()
        {
            try
            {
                // Any exception is treated as no menu open.
                return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
                    || TextInput.IsVisible() || global::Console.IsVisible() || global::Hud.InRadial()
                    || global::Hud.IsPieceSelectionVisible() || GameCamera.InFreeFly() || global::Game.IsPaused();
            }
            catch { return false; }
        }

        //  Per-frame.

        private void LateUpdate()
        {
            // Only failures on frames divisible by 600 are logged, which keeps a per-frame error
            // from flooding the log.
            try { Tick(); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) Plugin.Log.LogWarning("HUD update failed: " + e.Message); }
        }

        private void Tick()
        {
            Player p = Player.m_localPlayer;
            // A missing config entry counts as off.
            bool want = VgConfig10.UseHud != null && VgConfig10.UseHud.Value;
            bool vampire = p != null && VgState.IsVampire(p);

            // Vampirism's own blood bar and ability icons are hidden where ours replace them.
            if (Time.time >= _nextVzHide)
            {
                _nextVzHide = Time.time + 0.5f;
                // Hiding is requested only while our matching part is enabled and its hide option
                // is set. Otherwise false is passed each time.
                bool ownStatus = want && vampire && VgConfig10.StatusFrameEnabled.Value;
                bool ownRunes = want && vampire && VgConfig10.RunesEnabled.Value;
                VzReader.SetVampirizmHud(_hud, "Vampirizm.UI.BloodHud", "VampirizmBloodBar",
                    _hud.m_healthPanel, ownStatus && VgConfig10.HideVampirizmBloodBar.Value);
                VzReader.SetVampirizmHud(_hud, "Vampirizm.UI.AbilityHud", "VampirizmAbilities",
                    _hud.m_rootObject.transform, ownRunes && VgConfig10.HideVampirizmAbilityIcons.Value);
            }
            // The vampire check is false for a null player, so p is never dereferenced when
            // absent.
            if (!want || !vampire || p.IsDead() || p.IsTeleporting())
            {
                _group.Alpha = 0;
                _lastHp = -1;
                return; // a mortal gets the game's untouched HUD
            }

            float now = Time.time;
            ZDO zdo = VgState.Zdo(p);
            object c = VzReader.Controller();

            // Taking damage, attacking or blocking wakes the HUD.
            float hp = p.GetHealth();
            // A drop of more than half a point of health, or the first frame after hiding, wakes
            // the fade.
            if (_lastHp < 0 || hp < _lastHp - 0.5f) Fade.Trigger(now);
            _lastHp = hp;
            if (p.InAttack() || p.IsBlocking()) Fade.Trigger(now);

            if (VgBloodSense.Active != _lastSense || VgMist.Active != _lastMist) Fade.Trigger(now);
            _lastSense = VgBloodSense.Active;
            _lastMist = VgMist.Active;

            float blood = VzReader.Blood(c);
            // Negative blood means unreadable and isn't fed to the fade.
            if (blood >= 0) Fade.FeedBlood(now, blood);

            // Downed is read from the ZDO timestamp against the current ticks.
            bool downed = zdo != null && zdo.GetLong("vg_downed_until", 0L) > VgState.NowTicks();
            // Runes are blocked by the client flag, being downed, or VzReader.CanChange refusing.
            bool blocked = VgClient.AbilitiesBlocked || downed || (c != null && !VzReader.CanChange(c));

            // A toggle hides its part at once.
            SetPart(_runesRt, VgConfig10.RunesEnabled.Value, VgConfig10.RunesScale.Value);
            SetPart(_frameRt, VgConfig10.StatusFrameEnabled.Value, VgConfig10.StatusFrameScale.Value);
            SetPart(_statusRt, VgConfig10.StatusRunesEnabled.Value, VgConfig10.StatusRunesScale.Value);
            SetPart(_compassRt, VgConfig10.CompassEnabled.Value, VgConfig10.CompassScale.Value);

            // Twice a second is enough to follow the health bar and the ND pane.
            if (now >= _nextLayout)
            {
                _nextLayout = now + 0.5f;
                Layout();
            }

            // Each part is updated only while its rect is active, so disabled parts cost nothing.
            if (_runesRt.gameObject.activeSelf) UpdateRunes(p, c, blocked, zdo);

            if (_frameRt.gameObject.activeSelf) UpdateFrame(p, c);
            // A shown hazard keeps the HUD awake every frame it lasts.
            if (_statusRt.gameObject.activeSelf && UpdateStatus(p, zdo)) Fade.Trigger(now);
            if (_compassRt.gameObject.activeSelf) UpdateCompass(p);

            // Open menus force zero alpha. Otherwise the fade decides, based on the configured
            // idle time.
            _group.Alpha = MenusOpen() ? 0 : Fade.Alpha(now, VgConfig10.FadeAfterSeconds.Value);
        }

        private static void SetPart(RectTransform rt, bool on, float scale)
        {
            // Scale is written every frame, so config changes apply at once.
            if (rt.gameObject.activeSelf != on) rt.gameObject.SetActive(on);
            rt.localScale = new Vector3(scale, scale, 1);
        }

        private void Layout()
        {
            // The rune row sits 24 units in from the bottom-right corner, and the compass 6 below
            // the top, each plus its config offset.
            _runesRt.anchoredPosition = new Vector2(-24 + VgConfig10.RunesOffsetX.Value,
                24 + VgConfig10.RunesOffsetY.Value);
            _compassRt.anchoredPosition = new Vector2(VgConfig10.CompassOffsetX.Value,
                -6 + VgConfig10.CompassOffsetY.Value);

            Vector2 size = _root.rect.size;
            // Default frame spot, relative to the root's centre: 24 units from the left edge and
            // 250 above the bottom.
            Vector2 pos = new Vector2(-size.x * 0.5f + 24,
                -size.y * 0.5f + 250);

            RectTransform bar = _hud.m_healthPanel;
            if (bar != null && bar.gameObject.activeInHierarchy)
            {
                bar.GetWorldCorners(_corners);
                float minX = float.MaxValue, topY = float.MinValue;
                foreach (Vector3 w in _corners)
                {
                    Vector3 local = _root.InverseTransformPoint(w);
                    minX = Mathf.Min(minX, local.x);
                    topY = Mathf.Max(topY, local.y);
                }
                // When the health panel's corners map inside the root, the frame sits 12 units
                // above its top and aligned with its left edge, but at least 8 units from the
                // screen edge.
                if (!float.IsNaN(minX) && Mathf.Abs(minX) < size.x && Mathf.Abs(topY) < size.y)
                    pos = new Vector2(Mathf.Max(minX, -size.x * 0.5f + 8), topY + 12);
            }

            // Keeps the frame at least NdClearBottom units above the bottom while NdInterop
            // reports installed.
            if (NdInterop.Installed) pos.y = Mathf.Max(pos.y, -size.y * 0.5f + NdClearBottom);
            pos += new Vector2(VgConfig10.StatusFrameOffsetX.Value, VgConfig10.StatusFrameOffsetY.Value);
            _frameRt.anchoredPosition = pos;

            // The status runes stack above the scaled frame with an 8-unit gap, 102 units at scale
            // 1. When the frame is hidden they drop into its place.
            float frameH = _frameRt.gameObject.activeSelf ? FrameH * VgConfig10.StatusFrameScale.Value + 8 : 0;
            _statusRt.anchoredPosition = pos + new Vector2(VgConfig10.StatusRunesOffsetX.Value,
                frameH + VgConfig10.StatusRunesOffsetY.Value);
        }

        /// <summary>
        /// A rune's widgets plus per-rune state: the last state for use detection, the required
        /// level and cooldown cached between refreshes, and the timer cache key.
        /// </summary>
        private sealed class Rune
        {
            public string Label;
            public string Button;
            public string[] Icons;
            public RectTransform Rt;
            public Image Glow;
            public Image Bg;
            public Image Icon;
            public Image Sweep;
            public TMP_Text Key;
            public TMP_Text Timer;
            public RuneState Last;
            public float RequiredLevel;
            public float Cooldown;
            public readonly RuneInput Input = new RuneInput();
            public readonly RuneView View = new RuneView();
            public int TimerKey = int.MinValue;
        }

        /// <summary>
        /// ShownLabel is compared by reference, so callers must pass the same string instance to
        /// avoid rewriting text.
        /// </summary>
        private sealed class StatusRune
        {
            public string Label;
            public string[] Icons;
            public RectTransform Rt;
            public Image Icon;
            public TMP_Text Text;
            public string ShownLabel;
            public int ShownKey = int.MinValue;
        }

        /// <summary>
        /// A pooled compass marker. DistKey starts at the minimum value so the first placement
        /// always writes the distance text.
        /// </summary>
        private sealed class Marker
        {
            public RectTransform Rt;
            public Image Icon;
            public TMP_Text Dist;
            public int DistKey = int.MinValue;
        }
    }
}
