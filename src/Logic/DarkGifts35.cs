/*
 * Maps demigod path keys to Eir's Embrace gift names and back. Token and AdminName pass a path
 * through ClanPathRules.CanonicalPath before building a text token. List maps each path through
 * Token. PathOfGift and TryRename both search the shared Names table: one compares the letters of
 * each display name, the other compares the key exactly.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic
{
    /// <summary>Display names for Eir's Embrace gifts. Identity is still the demigod path key.</summary>
    public static class DarkGifts35
    {
        /// <summary>
        /// Keys are compared ordinally, so "thor" is a different key from "Thor".
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Names =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "Thor", "Stormblood" },
                { "Hraesvelgr", "Skyblood" },
                { "Brokkr", "Ironblood" },
                { "Njord", "Tideblood" },
                { "Ullr", "Huntblood" },
                { "Kvasir", "Thornblood" },
                { "Fenrir", "Wolfblood" },
                { "Hel", "Graveblood" },
                { "Surtr", "Emberblood" },
                { "Freyja", "Witchblood" },
                { "Eir", "Eir's blessing" },
            };

        public static string Token(string path)
        {
            string p = ClanPathRules.CanonicalPath(path);
            // A path that does not canonicalise comes back as given, with null turned into an
            // empty string. Otherwise the canonical key is lowercased, so a canonical Thor gives
            // $vg_name_gift_thor.
            return p == null ? path ?? "" : "$vg_name_gift_" + p.ToLowerInvariant();
        }

        /// <summary>Staff-facing name with the raw path backing it, for grants, revokes and exports.</summary>
        public static string AdminName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path ?? "";
            }
            string p = ClanPathRules.CanonicalPath(path);
            return p == null ? path : Token(p) + " (" + p + ")";
        }

        /// <summary>
        /// A null sequence gives an empty string. A path that does not canonicalise appears as
        /// itself in the list.
        /// </summary>
        public static string List(IEnumerable<string> paths) =>
            string.Join(", ", (paths ?? System.Linq.Enumerable.Empty<string>()).Select(Token).ToArray());

        /// <summary>Finds a path from any displayed gift name. Case-folded and letters only, so "Wolfblood",
        /// "Wolf blood" and "wolf-blood" all resolve.</summary>
        public static string PathOfGift(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The input and each display name are squashed the same way, so "eirs blessing"
            // matches "Eir's blessing". The first matching entry found is returned.
            string wanted = Squash(name);
            foreach (KeyValuePair<string, string> kv in Names)
            {
                if (Squash(kv.Value) == wanted)
                {
                    return kv.Key;
                }
            }
            return null;
        }

        private static string Squash(string s) => new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(s, char.IsLetter))).ToLowerInvariant();

        /// <summary>Gift names that work as commands: no spaces, no apostrophes.</summary>
        public static IEnumerable<string> CommandWords() => Names.Values.Where(v => v.IndexOf(' ') < 0 && v.IndexOf('\'') < 0);

        public static bool TryRename(string value, out string gift)
        {
            gift = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            string wanted = value.Trim();
            foreach (KeyValuePair<string, string> kv in Names)
            {
                // The key must match exactly after trimming, with case kept, so " Thor " finds
                // Stormblood but "thor" finds nothing.
                if (string.Equals(kv.Key, wanted, System.StringComparison.Ordinal))
                {
                    gift = kv.Value;
                    return true;
                }
            }
            return false;
        }
    }
}
