/*
 * Plain data holders for village loot: chest positions with yaw, counted goods stamped with a
 * time, clan camps with a freed flag, carriers that take goods from a camp and record trip, home
 * and last-step values, and each camp's goods with its chest position. LootSettings57 turns the
 * goods lifetime in days into seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Logic.Village57
{
    public sealed class ChestSpot57
    {
        public float X, Y, Z, Yaw;
    }

    public sealed class Goods57
    {
        public string Item = "";
        public int Count;
        public double At;

        public Goods57() { }

        public Goods57(string item, int count, double at = 0)
        {
            Item = item ?? "";
            Count = count;
            At = at;
        }
    }

    public sealed class Camp57
    {
        public string Key = "";
        public string Clan = "";
        public float X, Z;
        public bool Freed;
    }

    public sealed class Carrier57
    {
        public string Id = "";
        public string Item = "";
        public int Count;
        public string Camp = "";
        public string Clan = "";
        public float CampX, CampZ;
        public long Trip;
        public long Home;
        /// <summary>
        /// LastStep starts as NaN, not 0.
        /// </summary>
        public double LastStep = double.NaN;
        public float LastX, LastZ;
    }

    public sealed class CampLoot57
    {
        public string Key = "";
        public string Clan = "";
        public float X, Z;
        public readonly List<Goods57> Goods = new List<Goods57>();
        /// <summary>
        /// Total adds the goods counts, reading negative counts as 0. For example, counts 5, -2 and
        /// 3 give 8.
        /// </summary>
        public int Total { get { int s = 0; foreach (var g in Goods) s += Math.Max(0, g.Count); return s; } }
        public string Chest = "";
        public float ChestX, ChestY, ChestZ;
    }

    public sealed class LootSettings57
    {
        public bool On = true;
        public float WalkSpeed = 2.5f;
        public int ChestSize = 100;
        public float GoodsLastDays;
        public float DaySeconds = 1800f;
        // How long goods last, in seconds; 0 when they do not expire.
        public double LastSeconds
        {
            // For example, GoodsLastDays 2 with DaySeconds 1800 gives 3600 seconds. A DaySeconds
            // below 1 is read as 1.
            get { return GoodsLastDays > 0f ? (double)GoodsLastDays * Math.Max(1f, DaySeconds) : 0d; }
        }
    }
}
