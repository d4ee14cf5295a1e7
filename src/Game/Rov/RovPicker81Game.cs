using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Race81;
using ZaltaVel.Logic.Spawn60;

namespace ZaltaVel.Game.Rov
{
    /// <summary>
    /// Blóðætt's race rules inside Races of Valheim's race picker.
    ///
    /// The server says which races are open for this player. The picker's select methods refuse a
    /// locked race (<see cref="RovSelectRacePatch81"/>); each race button is greyed with its reason
    /// when it is built (<see cref="RovCreateButtonPatch81"/>) and again when the menu is shown
    /// (<see cref="RovPickerGreyPatch81"/>); a race the server does not have is hidden.
    ///
    /// Greys, never removes: the button stays in the list, and the select call underneath refuses.
    /// </summary>
    internal static class RovPicker81Game
    {
        internal const string CreateRaceButtonName = "CreateRaceButton";
        internal const string MenuFieldName = "raceSelectionMenu";
        internal const string LineName = "VG_Locked81";

        /// <summary>How long an answer is trusted before the menu asks again.</summary>
        private const float StaleSeconds = 60f;

        /// <summary>
        /// Unknown until the server answers; while unknown every race but Human stays locked.
        /// </summary>
        private static RaceLocks81 _locks = RaceLocks81.Unknown();
        /// <summary>When <see cref="_locks"/> was last refreshed, in realtime seconds.</summary>
        private static float _answeredAt = -1000f;
        /// <summary>
        /// Far in the past so the first Ask is never caught by the 5-second throttle: at 2s, 2 -
        /// (-100) = 102.
        /// </summary>
        private static float _askedAt = -100f;
        /// <summary>
        /// Negative infinity so the very first refusal always shows its message.
        /// </summary>
        private static double _lastRefusal = double.NegativeInfinity;

        private static GameObject _lastMenu;

        private sealed class Saved
        {
            public bool Interactable;
            public Color Tint;
            public bool HadGroup;
            public float Alpha;
            public bool GroupInteractable;
        }

        /// <summary>
        /// Each button's look before it was first greyed; kept until the race unlocks, so later
        /// passes grey from this and never compound.
        /// </summary>
        private static readonly Dictionary<Button, Saved> Originals = new Dictionary<Button, Saved>();
        private static readonly Dictionary<Button, string> ButtonRace = new Dictionary<Button, string>();
        private static readonly Dictionary<Button, GameObject> ButtonRoot = new Dictionary<Button, GameObject>();
        private static readonly Dictionary<Button, GameObject> HiddenRoot = new Dictionary<Button, GameObject>();

        internal static RaceLocks81 Locks => _locks;

        internal static void OnLocks(long sender, ZPackage pkg)
        {
            string locked = pkg.ReadString();
            string open = pkg.ReadString();
            RaceLocks81 locks = RaceLocks81.Parse(locked, open);
            // An unreadable answer keeps the earlier locks and does not reset their age, so a
            // stale answer is still asked again.
            if (!locks.Known)
            {
                RovInterop.Once("r81-unreadable", () => Plugin.Log.LogWarning("Race picker: the server's race answer could not be read; every race but Human stays locked."));
                return;
            }
            _locks = locks;
            _answeredAt = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("Race picker: the server says these races are open: Human" + (locks.Open.Count > 0
                ? ", " + string.Join(", ", new List<string>(locks.Open).ToArray())
                : "") + ".");
            // Buttons greyed before this answer arrived are redone with it.
            Regrey();
        }

        /// <summary>
        /// The spawn window's offer line: on a first spawn it carries the races the server opens.
        /// </summary>
        internal static void FromWindowOffer(string line)
        {
            Spawn60Offer o = Spawn60Offer.Parse(line);
            // Only an offer for a first spawn carries the open races.
            if (o == null || o.Mode != "first") return;
            // Open races the spawn catalogue does not list are kept; the offer decides the rest.
            List<string> keep = new List<string>();
            // A race the spawn catalogue does not list has no say in the offer, so its earlier
            // open state is kept.
            foreach (string was in _locks.Open)
                if (Spawn60Contract.IndexOfRace(was) < 0) keep.Add(was);
            _locks = RaceLocks81.FromOffer(o, keep);
            _answeredAt = Time.realtimeSinceStartup;
            Regrey();
        }

