/*
 * Declares the admin-only BepInEx settings that drive settlement life, needs and mood, and copies
 * their current values into a settings object for the village logic. Bind registers every entry
 * against a ConfigFile and keeps the returned handles in static fields. Settings reads those
 * handles into a new VillageNeedsSettings54 on each call, so values edited after binding show up
 * on the next call. Until Bind has run, Settings, On and StockPrice return defaults instead of
 * touching the unbound fields. Settings also enforces two orderings between entries that the
 * per-entry ranges cannot express.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic.Village54;

namespace ZaltaVel.Game.Village54
{
    // --- BepInEx settings of P-VAMP-54 (admin-only) ---
    internal static class Config54_1
    {
        /// <summary>
        /// Section names for the three groups of entries. BepInEx keys an entry by section plus
        /// key, so the needs and mood sections can each have their own "Enabled" key without
        /// clashing.
        /// </summary>
        private const string Life = "VillageLife";
        private const string Needs = "VillageNeeds";
        private const string MoodS = "VillageMood";

        /// <summary>
        /// Static entry handles shared by Bind and Settings. They stay null until Bind runs, and
        /// Settings, On and StockPrice check for that null.
        /// </summary>
        private static ConfigEntry<float> _near, _slow, _factor;
        private static ConfigEntry<bool> _on, _moodOn;
        /// <summary>
        /// The handles are stored rather than their numbers, so every read through .Value sees the
        /// current configured value.
        /// </summary>
        private static ConfigEntry<float> _tick, _eatFood, _eatMead,
            _gather, _brew, _hunt, _fish, _foodCap, _meadCap,
            _startDays, _lowDays, _growDays, _biteFood,
            _raidShare, _campFood, _fearFood, _fearMead, _campRange,
            _lowPrice, _starvePrice, _moodPrice, _jobDays, _coinsPerUnit, _standingPerUnit;
        /// <summary>
        /// Integer entries. JobMin and JobMax are read together in Settings so that the maximum
        /// never ends up below the minimum.
        /// </summary>
        private static ConfigEntry<int> _maxLeave, _starveMorale, _jobMin, _jobMax, _stockPerItem, _stockPrice;
        /// <summary>
        /// Item lists are kept as raw strings here; only Settings parses them.
        /// </summary>
        private static ConfigEntry<string> _foodItems, _meadItems;
        /// <summary>
        /// Mood changes and witness-range scaling, read only by Settings.
        /// </summary>
        private static ConfigEntry<float> _mPlenty, _mHunger, _mCamp, _mDecay, _mBite, _mDeath, _mRaid, _mFear,
            _mFreed, _mRepaired, _mRebuilt, _mTrade, _mTradeDay, _wLow, _wHigh;

        /// <summary>
        /// Builds the description that every entry uses and attaches an attributes object with
        /// IsAdminOnly set. When range is null the entry has no acceptable-value bound, as with the
        /// bool and string entries below.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes
                { IsAdminOnly = true });
        }

        /// <summary>
        /// Must run once with the plugin's ConfigFile before Settings returns anything but
        /// defaults. For each key, cfg.Bind returns the value already stored in the file, or the
        /// default given here if the file has none.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Each AcceptableValueRange keeps the entry within its bounds; here that is 50 to 2000
            // metres around a default of 300.
            _near = cfg.Bind(Life, "NearRange", 300f,
                Admin("P-VAMP-54: every new periodic settlement system (needs, caravans, archers, tribute, production) ticks at its normal pace while a player is within this many metres of the settlement.",
                    new AcceptableValueRange<float>(50f, 2000f)));
            // SlowRange can be configured below NearRange, because its lower bound is 100 while
            // NearRange can reach 2000. Settings raises it to NearRange in that case.
            _slow = cfg.Bind(Life, "SlowRange", 1500f,
                Admin("P-VAMP-54: within this many metres of a player a settlement ticks SlowFactor times slower; farther away it is frozen (nothing changes there).",
                    new AcceptableValueRange<float>(100f, 10000f)));
            // A factor of 1 makes the slow band tick as often as the near band.
            _factor = cfg.Bind(Life, "SlowFactor", 10f,
                Admin("P-VAMP-54: how many times slower a settlement between NearRange and SlowRange ticks.",
                    new AcceptableValueRange<float>(1f, 100f)));

            _on = cfg.Bind(Needs, "Enabled", true,
                Admin("P-VAMP-54: each settlement keeps a food and a mead store: settlers eat from it, their work, trade, caravans and player deliveries fill it; low stores post delivery missions, raise the trader's prices and stop new settlers coming; empty stores make settlers hungry until they leave."));
            // By the entry descriptions, the defaults of 60 seconds and SlowFactor 10 give a
            // settlement in the slow band one tick every 600 seconds.
            _tick = cfg.Bind(Needs, "TickSeconds", 60f,
                Admin("P-VAMP-54: seconds between two needs ticks of a settlement with a player within [VillageLife] NearRange.",
                    new AcceptableValueRange<float>(5f, 600f)));
            // Rates are per settler per in-game day. At the defaults a settler eats 2 food and
            // gathers 1.5, a net loss of 0.5 food per settler per day before hunting and fishing
            // are added.
            _eatFood = cfg.Bind(Needs, "FoodPerSettlerPerDay", 2f,
                Admin("P-VAMP-54: food units one settler eats per in-game day.",
                    new AcceptableValueRange<float>(0f, 50f)));
            _eatMead = cfg.Bind(Needs, "MeadPerSettlerPerDay", 1f,
                Admin("P-VAMP-54: mead units one settler drinks per in-game day.",
                    new AcceptableValueRange<float>(0f, 50f)));
            _gather = cfg.Bind(Needs, "GatherFoodPerSettlerPerDay", 1.5f,
                Admin("P-VAMP-54: food units one settler's farming and gathering brings in per in-game day.",
                    new AcceptableValueRange<float>(0f, 50f)));
            _brew = cfg.Bind(Needs, "BrewMeadPerSettlerPerDay", 0.6f,
                Admin("P-VAMP-54: mead units one settler's brewing brings in per in-game day.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Hunting and fishing yields are per settlement rather than per settler, so at the
            // defaults each spot adds a flat 4 food per day.
            _hunt = cfg.Bind(Needs, "HuntFoodPerDay", 4f,
                Admin("P-VAMP-54: food units a settlement's hunting spot (P-VAMP-53 work spots) brings in per in-game day while it has settlers.",
                    new AcceptableValueRange<float>(0f, 200f)));
            _fish = cfg.Bind(Needs, "FishFoodPerDay", 4f,
                Admin("P-VAMP-54: food units a settlement's fishing spot brings in per in-game day while it has settlers.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Store caps have a lower bound of 10, so a settlement can always hold at least ten
            // units of each.
            _foodCap = cfg.Bind(Needs, "FoodCap", 400f,
                Admin("P-VAMP-54: the most food units a settlement stores.",
                    new AcceptableValueRange<float>(10f, 10000f)));
            _meadCap = cfg.Bind(Needs, "MeadCap", 200f,
                Admin("P-VAMP-54: the most mead units a settlement stores.",
                    new AcceptableValueRange<float>(10f, 10000f)));
            // StartDays may be 0 while LowDays has a lower bound of 0.5, so a settlement can be
            // configured to start already below the low-stores mark.
            _startDays = cfg.Bind(Needs, "StartDays", 5f,
                Admin("P-VAMP-54: a settlement starts with this many days of food and mead for its settlers.",
                    new AcceptableValueRange<float>(0f, 60f)));
            _lowDays = cfg.Bind(Needs, "LowDays", 3f,
                Admin("P-VAMP-54: under this many days of food or mead the stores are low: a delivery mission is posted and prices rise.",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            // GrowDays may be 0, which by its description lets growth happen with any food at all,
            // as long as there is a day of mead.
            _growDays = cfg.Bind(Needs, "GrowDays", 5f,
                Admin("P-VAMP-54: with at least this many days of food (and a day of mead) a settlement with a free bed gains one settler per in-game day.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // A value of 0 means no settler ever leaves through starvation.
            _maxLeave = cfg.Bind(Needs, "MaxLeavePerDay", 1,
                Admin("P-VAMP-54: while starving, at most this many settlers leave per in-game day (Viking Settlements' morale picks who).",
                    new AcceptableValueRange<int>(0, 10)));
            _starveMorale = cfg.Bind(Needs, "StarvingMoralePerDay", 10,
                Admin("P-VAMP-54: morale a settler loses per in-game day while the settlement is starving, on top of Viking Settlements' own daily change (its hunger -15 is evened out by a home and company).",
                    new AcceptableValueRange<int>(0, 100)));
            _biteFood = cfg.Bind(Needs, "BiteFood", 2f,
                Admin("P-VAMP-54: food units a bite on one of the settlers costs the stores (the victim must recover).",
                    new AcceptableValueRange<float>(0f, 100f)));
            // RaidShare is a fraction from 0 to 1. At the default 0.25, a store of 200 food loses
            // 50 in a raid, according to its description.
            _raidShare = cfg.Bind(Needs, "RaidShare", 0.25f,
                Admin("P-VAMP-54: share of the food and mead a Bloodreaver raid (a settler killed by Bloodreavers) carries off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Counting at most 3 camps, the default of 2 limits this loss to 6 food per day.
            _campFood = cfg.Bind(Needs, "CampFoodPerDay", 2f,
                Admin("P-VAMP-54: food units lost per in-game day per Bloodreaver camp within CampRange (fear: food hidden away, fields left untended, stolen), up to 3 camps.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _campRange = cfg.Bind(Needs, "CampRange", 500f,
                Admin("P-VAMP-54: how near a Bloodreaver camp must be to frighten a settlement (metres; also where freed captives go home).",
                    new AcceptableValueRange<float>(0f, 3000f)));
            _fearFood = cfg.Bind(Needs, "FearFood", 6f,
                Admin("P-VAMP-54: food units lost when a vampire is revealed in the settlement.",
                    new AcceptableValueRange<float>(0f, 200f)));
            _fearMead = cfg.Bind(Needs, "FearMead", 3f,
                Admin("P-VAMP-54: mead units lost when a vampire is revealed in the settlement.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Both price multipliers have a lower bound of 1, so low or starving stores can only
            // raise prices, never lower them.
            _lowPrice = cfg.Bind(Needs, "LowStoresPrice", 1.15f,
                Admin("P-VAMP-54: the settlement trader's buy prices are multiplied by this while the stores are low.",
                    new AcceptableValueRange<float>(1f, 3f)));
            _starvePrice = cfg.Bind(Needs, "StarvingPrice", 1.4f,
                Admin("P-VAMP-54: the settlement trader's buy prices are multiplied by this while the settlement is starving.",
                    new AcceptableValueRange<float>(1f, 3f)));
            // At the default 0.3, mood -100 gives a factor of 1.3 and mood -50 gives 1.15, scaling
            // in proportion.
            _moodPrice = cfg.Bind(Needs, "MoodPrice", 0.3f,
                Admin("P-VAMP-54: at mood -100 the trader's prices are multiplied by 1 + this (in proportion above; no effect at calm or better).",
                    new AcceptableValueRange<float>(0f, 2f)));
            // MissionMinUnits can go up to 1000 while MissionMaxUnits can go as low as 1, so the
            // two can cross; Settings resolves that.
            _jobDays = cfg.Bind(Needs, "MissionDays", 6f,
                Admin("P-VAMP-54: a delivery mission asks for enough to bring the stores up to this many days.",
                    new AcceptableValueRange<float>(1f, 60f)));
            _jobMin = cfg.Bind(Needs, "MissionMinUnits", 10,
                Admin("P-VAMP-54: the smallest a delivery mission asks for (units of food, and of mead when mead is short).",
                    new AcceptableValueRange<int>(1, 1000)));
            _jobMax = cfg.Bind(Needs, "MissionMaxUnits", 100,
                Admin("P-VAMP-54: the most a delivery mission asks for (units of food, and of mead).",
                    new AcceptableValueRange<int>(1, 5000)));
            _coinsPerUnit = cfg.Bind(Needs, "MissionCoinsPerUnit", 2f,
                Admin("P-VAMP-54: coins a delivery mission pays per unit delivered (units beyond the mission go into the stores unpaid).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _standingPerUnit = cfg.Bind(Needs, "MissionStandingPerUnit", 0.1f,
                Admin("P-VAMP-54: standing with the settlement a delivery mission gives per unit delivered.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // Default list in item:units form, for example one Bread counts as 4 food units.
            // VillageNeeds54.ParseItems turns it into the settings' item table.
            _foodItems = cfg.Bind(Needs, "FoodItems",
                "RawMeat:1,DeerMeat:1,FishRaw:1,Honey:1,Raspberry:0.5,Blueberries:0.5,Cloudberry:0.5,Carrot:1,Turnip:1,Barley:0.5,CookedMeat:2,CookedDeerMeat:2,FishCooked:2,CookedWolfMeat:3,CookedLoxMeat:4,Bread:4,CarrotSoup:3,TurnipStew:3,QueensJam:3,SerpentStew:5",
                Admin("P-VAMP-54: what a settlement takes as food and how many food units one piece is worth: item:units,..."));
            _meadItems = cfg.Bind(Needs, "MeadItems",
                "MeadTasty:4,MeadHealthMinor:2,MeadStaminaMinor:2,MeadHealthMedium:3,MeadStaminaMedium:3,MeadPoisonResist:2,MeadFrostResist:2",
                Admin("P-VAMP-54: what a settlement takes as mead and how many mead units one piece is worth: item:units,..."));
            _stockPerItem = cfg.Bind(Needs, "TraderStockPerItem", 50,
                Admin("P-VAMP-54: the most pieces of one item the settlement trader keeps from production and caravans (extra stock).",
                    new AcceptableValueRange<int>(1, 999)));
            // This value is also exposed directly through the StockPrice property, for callers
            // that do not need a full settings object.
            _stockPrice = cfg.Bind(Needs, "TraderStockPrice", 15,
                Admin("P-VAMP-54: coins the trader asks for one piece of extra stock it does not buy itself (an item it buys costs twice its buy price); times the settlement's price factor.",
                    new AcceptableValueRange<int>(1, 10000)));

            // The mood toggle is separate from the needs toggle, so mood can be turned off while
            // the stores keep working, or the other way round.
            _moodOn = cfg.Bind(MoodS, "Enabled", true,
                Admin("P-VAMP-54: each settlement has a mood (-100 to 100, separate from standing): low mood widens the settlers' witness range and raises the trader's prices; high mood narrows the witness range."));
            _mPlenty = cfg.Bind(MoodS, "PlentyPerDay", 3f,
                Admin("P-VAMP-54: mood gained per in-game day while the stores are plentiful.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mHunger = cfg.Bind(MoodS, "HungerPerDay", 8f,
                Admin("P-VAMP-54: mood lost per in-game day while the settlement is starving.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mCamp = cfg.Bind(MoodS, "CampPerDay", 2f,
                Admin("P-VAMP-54: mood lost per in-game day per Bloodreaver camp within [VillageNeeds] CampRange (up to 3).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mDecay = cfg.Bind(MoodS, "DecayPerDay", 1f,
                Admin("P-VAMP-54: the mood drifts back toward calm (0) by this much per in-game day.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mBite = cfg.Bind(MoodS, "Bite", 4f,
                Admin("P-VAMP-54: mood lost when a vampire bites one of the settlers.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mDeath = cfg.Bind(MoodS, "Death", 10f,
                Admin("P-VAMP-54: mood lost when one of the settlers is killed.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Per its description, a Bloodreaver killing uses this amount in place of Death, so
            // the two are not added together.
            _mRaid = cfg.Bind(MoodS, "Raid", 15f,
                Admin("P-VAMP-54: mood lost when Bloodreavers kill one of the settlers (instead of Death).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mFear = cfg.Bind(MoodS, "VampireSeen", 10f,
                Admin("P-VAMP-54: mood lost when a vampire is revealed in the settlement.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Mood rewards are positive amounts. The negative events above are also given as
            // positive numbers, meaning the size of the loss.
            _mFreed = cfg.Bind(MoodS, "CaptiveFreed", 8f,
                Admin("P-VAMP-54: mood gained per freed captive (the settlement nearest the broken war totem, within CampRange; up to 3 a totem).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mRepaired = cfg.Bind(MoodS, "Repaired", 2f,
                Admin("P-VAMP-54: mood gained when the settlement's houses are repaired (once per in-game day).",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mRebuilt = cfg.Bind(MoodS, "Rebuilt", 5f,
                Admin("P-VAMP-54: mood gained when the settlers finish rebuilding a ruined house.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mTrade = cfg.Bind(MoodS, "Trade", 2f,
                Admin("P-VAMP-54: mood gained per trade, caravan or player delivery that fills the stores.",
                    new AcceptableValueRange<float>(0f, 100f)));
            _mTradeDay = cfg.Bind(MoodS, "TradePerDay", 6f,
                Admin("P-VAMP-54: the most mood trade gives per in-game day.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // At the default 0.5, mood -100 widens the witness range by a factor of 1.5.
            // WitnessHigh has an upper bound of 0.75, so at mood +100 the range never falls below
            // a quarter of its base.
            _wLow = cfg.Bind(MoodS, "WitnessLow", 0.5f,
                Admin("P-VAMP-54: at mood -100 the settlers see vampires this much farther (x 1 + this); in proportion above.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _wHigh = cfg.Bind(MoodS, "WitnessHigh", 0.3f,
                Admin("P-VAMP-54: at mood +100 the settlers' witness range shrinks by this share (x 1 - this); in proportion below.",
                    new AcceptableValueRange<float>(0f, 0.75f)));
        }

        /// <summary>
        /// Before Bind runs this returns true, the same as the bound default.
        /// </summary>
        internal static bool On => _on?.Value ?? true;
        /// <summary>
        /// Before Bind runs this falls back to 15, the same as the TraderStockPrice default.
        /// </summary>
        internal static int StockPrice => _stockPrice?.Value ?? 15;

        /// <summary>
        /// Builds a new settings object from the current entry values. A caller that wants edited
        /// config to take effect must call this again rather than keep an old result.
        /// </summary>
        internal static VillageNeedsSettings54 Settings()
        {
            VillageNeedsSettings54 s = new VillageNeedsSettings54();
            // Only _near is checked, because Bind assigns it first and then all the other fields
            // in the same call.
            if (_near == null)
            {
                // Before binding, the caller gets whatever VillageNeedsSettings54 sets up on
                // construction.
                return s;
            }
            s.NearRange = _near.Value;
            // Example: NearRange 800 with SlowRange 500 gives SlowRange 800, which leaves the slow
            // band empty.
            s.SlowRange = Mathf.Max(_near.Value, _slow.Value);
            s.SlowFactor = _factor.Value;
            s.On = _on.Value;
            s.TickSeconds = _tick.Value;
            s.EatFood = _eatFood.Value;
            s.EatMead = _eatMead.Value;
            s.GatherFood = _gather.Value;
            s.BrewMead = _brew.Value;
            s.HuntFood = _hunt.Value;
            s.FishFood = _fish.Value;
            s.FoodCap = _foodCap.Value;
            s.MeadCap = _meadCap.Value;
            s.StartDays = _startDays.Value;
            s.LowDays = _lowDays.Value;
            s.GrowDays = _growDays.Value;
            s.MaxLeavePerDay = _maxLeave.Value;
            s.StarveMorale = _starveMorale.Value;
            s.BiteFood = _biteFood.Value;
            s.RaidShare = _raidShare.Value;
            s.CampFoodPerDay = _campFood.Value;
            s.CampRange = _campRange.Value;
            s.FearFood = _fearFood.Value;
            s.FearMead = _fearMead.Value;
            s.LowPrice = _lowPrice.Value;
            s.StarvingPrice = _starvePrice.Value;
            s.MoodPrice = _moodPrice.Value;
            s.JobDays = _jobDays.Value;
            s.JobMin = _jobMin.Value;
            // Example: MissionMinUnits 120 with MissionMaxUnits 100 gives JobMax 120, so every
            // mission asks for exactly 120.
            s.JobMax = Mathf.Max(_jobMin.Value, _jobMax.Value);
            s.CoinsPerUnit = _coinsPerUnit.Value;
            s.StandingPerUnit = _standingPerUnit.Value;
            // The item strings are parsed again on every call, so an edited list takes effect the
            // next time Settings is called.
            s.FoodItems = VillageNeeds54.ParseItems(_foodItems.Value, null);
            s.MeadItems = VillageNeeds54.ParseItems(_meadItems.Value, null);
            s.StockPerItem = _stockPerItem.Value;
            s.StockPrice = _stockPrice.Value;
            s.MoodOn = _moodOn.Value;
            s.MoodPlentyPerDay = _mPlenty.Value;
            s.MoodHungerPerDay = _mHunger.Value;
            s.MoodCampPerDay = _mCamp.Value;
            s.MoodDecayPerDay = _mDecay.Value;
            s.MoodBite = _mBite.Value;
            s.MoodDeath = _mDeath.Value;
            s.MoodRaid = _mRaid.Value;
            s.MoodFear = _mFear.Value;
            s.MoodFreed = _mFreed.Value;
            s.MoodRepaired = _mRepaired.Value;
            s.MoodRebuilt = _mRebuilt.Value;
            s.MoodTrade = _mTrade.Value;
            s.MoodTradePerDay = _mTradeDay.Value;
            s.WitnessLow = _wLow.Value;
            s.WitnessHigh = _wHigh.Value;
            // Each call returns its own instance, so a caller changing its copy does not affect
            // later calls.
            return s;
        }
    }
}
