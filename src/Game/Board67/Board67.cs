/*
 * Keeps two lists of callbacks: section writers that append text for a board's ZDOID, and button
 * hooks that add label and action pairs. Section and Buttons run the hooks in the order they were
 * added, over a copy of the list, so a hook added during a run only takes part next time. An
 * exception from one hook is logged and the remaining hooks still run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ZaltaVel.Game.Board67
{
    // P-VAMP-67: the hooks a board can show its section on and answer a button with.
    internal static class Board67
    {
        private static readonly List<Action<StringBuilder, ZDOID>> Sections = new List<Action<StringBuilder, ZDOID>>();
        private static readonly List<Action<List<KeyValuePair<string, Action>>, ZDOID>> ButtonHooks = new List<Action<List<KeyValuePair<string, Action>>, ZDOID>>();

        /// <summary>Adds a hook that writes a section of a board; a hook is added once.</summary>
        internal static void AddSection(Action<StringBuilder, ZDOID> hook)
        {
            if (hook != null && !Sections.Contains(hook)) Sections.Add(hook);
        }

        internal static void AddButtons(Action<List<KeyValuePair<string, Action>>, ZDOID> hook)
        {
            // Same duplicate rule as AddSection: a delegate equal to one already in the list is
            // ignored.
            if (hook != null && !ButtonHooks.Contains(hook)) ButtonHooks.Add(hook);
        }

        internal static void Section(StringBuilder sb, ZDOID board)
        {
            foreach (Action<StringBuilder, ZDOID> hook in Sections.ToArray())
            {
                try { hook(sb, board); }
                catch (Exception e) { Debug.LogWarning("[Zenmenia] board67 section: " + e.Message); }
            }
        }

        internal static void Buttons(List<KeyValuePair<string, Action>> buttons, ZDOID board)
        {
            foreach (Action<List<KeyValuePair<string, Action>>, ZDOID> hook in ButtonHooks.ToArray())
            {
                try { hook(buttons, board); }
                catch (Exception e) { Debug.LogWarning("[Zenmenia] board67 buttons: " + e.Message); }
            }
        }
    }
}
