using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Codex67
{
    /// <summary>
    /// The keys of the codex book's viewer, by Unity KeyCode name, and the selection they lead to.
    /// </summary>
    public static class CodexKeys67
    {
        public enum Key67
        {
            None,
            Prev,
            Next,
            First,
            Last,
            Close,
            Pick
        }

        /// <summary>
        /// The key names the viewer checks; Of maps each of them.
        /// </summary>
        public static readonly string[] Names =
        {
            "UpArrow", "DownArrow", "LeftArrow", "RightArrow", "Tab", "Home", "End", "Escape",
            "Alpha1", "Alpha2", "Alpha3", "Alpha4", "Alpha5", "Alpha6", "Alpha7", "Alpha8", "Alpha9"
        };

        public static Key67 Of(string keyName, bool shift, out int pick)
        {
            pick = -1;
            switch (keyName)
            {
                case "UpArrow": case "LeftArrow": return Key67.Prev;
                case "DownArrow": case "RightArrow": return Key67.Next;
                // Shift-Tab steps back.
                case "Tab": return shift ? Key67.Prev : Key67.Next;
                case "Home": return Key67.First;
                case "End": return Key67.Last;
                case "Escape": return Key67.Close;
            }
            // Alpha1 to Alpha9 map to picks 0 to 8; Alpha0 and any other name give None. Example:
            // Alpha3 gives 2.
            if (keyName != null && keyName.Length == 6 && keyName.StartsWith("Alpha", StringComparison.Ordinal)
                && keyName[5] >= '1' && keyName[5] <= '9') { pick = keyName[5] - '1'; return Key67.Pick; }
            return Key67.None;
        }

        /// <summary>The selection after a key: wraps at both ends (Home/End regardless); a pick past
        /// the registry keeps the selection. count 0 yields -1, the viewer's empty state.</summary>
        public static int Apply(Key67 key, int pick, int selected, int count)
        {
            if (count <= 0) return -1;
            // An out-of-range selection is reset to 0 before the key applies.
            if (selected < 0 || selected >= count) selected = 0;
            switch (key)
            {
                // Adding count keeps the result non-negative: with count 5 and selected 0, Prev
                // gives 4.
                case Key67.Prev: return (selected + count - 1) % count;
                case Key67.Next: return (selected + 1) % count;
                case Key67.First: return 0;
                case Key67.Last: return count - 1;
                case Key67.Pick: return (pick >= 0 && pick < count) ? pick : selected;
                default: return selected;
            }
        }

        /// <summary>The page the viewer opens at: the first unlocked and unread, else the first
        /// unlocked, else the first page.</summary>
        public static int FirstPage(IList<string> unlocked, IList<string> read)
        {
            // Returns an index into Defs, not into unlocked.
            for (var i = 0; i < Codex67Pages.Defs.Length; i++)
                if (unlocked != null && unlocked.Contains(Codex67Pages.Defs[i].Id) && (read == null || !read.Contains(Codex67Pages.Defs[i].Id))) return i;
            for (var i = 0; i < Codex67Pages.Defs.Length; i++)
                if (unlocked != null && unlocked.Contains(Codex67Pages.Defs[i].Id)) return i;
            // 0 even when that page is locked.
            return 0;
        }
    }
}
