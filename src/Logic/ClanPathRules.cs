/*
 * Decides which demigod path a character may hold from its vampire status and a stored or assigned
 * path name. CanonicalPath first normalises the name to a standard path's own spelling, or to the
 * path a gift belongs to. Decide then keeps only Eir for a human and anything but Eir for a
 * vampire. WantedPath, DecideClient and SoftRevoke build on Decide, and Tracker applies it to
 * player records. Tracker also remembers which life a vampire's path belonged to, so the path is
 * cleared when that vampire starts a new life.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Which demigod path a character may hold: a human keeps only Eir, a
    /// vampire keeps any path but Eir.
    /// </summary>
    public static class ClanPathRules
    {
        /// <summary>
        /// The answer from DecideClient: leave the client alone, grant the wanted path when none is
        /// held, or remove the path that is held.
        /// </summary>
        public enum ClientAction
        {
            None,
            Setup,
            Revoke
        }

        public static string NormalizeBloodline(string arg)
        {
            return VampireClans24.Parse(arg);
        }

        public static string ShowClan(string id)
        {
            return VampireClans24.Show(id);
        }

        /// <summary>The standard path's own spelling, or the path a gift
        /// belongs to; null for an empty name.</summary>
        public static string CanonicalPath(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string n = name.Trim();
            // The match ignores case after trimming but returns the list's own spelling, so "eir"
            // becomes "Eir"; any other name is resolved through DarkGifts35.PathOfGift.
            foreach (string p in Clans.StandardDemigodPaths)
                if (string.Equals(p, n, StringComparison.OrdinalIgnoreCase)) return p;
            return DarkGifts35.PathOfGift(n);
        }

        public static string Decide(bool isVampire, string storedPath)
        {
            string path = CanonicalPath(storedPath);
            // Decide returns "" rather than null for no path: a human holding anything but Eir
            // gets "", and so does a vampire holding Eir or an unresolved name.
            if (!isVampire) return path == "Eir" ? path : "";
            return path != null && path != "Eir" ? path : "";
        }

        /// <summary>The path to hold, or null for none.</summary>
        public static string WantedPath(bool isVampire, string assignedPath)
        {
            string path = Decide(isVampire, assignedPath);
            // Turns Decide's empty string into null, which is how DecideClient and SoftRevoke test
            // for "no path".
            return path.Length > 0 ? path : null;
        }

        public static ClientAction DecideClient(bool stateKnown, bool isVampire,
            string assignedPath, string currentPath)
        {
            // With the character's state unknown, nothing is set up or revoked.
            if (!stateKnown) return ClientAction.None;
            bool hasPath = !string.IsNullOrEmpty(currentPath);
            string wanted = WantedPath(isVampire, assignedPath);
            if (wanted == null) return hasPath ? ClientAction.Revoke : ClientAction.None;
            if (!hasPath) return ClientAction.Setup;
            // A held path that differs from the wanted one is revoked rather than switched
            // directly. The check trims and ignores case, so a human holding "eir " against an
            // assigned Eir gets None.
            return string.Equals(currentPath.Trim(), wanted, StringComparison.OrdinalIgnoreCase)
                ? ClientAction.None : ClientAction.Revoke;
        }

        public static bool SoftRevoke(bool isVampire, string assignedPath)
        {
            return WantedPath(isVampire, assignedPath) != null;
        }

        public static bool MenuMayOpen()
        {
            return false;
        }

        public static string MenuRefusal(bool isVampire)
        {
            return isVampire ? "$vg_msg_path_menu_vampire" : "$vg_msg_path_menu_human";
        }

        public static bool SetupAllowed(bool noSaveData, bool ourAssignment)
        {
            // Setup is refused only when there is no save data and the assignment is not ours.
            return !noSaveData || ourAssignment;
        }

        public static bool MuteAbilities(bool batFormActive)
        {
            return batFormActive;
        }

        /// <summary>
        /// Keeps each record's path in line with Decide, and drops a vampire's
        /// path when the vampire starts a new life.
        /// </summary>
        public sealed class Tracker
        {
            public bool Step(PlayerRecord r)
            {
                if (r == null) return false;
                string stored = r.DemigodPath ?? "";
                long life;
                // On a player's first Step there is no remembered life, so the stored path is
                // kept. After that, a vampire whose LifeId has changed loses its stored path
                // before Decide runs.
                if (r.IsVampire && _lifeOfPath.TryGetValue(r.PlayerId, out life)
                    && life != r.LifeId && stored.Length > 0)
                {
                    stored = "";
                }
                string decided = Decide(r.IsVampire, stored);
                // A human's entry is removed, so a later turning starts with no remembered life.
                if (r.IsVampire) _lifeOfPath[r.PlayerId] = r.LifeId;
                else _lifeOfPath.Remove(r.PlayerId);
                // Null is treated as "", so a record whose null path decides to "" reports no
                // change. True means DemigodPath was rewritten.
                if (decided == (r.DemigodPath ?? "")) return false;
                r.DemigodPath = decided;
                return true;
            }

            public void Clear() { _lifeOfPath.Clear(); }

            /// <summary>
            /// Player id to the life id seen at that player's last Step as a vampire.
            /// </summary>
            private readonly Dictionary<long, long> _lifeOfPath = new Dictionary<long, long>();
        }
    }
}
