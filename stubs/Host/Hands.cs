// The start's hands and eyes, standing in for the player at the keyboard, the mouse and the screen: the input
// lines `key NAME`, `release NAME`, `click TEXT`, `pick N TEXT`, `wait SECONDS`, `screen`, `look NAME`,
// `build NAME` and `map X Z [left|right|double]`. Keys go to the engine's Input, clicks and picks to the active uGUI
// buttons and dropdowns (a click else to the IMGUI button so labelled), map clicks to the open large map; `look`
// turns the local player (and so the camera) toward an object, `build` chooses a piece from the build table in
// hand; `screen` prints the active uGUI windows (texts, buttons, dropdowns), what the last frame's IMGUI calls
// showed, the large map when it is open (its centre and the marks drawn on it), and the map pins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    internal static class Hands
    {
        private static readonly Regex RichTextTag = new Regex("</?(b|i|color|size|material)(=[^>]*)?>");

        /// <summary>
        /// Runs an input line and says what went wrong, if anything; false for a line that is none of them (it goes to
        /// the console). Seconds: the game time to run after the line (a wait's own; none after screen).
        /// </summary>
        internal static bool Run(string line, TextWriter output, ref float seconds)
        {
            string word = line.Split(' ')[0], rest = line.Length > word.Length ? line.Substring(word.Length + 1).Trim() : "";
            switch (word)
            {
                case "key":
                case "release":
                    if (!KeyNamed(rest, out KeyCode key)) output.WriteLine("No key named \"" + rest + "\" (a UnityEngine KeyCode name, e.g. F9, N, BackQuote).");
                    else Input.SetKey(key, word == "key");
                    return true;
                case "click":
                    Click(rest, output);
                    return true;
                case "pick":
                    string[] parts = rest.Split(new[] { ' ' }, 2);
                    if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int n)) output.WriteLine("Usage: pick N TEXT (N counts the dropdowns on the screen from 0).");
                    else Pick(n, parts[1].Trim(), output);
                    return true;
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float wait) && wait > 0f) seconds = wait;
                    else output.WriteLine("Usage: wait SECONDS (more than 0).");
                    return true;
                case "screen":
                    if (rest.Length > 0) return false;
                    Screen(output);
                    seconds = 0f;
                    return true;
                case "look":
                    Look(rest, output);
                    return true;
                case "build":
                    Build(rest, output);
                    return true;
                case "map":
                    Map(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries), output);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Turns the local player and their look toward the nearest live object of that prefab name (a character's middle, else its foot).</summary>
        private static void Look(string name, TextWriter output)
        {
            Player me = Player.m_localPlayer;
            ZNetView nearest = null;
            if (me != null && ZNetScene.instance != null)
                foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
                    if (view != null && view.gameObject != me.gameObject && Utils.GetPrefabName(view.gameObject) == name
                        && (nearest == null || Vector3.Distance(me.transform.position, view.transform.position) < Vector3.Distance(me.transform.position, nearest.transform.position))) nearest = view;
            if (nearest == null)
            {
                output.WriteLine("Nothing named \"" + name + "\" in the world to look at (a prefab name, e.g. VG_LineageBoard).");
                return;
            }
            Character character = nearest.GetComponent<Character>();
            Vector3 dir = (character != null ? character.GetCenterPoint() : nearest.transform.position) - me.GetEyePoint();
            me.SetLookDir(dir);
            if (new Vector3(dir.x, 0f, dir.z).sqrMagnitude > 0f) me.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
            Hoverable hoverable = nearest.GetComponentInChildren<Hoverable>();
            string what = hoverable != null ? Localization.instance.Localize(hoverable.GetHoverName()) : "";
            output.WriteLine("Looking at " + name + (what.Length > 0 && what != name ? " (" + what + ")" : "") + ", "
                + Vector3.Distance(me.transform.position, nearest.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m away.");
        }

        /// <summary>Chooses the piece of that prefab name from the build table of the tool in hand, as the build menu does.</summary>
        private static void Build(string name, TextWriter output)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !me.InPlaceMode())
            {
                output.WriteLine("Nothing to build with: take a hammer (or another tool with a build table) in hand first.");
                return;
            }
            Piece piece = me.m_buildPieces.m_availablePieces.FirstOrDefault(p => p.gameObject.name == name);
            if (piece == null) output.WriteLine("The build table has no piece \"" + name + "\" (" + me.m_buildPieces.m_availablePieces.Count + " pieces, e.g. "
                + string.Join(", ", me.m_buildPieces.m_availablePieces.Select(p => p.gameObject.name).OrderBy(n => n, StringComparer.Ordinal).Take(5)) + ").");
            else me.SetSelectedPiece(piece);
        }

        /// <summary>Clicks the open large map at world X Z, as the mouse does: `left` (the default), `right` or `double`.</summary>
        private static void Map(string[] args, TextWriter output)
        {
            int click = args.Length == 2 ? 0 : args.Length == 3 ? Array.IndexOf(new[] { "left", "right", "double" }, args[2]) : -1;
            if (click < 0 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                output.WriteLine("Usage: map X Z [left|right|double] (world coordinates).");
            else if (!Minimap.IsOpen()) output.WriteLine("The large map is not open (key M opens it).");
            else
            {
                Minimap map = Minimap.instance;
                map.WorldToMapPoint(new Vector3(x, 0f, z), out float mx, out float my);
                Rect uv = map.m_mapImageLarge.uvRect;
                ZInput.pointerPosition = new Vector3((mx - uv.x) / uv.width * UnityEngine.Screen.width, (my - uv.y) / uv.height * UnityEngine.Screen.height, 0f);
                typeof(Minimap).GetMethod(new[] { "OnMapLeftClick", "RemovePinUnderPointer", "OnMapDblClick" }[click], BindingFlags.NonPublic | BindingFlags.Instance).Invoke(map, null);
            }
        }

        private static bool KeyNamed(string name, out KeyCode key)
        {
            key = KeyCode.None;
            return name.Length > 0 && char.IsLetter(name[0]) && Enum.TryParse(name, true, out key) && Enum.IsDefined(typeof(KeyCode), key) && key != KeyCode.None;
        }

        /// <summary>The windows on the screen now: each active child of Jötunn's front canvas, and each other active root holding texts or controls.</summary>
        private static List<GameObject> Windows()
        {
            GameObject front = GUIManager.CustomGUIFront;
            var roots = new List<Transform>();
            foreach (Component c in Object.FindObjectsOfType<Graphic>().Cast<Component>().Concat(Object.FindObjectsOfType<Selectable>()))
                if (!roots.Contains(c.transform.root)) roots.Add(c.transform.root);
            var windows = new List<GameObject>();
            foreach (Transform root in roots.OrderBy(r => r.gameObject.GetInstanceID()))
            {
                if (root.gameObject != front) windows.Add(root.gameObject);
                else for (int i = 0; i < root.childCount; i++) if (root.GetChild(i).gameObject.activeInHierarchy) windows.Add(root.GetChild(i).gameObject);
            }
            return windows;
        }

        /// <summary>Each active button, dropdown and text of a window, in the hierarchy's order (a control's own texts are its label).</summary>
        private static void Walk(Transform t, List<Component> found)
        {
            if (!t.gameObject.activeInHierarchy) return;
            Component control = (Component)t.GetComponent<Button>() ?? t.GetComponent<Dropdown>();
            if (control != null) { found.Add(control); return; }
            Component text = (Component)t.GetComponent<Text>() ?? t.GetComponent<TMPro.TMP_Text>();
            if (text != null && TextOf(text).Length > 0) found.Add(text);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), found);
        }

        private static List<Component> Controls()
        {
            var found = new List<Component>();
            foreach (GameObject window in Windows()) Walk(window.transform, found);
            return found;
        }

        private static string TextOf(Component c)
        {
            string text = c is Text t ? t.text : c is TMPro.TMP_Text tmp ? tmp.text : "";
            return RichTextTag.Replace(text ?? "", "").Trim();
        }

        /// <summary>A button's label: the texts under it, on one line.</summary>
        private static string Label(Button button)
        {
            var found = new List<Component>();
            for (int i = 0; i < button.transform.childCount; i++) Walk(button.transform.GetChild(i), found);
            return Regex.Replace(string.Join(" ", found.Select(TextOf)), "\\s+", " ").Trim();
        }

        private static void Click(string label, TextWriter output)
        {
            Button button = Controls().OfType<Button>().FirstOrDefault(b => Label(b) == label);
            // Else the IMGUI button of the last frame so labelled (as `screen` shows it).
            string drawn = GUI.LastFrame.FirstOrDefault(d => RichTextTag.Replace(d, "") == "button: " + label);
            if (button == null && drawn != null) GUI.Press(drawn.Substring("button: ".Length));
            else if (button == null && !GUI.LastFrame.Any(d => RichTextTag.Replace(d, "") == "button: " + label + " (can't be pressed)")) output.WriteLine("No button \"" + label + "\" on the screen.");
            else if (button == null || !button.interactable) output.WriteLine("The button \"" + label + "\" can't be pressed now.");
            else button.onClick.Invoke();
        }

        private static void Pick(int n, string option, TextWriter output)
        {
            List<Dropdown> dropdowns = Controls().OfType<Dropdown>().ToList();
            if (n >= dropdowns.Count)
            {
                output.WriteLine("There are " + dropdowns.Count + " dropdowns on the screen; no dropdown " + n + ".");
                return;
            }
            // The option named so, else the one that begins with the name and a space or colon ("Bo" for "Bo (mortal)").
            int index = dropdowns[n].options.FindIndex(o => o.text == option);
            if (index < 0) index = dropdowns[n].options.FindIndex(o => o.text.StartsWith(option + " ", StringComparison.Ordinal) || o.text.StartsWith(option + ":", StringComparison.Ordinal));
            if (index < 0) output.WriteLine("Dropdown " + n + " has no option \"" + option + "\" (" + string.Join(", ", dropdowns[n].options.Select(o => o.text)) + ").");
            else dropdowns[n].value = index;
        }

        /// <summary>Prints the screen: the windows with their texts, buttons and dropdowns; the IMGUI calls of the last frame; the open large map; the map pins.</summary>
        private static void Screen(TextWriter output)
        {
            int dropdown = 0;
            foreach (GameObject window in Windows())
            {
                var found = new List<Component>();
                Walk(window.transform, found);
                if (found.Count == 0) continue;
                output.WriteLine("window " + window.name + ":");
                foreach (Component c in found)
                {
                    if (c is Button b) output.WriteLine("  button: " + Label(b) + (b.interactable ? "" : " (can't be pressed)"));
                    else if (c is Dropdown d) output.WriteLine("  dropdown " + dropdown++ + ": " + string.Join(" | ", d.options.Select((o, i) => i == d.value ? "[" + o.text + "]" : o.text)));
                    else foreach (string line in TextOf(c).Split('\n')) output.WriteLine("  " + line.TrimEnd());
                }
            }
            if (GUI.LastFrame.Count > 0)
            {
                output.WriteLine("drawn (IMGUI):");
                foreach (string drawn in GUI.LastFrame)
                    foreach (string line in RichTextTag.Replace(drawn, "").Split('\n')) output.WriteLine("  " + line.TrimEnd());
            }
            if (Minimap.instance == null) return;
            if (Minimap.IsOpen())
            {
                Vector3 centre = Minimap.instance.ScreenToWorldPoint(new Vector3(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f, 0f));
                output.WriteLine("map (large), centred on " + centre.x.ToString("0", CultureInfo.InvariantCulture) + ", " + centre.z.ToString("0", CultureInfo.InvariantCulture)
                    + ": " + (Minimap.instance.m_mapImageLarge.GetComponentsInChildren<Graphic>().Length - 1) + " marks drawn on it");
            }
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
                output.WriteLine("pin: " + (string.IsNullOrEmpty(pin.m_name) ? "(no name)" : Localization.instance.Localize(pin.m_name)) + " (" + pin.m_type + ") at "
                    + pin.m_pos.x.ToString("0", CultureInfo.InvariantCulture) + ", " + pin.m_pos.z.ToString("0", CultureInfo.InvariantCulture));
        }
    }
}
