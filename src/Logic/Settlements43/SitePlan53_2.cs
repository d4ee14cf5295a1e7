using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>
    /// Одна деталь плана: префаб, положение, поворот и масштаб.
    /// </summary>
    public sealed class PlanPiece53_2
    {
        public string Prefab = "";
        /// <summary>
        /// Defaults mean no rotation and unit scale.
        /// </summary>
        public ZaltaVel.Logic.Layouts47.Q47 Rot = ZaltaVel.Logic.Layouts47.Q47.Identity;
        public float Scale = 1f;

        public bool Key;
        public float X;
        public float Y;
        public float Z;
    }

    /// <summary>
    /// Что известно миру про одну деталь поселения.
    /// </summary>
    public sealed class SeenPiece53_2
    {
        public long Id;
        public string Prefab = "";
        public float X;
        public float Y;
        public float Z;
        public long Creator;
    }

    /// <summary>План поселения: общие детали и дома.</summary>
    public sealed class SitePlan53_2
    {
        public bool Town;
        public string Id = "";

        public readonly List<PlanPiece53_2> Parts = new List<PlanPiece53_2>();
        public readonly List<HousePlan53_2> Houses = new List<HousePlan53_2>();
    }

    /// <summary>
    /// Один дом плана: участок, центр, роль, источник и детали.
    /// </summary>
    public sealed class HousePlan53_2
    {
        public int Plot;
        public float X;
        public float Z;

        public string Role = "house";
        public string Source = "";
        public bool Usable = true;

        public readonly List<PlanPiece53_2> Pieces = new List<PlanPiece53_2>();
        /// <summary>
        /// Old holds pieces separately from Pieces.
        /// </summary>
        public readonly List<PlanPiece53_2> Old = new List<PlanPiece53_2>();
    }

    /// <summary>Бюджет шага.</summary>
    public sealed class Budget53_2
    {
        public double Repair;
        public double Rebuild;
        public double Upgrade;
    }

    /// <summary>
    /// Одно действие шага: создать деталь или убрать существующую.
    /// </summary>
    public sealed class StepAction53_2
    {
        /// <summary>
        /// Create selects which fields apply: Piece when creating, RemoveId when removing.
        /// </summary>
        public bool Create;
        public PlanPiece53_2 Piece;
        public long RemoveId;
        public long SeenId;
        public int Plot = -1;
        public string Why = "";
    }

    /// <summary>Событие дома, случившееся за шаг.</summary>
    public sealed class StepEvent53_2
    {
        public string Kind = "";
        public int Plot = -1;
        public int Count;
        public int Tier;

        public override string ToString()
        {
            // Tier is not included in the text.
            return Kind + " plot " + Plot.ToString(CultureInfo.InvariantCulture)
                + " n " + Count.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Результат шага: действия, события и признак изменения записи.
    /// </summary>
    public sealed class StepResult53_2
    {
        public readonly List<StepAction53_2> Actions = new List<StepAction53_2>();
        public readonly List<StepEvent53_2> Events = new List<StepEvent53_2>();
        public bool RecordChanged;

        public int Removed
        {
            // Every non-create action counts as a removal.
            get { return Actions.Count(a => !a.Create); }
        }

        public int Created
        {
            get { return Actions.Count(a => a.Create); }
        }
    }

    /// <summary>
    /// Всё, что шагу нужно знать о мире, бюджете и настройках.
    /// </summary>
    public sealed class StepInput53_2
    {
        public SitePlan53_2 Plan;

        public SiteRecord53_2 Record;
        public List<SeenPiece53_2> Seen = new List<SeenPiece53_2>();
        public int Settlers;
        public List<float[]> Players = new List<float[]>();

        public bool ServicesRunning = true;
        /// <summary>
        /// The step length defaults to one second.
        /// </summary>
        public double Seconds = 1.0;
        public HouseSettings53_2 Settings = new HouseSettings53_2();
        /// <summary>
        /// The budget is split into repair, rebuild and upgrade amounts, each a double.
        /// </summary>
        public Budget53_2 Budget = new Budget53_2();
    }
}
