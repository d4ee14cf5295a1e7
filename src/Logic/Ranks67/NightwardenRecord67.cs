using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>One peer's Nightwarden standing, keyed by playerId.</summary>
    public sealed class NightwardenRecord67
    {
        public long PlayerId;
        public string Name = "";
        public int Points;
        public int Rank;
        /// <summary>#87 — the frozen rank the title shows (-1 = none
        /// frozen).</summary>
        public int Disguise = TitleDisguise87.NotFrozen;

        public Dictionary<string, object> ToJson()
        {
            // A JSON number read as a double loses precision above 2^53; a string keeps the long
            // exact.
            var o = new Dictionary<string, object>
            {
                ["playerId"] = PlayerId.ToString(CultureInfo.InvariantCulture),
                ["name"] = Name ?? "",
                ["points"] = (long)Points,
                ["rank"] = (long)Rank,
            };
            // Written only when a rank is actually frozen; a missing field
            // reads back as none frozen.
            if (Disguise >= 0) o["disguise"] = (long)Disguise;
            return o;
        }

        public static NightwardenRecord67 FromJson(Dictionary<string, object> o)
        {
            if (o == null) return null;
            long id = MiniJson.Long(o, "playerId", 0);
            // A missing or zero id drops the entry on load.
            if (id == 0) return null;
            // Out-of-range values are clamped, not rejected: points to 0..1073741823, rank to
            // 0..12, disguise to -1..12. The rank is not recomputed from the points.
            return new NightwardenRecord67
            {
                PlayerId = id,
                Name = MiniJson.Str(o, "name", ""),
                Points = (int)Math.Max(0, Math.Min(1073741823,
                    MiniJson.Num(o, "points", 0))),
                Rank = (int)Math.Max(0, Math.Min(
                    12, MiniJson.Num(o, "rank", 0))),
                Disguise = (int)Math.Max(TitleDisguise87.NotFrozen,
                    Math.Min(12,
                        MiniJson.Num(o, "disguise", TitleDisguise87.NotFrozen))),
            };
        }

        /// <summary>The whole book as a list of records.</summary>
        public static List<object> MapToJson(
            Dictionary<long, NightwardenRecord67> map)
        {
            var list = new List<object>();
            if (map == null) return list;
            var ids = new List<long>(map.Keys);
            // Sort so a save that changed one peer's rank rewrites as
            // little as possible and a human reading the file sees a
            // stable order, not a dictionary's.
            ids.Sort();
            foreach (long id in ids)
                if (map[id] != null) list.Add(map[id].ToJson());
            return list;
        }

        public static Dictionary<long, NightwardenRecord67> MapFromJson(
            object value)
        {
            var map = new Dictionary<long, NightwardenRecord67>();
            var list = value as List<object>;
            // Anything other than a list loads as an empty book.
            if (list == null) return map;
            foreach (var item in list)
            {
                var rec = FromJson(item as Dictionary<string, object>);
                // When an id appears twice, the later entry replaces the earlier one.
                if (rec != null) map[rec.PlayerId] = rec;
            }
            return map;
        }
    }
}
