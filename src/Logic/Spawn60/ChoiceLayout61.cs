namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>Layout constants for the new-player window.</summary>
    public static class ChoiceLayout61
    {
        /// <summary>Header (right of the portrait) of the ashes sub-window.</summary>
        public const string TokSubAshesPick = "$vg_l61window_sub_ashes_pick";
        /// <summary>The line above the locked race cards.</summary>
        public const string TokLockedHead = "$vg_l61window_locked_head";

        /// <summary>True when the ashes window offers exactly one race, so only the keep card shows.</summary>
        public static bool AshesKeepOnly(Spawn60Offer offer)
        {
            return offer != null && offer.Mode == "ashes" && offer.Races != null && offer.Races.Count == 1;
        }

        /// <summary>Card rows for <paramref name="n"/> (1–4) actual races: card height and gaps are those
        /// of four cards, and the used rows are centred. Returns min/max Y pairs from
        /// <paramref name="top"/> down to <paramref name="bottom"/>.</summary>
        public static float[] CardRows(int n, float top, float bottom, float gap)
        {
            // A count of zero or less gives an empty array.
            if (n <= 0) return new float[0];
            if (n > 4) n = 4; // the card contract has exactly four actual races
            // Each row always has the height of four cards, so fewer races keep the same card
            // size. For example, top 400, bottom 0 and gap 20 give fourH 85. With n 2 the used
            // height is 190 and cy is 295, so the rows are 210..295 and 105..190.
            var fourH = (top - bottom - gap * 3f) / 4f;
            var used = n * fourH + (n - 1) * gap;
            var cy = top - (top - bottom - used) / 2f;
            var rows = new float[n * 2];
            for (var i = 0; i < n; i++)
            {
                var rowTop = cy - i * (fourH + gap);
                rows[i * 2] = rowTop - fourH;
                rows[i * 2 + 1] = rowTop;
            }
            return rows;
        }
    }
}
