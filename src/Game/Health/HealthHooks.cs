using System.Collections.Generic;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Health
{
    // The lines of the health report, kept by category ("partner", "patches", "world" ...) as the
    // parts of the mod report them. HealthCheck prints them as one block at the end of start-up; a
    // line that comes after that (a world being built, a reload) goes to the log on its own.
    static class HealthHooks
    {
        static readonly object _lock = new object();
        static readonly List<KeyValuePair<string, string>> _lines = new List<KeyValuePair<string, string>>();

        /// <summary>Set by HealthCheck.Startup once the block is in the log.</summary>
        internal static bool Printed;

        /// <summary>Adds one line under a category; an empty line, or the same line twice in one category, is dropped.</summary>
        internal static void Report(string category, string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            string cat = string.IsNullOrEmpty(category) ? "other" : category;
            lock (_lock)
            {
                foreach (KeyValuePair<string, string> kv in _lines)
                    if (kv.Key == cat && kv.Value == line) return;
                _lines.Add(new KeyValuePair<string, string>(cat, line));
            }
            // Too late for the block: the line is logged as it comes.
            if (Printed) Plugin.Log?.LogWarning("Health check: " + Health22.CategoryTitle(cat) + ": " + Health22.OneLine(line));
        }

        /// <summary>Forgets every line of one category, so a part that checks again reports afresh.</summary>
        internal static void ClearCategory(string category)
        {
            lock (_lock) { _lines.RemoveAll(kv => kv.Key == category); }
        }

        /// <summary>The world was left: its lines no longer hold, and the next world reports its own.</summary>
        internal static void WorldLeft()
        {
            ClearCategory("world");
        }

        /// <summary>A copy of the lines in the order they came.</summary>
        internal static List<KeyValuePair<string, string>> Lines()
        {
            lock (_lock) { return new List<KeyValuePair<string, string>>(_lines); }
        }
    }
}
