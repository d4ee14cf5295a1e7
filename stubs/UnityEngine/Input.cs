// Stand-in for the Unity engine: Input, key and mouse state, set by the host between frames.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        /// <summary>The host moves an axis (e.g. "Mouse ScrollWheel"); it holds until set again.</summary>
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;

        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;

        /// <summary>The host presses (true) or releases (false) a key; a press counts as "down" for the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed)
            {
                if (s_held.Add(key)) s_down.Add(key);
            }
            else
            {
                s_held.Remove(key);
            }
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        // A mouse button is its key (Mouse0 the left, Mouse1 the right ...), as the engine reads it.
        public static bool GetMouseButtonDown(int button) => s_down.Contains(KeyCode.Mouse0 + button);

        // A frame has ended: presses are no longer new.
        internal static void EndFrame()
        {
            s_down.Clear();
        }
    }
}
