using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Each tracked villager's mood: the values, their tiers and the daily delta. Pure: no
    /// Unity, no ZDO. An integer 0-100, default 50.
    /// </summary>
    public static class Morale43
    {
        public const int Default = 50;
        public const int Min = 0;
        public const int Max = 100;
        public const int CheerfulAt = 70;
        public const int ContentAt = 40;
        public const int MiserableBelow = 30;
        public const int LeaveBelow = 6;
        public const int AfterLeaving = 40;
        /// <summary>
        /// The rolls are compared with "roll &lt; chance", so they are expected in [0,1).
        /// </summary>
        public const float LeaveChance = 0.5f;
        public const float MiserableSkipChance = 0.5f;
        /// <summary>Another villager this close counts as company.</summary>
        public const float CompanyRange = 12f;
        /// <summary>Daily deltas: shelter, food and company, both ways.</summary>
        public const int HomeBonus = 10;
        public const int HomelessPenalty = -10;
        public const int FedBonus = 10;
        public const int HungryPenalty = -15;
        public const int CompanyBonus = 5;
        public const int AlonePenalty = -5;

        public static int Clamp(int morale)
        {
            return morale < Min ? Min : morale > Max ? Max : morale;
        }

        /// <summary>The delta of one night's accounting for what one villager had that day.</summary>
        public static int DailyDelta(bool hasHome, bool hungry, bool hasCompany)
        {
            // The delta runs from -30 (-10-15-5) to +25 (10+10+5). For example, 50 homeless,
            // hungry and alone becomes 20.
            return (hasHome ? HomeBonus : HomelessPenalty)
                + (hungry ? HungryPenalty : FedBonus)
                + (hasCompany ? CompanyBonus : AlonePenalty);
        }

        /// <summary>The new mood after a night, clamped.</summary>
        public static int Daily(int morale, bool hasHome, bool hungry, bool hasCompany)
        {
            return Clamp(morale + DailyDelta(hasHome, hungry, hasCompany));
        }

        /// <summary>A day rolled over: a known last day and a later one.</summary>
        public static bool NewDay(int lastDay, int day)
        {
            // A lastDay below 0 means no day is known, so the first day seen is not a rollover;
            // the same or an earlier day is not one either.
            return lastDay >= 0 && day > lastDay;
        }

        /// <summary>Miserable and the roll leaves the village.</summary>
        public static bool Leaves(int morale, float roll) => morale < LeaveBelow && roll < LeaveChance;

        /// <summary>Low and the roll skips work for the day.</summary>
        public static bool SkipsWork(int morale, float roll) => morale < MiserableBelow && roll < MiserableSkipChance;

        /// <summary>A cheerful worker produces one extra unit.</summary>
        public static int WorkBonus(int morale) => morale >= CheerfulAt ? 1 : 0;

        /// <summary>The localization key of a mood.</summary>
        public static string MoodToken(int morale)
        {
            if (morale >= CheerfulAt)
            {
                return "$vs_mood_cheerful";
            }
            if (morale >= ContentAt)
            {
                return "$vs_mood_content";
            }
            // Tiers: 70-100 cheerful, 40-69 content, 30-39 unhappy, 0-29 miserable. The miserable
            // tier is the one that can skip work.
            return morale >= MiserableBelow ? "$vs_mood_unhappy" : "$vs_mood_miserable";
        }

        /// <summary>
        /// True once a settler's eat time has come; a value of 0 means none was written and is
        /// never due.
        /// </summary>
        public static bool MealDue(double now, long nextMeal)
        {
            // 0 is reserved for "none written", so a real meal time is never 0.
            return nextMeal != 0 && now >= nextMeal;
        }

        /// <summary>The next eat time: the interval from now, whole seconds.</summary>
        public static long NextMealAt(double now, float intervalSeconds)
        {
            // Truncated toward zero: now 100.7 with interval 30 gives 130.
            return (long)(now + intervalSeconds);
        }

        /// <summary>Whole minutes to a villager's next eat time; -1 when none has been written.</summary>
        public static int MinutesToNextMeal(long nextMeal, double now)
        {
            if (nextMeal == 0)
            {
                return -1;
            }
            double seconds = nextMeal - now;
            // Rounded up, so 61 seconds reads as 2 minutes; a time already passed reads as 0.
            return Math.Max(0, (int)Math.Ceiling((float)seconds / 60f));
        }
    }
}
