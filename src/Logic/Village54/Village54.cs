/*
 * Keeps each settlement's pantry, mood, population and open supply job, and advances them one bell
 * at a time. VillageRecord54 holds the per-site state, and Pack and Unpack turn it into a single
 * pipe-separated text that starts with "v1|". VillageNeeds54.Step takes a record plus a
 * NeedsInput54. It turns elapsed seconds into a fraction of a day and moves stores through
 * VillageLife54. It then recomputes the store level, applies day-change effects and returns a
 * NeedsResult54. The remaining static methods derive prices, witness factors, delivery plans and
 * refusal reasons from the record and the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Village54
{
    // L5.41 record. Versioned under its own key so v0.54 rolls back cleanly.
    public sealed class VillageRecord54
    {
        /// <summary>
        /// Unpack clamps both stores to zero or more.
        /// </summary>
        public float Food, Mead;
        public float Mood;
        public int Settlers, Target;
        /// <summary>
        /// A value of -1 means no day has been seen yet. Step then treats the next bell as the
        /// first one, with no new-day effects.
        /// </summary>
        public long LastDay = -1, LastGrowDay = -1;
        public int HungryDays;
        /// <summary>
        /// Holds the level from the previous bell, so Step can spot the moment a site enters
        /// Starving.
        /// </summary>
        public StoreLevel54 Level = StoreLevel54.Plenty;
        /// <summary>
        /// Set on entering Starving and cleared only on reaching Plenty again. It gates the single
        /// "recovered" note.
        /// </summary>
        public bool WasStarving;
        // Trade: what was traded here today.
        public long TradeDay = -1;
        public float TradeToday;
        // v0.54.39: first bell of a day repairs.
        public long RepairDay = -1;
        /// <summary>
        /// Maps each field-log token to the last day it was written. It also holds the current mood
        /// band under BandKey, and Pack saves it like any other entry.
        /// </summary>
        public readonly Dictionary<string, long> HistoryDays = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Null when no job is open. Pack writes an empty field for it, and Unpack rebuilds a job
        /// only from exactly eight comma fields.
        /// </summary>
        public NeedsJob54 Job;
        // Runtime only: Load ran once (or none is wanted).
        public bool Loaded;
        // Runtime only: this body was just built.
        public bool Fresh;
        // v0.54.67 Wanderers: what the site keeps in the chest and sells from, name to count.
        public readonly Dictionary<string, int> Stock = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// The "0.###" format keeps three decimals, so packing rounds: 12.34567 becomes "12.346".
        /// The invariant culture keeps the decimal point as '.' whatever the machine locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        private static string L(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// The field order is the contract with Unpack: index 0 is "v1", 1 to 13 are scalars, 14 is
        /// the job, 15 is history and 16 is stock. That makes 17 fields, matching Unpack's minimum.
        /// </summary>
        public string Pack()
        {
            StringBuilder b = new StringBuilder("v1|");
            b.Append(F(Food)).Append('|').Append(F(Mead)).Append('|').Append(F(Mood));
            b.Append('|').Append(Settlers).Append('|').Append(Target).Append('|').Append(L(LastDay));
            b.Append('|').Append(HungryDays).Append('|').Append((int)Level).Append('|').Append(WasStarving ? 1 : 0);
            b.Append('|').Append(L(LastGrowDay)).Append('|').Append(L(TradeDay)).Append('|').Append(F(TradeToday));
            b.Append('|').Append(L(RepairDay));
            b.Append('|');
            // With no job the field stays empty. "".Split(',') yields one part, so Unpack leaves
            // Job null.
            if (Job != null)
            {
                b.Append(F(Job.FoodWant)).Append(',').Append(F(Job.MeadWant)).Append(',').Append(F(Job.FoodGot));
                b.Append(',').Append(F(Job.MeadGot)).Append(',').Append(F(Job.CoinsPerUnit));
                b.Append(',').Append(F(Job.StandingPerUnit)).Append(',').Append(Job.StandingPaid);
                b.Append(',').Append(L(Job.Day));
            }
            // Keys are sorted ordinally, so the same record always packs to the same text.
            b.Append('|').Append(string.Join(";", HistoryDays.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Key + "=" + L(k.Value)).ToArray()));
            b.Append('|').Append(VillageNeeds54.StockText(Stock));
            return b.ToString();
        }

        /// <summary>
        /// Unparsable, NaN or infinite text falls back to the default d, so one corrupt field
        /// cannot poison the record.
        /// </summary>
        private static float PF(string s, float d)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v)
                && !float.IsInfinity(v) ? v : d;
        }
        private static long PL(string s, long d) { long v; return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }
        private static int PI(string s, int d) { int v; return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : d; }

        /// <summary>
        /// Returns null when the prefix is missing, when there are fewer than 17 fields, or on any
        /// exception. Extra trailing fields are ignored. Every value is clamped: Mood to -100..100,
        /// counts and stores to zero or more.
        /// </summary>
        public static VillageRecord54 Unpack(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith("v1|", StringComparison.Ordinal)) return null;
            string[] p = text.Split('|');
            if (p.Length < 17) return null;
            try
            {
                VillageRecord54 r = new VillageRecord54
                {
                    Food = Math.Max(0f, PF(p[1], 0f)),
                    Mead = Math.Max(0f, PF(p[2], 0f)),
                    Mood = Math.Max(-100f, Math.Min(100f, PF(p[3], 0f))),
                    Settlers = Math.Max(0, PI(p[4], 0)),
                    Target = Math.Max(0, PI(p[5], 0)),
                    LastDay = PL(p[6], -1L),
                    HungryDays = Math.Max(0, PI(p[7], 0)),
                    Level = (StoreLevel54)Math.Max(0, Math.Min(2, PI(p[8], 0))),
                    WasStarving = p[9] == "1",
                    LastGrowDay = PL(p[10], -1L),
                    TradeDay = PL(p[11], -1L),
                    TradeToday = Math.Max(0f, PF(p[12], 0f)),
                    RepairDay = PL(p[13], -1L)
                };
                // Any field count other than eight drops the job entirely rather than filling it
                // in part.
                string[] j = p[14].Split(',');
                if (j.Length == 8)
                    r.Job = new NeedsJob54
                    {
                        FoodWant = Math.Max(0f, PF(j[0], 0f)),
                        MeadWant = Math.Max(0f, PF(j[1], 0f)),
                        FoodGot = Math.Max(0f, PF(j[2], 0f)),
                        MeadGot = Math.Max(0f, PF(j[3], 0f)),
                        CoinsPerUnit = Math.Max(0f, PF(j[4], 0f)),
                        StandingPerUnit = Math.Max(0f, PF(j[5], 0f)),
                        StandingPaid = Math.Max(0, PI(j[6], 0)),
                        Day = PL(j[7], 0L)
                    };
                // Entries with no '=' or with '=' first are skipped. A bad day number becomes -1,
                // and a repeated key keeps its last value.
                foreach (string k in p[15].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = k.IndexOf('=');
                    if (eq > 0) r.HistoryDays[k.Substring(0, eq)] = PL(k.Substring(eq + 1), -1L);
                }
                // ParseStock has already filtered names, dropped non-positive counts and capped
                // sizes. A repeated name keeps its last count here.
                foreach (KeyValuePair<string, int> id in VillageNeeds54.ParseStock(p[16]))
                    r.Stock[id.Key] = id.Value;
                return r;
            }
            catch { return null; }
        }
    }

    // One bell's worth of input. Numbers only, so it is testable without Unity.
    public sealed class NeedsInput54
    {
        /// <summary>
        /// When false, Step produces and eats nothing. It only moves LastDay and closes any job.
        /// </summary>
        public bool Running = true;
        /// <summary>
        /// Elapsed time for this bell. Step divides it by DayLength.
        /// </summary>
        public double Seconds;
        public long Day;
        public int Settlers, Target;
        public bool HuntSpot, FishSpot;
        /// <summary>
        /// Step clamps this to 0..MaxCamps.
        /// </summary>
        public int Camps;
    }

    public sealed class NeedsResult54
    {
        public bool NewDay, Hungry, Grow;
        /// <summary>
        /// The most settlers allowed to leave. It is nonzero only on a new day while starving.
        /// </summary>
        public int MayLeave;
        public bool JobPosted, JobClosed;
        public StoreLevel54 Level;
        /// <summary>
        /// Token plus arguments. Step always passes an empty argument array.
        /// </summary>
        public readonly List<KeyValuePair<string, string[]>> History = new List<KeyValuePair<string, string[]>>();
    }

    // L5.41: what a place's pantry holds, and how need and mood price it. Plain
    // logic and data on purpose: the whole rule set is unit-testable.
    public static class VillageNeeds54
    {
        public const string LifeSection = "VillageLife";
        public const string NeedsSection = "VillageNeeds";
        public const string MoodSection = "VillageMood";
        public const string KeyRecord = "vg_l541_needs";
        public const string KeyPrice = "vg_l541_price";
        public const string KeyWitness = "vg_l541_wit";

        // v0.54.67 Wanderers: their own stock key, so v0.54.66 rolls back clean.
        public const string KeyStock = "vg_l541_stock";
        public const string RpcDeliver = "VG_L541Deliver";
        public const string RpcResult = "VG_L541Result";
        public const string RpcNeeds = "VG_L541Needs";
        public const string RpcStockBought = "VG_L541StockBought";
        /// <summary>
        /// Lists the same four names as the Rpc constants above.
        /// </summary>
        public static readonly string[] Rpcs =
        {
            "VG_L541Deliver", "VG_L541Result", "VG_L541Needs",
            // v0.54.67: the server says what was bought and for how much.
            "VG_L541StockBought"
        };

        /// <summary>
        /// CheckDeliver treats a NaN distance as farther than this.
        /// </summary>
        public const float DeliverDistance = 10f;
        // v0.54.67: buying from the stock works from a little farther than delivering.
        public const float StockDistance = 12f;
        /// <summary>
        /// Plan looks at no more than this many entries of the held items, counting skipped entries
        /// as well.
        /// </summary>
        public const int MaxLines = 16;

        // Field-log tokens (v0.54.34).
        public const string TokStarving = "$vg_l534_hist_l541_starving";
        public const string TokRecovered = "$vg_l534_hist_l541_recovered";
        public const string TokDelivered = "$vg_l534_hist_l541_delivered";
        public const string TokLeft = "$vg_l534_hist_l541_left";
        public const string TokCame = "$vg_l534_hist_l541_came";
        public const string TokGrim = "$vg_l534_hist_l541_grim";
        public const string TokCheerful = "$vg_l534_hist_l541_cheerful";
        public const float GrimBelow = -50f;
        public const float CheerfulFrom = 50f;

        /// <summary>
        /// Indexed by the StoreLevel54 value, 0 to 2.
        /// </summary>
        public static readonly string[] LevelTokens =
        {
            "$vg_l541_level_plenty", "$vg_l541_level_low", "$vg_l541_level_starving"
        };
        /// <summary>
        /// Indexed by MoodBand. The last index, 4, is the band Step reports as cheerful.
        /// </summary>
        public static readonly string[] MoodWords = { "grim", "uneasy", "calm", "content", "cheerful" };
        public const string BandKey = "band";

        // Freeing captives lifts the mood, counted up to this many at once.
        public const int FreedMoodMaxCaptives = 3;

        public static string LevelToken(StoreLevel54 l)
        {
            return LevelTokens[Math.Max(0, Math.Min(2, (int)l))];
        }

        /// <summary>
        /// Below -50 gives 0; -50 up to -10 gives 1; -10 up to 10 gives 2; 10 up to 50 gives 3; 50
        /// or more gives 4. For example, -30 gives 1 and exactly 10 gives 3.
        /// </summary>
        public static int MoodBand(float mood)
        {
            if (mood < GrimBelow) return 0;
            if (mood < -10f) return 1;
            if (mood < 10f) return 2;
            return mood < CheerfulFrom ? 3 : 4;
        }

        public static string MoodToken(float mood)
        {
            return "$vg_l541_mood_" + MoodWords[MoodBand(mood)];
        }

        // "food:12,mead:4" -> item values. Unknown or bad entries are skipped
        // and collected.
        public static Dictionary<string, float> ParseItems(string text, List<string> errors)
        {
            Dictionary<string, float> map = new Dictionary<string, float>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return map;
            foreach (string raw in text.Split(new[] { ',' }))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                string[] kv = part.Split(new[] { ':' });
                float n;
                if (kv.Length == 2 && Missions43b.IsName(kv[0].Trim())
                    && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && n > 0f && n <= 100f)
                    map[kv[0].Trim()] = n;
                else if (errors != null) errors.Add(part);
            }
            return map;
        }

        // The v0.54.67 stock, names sorted so a save does not reorder each bell.
        public static string StockText(IDictionary<string, int> stock)
        {
            // Counts of zero or less are dropped, and a null stock gives "".
            return stock == null ? "" : string.Join(";", stock.Where(kv => kv.Value > 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        // v0.54.67: "name=count;name=count" back to whole counts, however hostile.
        public static List<KeyValuePair<string, int>> ParseStock(string text)
        {
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            foreach (string raw in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = raw.IndexOf('=');
                if (eq > 0)
                {
                    string id = raw.Substring(0, eq);
                    int n;
                    if (Missions43b.IsName(id) && int.TryParse(raw.Substring(eq + 1), NumberStyles.Integer,
                                                               CultureInfo.InvariantCulture, out n) && n > 0)
                        list.Add(new KeyValuePair<string, int>(id, Math.Min(n, 9999)));
                }
                if (list.Count >= 32) break;
            }
            return list;
        }

        // Folk needed: whoever lives there now, or the return of those who left.
        private static int Pop(int settlers) { return Math.Max(1, settlers); }

        /// <summary>
        /// Days the stored food lasts. Example: Food 30, three settlers, EatFood 2 gives 30 / 6 = 5
        /// days. An eat rate of zero or less gives infinity, so that store never counts as short.
        /// </summary>
        public static float FoodDays(VillageRecord54 r, VillageNeedsSettings54 s)
        {
            return s.EatFood <= 0f ? float.PositiveInfinity : r.Food / (Pop(r.Settlers) * s.EatFood);
        }

        public static float MeadDays(VillageRecord54 r, VillageNeedsSettings54 s)
        {
            return s.EatMead <= 0f ? float.PositiveInfinity : r.Mead / (Pop(r.Settlers) * s.EatMead);
        }

        /// <summary>
        /// Starving depends on food alone. Low is chosen if either food or mead lasts fewer than
        /// LowDays. A null record counts as Plenty.
        /// </summary>
        public static StoreLevel54 Level(VillageRecord54 r, VillageNeedsSettings54 s)
        {
            if (r == null) return StoreLevel54.Plenty;
            if (FoodDays(r, s) < s.StarveShare) return StoreLevel54.Starving;
            return FoodDays(r, s) < s.LowDays || MeadDays(r, s) < s.LowDays
                ? StoreLevel54.Low : StoreLevel54.Plenty;
        }

        // Shortage drives the price; mood drives it a little more, both ways.
        public static float Price(StoreLevel54 level, float mood, VillageNeedsSettings54 s)
        {
            float f = level == StoreLevel54.Starving ? s.StarvingPrice
                : level == StoreLevel54.Low ? s.LowPrice : 1f;
            if (mood < 0f) f *= 1f + s.MoodPrice * Math.Min(1f, -mood / 100f);
            return Math.Max(1f, Math.Min(3f, f));
        }

        /// <summary>
        /// More than three freed captives count as three and a negative count as none. A null
        /// setting or mood turned off gives 0.
        /// </summary>
        public static float FreedMood(int freed, VillageNeedsSettings54 s)
        {
            return s == null || !s.MoodOn ? 0f
                : s.MoodFreed * Math.Min(FreedMoodMaxCaptives, Math.Max(0, freed));
        }

        /// <summary>
        /// Mood -100 gives 1 + WitnessLow and +100 gives 1 - WitnessHigh, held to 0.25..3. Example:
        /// mood -50 with WitnessLow 0.5 gives 1.25. With mood off the factor is 1.
        /// </summary>
        public static float Witness(float mood, VillageNeedsSettings54 s)
        {
            if (!s.MoodOn) return 1f;
            float n = Math.Max(-100f, Math.Min(100f, mood)) / 100f;
            float f = n < 0f ? 1f + s.WitnessLow * -n : 1f - s.WitnessHigh * n;
            return Math.Max(0.25f, Math.Min(3f, f));
        }

        // Not watched, not ticking. Seconds count only while someone is near.
        public static float TickSeconds(float baseSeconds, float nearestPlayer, VillageNeedsSettings54 s)
        {
            if (float.IsNaN(nearestPlayer) || baseSeconds <= 0f) return 0f;
            if (nearestPlayer <= s.NearRange) return baseSeconds;
            return nearestPlayer <= Math.Max(s.NearRange, s.SlowRange)
                ? baseSeconds * Math.Max(1f, s.SlowFactor) : 0f;
        }

        /// <summary>
        /// Example: four settlers, EatFood 1 and StartDays 3 give 12 food, which is raised to the
        /// floor of 20 and then capped by FoodCap. With no settlers, stores use a population of 1
        /// but Settlers stays 0.
        /// </summary>
        public static VillageRecord54 New(int settlers, VillageNeedsSettings54 s)
        {
            int pop = Pop(settlers);
            VillageRecord54 r = new VillageRecord54
            {
                Settlers = Math.Max(0, settlers),
                Food = Math.Min(s.FoodCap, Math.Max(20f, pop * s.EatFood * s.StartDays)),
                Mead = Math.Min(s.MeadCap, Math.Max(10f, pop * s.EatMead * s.StartDays))
            };
            r.Level = Level(r, s);
            return r;
        }

        /// <summary>
        /// Returns true and records the day at most once per token per day. It also returns false
        /// if a later day is already recorded.
        /// </summary>
        public static bool HistoryDue(VillageRecord54 r, string token, long day)
        {
            long last;
            if (r.HistoryDays.TryGetValue(token, out last) && last >= day) return false;
            r.HistoryDays[token] = day;
            return true;
        }

        // One bell. State in, numbers and the day's history out.
        internal static NeedsResult54 Step(string site, VillageRecord54 r, NeedsInput54 i, VillageNeedsSettings54 s)
        {
            NeedsResult54 res = new NeedsResult54();
            // Settlers always comes from the input, while Target is kept when the input gives 0.
            r.Settlers = Math.Max(0, i.Settlers);
            if (i.Target > 0) r.Target = i.Target;
            if (!i.Running)
            {
                // Asleep, not days behind: the next waking must not be a panic.
                r.LastDay = i.Day;
                res.Level = r.Level;
                if (r.Job != null) { r.Job = null; res.JobClosed = true; }
                return res;
            }

            // The bell's share of a day. Example: 60 seconds with DayLength 1200 gives 0.05. A
            // DayLength below 1 counts as 1, and any gap longer than a day counts as exactly one
            // day.
            float sec = (float)Math.Max(0d, Math.Min(1d, i.Seconds / Math.Max(1f, s.DayLength)));
            int pop = r.Settlers;
            // Uses r.Settlers rather than Pop, so an empty site neither gathers nor eats.
            if (sec > 0f && pop > 0)
            {
                // Hunt and fish yields are per day for the site, not per settler.
                float food = sec * (pop * s.GatherFood + (i.HuntSpot ? s.HuntFood : 0f) + (i.FishSpot ? s.FishFood : 0f));
                float mead = sec * pop * s.BrewMead;
                VillageLife54.AddStore(site, "food", food, "work");
                VillageLife54.AddStore(site, "mead", mead, "work");
                VillageLife54.TakeStore(site, "food", sec * pop * s.EatFood, "eat");
                VillageLife54.TakeStore(site, "mead", sec * pop * s.EatMead, "eat");
            }
            // Camps drain food whether or not anyone lives there.
            int camps = Math.Min(Math.Max(0, i.Camps), s.MaxCamps);
            if (sec > 0f && camps > 0)
                VillageLife54.TakeStore(site, "food", sec * camps * s.CampFoodPerDay, "fear");

            // Computed once and then used for mood, hunger, growth, the field log and the job
            // board.
            StoreLevel54 now = Level(r, s);
            // A new day needs a known previous day. Several skipped days still count as one:
            // HungryDays rises by one, not by the gap.
            if (r.LastDay >= 0 && i.Day > r.LastDay)
            {
                res.NewDay = true;
                if (s.MoodOn)
                {
                    // Decay pulls mood toward zero by at most MoodDecayPerDay and never past it.
                    // Example: mood 3 with decay 5 gives net -3 before the other terms. At mood 0,
                    // d is 0.
                    float m0 = r.Mood, d = Math.Min(Math.Abs(m0), s.MoodDecayPerDay);
                    float net = m0 > 0 ? -d : d;
                    if (now == StoreLevel54.Plenty) net += s.MoodPlentyPerDay;
                    if (now == StoreLevel54.Starving) net -= s.MoodHungerPerDay;
                    net -= camps * s.MoodCampPerDay;
                    VillageLife54.ChangeMood(site, net, "daily");
                }
                // Any day that is not Starving resets the count to zero.
                r.HungryDays = now == StoreLevel54.Starving ? r.HungryDays + 1 : 0;
                res.Hungry = now == StoreLevel54.Starving;
                res.MayLeave = res.Hungry ? Math.Max(0, s.MaxLeavePerDay) : 0;
                // Growth needs Plenty, a target above the current settlers, GrowDays of food and
                // one day of mead. LastGrowDay allows it once per day.
                if (now == StoreLevel54.Plenty && r.Target > 0 && pop < r.Target
                    && FoodDays(r, s) >= s.GrowDays && MeadDays(r, s) >= 1f && r.LastGrowDay < i.Day)
                { res.Grow = true; r.LastGrowDay = i.Day; }
            }
            // LastDay never moves backward.
            if (r.LastDay < 0 || i.Day > r.LastDay) r.LastDay = i.Day;

            // The field log tells it once, not every bell.
            if (now == StoreLevel54.Starving && r.Level != StoreLevel54.Starving)
            {
                r.WasStarving = true;
                if (HistoryDue(r, TokStarving, i.Day))
                    res.History.Add(new KeyValuePair<string, string[]>(TokStarving, new string[0]));
            }
            // Only Plenty counts as recovery, so rising from Starving to Low says nothing.
            if (now == StoreLevel54.Plenty && r.WasStarving)
            {
                r.WasStarving = false; // must starve again to be reported
                if (HistoryDue(r, TokRecovered, i.Day))
                    res.History.Add(new KeyValuePair<string, string[]>(TokRecovered, new string[0]));
            }
            r.Level = now;
            res.Level = now;

            // The band is saved in HistoryDays under BandKey as a number.
            int band = MoodBand(r.Mood);
            long prevBand; if (!r.HistoryDays.TryGetValue(BandKey, out prevBand)) prevBand = 2; // calm: no false first entry
            if (band != prevBand)
            {
                // The band is saved even when no note is made. HistoryDue still stops a second
                // grim note on the same day after a 0-1-0 swing.
                r.HistoryDays[BandKey] = band;
                // One note at each end of the scale, no matter the path.
                if (band == 0 && HistoryDue(r, TokGrim, i.Day))
                    res.History.Add(new KeyValuePair<string, string[]>(TokGrim, new string[0]));
                if (band == MoodWords.Length - 1 && HistoryDue(r, TokCheerful, i.Day))
                    res.History.Add(new KeyValuePair<string, string[]>(TokCheerful, new string[0]));
            }

            // Board: post when hungry, close when plenty again or all filled.
            if (r.Job != null && (now == StoreLevel54.Plenty || r.Job.Full)) { r.Job = null; res.JobClosed = true; }
            else if (r.Job == null && now != StoreLevel54.Plenty && pop > 0) { r.Job = PostJob(r, s, i.Day); res.JobPosted = r.Job != null; }
            return res;
        }

        // Folk talk: a hungry place is a sadder one for whoever it won't feed.
        public static int DailyMorale(int morale, bool home, bool hungry, bool company, VillageNeedsSettings54 s)
        {
            return Morale43.Clamp(Morale43.Daily(morale, home, hungry, company)
                - (hungry ? Math.Max(0, s.StarveMorale) : 0));
        }

        // What is missing, up to JobDays' worth, rounded up to whole units.
        public static NeedsJob54 PostJob(VillageRecord54 r, VillageNeedsSettings54 s, long day)
        {
            int pop = Pop(r.Settlers);
            float food = FoodDays(r, s) < s.LowDays ? Want(pop * s.EatFood * s.JobDays - r.Food, s) : 0f;
            float mead = MeadDays(r, s) < s.LowDays ? Want(pop * s.EatMead * s.JobDays - r.Mead, s) : 0f;
            return food <= 0f && mead <= 0f ? null
                : new NeedsJob54 { FoodWant = food, MeadWant = mead, CoinsPerUnit = s.CoinsPerUnit, StandingPerUnit = s.StandingPerUnit, Day = day };
        }

        private static float Want(float units, VillageNeedsSettings54 s)
        {
            // Bounds the amount, then rounds up: 21.2 becomes 22. If JobMin exceeds JobMax, JobMin
            // wins.
            return (float)Math.Ceiling(Math.Max(s.JobMin, Math.Min(s.JobMax, units)));
        }

        // Reasons, not a bool: the player should hear what is wrong.
        public static NeedsVerdict54 CheckDeliver(bool on, bool place, float distance, bool running, bool shunned)
        {
            if (!on) return NeedsVerdict54.Off;
            if (!place) return NeedsVerdict54.NotPlace;
            if (float.IsNaN(distance) || distance > DeliverDistance) return NeedsVerdict54.TooFar;
            if (!running) return NeedsVerdict54.Closed;
            if (shunned) return NeedsVerdict54.Shunned;
            return NeedsVerdict54.Ok;
        }

        // What a delivery takes from what the player holds, up to the store caps,
        // and what the open job pays for it.
        public static NeedsVerdict54 Plan(VillageRecord54 r, IDictionary<string, int> held, VillageNeedsSettings54 s,
            out Dictionary<string, int> taken, out float food, out float mead, out int coins, out int standing)
        {
            taken = new Dictionary<string, int>(StringComparer.Ordinal);
            food = mead = 0f;
            coins = standing = 0;
            if (held == null) return NeedsVerdict54.Nothing;
            float foodRoom = Math.Max(0f, s.FoodCap - r.Food);
            float meadRoom = Math.Max(0f, s.MeadCap - r.Mead);
            bool any = false;
            int lines = 0;
            foreach (KeyValuePair<string, int> h in held)
            {
                // Every entry counts toward the limit, including zero and unknown ones, so the
                // order of held decides which entries are seen.
                if (++lines > MaxLines) break;
                if (h.Value <= 0) continue;
                float per;
                // An item listed in both maps is treated as food.
                bool isFood = s.FoodItems.TryGetValue(h.Key ?? "", out per);
                if (!isFood && !s.MeadItems.TryGetValue(h.Key ?? "", out per)) continue;
                any = true;
                // Room left after earlier entries of the same kind in this plan.
                float room = isFood ? foodRoom - food : meadRoom - mead;
                if (room <= 0.001f) continue;
                // Rounding up can overshoot the cap by less than one item's worth. Example: room 5
                // with 2 per item takes 3 items, 6 units. The count is also capped by what is held
                // and by 9999.
                int n = Math.Min(Math.Min(h.Value, 9999), (int)Math.Ceiling(room / per));
                if (n <= 0) continue;
                taken[h.Key] = n;
                if (isFood) food += n * per;
                else mead += n * per;
            }
            // Nothing means no known item was held; Full means known items were held but there was
            // no room.
            if (!any) return NeedsVerdict54.Nothing;
            if (taken.Count == 0) return NeedsVerdict54.Full;
            NeedsJob54 job = r.Job;
            if (job != null)
            {
                // Only the part the job still lacks is paid for; anything beyond it fills the
                // store unpaid.
                float paid = Math.Min(food, job.FoodLeft) + Math.Min(mead, job.MeadLeft);
                coins = (int)Math.Round(paid * job.CoinsPerUnit);
                // Standing is worked out over the whole job and then reduced by what was already
                // paid, so fractions add up across deliveries. Example: 0.1 per unit, 15 got, 1
                // paid, 8 delivered gives floor(2.3) = 2, so 1 is paid. The job itself is not
                // updated here.
                int total = (int)Math.Floor((job.FoodGot + job.MeadGot + paid) * job.StandingPerUnit + 0.0001f);
                standing = Math.Max(0, total - job.StandingPaid);
            }
            return NeedsVerdict54.Ok;
        }

        /// <summary>
        /// Off, Ok and any other value give an empty string.
        /// </summary>
        public static string RefusalToken(NeedsVerdict54 v)
        {
            switch (v)
            {
                case NeedsVerdict54.Off: return "";
                case NeedsVerdict54.NotPlace: return "$vg_l541_msg_no_place";
                case NeedsVerdict54.TooFar: return "$vg_l541_msg_too_far";
                case NeedsVerdict54.Closed: return "$vg_l541_msg_closed";
                case NeedsVerdict54.Nothing: return "$vg_l541_msg_nothing";
                case NeedsVerdict54.Full: return "$vg_l541_msg_full";
                case NeedsVerdict54.Shunned: return "$vg_l541_msg_shunned";
                default: return "";
            }
        }

        // v0.54.67: what a wanderer pays for one unit. A ware a trader buys
        // sells for twice the trader's price; anything else sells at a flat
        // rate, still moved by need and by how folk feel.
        public static int StockPrice(int traderBuys, float priceFactor, VillageNeedsSettings54 s)
        {
            float raw = traderBuys > 0 ? traderBuys * 2f : s.StockPrice;
            return Math.Max(1, (int)Math.Round(raw * Math.Max(1f, priceFactor)));
        }

        /// <summary>
        /// The factor is held to 1..3, and the result is never below the base price or below 1.
        /// Example: base 7 with factor 1.5 gives 10.5, which Math.Round rounds to even (10), so the
        /// base floor never comes into play there.
        /// </summary>
        public static int ScaledPrice(int basePrice, float factor)
        {
            return Math.Max(Math.Max(1, basePrice), (int)Math.Round(basePrice * Math.Max(1f, Math.Min(3f, factor))));
        }
    }
}
