/*
 * Holds the pure data for upgrading settlement houses. It defines the tier numbers 0–3, per-tier
 * settings stored in arrays indexed by tier, and the upgrade job with its material needs and
 * payments. It also defines the house records and the site record that keeps them all.
 * SiteRecord53_2.Pack writes the job and the houses into one versioned string, and Unpack reads it
 * back, dropping any part that fails validation, so a stored record survives damage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Уровни дома: порядок и числа, без мира.
    /// </summary>
    public static class HouseTiers53_2
    {
        /// <summary>
        /// These values are indexes into Words and into the settings arrays Keys, Needs, Coins and
        /// Standing.
        /// </summary>
        public const int Wood = 0;
        public const int Stone = 1;
        public const int IronBound = 2;
        public const int BlackMarble = 3;

        /// <summary>Слово уровня для журнала и диагностики, не для игрока.</summary>
        public static string Word(int tier) =>
            tier < 0 || tier >= Words.Length ? "?" : Words[tier];

        /// <summary>
        /// Word returns "?" for any tier outside 0–3.
        /// </summary>
        public static readonly string[] Words = { "wood", "stone", "ironbound", "blackmarble" };
    }

    /// <summary>Чего не хватает ступени, в штуках. Count — цель, Got — что принесено.</summary>
    public sealed class UpgradeNeed53_2
    {
        public string Item = "";
        public int Count;
        public int Got;
        /// <summary>
        /// Over-delivery is clamped, so Count 30 with Got 40 gives Left 0.
        /// </summary>
        public int Left { get { return Math.Max(0, Count - Got); } }
    }

    /// <summary>
    /// Настройки ремонта, руин и повышения ступеней домов.
    /// </summary>
    public sealed class HouseSettings53_2
    {
        /// <summary>
        /// The field defaults below repeat these constants as literals, so a change to a constant
        /// alone does not change the field defaults.
        /// </summary>
        public const string DefaultStoneKey = "defeated_gdking";
        public const string DefaultIronBoundKey = "defeated_bonemass";
        public const string DefaultBlackMarbleKey = "defeated_queen";

        public const string DefaultStoneMaterials = "Stone:60,Wood:30";
        public const string DefaultIronBoundMaterials = "RoundLog:40,Iron:12";
        public const string DefaultBlackMarbleMaterials = "BlackMarble:60,Iron:10";

        public const int DefaultStoneCoins = 150;
        public const int DefaultIronBoundCoins = 300;
        public const int DefaultBlackMarbleCoins = 600;

        public const int DefaultStoneStanding = 10;
        public const int DefaultIronBoundStanding = 15;
        public const int DefaultBlackMarbleStanding = 20;

        public const float DefaultRepairPerSecond = 3f;
        public const float DefaultRepairRadius = 60f;
        public const float DefaultRuinSecondsPerPiece = 15f;
        public const float DefaultUpgradePerSecond = 2f;
        public const float DefaultScanSeconds = 10f;

        /// <summary>
        /// These three switches turn repair, ruins and upgrades on or off.
        /// </summary>
        public bool Repair = true;
        public bool Ruins = true;
        public bool Upgrades = true;

        public float RepairPerSecond = 3f;
        public float RepairRadius = 60f;
        public float RuinSecondsPerPiece = 15f;
        public float UpgradePerSecond = 2f;
        public float ScanSeconds = 10f;

        /// <summary>Ключ победы по ступеням: wood, stone, ironbound, blackmarble.</summary>
        public string[] Keys = { "", "defeated_gdking", "defeated_bonemass", "defeated_queen" };

        /// <summary>
        /// Wood needs nothing. Higher tiers parse the default material strings, each given as
        /// name:count pairs.
        /// </summary>
        public List<UpgradeNeed53_2>[] Needs =
        {
            new List<UpgradeNeed53_2>(),
            Houses53_2.ParseNeeds("Stone:60,Wood:30", null),
            Houses53_2.ParseNeeds("RoundLog:40,Iron:12", null),
            Houses53_2.ParseNeeds("BlackMarble:60,Iron:10", null),
        };

        /// <summary>
        /// Coin and standing costs are indexed by the tier being reached, with 0 for wood.
        /// </summary>
        public int[] Coins = { 0, 150, 300, 600 };
        public int[] Standing = { 0, 10, 15, 20 };

        /// <summary>
        /// Hall costs come from Halls55_2 and are kept apart from the house costs.
        /// </summary>
        public List<UpgradeNeed53_2>[] HallNeeds = Halls55_2.DefaultNeeds();
        public int[] HallCoins = Halls55_2.DefaultCoins();
        public int[] HallStanding = Halls55_2.DefaultStanding();
    }

    /// <summary>
    /// Заказ на ступень, поднятый владельцем.
    /// </summary>
    public sealed class UpgradeJob53_2
    {
        public int Plot;
        public int ToTier;
        public readonly List<UpgradeNeed53_2> Needs = new List<UpgradeNeed53_2>();

        /// <summary>
        /// The totals are what the job costs and the paid values are what has come in so far.
        /// Unpack reads all four without checking them.
        /// </summary>
        public int CoinsTotal;
        public int StandingTotal;
        public int CoinsPaid;
        public int StandingPaid;

        /// <summary>
        /// UnitsIn caps each Got at its Count, so Count 60/Got 70 plus Count 30/Got 10 gives Units
        /// 90 and UnitsIn 70.
        /// </summary>
        public int Units { get { return Needs.Sum(n => n.Count); } }
        public int UnitsIn { get { return Needs.Sum(n => Math.Min(n.Got, n.Count)); } }
        /// <summary>
        /// A job with no needs is never full.
        /// </summary>
        public bool Full { get { return Needs.Count > 0 && Needs.All(n => n.Got >= n.Count); } }
    }

    /// <summary>
    /// Один дом поселения: ступень, состояние и ход перестройки.
    /// </summary>
    public sealed class HouseRecord53_2
    {
        public int Plot;
        public int Tier;
        /// <summary>
        /// Unpack accepts states 0–2, and AnyUpgrading treats state 2 as an upgrade in progress.
        /// </summary>
        public int State;
        /// <summary>
        /// Pack writes Source and ToSource raw, so they must not contain ',', ';' or '|' if they
        /// are to read back.
        /// </summary>
        public string Source = "";

        public int Phase;
        public int ToTier;
        public string ToSource = "";
    }

    /// <summary>
    /// Состояние поселения в одной строке: заказ и дома.
    /// </summary>
    public sealed class SiteRecord53_2
    {
        /// <summary>
        /// This is null when no upgrade job is open.
        /// </summary>
        public UpgradeJob53_2 Job;
        public readonly List<HouseRecord53_2> Houses = new List<HouseRecord53_2>();

        public HouseRecord53_2 Get(int plot)
        {
            // Houses are unique by plot, so the first match is the only one.
            return Houses.FirstOrDefault(h => h.Plot == plot);
        }

        public HouseRecord53_2 GetOrAdd(int plot)
        {
            var h = Get(plot);
            if (h == null)
            {
                h = new HouseRecord53_2 { Plot = plot };
                Houses.Add(h);
                // The list is re-sorted after each insert, so Houses stays ordered by plot just as
                // Unpack leaves it.
                Houses.Sort((a, b) => a.Plot.CompareTo(b.Plot));
            }
            return h;
        }

        /// <summary>Строится ли сейчас какая-нибудь ступень.</summary>
        public bool AnyUpgrading { get { return Houses.Any(h => h.State == 2); } }

        /// <summary>
        /// Invariant formatting keeps numbers free of culture-specific digits or signs, so Unpack
        /// can parse them.
        /// </summary>
        private static string I(int v) { return v.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Строка вида <c>1|заказ|дом;дом</c>.</summary>
        public string Pack()
        {
            // "1" is the format version that Unpack requires.
            var sb = new StringBuilder("1|");
            if (Job != null)
            {
                // The job is seven comma fields. The last field joins the needs with '/', each
                // written as item=count=got.
                sb.Append(I(Job.Plot)).Append(',').Append(I(Job.ToTier)).Append(',')
                    .Append(I(Job.CoinsTotal)).Append(',').Append(I(Job.StandingTotal)).Append(',')
                    .Append(I(Job.CoinsPaid)).Append(',').Append(I(Job.StandingPaid)).Append(',')
                    .Append(string.Join("/", Job.Needs
                        .Select(n => n.Item + "=" + I(n.Count) + "=" + I(n.Got)).ToArray()));
            }
            // The separator is written even with no job, so there are always three parts, for
            // example "1||0,1,0,,0,0,".
            sb.Append('|');
            // Each house is seven comma fields, and houses are separated by ';'.
            sb.Append(string.Join(";", Houses
                .Select(h => I(h.Plot) + "," + I(h.Tier) + "," + I(h.State) + "," + h.Source + ","
                    + I(h.Phase) + "," + I(h.ToTier) + "," + h.ToSource).ToArray()));
            return sb.ToString();
        }

        /// <summary>Разбор строки из <see cref="Pack"/>; испорченные части пропускаются.</summary>
        public static SiteRecord53_2 Unpack(string s)
        {
            var rec = new SiteRecord53_2();
            // Empty input gives an empty record with no job and no houses.
            if (string.IsNullOrEmpty(s))
            {
                return rec;
            }

            var parts = s.Split('|');
            // Any other version or part count is ignored as a whole and gives an empty record.
            if (parts.Length != 3 || parts[0] != "1")
            {
                return rec;
            }

            if (parts[1].Length > 0)
            {
                var j = parts[1].Split(',');
                int plot, toTier, coinsTotal, standingTotal, coinsPaid, standingPaid;
                // A job is kept only with seven fields, six integers and a target tier from Stone
                // to BlackMarble.
                if (j.Length == 7
                    && Int(j[0], out plot) && Int(j[1], out toTier)
                    && Int(j[2], out coinsTotal) && Int(j[3], out standingTotal)
                    && Int(j[4], out coinsPaid) && Int(j[5], out standingPaid)
                    && toTier >= HouseTiers53_2.Stone && toTier <= HouseTiers53_2.BlackMarble)
                {
                    var job = new UpgradeJob53_2
                    {
                        Plot = plot,
                        ToTier = toTier,
                        CoinsTotal = coinsTotal,
                        StandingTotal = standingTotal,
                        CoinsPaid = coinsPaid,
                        StandingPaid = standingPaid,
                    };
                    foreach (var need in j[6].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var f = need.Split('=');
                        int count, got;
                        // A need is kept only when its item name passes Missions43b.IsName, count
                        // is above 0 and got is not negative.
                        if (f.Length == 3 && Missions43b.IsName(f[0])
                            && Int(f[1], out count) && Int(f[2], out got)
                            && count > 0 && got >= 0)
                        {
                            job.Needs.Add(new UpgradeNeed53_2 { Item = f[0], Count = count, Got = got });
                        }
                    }
                    // A job whose needs were all dropped is discarded, which keeps Full
                    // meaningful.
                    if (job.Needs.Count > 0)
                    {
                        rec.Job = job;
                    }
                }
            }

            foreach (var house in parts[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = house.Split(',');
                int plot, tier, state, phase, toTier;
                // A house is kept only with a tier from 0 to 3 and a state from 0 to 2, and a
                // later duplicate plot is dropped. Phase and ToTier are not range-checked.
                if (f.Length == 7
                    && Int(f[0], out plot) && Int(f[1], out tier) && Int(f[2], out state)
                    && Int(f[4], out phase) && Int(f[5], out toTier)
                    && tier >= HouseTiers53_2.Wood && tier <= HouseTiers53_2.BlackMarble
                    && state >= 0 && state <= 2
                    && rec.Get(plot) == null)
                {
                    rec.Houses.Add(new HouseRecord53_2
                    {
                        Plot = plot,
                        Tier = tier,
                        State = state,
                        Source = f[3],
                        Phase = phase,
                        ToTier = toTier,
                        ToSource = f[6],
                    });
                }
            }

            // Sorting restores the plot order that GetOrAdd keeps.
            rec.Houses.Sort((a, b) => a.Plot.CompareTo(b.Plot));
            return rec;
        }

        private static bool Int(string s, out int v)
        {
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
        }
    }
}
