using System;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Settlements43
{
    // ----------------------------------------------------------------------
    // LORE 53.3 — authored construction as WORK, not a counter.
    //
    // A settlement works on one annex at a time, for `DaysPerAnnex` days.
    // These are the config keys, ledger keys and clamps for it.
    // ----------------------------------------------------------------------
    public static class Settle53_3
    {
        public const string AnnexSection = "Annexes";
        public const string WorkSection = "WorkSpots";

        public const string KeyAnnexes = "vg_p53_3_annexes";
        public const string KeyAnnexCurrent = "vg_p53_3_annex_cur";
        public const string KeyAnnexPieces = "vg_p53_3_annex_pcs";
        public const string KeyAnnexDay = "vg_p53_3_annex_day";
        public const string KeyWorkSpots = "vg_p53_3_workspots";
        public const string KeyWorkDone = "vg_p53_3_work_done";

        public const int DefaultDaysPerAnnex = 3;
        public const int DefaultMaxPerSettlement = 4;
        public const float DefaultAreaRadius = 100f;

        public const int MinDaysPerAnnex = 1,  MaxDaysPerAnnex = 100;
        /// <summary>
        /// The cap range includes zero.
        /// </summary>
        public const int MinPerSettlement = 0, MaxPerSettlementLimit = 20;
        public const float MinAreaRadius = 40f, MaxAreaRadius = 250f;

        /// <summary>
        /// Example: ClampDays(0) gives 1 and ClampCap(25) gives 20.
        /// </summary>
        public static int ClampDays(int d) { return Math.Max(MinDaysPerAnnex, Math.Min(MaxDaysPerAnnex, d)); }
        public static int ClampCap(int c) { return Math.Max(MinPerSettlement, Math.Min(MaxPerSettlementLimit, c)); }

        public static float ClampRadius(float r)
        {
            // Math.Min and Math.Max pass NaN through, so NaN is caught first. Infinity clamps to
            // 250.
            if (float.IsNaN(r)) return DefaultAreaRadius;
            return Math.Max(MinAreaRadius, Math.Min(MaxAreaRadius, r));
        }

        // Pieces spawned per tick.
        public const int AnnexPiecesPerTick = 4;
    }

    // One line of a keeper's history.
    public sealed class HistoryLine53
    {
        public long Day;
        public string Token = "";
        public string[] Args = new string[0];
    }
}
