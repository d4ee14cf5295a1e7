using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>
    /// Everything both ends must agree on for the Nightwarden ranks: where the section lives in the
    /// register, which RPCs exist, the level cap and the text tokens.
    /// </summary>
    public static class Ids67Ranks
    {
        public const string Section = "Nightwarden";
        public const string RpcHit = "VG_Ranks67_Hit";
        public const string RpcTags = "VG_Ranks67_Tags";
        public const string RegisterField = "nightwarden";
        public const string CommandWord = "rank";
        public const string HelpToken = "$vg_cmd_s5_help_rank";
        public const string LogRank = "nightwarden_rank";
        public const string LogAdmin = "nightwarden_admin";
        /// <summary>One credit per driven-off encounter.</summary>
        public const string LogDrivenOff = "nightwarden_driven_off";
        public const string LogDisguiseEnd = "nightwarden_disguise_end";
        /// <summary>
        /// NameTokens holds MaxRank entries, so keep the two in step.
        /// </summary>
        public const int MaxRank = 12;
        public const string Title = "$vg_l67ranks_title";
        public const string TitleFormer = "$vg_l67ranks_title_former";
        public const string Tag = "$vg_l67ranks_tag";
        public const string MsgReached = "$vg_l67ranks_msg_reached";
        public const string NameWithTag = "$vg_l67ranks_name_with_tag";
        public const string StatusTitles = "$vg_l67ranks_status_titles";
        public const string StatusTitleLine = "$vg_l67ranks_status_title_line";
        public const string StatusPoints = "$vg_l67ranks_status_points";
        public const string StatusPointsTop = "$vg_l67ranks_status_points_top";
        public const string Usage = "$vg_l67ranks_usage";
        public const string BadRank = "$vg_l67ranks_bad_rank";
        public const string ListHead = "$vg_l67ranks_list_head";
        public const string ListLine = "$vg_l67ranks_list_line";
        public const string ListFormer = "$vg_l67ranks_list_former";
        public const string ListNone = "$vg_l67ranks_list_none";
        public const string ListMore = "$vg_l67ranks_list_more";
        public const string RankNone = "$vg_l67ranks_rank_none";
        public const string SetOk = "$vg_l67ranks_set_ok";
        public const string SetSame = "$vg_l67ranks_set_same";
        public const string NotReady = "$vg_l67ranks_not_ready";
        public static readonly string[] NameTokens = new string[]
        {
            "$vg_l67ranks_name_1", "$vg_l67ranks_name_2", "$vg_l67ranks_name_3", "$vg_l67ranks_name_4",
            "$vg_l67ranks_name_5", "$vg_l67ranks_name_6", "$vg_l67ranks_name_7", "$vg_l67ranks_name_8",
            "$vg_l67ranks_name_9", "$vg_l67ranks_name_10", "$vg_l67ranks_name_11", "$vg_l67ranks_name_12"
        };
    }

    /// <summary>
    /// Decides which nightwarden names are above which player's head.
    /// </summary>
    public static class NameTags67
    {
        public const int MaxTagsPerPlayer = 4;
        public const int MaxPlayers = 256;
        public const int MaxTagLength = 200;

        /// <summary>
        /// The name table: every online player who HAS at least one tag, in player-id order, at most
        /// <see cref="MaxPlayers"/> entries and <see cref="MaxTagsPerPlayer"/> tags each. Tags longer
        /// than <see cref="MaxTagLength"/> are skipped rather than truncated.
        /// </summary>
        public static SortedDictionary<long, List<string>> Build(IEnumerable<long> online,
            Func<long, IList<string>> tagsOf)
        {
            // SortedDictionary keeps ascending id order. Id 0 and repeated ids are skipped. The
            // cap counts only players stored with tags, so players with no tags take no slot.
            SortedDictionary<long, List<string>> table = new SortedDictionary<long, List<string>>();
            if (online == null || tagsOf == null) return table;
            foreach (long id in online)
            {
                if (id == 0L || table.ContainsKey(id) || table.Count >= MaxPlayers) continue;
                IList<string> src = null;
                // A throwing tag lookup counts as no tags for that player.
                try { src = tagsOf(id); } catch { src = null; }
                if (src == null) continue;

                List<string> kept = new List<string>();
                foreach (string t in src)
                {
                    // Empty or overlong tags are skipped and do not count toward the four.
                    if (string.IsNullOrEmpty(t) || t.Length > MaxTagLength) continue;
                    kept.Add(t);
                    if (kept.Count >= MaxTagsPerPlayer) break;
                }
                // Players left with no tags get no row.
                if (kept.Count > 0) table[id] = kept;
            }
            return table;
        }

        /// <summary>
        /// The table for ONE recipient only. A vampire is handed <paramref name="vampireView"/> in
        /// full; a mortal gets <paramref name="mortalView"/> with their own row taken from the vampire
        /// view, and the mortal view itself when that row is already the same.
        /// </summary>
        public static SortedDictionary<long, List<string>> ForRecipient(
            SortedDictionary<long, List<string>> vampireView, SortedDictionary<long, List<string>> mortalView,
            long recipientId, bool recipientIsVampire)
        {
            vampireView = vampireView ?? new SortedDictionary<long, List<string>>();
            mortalView = mortalView ?? new SortedDictionary<long, List<string>>();
            // A vampire receives the vampireView instance itself, not a copy.
            if (recipientIsVampire) return vampireView;

            List<string> theirs;
            vampireView.TryGetValue(recipientId, out theirs);
            List<string> minus;
            mortalView.TryGetValue(recipientId, out minus);
            // When the recipient's own row already matches, the shared mortalView instance is
            // returned. Otherwise a copy is made, with the recipient's row taken from the vampire
            // view.
            if (SameTags(theirs, minus)) return mortalView;

            SortedDictionary<long, List<string>> rv =
                new SortedDictionary<long, List<string>>(mortalView);
            if (theirs == null) rv.Remove(recipientId);
            else if (rv.ContainsKey(recipientId) || rv.Count < MaxPlayers) rv[recipientId] = theirs;
            return rv;
        }

        private static bool SameTags(List<string> a, List<string> b)
        {
            // Two nulls are equal and one null differs. Otherwise the lists must match in order
            // under ordinal comparison.
            if (a == null || b == null) return ReferenceEquals(a, b);
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// A deterministic fold of the online id set and every row's tags, for holders that want to
        /// know IF anything changed without comparing whole tables.
        /// </summary>
        public static string Signature(IEnumerable<long> online, SortedDictionary<long, List<string>> table)
        {
            List<long> ids = new List<long>();
            // Duplicate ids are dropped and the rest sorted, so the order of the online list does
            // not change the result.
            if (online != null) foreach (long id in online) { if (!ids.Contains(id)) ids.Add(id); }
            ids.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (long id in ids) sb.Append(id.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append('|');
            if (table != null)
            {
                foreach (KeyValuePair<long, List<string>> row in table)
                {
                    sb.Append(row.Key.ToString(CultureInfo.InvariantCulture)).Append('=');
                    // Each tag is length-prefixed, so ["ab"] gives "2:ab" while ["a","b"] gives
                    // "1:a1:b". For example, online {5, 3} with row 3 = ["x"] gives "3,5,|3=1:x;".
                    foreach (string t in row.Value) sb.Append(t.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(t);
                    sb.Append(';');
                }
            }
            return sb.ToString();
        }

        // ------------------------------------------------ applying the table, by name

        /// <summary>
        /// True when a remote table came from the current server peer.
        /// </summary>
        public static bool AcceptFrom(long sender, long serverPeer) { return sender != 0L && sender == serverPeer; }

        /// <summary>
        /// Applies <b>every entry, in order</b> of <paramref name="resolvedTags"/> to
        /// <paramref name="name"/>; <paramref name="withTag"/> turns a name and a tag into the
        /// displayed line.
        /// </summary>
        public static string Decorate(string name, IList<string> resolvedTags, Func<string, string, string> withTag)
        {
            // An empty name comes back as is, with null becoming "". Each non-empty tag wraps the
            // previous result, so the last tag is outermost: [A, B] gives withTag(withTag(name,
            // A), B).
            if (string.IsNullOrEmpty(name) || resolvedTags == null || withTag == null) return name ?? "";
            string a = name;
            foreach (string t in resolvedTags)
            {
                if (!string.IsNullOrEmpty(t)) a = withTag(a, t);
            }
            return a;
        }
    }
}