        internal static void Ask()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // At most one ask every 5 seconds, however many buttons or refusals call for it.
            if (Time.realtimeSinceStartup - _askedAt < 5f) return;
            _askedAt = Time.realtimeSinceStartup;
            VgNet.ToServer("VG_L81RaceAsk", VgNet.Pkg());
        }

        /// <summary>
        /// Clears the throttle so a fresh spawn always asks at once.
        /// </summary>
        internal static void OnLocalPlayerSpawned() { _askedAt = -100f; Ask(); }

        /// <summary>
        /// Drops every button and row held from earlier menus, along with the answer.
        /// </summary>
        internal static void Reset()
        {
            _locks = RaceLocks81.Unknown();
            _answeredAt = -1000f;
            _askedAt = -100f;
            _lastRefusal = double.NegativeInfinity;
            _lastMenu = null;
            Originals.Clear();
            ButtonRace.Clear();
            ButtonRoot.Clear();
            HiddenRoot.Clear();
        }

        private static void AskIfStale()
        {
            // Ask throttles itself, so this may run on every button and refusal.
            if (!_locks.Known || Time.realtimeSinceStartup - _answeredAt > StaleSeconds) Ask();
        }

        /// <summary>True when the select call may run.</summary>
        internal static bool AllowSelect(MethodBase original)
        {
            string race = RovPicker81.RaceOfSelectMethod(original == null ? null : original.Name);
            // A method not tied to a race is never blocked.
            if (race == null) return true;

            PickVerdict81 action = RovPicker81.Select(race, RovInterop.Assigning, _locks);
            if (action == PickVerdict81.Allow) return true;

            double now = Time.realtimeSinceStartupAsDouble;
            // The centre message shows at most every 3 seconds; the log line is written on every
            // refusal.
            if (now - _lastRefusal >= 3.0)
            {
                _lastRefusal = now;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, VgText.Resolve(RovPicker81.RefusalText(race, _locks)));
            }
            Plugin.Log.LogInfo("Race picker: " + race + " refused (locked for this player"
                + (_locks.Known ? "" : "; the server has not answered yet") + ").");
            AskIfStale();
            return false;
        }

        /// <summary>Postfix on CreateRaceButton: the race is the button's own argument.</summary>
        internal static void OnButtonCreated(string raceId, Transform parent, int before)
        {
            try
            {
                string race = RaceRules.Normalize(raceId);
                if (parent == null || before < 0 || race == null || race == "none") return;
                AskIfStale();
                // Children from index before on were added by this call; before is -1 when there
                // was no parent, and that returns above.
                for (int i = before; i < parent.childCount; i++)
                    foreach (Button b in parent.GetChild(i).GetComponentsInChildren<Button>(true))
                    {
                        ButtonRace[b] = race;
                        // The row is remembered so hiding takes the whole row, not just the
                        // button.
                        ButtonRoot[b] = parent.GetChild(i).gameObject;
                        Apply(b, race);
                    }
            }
            catch (Exception e)
            {
                RovInterop.Once("r81-button", () => Plugin.Log.LogWarning("Race picker: a race button could not be greyed: " + e.Message));
            }
        }

        /// <summary>The backstop: whatever did not pass through the construction hook, the opened menu is read here.</summary>
        internal static void OnMenuShown(object menu)
        {
            try
            {
                if (menu == null) return;
                FieldInfo f = AccessTools.Field(menu.GetType(), MenuFieldName);
                GameObject go = f == null ? null : f.GetValue(menu) as GameObject;
                // A menu not shown in the hierarchy is not remembered and not greyed.
                if (go == null || !go.activeInHierarchy) return;
                _lastMenu = go;
                AskIfStale();
                int greyed = GreyMenu(go);
                // Counts every row hidden so far, not only rows in this menu.
                int hidden = HiddenRoot.Count;
                RovInterop.Once("r81-menu", () => Plugin.Log.LogInfo(string.Format(
                    "Race picker: Races of Valheim's picker was opened anyway; {0} race button(s) greyed by Blóðætt's unlock rules, {1} hidden (not on this server; logged once).",
                    greyed, hidden)));
            }
            catch (Exception e)
            {
                RovInterop.Once("r81-menu-failed", () => Plugin.Log.LogWarning("Race picker: the picker could not be greyed: " + e.Message));
            }
        }

        private static int GreyMenu(GameObject go)
        {
            int n = 0;
            foreach (Button b in go.GetComponentsInChildren<Button>(true))
            {
                string race;
                // A race set by the construction hook wins over the label read.
                if (!ButtonRace.TryGetValue(b, out race))
                {
                    // A button the construction hook did not see: its race is read from its label.
                    race = RovPicker81.RaceInLabel(LabelOf(b));
                    if (race == null) continue;
                    ButtonRace[b] = race;
                }
                if (Apply(b, race)) n++;
            }
            return n;
        }

        /// <summary>The button's texts joined, leaving out our own reason line.</summary>
        private static string LabelOf(Button b)
        {
            List<string> texts = new List<string>();
            foreach (Text t in b.GetComponentsInChildren<Text>(true))
                if (t != null && t.gameObject.name != LineName && !string.IsNullOrEmpty(t.text)) texts.Add(t.text);
            return string.Join(" ", texts.ToArray());
        }

        /// <summary>A refresh that came later re-greys the buttons the answer had not yet arrived for.</summary>
        private static void Regrey()
        {
            try
            {
                List<Button> dead = new List<Button>();
                foreach (KeyValuePair<Button, string> kv in ButtonRace)
                {
                    // A destroyed button compares equal to null; it is removed after the loop,
                    // since removing while enumerating throws. Apply writes Originals and
                    // HiddenRoot, not ButtonRace, so the enumeration stays valid.
                    if (kv.Key == null) { dead.Add(kv.Key); continue; }
                    Apply(kv.Key, kv.Value);
                }
                foreach (Button b in dead) { ButtonRace.Remove(b); Originals.Remove(b); ButtonRoot.Remove(b); HiddenRoot.Remove(b); }
                // Buttons of the open menu the hook never saw are picked up here as well.
                if (_lastMenu != null && _lastMenu.activeInHierarchy) GreyMenu(_lastMenu);
            }
            catch (Exception e)
            {
                RovInterop.Once("r81-regrey", () => Plugin.Log.LogWarning("Race picker: the picker could not be updated: " + e.Message));
            }
        }

        private static bool Apply(Button b, string race)
        {
            if (b == null) return false;

            // A race the server does not have is hidden, its whole row with it; the layout is
            // rebuilt so the hidden row does not keep its place.
            RaceShow82 shown = RaceHide82.Picker(race, _locks);
            // Hiding is decided before locking: a hidden race gets no reason line and is not
            // counted as greyed.
            SetShown(b, shown != RaceShow82.Hidden);
            if (shown == RaceShow82.Hidden) return false;

            string reason = _locks.Reason(race);
            Transform existing = b.transform.Find(LineName);

            if (reason == null)
            {
                // Unlocked: put everything back. Nothing else on the button was written.
                if (Originals.TryGetValue(b, out Saved o))
                {
                    b.interactable = o.Interactable;
                    if (b.targetGraphic != null) b.targetGraphic.color = o.Tint;
                    CanvasGroup cg = b.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        if (o.HadGroup) { cg.alpha = o.Alpha; cg.interactable = o.GroupInteractable; }
                        else UnityEngine.Object.Destroy(cg);
                    }
                    Originals.Remove(b);
                }
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                return false;
            }

            // Captured once, so the first look is what is restored. Tint 1.0 greys to 0.45 on
            // every pass, never to 0.45 × 0.45.
            if (!Originals.ContainsKey(b))
            {
                CanvasGroup cg = b.GetComponent<CanvasGroup>();
                Originals[b] = new Saved
                {
                    Interactable = b.interactable,
                    Tint = b.targetGraphic != null ? b.targetGraphic.color : Color.white,
                    HadGroup = cg != null,
                    Alpha = cg != null ? cg.alpha : 1f,
                    GroupInteractable = cg == null || cg.interactable,
                };
            }
            Saved s = Originals[b];

            // Greyed and not clickable; the reason is written in a line under the button.
            b.interactable = false;
            if (b.targetGraphic != null)
            {
                Color t = s.Tint;
                // Alpha is kept; the fade comes from the group below.
                b.targetGraphic.color = new Color(t.r * 0.45f, t.g * 0.45f, t.b * 0.45f, t.a);
            }
            CanvasGroup g = b.GetComponent<CanvasGroup>();
            // Added when missing; on unlock it is destroyed because HadGroup was false.
            if (g == null) g = b.gameObject.AddComponent<CanvasGroup>();
            g.alpha = 0.5f;
            g.interactable = false;

            AddLine(b, existing, VgText.Resolve(reason));
            return true;
        }

        private static void SetShown(Button b, bool shown)
        {
            GameObject ours, root;
            // The row the button was built in; the button itself when its row is unknown.
            if (ButtonRoot.TryGetValue(b, out root) && root != null) ours = root;
            else ours = b.gameObject;

            if (!shown)
            {
                // Hidden once: a row that is already inactive is left to whoever hid it.
                if (HiddenRoot.ContainsKey(b) || !ours.activeSelf) return;
                HiddenRoot[b] = ours;
                ours.SetActive(false);
                Relayout(ours);
            }
            else if (HiddenRoot.TryGetValue(b, out GameObject o))
            {
                HiddenRoot.Remove(b);
                // The row may have been destroyed meanwhile.
                if (o == null) return;
                // Only a row this code hid is turned back on.
                o.SetActive(true);
                Relayout(o);
            }
        }

        /// <summary>
        /// The menu's own rows sit under a layout group, which places what is active; toggling a
        /// row alone leaves the layout counting a row nothing draws.
        /// </summary>
        private static void Relayout(GameObject root)
        {
            RectTransform parent = root.transform.parent as RectTransform;
            // Only a parent under a layout group is marked; anything else keeps its own placement.
            if (parent != null && parent.GetComponent<LayoutGroup>() != null) LayoutRebuilder.MarkLayoutForRebuild(parent);
        }

        /// <summary>Our own line under the button's: its own GameObject, excluded from the race read and from the greying.</summary>
        private static void AddLine(Button b, Transform existing, string text)
        {
            Text t;
            if (existing != null)
            {
                t = existing.GetComponent<Text>();
            }
            else
            {
                GameObject go = new GameObject(LineName, typeof(RectTransform));
                go.transform.SetParent(b.transform, false);
                CanvasGroup cg = go.AddComponent<CanvasGroup>();
                // Ignoring parent groups keeps the line at full alpha under the button's 0.5
                // group; not blocking raycasts keeps it from taking clicks.
                cg.ignoreParentGroups = true;
                cg.interactable = false;
                cg.blocksRaycasts = false;
                RectTransform r = (RectTransform)go.transform;
                // Stretched along the bottom edge with its top pivot there, so the text hangs 2
                // units below the button, 60 wider than it and 70 tall.
                r.anchorMin = new Vector2(0f, 0f);
                r.anchorMax = new Vector2(1f, 0f);
                r.pivot = new Vector2(0.5f, 1f);
                r.anchoredPosition = new Vector2(0f, -2f);
                r.sizeDelta = new Vector2(60f, 70f);
                t = go.AddComponent<Text>();
                // The button's own font, a little smaller.
                Text model = null;
                foreach (Text u in b.GetComponentsInChildren<Text>(true))
                    if (u != t && u.font != null) { model = u; break; }
                t.font = model != null ? model.font : BuiltinFont();
                // A 20-point label gives 14; never under 10, and 12 when no label has a font.
                t.fontSize = model != null ? Mathf.Max(10, Mathf.RoundToInt(model.fontSize * 0.7f)) : 12;
                t.alignment = TextAnchor.UpperCenter;
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                t.color = new Color(1f, 0.72f, 0.62f, 1f);
                t.raycastTarget = false;
            }
            if (t != null) t.text = text ?? "";
        }

        /// <summary>
        /// Unity's built-in font, with Arial as a second chance; null when neither loads.
        /// </summary>
        private static Font BuiltinFont()
        {
            // Each lookup is wrapped, so a name that fails to load falls through to the next.
            try { return UnityEngine.Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            try { return UnityEngine.Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            return null;
        }
    }

    /// <summary>
    /// The picker's parameterless select methods: a locked race is refused before the method runs.
    /// </summary>
    [HarmonyPatch]
    internal static class RovSelectRacePatch81
    {
        private static IEnumerable<MethodBase> Targets()
        {
            Type type = RovInterop.PluginType;
            foreach (string name in RovPicker81.SelectMethodNames())
            {
                MethodInfo method = RovInterop.Method(type, "RacesOfValheim.RacesOfValheim", name, Type.EmptyTypes);
                // Only instance methods; a static overload of the same name is not patched.
                if (method != null && !method.IsStatic) yield return method;
            }
        }

        private static bool Prepare()
        {
            if (!RovInterop.Installed) return false;
            // False when no select method is found, so Harmony skips the class rather than patch
            // an empty list.
            using (IEnumerator<MethodBase> found = Targets().GetEnumerator())
                return found.MoveNext();
        }

        private static IEnumerable<MethodBase> TargetMethods() => Targets();

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MethodBase __originalMethod)
        {
            // A failure in the check lets the select run.
            try { return RovPicker81Game.AllowSelect(__originalMethod); }
            catch { return true; }
        }
    }

    /// <summary>
    /// Races of Valheim builds one picker button per race with CreateRaceButton; its first argument is
    /// the race id and its fifth the parent. The prefix counts the parent's children, so the postfix
    /// finds the buttons that were added.
    /// </summary>
    [HarmonyPatch]
    internal static class RovCreateButtonPatch81
    {
        private static MethodBase Target() => RovInterop.Method(RovInterop.PluginType,
            "RacesOfValheim.RacesOfValheim", "CreateRaceButton",
            new[] { typeof(string), typeof(string), typeof(Vector2), typeof(Sprite), typeof(Transform), typeof(UnityAction) });
        private static bool Prepare() => RovInterop.Installed && Target() != null;
        private static MethodBase TargetMethod() => Target();

        /// <summary>
        /// -1 when there is no parent, which makes the postfix do nothing.
        /// </summary>
        private static void Prefix(Transform __4, out int __state) => __state = __4 != null ? __4.childCount : -1;

        /// <summary>
        /// __0 and __4 are positional: the race id and the parent.
        /// </summary>
        private static void Postfix(string __0, Transform __4, int __state)
        {
            try { RovPicker81Game.OnButtonCreated(__0, __4, __state); } catch { }
        }
    }

    /// <summary>
    /// Postfix on ShowRaceSelectionMenu: the opened picker is greyed.
    /// </summary>
    [HarmonyPatch]
    internal static class RovPickerGreyPatch81
    {
        private static MethodBase Target() => RovInterop.Method(RovInterop.PluginType,
            "RacesOfValheim.RacesOfValheim", "ShowRaceSelectionMenu", Type.EmptyTypes);
        private static bool Prepare() => RovInterop.Installed && Target() != null;
        private static MethodBase TargetMethod() => Target();

        /// <summary>
        /// Last, so the menu is read after other postfixes have finished with it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(object __instance) { try { RovPicker81Game.OnMenuShown(__instance); } catch { } }
    }
}
