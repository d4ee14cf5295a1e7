/*
 * Defines the tunable values read by the village needs code as plain mutable fields, each starting
 * from a named constant or a literal. It also defines NeedsJob54, which counts how much food and
 * mead a village purchase still needs. The food and mead item tables are parsed from
 * comma-separated text when a settings object is constructed. VillageLife54 holds one shared
 * instance and reads the caps, stock limits and switches from it on each call.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Village54
{
    // The tunables of village life: ranges and tick, eating and gathering,
    // stores, prices, buying jobs, trader stock, mood and witnesses.
    public sealed class VillageNeedsSettings54
    {
        public const float DefaultNearRange = 300f;
        public const float DefaultSlowRange = 1500f;
        public const float DefaultSlowFactor = 10f;
        public const float DefaultTickSeconds = 60f;
        public const float DefaultEatFood = 2f;
        public const float DefaultEatMead = 1f;
        public const float DefaultGatherFood = 1.5f;
        public const float DefaultBrewMead = 0.6f;
        public const float DefaultHuntFood = 4f;
        public const float DefaultFishFood = 4f;
        public const float DefaultFoodCap = 400f;
        public const float DefaultMeadCap = 200f;
        public const float DefaultStartDays = 5f;
        public const float DefaultLowDays = 3f;
        public const float DefaultGrowDays = 5f;
        public const int DefaultMaxLeavePerDay = 1;
        public const int DefaultStarveMorale = 10;
        public const float DefaultBiteFood = 2f;
        public const float DefaultRaidShare = 0.25f;
        public const float DefaultCampFoodPerDay = 2f;
        public const float DefaultFearFood = 6f;
        public const float DefaultFearMead = 3f;
        public const float DefaultCampRange = 500f;
        public const float DefaultLowPrice = 1.15f;
        public const float DefaultStarvingPrice = 1.4f;
        public const float DefaultMoodPrice = 0.3f;
        public const float DefaultJobDays = 6f;
        public const float DefaultCoinsPerUnit = 2f;
        public const float DefaultStandingPerUnit = 0.1f;
        public const int DefaultJobMin = 10;
        public const int DefaultJobMax = 100;
        /// <summary>
        /// Each comma-separated entry is an item name and a number after a colon;
        /// VillageNeeds54.ParseItems turns this text into FoodItems, and the mead string into
        /// MeadItems.
        /// </summary>
        public const string DefaultFoodItems = "RawMeat:1,DeerMeat:1,FishRaw:1,Honey:1,Raspberry:0.5,Blueberries:0.5,Cloudberry:0.5,Carrot:1,Turnip:1,Barley:0.5,CookedMeat:2,CookedDeerMeat:2,FishCooked:2,CookedWolfMeat:3,CookedLoxMeat:4,Bread:4,CarrotSoup:3,TurnipStew:3,QueensJam:3,SerpentStew:5";
        public const string DefaultMeadItems = "MeadTasty:4,MeadHealthMinor:2,MeadStaminaMinor:2,MeadHealthMedium:3,MeadStaminaMedium:3,MeadPoisonResist:2,MeadFrostResist:2";
        public const int DefaultStockPerItem = 50;
        public const int DefaultStockLines = 12;
        public const int DefaultStockPrice = 15;
        /// <summary>
        /// Constants, not settings: VillageLife54.ClampMood keeps every mood change and every merge
        /// of a saved mood within this range.
        /// </summary>
        public const float MoodMin = -100f;
        public const float MoodMax = 100f;
        public const float DefaultMoodPlentyPerDay = 3f;
        public const float DefaultMoodHungerPerDay = 8f;
        public const float DefaultMoodCampPerDay = 2f;
        public const float DefaultMoodDecayPerDay = 1f;
        public const float DefaultMoodBite = 4f;
        public const float DefaultMoodDeath = 10f;
        public const float DefaultMoodRaid = 15f;
        public const float DefaultMoodFear = 10f;
        public const float DefaultMoodFreed = 8f;
        public const float DefaultMoodRepaired = 2f;
        public const float DefaultMoodRebuilt = 5f;
        public const float DefaultMoodTrade = 2f;
        /// <summary>
        /// With a 2 gain and a 6 daily cap, three deliveries in one day raise the mood by 2 each,
        /// and a fourth raises it by nothing.
        /// </summary>
        public const float DefaultMoodTradePerDay = 6f;
        public const float DefaultWitnessLow = 0.5f;
        public const float DefaultWitnessHigh = 0.3f;

        public float NearRange = DefaultNearRange;
        public float SlowRange = DefaultSlowRange;
        public float SlowFactor = DefaultSlowFactor;
        /// <summary>
        /// When false, VillageLife54.Step skips the needs step and PriceMultiplier prices every
        /// village as Plenty.
        /// </summary>
        public bool On = true;
        public float TickSeconds = DefaultTickSeconds;
        /// <summary>
        /// Set from a literal; unlike most fields here, it has no named default constant.
        /// </summary>
        public float DayLength = 1800f;
        public float EatFood = DefaultEatFood;
        public float EatMead = DefaultEatMead;
        public float GatherFood = DefaultGatherFood;
        public float BrewMead = DefaultBrewMead;
        public float HuntFood = DefaultHuntFood;
        public float FishFood = DefaultFishFood;
        /// <summary>
        /// Upper bounds for the stores. VillageLife54's Clamp treats a negative cap as 0, which
        /// holds the store at 0.
        /// </summary>
        public float FoodCap = DefaultFoodCap;
        public float MeadCap = DefaultMeadCap;
        public float StartDays = DefaultStartDays;
        public float LowDays = DefaultLowDays;
        public float GrowDays = DefaultGrowDays;
        public float StarveShare = 0.25f;
        public int MaxLeavePerDay = DefaultMaxLeavePerDay;
        public int StarveMorale = DefaultStarveMorale;
        public float BiteFood = DefaultBiteFood;
        public float RaidShare = DefaultRaidShare;
        public float CampFoodPerDay = DefaultCampFoodPerDay;
        public float FearFood = DefaultFearFood;
        public float FearMead = DefaultFearMead;
        public float CampRange = DefaultCampRange;
        public int MaxCamps = 3;
        public float LowPrice = DefaultLowPrice;
        public float StarvingPrice = DefaultStarvingPrice;
        public float MoodPrice = DefaultMoodPrice;
        public float JobDays = DefaultJobDays;
        public float CoinsPerUnit = DefaultCoinsPerUnit;
        public float StandingPerUnit = DefaultStandingPerUnit;
        public int JobMin = DefaultJobMin;
        public int JobMax = DefaultJobMax;
        public Dictionary<string, float> FoodItems = VillageNeeds54.ParseItems(DefaultFoodItems, null);
        public Dictionary<string, float> MeadItems = VillageNeeds54.ParseItems(DefaultMeadItems, null);
        /// <summary>
        /// Ceiling on each trader stock line. AddTraderStock raises a value below 1 to 1, while the
        /// merge on load uses it as it is.
        /// </summary>
        public int StockPerItem = DefaultStockPerItem;
        /// <summary>
        /// Limits how many distinct items a village stocks. A full list still lets existing lines
        /// grow, but no new item is entered.
        /// </summary>
        public int StockLines = DefaultStockLines;
        public int StockPrice = DefaultStockPrice;
        /// <summary>
        /// When false, ChangeMood and the trade mood bonus do nothing, and prices read the mood as
        /// 0.
        /// </summary>
        public bool MoodOn = true;
        public float MoodPlentyPerDay = DefaultMoodPlentyPerDay;
        public float MoodHungerPerDay = DefaultMoodHungerPerDay;
        public float MoodCampPerDay = DefaultMoodCampPerDay;
        public float MoodDecayPerDay = DefaultMoodDecayPerDay;
        public float MoodBite = DefaultMoodBite;
        public float MoodDeath = DefaultMoodDeath;
        public float MoodRaid = DefaultMoodRaid;
        public float MoodFear = DefaultMoodFear;
        public float MoodFreed = DefaultMoodFreed;
        public float MoodRepaired = DefaultMoodRepaired;
        public float MoodRebuilt = DefaultMoodRebuilt;
        public float MoodTrade = DefaultMoodTrade;
        public float MoodTradePerDay = DefaultMoodTradePerDay;
        public float WitnessLow = DefaultWitnessLow;
        public float WitnessHigh = DefaultWitnessHigh;
    }

    // A purchase the village has working out, filled in pieces.
    public sealed class NeedsJob54
    {
        public float FoodWant;
        public float MeadWant;
        /// <summary>
        /// Advanced by VillageLife54.Deliver by at most what is left, so FoodGot never passes
        /// FoodWant through that path.
        /// </summary>
        public float FoodGot;
        public float MeadGot;
        public float CoinsPerUnit;
        public float StandingPerUnit;
        public int StandingPaid;
        public long Day;

        /// <summary>
        /// Never negative, so an over-delivered want reads as 0 left.
        /// </summary>
        public float FoodLeft { get { return Math.Max(0f, FoodWant - FoodGot); } }
        public float MeadLeft { get { return Math.Max(0f, MeadWant - MeadGot); } }
        /// <summary>
        /// The 0.001 tolerance absorbs float residue; Deliver drops the job from its record once it
        /// is Full.
        /// </summary>
        public bool Full { get { return FoodLeft <= 0.001f && MeadLeft <= 0.001f; } }
    }
}
