/*
 * Decides whether a buy-back offer applies to a player at a totem, turns that verdict into a
 * message token, and checks payment and rescue thresholds. It also keeps a ledger of rescue counts
 * per player and clan. RescueBook is the only stateful part. Its entries are added, pruned against
 * a betrayal check, and written to or read back from tab-separated lines, where Parse rebuilds a
 * book through Add.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>Buy-back offer, payment and lair rescues. No Unity, no I/O.</summary>
    public static class Buyback45
    {
        /// <summary>Default cost: coins, vials, rescues.</summary>
        public const int DefaultOfferCoins = 500;
        public const int DefaultOfferVials = 5;
        public const int DefaultRescuesNeeded = 3;

        public const float DefaultOfferReach = 6;

        public const string DefaultVialItem = "Bloodbag";
        public const string CoinItem = "Coins";

        public static Offer45 CheckOffer(
            bool enabled,
            bool knownTotem,
            string totemClan,
            float distance,
            float reach,
            bool isVampire,
            bool betrayedThatClan)
        {
            if (!enabled)
            {
                return Offer45.Off;
            }
            // An unknown totem proves nothing; neither does one of no vampire clan.
            if (!knownTotem || !VampireClans24.IsVampireClan(totemClan))
            {
                return Offer45.UnknownTotem;
            }
            // The checks run in a fixed order, so an offer that is both too far and mortal reports
            // TooFar. Reach is never taken below 0.5, so a reach of 0 still allows 0.5; a NaN
            // distance is always too far.
            if (float.IsNaN(distance) || distance > Math.Max(0.5f, reach))
            {
                return Offer45.TooFar;
            }
            if (!isVampire)
            {
                return Offer45.NotVampire;
            }
            if (!betrayedThatClan)
            {
                return Offer45.NotBetrayed;
            }
            return Offer45.Ok;
        }

        public static string OfferToken(Offer45 v)
        {
            switch (v)
            {
                case Offer45.Ok: return "$vg_msg_l45_offer_ok";
                case Offer45.Off: return "$vg_msg_l45_offer_off";
                case Offer45.TooFar: return "$vg_msg_l45_offer_far";
                case Offer45.NotVampire: return "$vg_msg_l45_offer_mortal";
                case Offer45.NotBetrayed: return "$vg_msg_l45_offer_not_betrayed";
                // UnknownTotem has no case of its own and shares this token with any unlisted
                // value.
                default: return "$vg_msg_l45_offer_unknown";
            }
        }

        /// <summary>Pay the whole cost or nothing at all.</summary>
        public static bool CanPay(int coinsHave, int vialsHave, int coinsCost, int vialsCost) =>
            coinsHave >= Math.Max(0, coinsCost) && vialsHave >= Math.Max(0, vialsCost);

        /// <summary>The offer is shown to a vampire, only for a clan it has betrayed.</summary>
        public static bool ShowsOffer(bool enabled, bool isVampire, bool betrayedThatClan) =>
            enabled && isVampire && betrayedThatClan;

        /// <summary>A lair counts as a rescue when captives were freed from it, both
        /// clans are vampire clans, and the lair is not of the betrayed clan.</summary>
        public static bool RescueCounts(string betrayedClan, string campClan, int freed) =>
            freed > 0 && VampireClans24.IsVampireClan(betrayedClan) && VampireClans24.IsVampireClan(campClan) && campClan != betrayedClan;

        /// <summary>Enough rescues to buy back.</summary>
        public static bool BuysBack(int rescues, int needed) => needed > 0 && rescues >= needed;
        /// <summary>
        /// Never negative: with 5 rescues and 3 needed this gives 0, not -2.
        /// </summary>
        public static int Left(int rescues, int needed) => Math.Max(0, needed - rescues);

        /// <summary>Per-(player, clan) count of rescues, with a tab-separated text form.</summary>
        public sealed class RescueBook
        {
            /// <summary>
            /// Player id maps to a clan-to-count table with ordinal clan keys; Remove drops a
            /// player's table once it is empty.
            /// </summary>
            readonly Dictionary<long, Dictionary<string, int>> _by = new Dictionary<long, Dictionary<string, int>>();

            /// <summary>Across every player.</summary>
            public int Count => _by.Values.Sum(d => d.Count);

            /// <summary>
            /// A missing player, missing clan or null clan reads as 0.
            /// </summary>
            public int Get(long playerId, string clan) =>
                _by.TryGetValue(playerId, out var d) && clan != null && d.TryGetValue(clan, out int n) ? n : 0;

            public int Add(long playerId, string clan, int n)
            {
                // Player id 0, a null clan and non-positive amounts change nothing and just report
                // the current count.
                if (playerId == 0 || clan == null || n <= 0)
                {
                    return Get(playerId, clan);
                }
                if (!_by.TryGetValue(playerId, out var d))
                {
                    _by[playerId] = d = new Dictionary<string, int>(StringComparer.Ordinal);
                }
                // A clan not yet present leaves have at 0, so the first Add of 2 stores 2; a later
                // Add of 1 stores and returns 3.
                d.TryGetValue(clan, out int have);
                d[clan] = have + n;
                return have + n;
            }

            public bool Remove(long playerId, string clan)
            {
                if (!_by.TryGetValue(playerId, out var d) || clan == null || !d.Remove(clan))
                {
                    return false;
                }
                // Dropping the empty table keeps players with no clans out of Count and ToText.
                if (d.Count == 0)
                {
                    _by.Remove(playerId);
                }
                return true;
            }

            /// <summary>Drops the counts for clans the player is no longer betrayed to;
            /// returns how many were dropped.</summary>
            public int Prune(Func<long, string, bool> stillBetrayed)
            {
                int gone = 0;
                // Keys are copied to lists first because Remove changes both dictionaries during
                // the loop.
                foreach (long pid in _by.Keys.ToList())
                {
                    foreach (string clan in _by[pid].Keys.ToList())
                    {
                        // A null predicate drops every entry.
                        if (stillBetrayed == null || !stillBetrayed(pid, clan))
                        {
                            Remove(pid, clan);
                            gone++;
                        }
                    }
                }
                return gone;
            }

            public string ToText()
            {
                var sb = new StringBuilder();
                // Players ascend by id and clans by ordinal order, so the same book always gives
                // the same text, one "rescue", id, clan, count line each.
                foreach (long pid in _by.Keys.OrderBy(x => x))
                {
                    foreach (var kv in _by[pid].OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        sb.Append("rescue\t").Append(pid.ToString(CultureInfo.InvariantCulture))
                          .Append('\t').Append(kv.Key).Append('\t')
                          .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    }
                }
                return sb.ToString();
            }

            public static RescueBook Parse(string text)
            {
                var book = new RescueBook();
                if (string.IsNullOrEmpty(text))
                {
                    return book;
                }
                // Trimming the trailing carriage return lets CRLF text parse like LF text.
                foreach (string line in text.Split('\n'))
                {
                    string[] cols = line.TrimEnd('\r').Split('\t');
                    // Lines with other than four columns, another first column or unparsable
                    // numbers are skipped without error.
                    if (cols.Length == 4 && cols[0] == "rescue"
                        && long.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long pid)
                        && int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    {
                        // Going through Add means id 0 and non-positive counts are dropped, and
                        // repeated lines for one player and clan add together.
                        book.Add(pid, cols[2], n);
                    }
                }
                return book;
            }
        }
    }
}
