namespace ZaltaVel.Logic.Hunts73
{
    /// <summary>
    /// Blood Hunts plus the essence limits: the config section, the remote call for the take-back, the kill-report
    /// details, and the player-facing lines' tokens. Logic keeps the rules; the plugin carries them out.
    /// </summary>
    public static class Ids73Hunts
    {
        public const string Section = "BloodHunts";

        public const string RpcTakeBack = "VG_Hunts73_TakeBack";

        public const string DetailKill = "hunt:";
        public const string DetailStart = "start:";

        public const string TokLimit = "$vg_l73hunts_limit";
        public const string TokLimitSeat = "$vg_l73hunts_limit_seat";
        public const string TokTakeBack = "$vg_l73hunts_take_back";

        /// <summary>The creature token (KindTokens order) for a report kind; empty for an unknown int.</summary>
        public static string KindToken(int kind)
        {
            // An out-of-range kind gives an empty token rather than throwing.
            if (kind < 0 || kind >= KindTokens.Length) return "";
            return KindTokens[kind];
        }

        /// <summary>
        /// The array position is the kind number, so reordering changes which creature every stored
        /// kind names.
        /// </summary>
        public static readonly string[] KindTokens =
        {
            "$vg_l73hunts_kind_bear", "$vg_l73hunts_kind_serpent", "$vg_l73hunts_kind_ulv",
            "$vg_l73hunts_kind_berserker", "$vg_l73hunts_kind_asksvin", "$vg_l73hunts_kind_moose",
        };
    }

    /// <summary>
    /// The essence limits: the stock number per generation (1 to 13), its parsing and clamping, the seat holder's
    /// pick, and the take-back. Nothing here touches the game. Invalid generations are never limited.
    /// </summary>
    public static class EssenceLimits73
    {
        public const int VampirizmLimit = 10;

        /// <summary>
        /// Generation 1 is absent here and so takes generation 2's 10.
        /// </summary>
        public const string Default = "2:10,3:10,4:9,5:9,6:8,7:8,8:7,9:7,10:6,11:5,12:5,13:4";

        public static int[] DefaultTable()
        {
            return Parse(Default, null, null);
        }

        /// <summary>
        /// Parse gen:jars pairs separated by commas or semicolons over a base table (defaults, or the stock table when
        /// defaults is null). Jars are clamped to 0..10; malformed entries are named in errors. Without an explicit 1:x
        /// entry generation 1 takes generation 2's value.
        /// </summary>
        public static int[] Parse(string text, int[] defaults, System.Collections.Generic.List<string> errors)
        {
            // There are 14 slots so that the index equals the generation. Slot 0 is never written
            // or read.
            int[] table = new int[14];
            // The stock text gets no base table. DefaultTable itself calls Parse with this text,
            // so without this check the call would recurse forever.
            int[] baseTable = defaults ?? (text == Default ? null : DefaultTable());
            // A defaults array of any other length is ignored, and the table starts all zeros.
            if (baseTable != null && baseTable.Length == 14)
                System.Array.Copy(baseTable, table, 14);
            bool sawOne = false;
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (var raw in text.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var entry = raw.Trim();
                    if (entry.Length == 0) continue;
                    // A result of 0 or less catches both a missing separator (-1) and an empty
                    // generation such as ":5" (0).
                    int separator = entry.IndexOfAny(new[] { ':', '=' });
                    if (separator <= 0)
                    {
                        errors?.Add("'" + entry + "' is not gen:jars");
                        continue;
                    }
                    var gText = entry.Substring(0, separator).Trim();
                    var jText = entry.Substring(separator + 1).Trim();
                    int g, v;
                    if (!int.TryParse(gText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out g) || g < 1 || g > 13)
                    {
                        errors?.Add("'" + entry + "': the generation must be 1 to 13");
                        continue;
                    }
                    if (!int.TryParse(jText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        errors?.Add("'" + entry + "': the jars must be a whole number");
                        continue;
                    }
                    // An out-of-range value is reported but still applied after clamping: "4:15"
                    // stores 10, and "4:-2" stores 0.
                    if (v < 0 || v > VampirizmLimit)
                        errors?.Add("'" + entry + "': jars are 0 to " + VampirizmLimit + " (Vampirizm's own limit); " + Clamp(v) + " is used");
                    table[g] = Clamp(v);
                    if (g == 1) sawOne = true;
                }
            }
            // This runs after all entries, so "2:7" on its own gives generation 1 the value 7 as
            // well.
            if (!sawOne) table[1] = table[2];
            return table;
        }

