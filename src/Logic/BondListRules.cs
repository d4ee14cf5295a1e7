using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// HUD bond-list rules: the list is derived from the BloodBond data on the embrace runes.
    /// </summary>
    public static class BondListRules
    {
        /// <summary>
        /// All vampires bound to <paramref name="regnantLifeId"/> (the vampire whose HUD this is),
        /// across the given bonds, deduped by bound player, stable-sorted by bond start.
        /// Names resolved lazily (only unique bonds pay the lookup) via <paramref name="nameOf"/>.
        /// </summary>
        public static List<BondedVampire> BoundTo(IEnumerable<BloodBond> bonds, long regnantLifeId, Func<long, string> nameOf)
        {
            List<BondedVampire> result = new List<BondedVampire>();
            // Null bonds or an id of 0 give an empty list, never null, so callers can always
            // iterate the result.
            if (bonds == null || regnantLifeId == 0L) return result;
            List<BloodBond> mine = new List<BloodBond>();
            foreach (BloodBond bond in bonds)
                if (bond != null && bond.ToLifeId == regnantLifeId) mine.Add(bond);
            // SinceUtc first; BoundPlayerId breaks same-tick ties so the order is never arbitrary.
            mine.Sort(delegate(BloodBond x, BloodBond y)
            {
                return x.SinceUtc != y.SinceUtc
                    ? x.SinceUtc.CompareTo(y.SinceUtc)
                    : x.BoundPlayerId.CompareTo(y.BoundPlayerId);
            });
            // Dedup runs after the sort, so each bound player keeps only their earliest bond.
            HashSet<long> seen = new HashSet<long>();
            foreach (BloodBond bond in mine)
            {
                if (!seen.Add(bond.BoundPlayerId)) continue; // one entry per bound player
                // nameOf runs once per unique player. Without it, the invariant-culture id stands
                // in as the name.
                result.Add(new BondedVampire(bond.BoundPlayerId,
                    nameOf != null ? nameOf(bond.BoundPlayerId) : bond.BoundPlayerId.ToString(CultureInfo.InvariantCulture)));
            }
            return result;
        }

        /// <summary>
        /// Change signature for the UI-refresh cache: null/empty → "", else in-order
        /// join of "id=name;" — any membership, order, rename or deletion change differs.
        /// </summary>
        public static string Signature(IList<BondedVampire> list)
        {
            // Null and empty give the same signature, so a switch between them does not trigger a
            // refresh.
            if (list == null || list.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            foreach (BondedVampire entry in list)
            {
                // Invariant culture keeps the id part identical whatever the client locale is.
                sb.Append(entry.PlayerId.ToString(CultureInfo.InvariantCulture)).Append('=').Append(entry.Name).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>Key for the rune line of the HUD: singular, or the counting
        /// variant once there are at least two.</summary>
        public static string RuneLabel(int count)
        {
            // Counts of 1, 0 and below all take the singular key.
            return count > 1 ? VgLang.T("$vg_hud_bond_master_count", count.ToString(CultureInfo.InvariantCulture)) : "$vg_hud_bond_master";
        }

        /// <summary>
        /// Compact textual body of the HUD block: "Bound to: X.",
        /// then "Bound to me: n." + one "\n  Name" per entry, or "Bound to me: none."
        /// </summary>
        public static string ListText(IList<BondedVampire> boundToMe, string iAmBoundTo)
        {
            List<string> parts = new List<string>();
            // A null or empty name shows the "bound to none" line instead of an empty name.
            parts.Add(string.IsNullOrEmpty(iAmBoundTo) ? "$vg_cmd_hud_bound_none" : VgLang.T("$vg_cmd_hud_bound_to", iAmBoundTo));
            parts.Add("\n");
            if (boundToMe == null || boundToMe.Count == 0)
            {
                parts.Add("$vg_cmd_hud_bound_me_none");
            }
            else
            {
                parts.Add(VgLang.T("$vg_cmd_hud_bound_me", boundToMe.Count.ToString(CultureInfo.InvariantCulture)));
                foreach (BondedVampire entry in boundToMe)
                {
                    parts.Add("\n  ");
                    // An entry with no resolved name falls back to its numeric id, so the line is
                    // never blank.
                    parts.Add(string.IsNullOrEmpty(entry.Name) ? entry.PlayerId.ToString(CultureInfo.InvariantCulture) : entry.Name);
                }
            }
            return VgLang.Concat(parts.ToArray());
        }
    }
}
