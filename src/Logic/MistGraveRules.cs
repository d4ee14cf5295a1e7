using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Mist teleports the player with their inventory, so what an item cannot carry
    /// does not ride along. Pure rules: which items stay behind, which step the Mist
    /// takes, and which line the player is shown.
    /// </summary>
    public static class MistGraveRules
    {
        /// <summary>From this tool tier on an item never teleports, whatever the key says.</summary>
        public const int NeverTeleportToolTier = 1000;

        /// <summary>The items moved to a grave.</summary>
        public const string MsgGrave = "$vg_msg_mist_grave";

        /// <summary>Mist Escape refused.</summary>
        public const string MsgRefuseEscape = "$vg_msg_mist_grave_refused";

        /// <summary>A Mist Return that carried the items along.</summary>
        public const string MsgCarryOnReturn = "$vg_msg_mist_grave_carried";

        /// <summary>
        /// Shown when items are blocked and no grave could take them, which is the Lost outcome.
        /// </summary>
        public const string MsgLost = "$vg_msg_mist_grave_lost";

        /// <summary>A grave that could not be made: the escape is refunded.</summary>
        public const string MsgRefunded = "$vg_msg_mist_escape_refunded";

        /// <summary>
        /// Whether a portal refuses the item: an item at or above the never-teleport
        /// tier always stays behind; otherwise the key carries everything through.
        /// </summary>
        public static bool PortalBlocks(bool teleportable, int toolTier, bool teleportAllKey)
        {
            // Tier first: the game's own refusal is not the teleportable bit.
            if (toolTier >= NeverTeleportToolTier) { return true; }
            // Below the never-teleport tier the key overrides the teleportable flag, so a
            // non-teleportable item rides along too.
            if (teleportAllKey) { return false; }
            return !teleportable;
        }

        /// <summary>
        /// The one test for staying behind: the portal refuses the item, and quest
        /// items never stay behind.
        /// </summary>
        public static bool StaysBehind(MistItem item, bool teleportAllKey)
        {
            // The quest check comes first: a quest item never stays behind, even at or above the
            // never-teleport tier.
            return !item.QuestItem
                && PortalBlocks(item.Teleportable, item.ToolTier, teleportAllKey);
        }

        /// <summary>
        /// Which items stay behind, as indices into the list.
        /// </summary>
        public static List<int> Select(IList<MistItem> items, bool teleportAllKey)
        {
            List<int> blocked = new List<int>();
            // A null list gives an empty list, never null, so callers can read Count directly.
            if (items == null) { return blocked; }
            for (int i = 0; i < items.Count; i++)
            {
                // Indices point into the list as passed; removing items before using them shifts
                // every later index.
                if (StaysBehind(items[i], teleportAllKey)) { blocked.Add(i); }
            }
            return blocked;
        }

        /// <summary>
        /// Which step the Mist takes.
        /// </summary>
        public static MistGraveOutcome Decide(int blockedCount, bool graveAvailable, bool isReturn)
        {
            // No blocked item means nothing to do, whatever the grave state; a negative count
            // counts as none.
            if (blockedCount <= 0) { return MistGraveOutcome.Nothing; }
            // Blocked items with no grave are lost; AsksRefund then decides whether the escape is
            // refunded.
            if (!graveAvailable) { return MistGraveOutcome.Lost; }
            return MistGraveOutcome.Grave;
        }

        /// <summary>The player's line, or null for an ordinary step.</summary>
        public static string Message(MistGraveOutcome outcome)
        {
            switch (outcome)
            {
                case MistGraveOutcome.Grave: return MsgGrave;
                case MistGraveOutcome.RefuseEscape: return MsgRefuseEscape;
                case MistGraveOutcome.CarryOnReturn: return MsgCarryOnReturn;
                case MistGraveOutcome.Lost: return MsgLost;
                // Nothing and any other value give null: an ordinary step shows no line.
                default: return null;
            }
        }

        /// <summary>
        /// Does the Mist itself proceed? A refused escape leaves the player where they are.
        /// </summary>
        public static bool MistProceeds(MistGraveOutcome outcome)
        {
            // Every other outcome moves the player, Lost included.
            return outcome != MistGraveOutcome.RefuseEscape;
        }

        /// <summary>
        /// May the escape be refunded? Only a Mist Escape whose items were lost;
        /// a Return is not.
        /// </summary>
        public static bool AsksRefund(MistGraveOutcome outcome, bool isReturn)
        {
            return outcome == MistGraveOutcome.Lost && !isReturn;
        }

        /// <summary>
        /// The loss, in words: who, where, why, and which items.
        /// </summary>
        public static string LossLogLine(string playerName, long playerId,
            float x, float y, float z, bool isReturn, string reason, IList<MistLostItem> items)
        {
            // Invariant culture keeps the log the same on every machine: 12.5 prints as "12.5",
            // never "12,5".
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<string> parts = new List<string>();
            int stacks = 0;
            int total = 0;
            if (items != null)
            {
                foreach (MistLostItem it in items)
                {
                    stacks++;
                    // Stacks counts entries and total counts items: stacks of 50 and 20 give 2
                    // stack(s), 70 item(s).
                    total += it.Stack;
                    parts.Add(string.Format(inv,
                        "{0} x{1} (quality {2}, variant {3}{4})",
                        string.IsNullOrEmpty(it.Prefab) ? "?" : it.Prefab,
                        it.Stack, it.Quality, it.Variant,
                        it.Equipped ? ", was equipped" : ""));
                }
            }

            // Coordinates print to one decimal (12.345 becomes 12.3). An empty name becomes "?",
            // an empty reason "unknown", and no items "none".
            return string.Format(inv,
                "Mist grave could not be made; portal-blocked items LOST ({0}): "
                + "player {1} (id {2}) at ({3:0.0}, {4:0.0}, {5:0.0}); reason: {6}; "
                + "{7} stack(s), {8} item(s) in all: {9}.",
                isReturn ? "Mist Return" : "Mist Escape",
                string.IsNullOrEmpty(playerName) ? "?" : playerName,
                playerId, x, y, z,
                string.IsNullOrEmpty(reason) ? "unknown" : reason,
                stacks, total, parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray()));
        }

        /// <summary>
        /// Was the move checked? The saved grave must hold exactly what was moved.
        /// </summary>
        public static bool GraveVerified(int movedEntries, int movedStack,
            int savedEntries, int savedStack)
        {
            // Zero moved entries never verifies, even against an empty saved grave. Both the entry
            // count and the stack total must match.
            return movedEntries > 0
                && movedEntries == savedEntries
                && movedStack == savedStack;
        }

        /// <summary>
        /// Pulls the listed entries (matched by object identity, so duplicates
        /// cannot confuse it) out of <paramref name="from"/> and into
        /// <paramref name="to"/>, recording them in <paramref name="moved"/>; they
        /// are what <see cref="MoveBack{T}"/> puts back if the write fails.
        /// </summary>
        public static int MoveTo<T>(List<T> from, List<T> to, IList<T> items, List<T> moved)
            where T : class
        {
            int n = 0;
            foreach (T it in items)
            {
                // Skips nulls and entries no longer in the source; the moved check keeps a
                // repeated entry from moving twice. The return counts only real moves.
                if (it == null || !from.Contains(it) || moved.Contains(it)) { continue; }
                moved.Add(it);
                from.Remove(it);
                to.Add(it);
                n++;
            }
            return n;
        }

        /// <summary>
        /// The undo: removes the moved entries from the grave and puts them back
        /// where they came from.
        /// </summary>
        public static void MoveBack<T>(List<T> from, List<T> to, List<T> moved)
            where T : class
        {
            foreach (T it in moved)
            {
                // With no grave list the entries are only restored to the source.
                if (to != null) { to.Remove(it); }
                // The check keeps a restored entry from being added twice, so calling MoveBack
                // again adds no duplicates.
                if (!from.Contains(it)) { from.Add(it); }
            }
        }

        /// <summary>The decision, named for the call site.</summary>
        public static MistGraveOutcome AfterAttempt(
            int blockedCount, bool graveMade, bool isReturn)
        {
            // A grave that was not made fills the "available" slot, so its blocked items come out
            // as Lost.
            return Decide(blockedCount, graveMade, isReturn);
        }
    }
}