        private static int Clamp(int v)
        {
            return System.Math.Max(0, System.Math.Min(VampirizmLimit, v));
        }

        /// <summary>The comma-separated gen:jars line for generations 2 to 13.</summary>
        public static string Format(int[] table)
        {
            var sb = new System.Text.StringBuilder();
            // Generation 1 is never written, so Format then Parse drops an explicit 1:x and
            // generation 1 follows generation 2 again.
            for (int g = 2; g <= 13; g++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(g.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':')
                    .Append(Get(table, g).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static int Get(int[] table, int g)
        {
            // A null or short table reads as 0, which means no jars rather than no limit.
            if (table == null || g < 0 || g >= table.Length) return 0;
            return table[g];
        }

        /// <summary>The highest limit over generations 2 to 13.</summary>
        public static int Best(int[] table)
        {
            int best = 0;
            for (int g = 2; g <= 13; g++)
                best = System.Math.Max(best, Get(table, g));
            return best;
        }

        /// <summary>
        /// The limit for a generation, or -1 for no limit when the generation is not valid. A seat holder gets at
        /// least Best.
        /// </summary>
        public static int LimitFor(int generation, bool seatHolder, int[] table)
        {
            if (!GenerationRules.IsValid(generation)) return -1;
            int limit = Clamp(Get(table, generation));
            // With the stock table, generation 13 gets 4 jars, but as seat holder it gets 10.
            if (seatHolder) limit = System.Math.Max(limit, Clamp(Best(table)));
            return limit;
        }

        /// <summary>Whether a character can drink right now: no limit, or fewer jars stored than the limit.</summary>
        public static bool MayDrink(int count, int limit)
        {
            // A limit of -1 never blocks. A limit of 0 always blocks.
            return limit < 0 || count < limit;
        }

        /// <summary>
        /// The new stored jar count when a character's count grew (lastSeen to now) past a known limit: the larger of
        /// lastSeen and the limit. -1 when no take-back: lastSeen unknown (-1), no limit (-1), nothing grew, or the
        /// count is within the limit.
        /// </summary>
        public static int TakeBackTo(int lastSeen, int now, int limit)
        {
            if (lastSeen < 0 || limit < 0) return -1;
            // With lastSeen 3, now 6 and limit 5, the result is 5. With lastSeen 7 (already over),
            // now 8 and limit 5, the result is 7: the count is never taken below what was already
            // seen.
            if (now <= lastSeen || now <= limit) return -1;
            return System.Math.Max(lastSeen, limit);
        }
    }

    /// <summary>
    /// The hunt-kill decision: a kill credits when it was counted and the hunter is known, connected, alive, and
    /// within range (or the range is 0 or less, so the distance stops mattering).
    /// </summary>
    public static class HuntKill73
    {
        public const float DefaultRange = 60f;

        /// <summary>
        /// Whether the hunter credits. distance is the hunter's distance from the kill spot (NaN when unknown); range
        /// 0 or less makes the distance stop mattering. Uncounted kills and unknown, disconnected or dead hunters never
        /// credit.
        /// </summary>
        public static bool Credit(bool counted, bool hunterKnown, bool hunterOnline, bool hunterAlive,
            float distance, float range)
        {
            if (!counted || !hunterKnown || !hunterOnline || !hunterAlive) return false;
            // With no range, the kill credits even when the distance is NaN.
            if (range <= 0f) return true;
            // An unknown distance never credits while a range applies. A distance exactly at the
            // range does credit.
            return !float.IsNaN(distance) && distance <= range;
        }

        /// <summary>The kill report's detail: "hunt:" plus the creature's index.</summary>
        public static string KillDetail(int type)
        {
            return Ids73Hunts.DetailKill + type.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The hunt-start detail: "start:" plus the creature's index.</summary>
        public static string StartDetail(int type)
        {
            return Ids73Hunts.DetailStart + type.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
