/*
 * Keeps one in-memory VillageRecord54 per site id in a static dictionary and creates it on first
 * access through Record. A missing record is filled lazily from the saved text returned by Loader,
 * and changes made before that load are merged into the saved values. Every change adds the site
 * to Dirty and raises StoreChanged, MoodChanged or TraderStockAdded. The per-day trade mood cap
 * depends on the caller keeping Today current. Pack, Clear and ResetForTests control what stays in
 * memory and what is re-read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    // Village life, everything about one place in one object: its food and
    // mead stores, its mood, the prices and witnesses that follow from them,
    // and the trader stock it holds.
    public static class VillageLife54
    {
        public const string Food = "food";
        public const string Mead = "mead";
        public const string ReasonWork = "work";
        public const string ReasonEat = "eat";
        public const string ReasonTrade = "trade";
        public const string ReasonCaravan = "caravan";
        public const string ReasonDelivery = "delivery";
        public const string ReasonChain = "chain";
        public const string ReasonBite = "bite";
        public const string ReasonRaid = "raid";
        public const string ReasonFear = "fear";
        public const string ReasonDeath = "death";
        public const string ReasonFreed = "freed";
        public const string ReasonRepaired = "repaired";
        public const string ReasonRebuilt = "rebuilt";
        public const string ReasonDaily = "daily";

        /// <summary>
        /// Keys are compared ordinally; Record stores a null site under the empty key.
        /// </summary>
        static readonly Dictionary<string, VillageRecord54> sites =
            new Dictionary<string, VillageRecord54>(StringComparer.Ordinal);
        public static VillageNeedsSettings54 Settings = new VillageNeedsSettings54();
        /// <summary>
        /// Every change adds its site here; within this class only Clear and ResetForTests empty
        /// it.
        /// </summary>
        public static readonly HashSet<string> Dirty = new HashSet<string>(StringComparer.Ordinal);
        public static long Today;                     // the caller's day, for the per-day mood caps
        /// <summary>
        /// Returns a site's saved text, or null when there is none; TryLoad treats an exception
        /// like null.
        /// </summary>
        public static Func<string, string> Loader;

        public static event Action<string, string, float, string> StoreChanged;
        public static event Action<string, float, string> MoodChanged;
        public static event Action<string, string, int, string> TraderStockAdded;

        /// <summary>
        /// A missing site gets a Fresh record before loading, so changes made while Loader is unset
        /// still count and are merged later. While a record is unloaded, each call tries the Loader
        /// again.
        /// </summary>
        public static VillageRecord54 Record(string site)
        {
            var key = site ?? "";
            VillageRecord54 r;
            if (sites.TryGetValue(key, out r))
            {
                if (!r.Loaded && Loader != null) r = TryLoad(key, r);
                return r;
            }
            r = new VillageRecord54 { Fresh = true };
            sites[key] = r;
            if (Loader != null) r = TryLoad(key, r);
            return r;
        }

        // True once this site has a record in memory.
        public static bool Known(string site)
        {
            // Only checks the dictionary; unlike Record, it never creates or loads a record.
            return site != null && sites.ContainsKey(site);
        }

        public static IEnumerable<string> Sites { get { return sites.Keys; } }

        // A site not yet loaded in this session is filled from the saved record;
        // what is already in memory is added on top of it.
        static VillageRecord54 TryLoad(string site, VillageRecord54 r)
        {
            string text;
            try { text = Loader(site); } catch { text = null; }
            // No saved text leaves Loaded false, so the next Record call asks the Loader again.
            if (text == null) return r;
            var saved = VillageRecord54.Unpack(text);
            // Unreadable text marks the in-memory record as loaded, so it is kept and never
            // re-read.
            if (saved == null) { r.Loaded = true; return r; }
            // Saved and in-memory amounts are added. For example, saved food 100 plus 30 gained
            // before load gives 130 under a 400 cap, and a saved mood of 20 with -5 in memory
            // gives 15.
            saved.Food = Clamp(saved.Food + r.Food, Settings.FoodCap);
            saved.Mead = Clamp(saved.Mead + r.Mead, Settings.MeadCap);
            saved.Mood = ClampMood(saved.Mood + r.Mood);
            foreach (var kv in r.Stock)
            {
                int have;
                // Merged stock lines are capped at StockPerItem but not checked against
                // StockLines.
                saved.Stock[kv.Key] = Math.Min(Settings.StockPerItem,
                    (saved.Stock.TryGetValue(kv.Key, out have) ? have : 0) + kv.Value);
            }
            saved.Loaded = true;
            // The saved object replaces the in-memory one, so callers must use the returned record
            // rather than the one they passed in.
            sites[site] = saved;
            // Marked dirty only when the pre-load record carried changes that the save does not
            // yet hold.
            if (r.Food != 0 || r.Mead != 0 || r.Mood != 0 || r.Stock.Count > 0) Dirty.Add(site);
            return saved;
        }

        public static void Put(string site, VillageRecord54 r)
        {
            if (string.IsNullOrEmpty(site) || r == null) return;
            r.Loaded = true;
            sites[site] = r;
            Dirty.Add(site);
        }

        static float Clamp(float v, float cap)
        {
            // Cap 400 holds 450 at 400, a negative value becomes 0, and a negative cap pins the
            // result to 0.
            return Math.Max(0f, Math.Min(Math.Max(0f, cap), v));
        }

        static float ClampMood(float v)
        {
            return Math.Max(VillageNeedsSettings54.MoodMin, Math.Min(VillageNeedsSettings54.MoodMax, v));
        }

        static float Cap(string kind)
        {
            // Any kind other than mead uses the food cap.
            return kind == Mead ? Settings.MeadCap : Settings.FoodCap;
        }

        public static float Stored(string site, string kind)
        {
            if (string.IsNullOrEmpty(site)) return 0f;
            var r = Record(site);
            // Creates the record if needed; an unknown kind reads as 0.
            return kind == Food ? r.Food : kind == Mead ? r.Mead : 0f;
        }

        public static void AddStore(string site, string kind, float amount, string reason)
        {
            // NaN, non-positive amounts and unknown kinds are ignored. The event carries the new
            // total, and it fires even when the cap left the total unchanged: food 395 plus 10
            // under cap 400 reports 400.
            if (string.IsNullOrEmpty(site) || amount <= 0f || float.IsNaN(amount)
                || (kind != Food && kind != Mead)) return;
            var r = Record(site);
            var now = Clamp((kind == Food ? r.Food : r.Mead) + amount, Cap(kind));
            if (kind == Food) r.Food = now; else r.Mead = now;
            Dirty.Add(site);
            var changed = StoreChanged;
            if (changed != null) changed(site, kind, now, reason);
            // Goods received by trade, caravan or delivery lift the village's mood.
            if (reason == ReasonTrade || reason == ReasonCaravan || reason == ReasonDelivery)
                TradeMood(site, r);
        }

        // Receiving goods lifts the mood, capped per day rather than able to pin
        // a village giddy.
        static void TradeMood(string site, VillageRecord54 r)
        {
            var s = Settings;
            if (!s.MoodOn || s.MoodTrade <= 0f) return;
            // The running total resets only when Today changes, so a caller that never advances
            // Today never resets the cap. With 5 already gained and a cap of 6, the gain is 1.
            if (r.TradeDay != Today) { r.TradeDay = Today; r.TradeToday = 0f; }
            var gain = Math.Min(s.MoodTrade, s.MoodTradePerDay - r.TradeToday);
            if (gain <= 0f) return;
            r.TradeToday += gain;
            ChangeMood(site, gain, ReasonTrade);
        }

        // Returns false when the store could not cover the amount; the store is
        // taken down to zero and announced either way.
        public static bool TakeStore(string site, string kind, float amount, string reason)
        {
            // Invalid input asks for nothing and reports true. Food 3 minus 5 becomes 0 and
            // reports false.
            if (string.IsNullOrEmpty(site) || amount <= 0f || float.IsNaN(amount)
                || (kind != Food && kind != Mead)) return true;
            var r = Record(site);
            var was = kind == Food ? r.Food : r.Mead;
            var now = Math.Max(0f, was - amount);
            if (kind == Food) r.Food = now; else r.Mead = now;
            Dirty.Add(site);
            var changed = StoreChanged;
            if (changed != null) changed(site, kind, now, reason);
            return was >= amount;
        }

        // The village's temper, -100..100.
        public static float Mood(string site)
        {
            return string.IsNullOrEmpty(site) ? 0f : Record(site).Mood;
        }

        // Moves morale within its bounds and announces the change. Silent when
        // the feature is off, so an upgrade lands on an untouched world.
        public static void ChangeMood(string site, float delta, string reason)
        {
            // No event when clamping leaves the value unchanged, for example a mood of 100 raised
            // by 5.
            if (string.IsNullOrEmpty(site) || delta == 0f || float.IsNaN(delta) || !Settings.MoodOn) return;
            var r = Record(site);
            var now = ClampMood(r.Mood + delta);
            if (now == r.Mood) return;
            r.Mood = now;
            Dirty.Add(site);
            var changed = MoodChanged;
            if (changed != null) changed(site, now, reason);
        }

        public static StoreLevel54 Level(string site)
        {
            // A null or empty site reads as Plenty without creating a record.
            return string.IsNullOrEmpty(site) ? StoreLevel54.Plenty
                : VillageNeeds54.Level(Record(site), Settings);
        }

        public static float PriceMultiplier(string site)
        {
            // A feature that is off changes nothing it could change: with needs
            // off every village is priced at Plenty, and with mood off the mood
            // is read as calm.
            if (string.IsNullOrEmpty(site)) return 1f;
            var r = Record(site);
            return VillageNeeds54.Price(
                Settings.On ? VillageNeeds54.Level(r, Settings) : StoreLevel54.Plenty,
                Settings.MoodOn ? r.Mood : 0f, Settings);
        }

        public static float WitnessMultiplier(string site)
        {
            return string.IsNullOrEmpty(site) ? 1f : VillageNeeds54.Witness(Record(site).Mood, Settings);
        }

        public static void AddTraderStock(string site, string item, int count, string reason)
        {
            if (string.IsNullOrEmpty(site) || string.IsNullOrEmpty(item) || count <= 0) return;
            // Only names accepted by Missions43b.IsName enter the stock. The event still fires
            // with the requested count, even when nothing was entered.
            if (ZaltaVel.Logic.Settlements43.Missions43b.IsName(item))
            {
                var r = Record(site);
                int have;
                var was = r.Stock.TryGetValue(item, out have) ? have : 0;
                // A new line is only opened while there is room for another;
                // otherwise nothing is entered.
                if (was > 0 || r.Stock.Count < Settings.StockLines)
                {
                    // Max(1, ...) lets a line hold one item even when StockPerItem is 0 or below.
                    // With 45 held, a cap of 50 and 10 added, the line holds 50.
                    r.Stock[item] = Math.Min(Math.Max(1, Settings.StockPerItem), was + count);
                    Dirty.Add(site);
                }
            }
            var added = TraderStockAdded;
            if (added != null) added(site, item, count, reason);
        }

        /// <summary>
        /// Returns the amount actually taken. A line that is emptied is removed, which frees a slot
        /// under StockLines.
        /// </summary>
        public static int TakeTraderStock(string site, string item, int count)
        {
            if (string.IsNullOrEmpty(site) || string.IsNullOrEmpty(item) || count <= 0) return 0;
            var r = Record(site);
            int have;
            if (!r.Stock.TryGetValue(item, out have) || have <= 0) return 0;
            int took = Math.Min(have, count);
            if (have - took > 0) r.Stock[item] = have - took; else r.Stock.Remove(item);
            Dirty.Add(site);
            return took;
        }

        public static int TraderStock(string site, string item)
        {
            if (string.IsNullOrEmpty(site) || item == null) return 0;
            int have;
            return Record(site).Stock.TryGetValue(item, out have) ? have : 0;
        }

        public static float TickSeconds(float baseSeconds, float nearestPlayer)
        {
            return VillageNeeds54.TickSeconds(baseSeconds, nearestPlayer, Settings);
        }

        /// <summary>
        /// The first Step on a Fresh record adds the starting stores from VillageNeeds54.New for
        /// the settler count to whatever the record already holds. Clearing Fresh makes this happen
        /// only once. The site is marked dirty even when needs are off.
        /// </summary>
        public static NeedsResult54 Step(string site, NeedsInput54 input)
        {
            if (string.IsNullOrEmpty(site) || input == null) return new NeedsResult54();
            var r = Record(site);
            if (r.Fresh)
            {
                var grant = VillageNeeds54.New(input.Settlers, Settings);
                r.Fresh = false;
                r.Food = Clamp(r.Food + grant.Food, Settings.FoodCap);
                r.Mead = Clamp(r.Mead + grant.Mead, Settings.MeadCap);
                r.Settlers = Math.Max(0, input.Settlers);
                r.Level = VillageNeeds54.Level(r, Settings);
            }
            // Off: nothing is eaten, nothing grows and no starvation is reported.
            // The store is left as it is.
            var result = !Settings.On ? new NeedsResult54 { Level = r.Level }
                : VillageNeeds54.Step(site, r, input, Settings);
            Dirty.Add(site);
            return result;
        }

        /// <summary>
        /// VillageNeeds54.Plan decides what is taken and paid. Only an Ok verdict advances the job
        /// and fills the stores.
        /// </summary>
        public static NeedsVerdict54 Deliver(string site, IDictionary<string, int> held,
            out Dictionary<string, int> taken, out float food, out float mead,
            out int coins, out int standing)
        {
            var r = Record(site);
            var verdict = VillageNeeds54.Plan(r, held, Settings,
                out taken, out food, out mead, out coins, out standing);
            if (verdict != NeedsVerdict54.Ok) return verdict;

            var job = r.Job;
            if (job != null)
            {
                // The job is credited only up to what it still lacks, but the store below gets the
                // full amount. A job wanting 20 food with 15 received and 8 delivered ends at 20,
                // and the store gains 8 plus the delivery mood bonus from AddStore.
                job.FoodGot += Math.Min(food, job.FoodLeft);
                job.MeadGot += Math.Min(mead, job.MeadLeft);
                job.StandingPaid += standing;
                if (job.Full) r.Job = null;
            }
            if (food > 0) AddStore(site, Food, food, ReasonDelivery);
            if (mead > 0) AddStore(site, Mead, mead, ReasonDelivery);
            Dirty.Add(site);
            return verdict;
        }

        public static string Pack(string site)
        {
            // Packing an unknown site creates a record for it first.
            var r = Record(site);
            var text = r.Pack();
            // Once packed, the record holds what a later load would read back, so it is not merged again.
            r.Loaded = true;
            return text;
        }

        /// Wipes every village record, loaded and ready to save.
        public static void Clear()
        {
            // Unlike ResetForTests, this keeps Loader, Settings and the event subscribers.
            sites.Clear();
            Dirty.Clear();
            Today = 0;
        }

        // Test-only: back to a fresh process's state.
        public static void ResetForTests()
        {
            sites.Clear();
            Dirty.Clear();
            Today = 0;
            Loader = null;
            Settings = new VillageNeedsSettings54();
            StoreChanged = null;
            MoodChanged = null;
            TraderStockAdded = null;
        }

        public static string HeartSite(float x, float z)
        {
            return Houses53_2.SiteId("heart", x, z);
        }

        public static bool SitePosition(string site, out float x, out float z)
        {
            x = z = 0f;
            int at = site == null ? -1 : site.LastIndexOf('@');
            if (at < 0) return false;
            var parts = site.Substring(at + 1).Split(',');
            return parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z);
        }
    }
}
