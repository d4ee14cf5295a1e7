using System.Collections.Generic;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Health
{
    // The lines of the health report, kept by category ("partner", "patches", "world" ...) as the
    // parts of the mod report them. HealthCheck prints them as one block at the end of start-up; a
    // line that comes after that (a world being built, a reload) is kept for HealthCheck.Tick to log.
    static class HealthHooks
    {
        static readonly object _lock = new object();
        static readonly List<KeyValuePair<string, string>> _lines = new List<KeyValuePair<string, string>>();
        static readonly List<string> _late = new List<string>();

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
                // Too late for the block: HealthCheck.Tick logs the line on its own.
                if (Printed) _late.Add(Health22.CategoryTitle(cat) + ": " + Health22.OneLine(line));
            }
        }

        /// <summary>The lines reported since the block was printed, each given out once.</summary>
        internal static List<string> TakeLate()
        {
            lock (_lock)
            {
                List<string> late = new List<string>(_late);
                _late.Clear();
                return late;
            }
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
