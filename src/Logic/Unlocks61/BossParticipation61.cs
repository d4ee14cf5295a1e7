using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>
    /// Keeps a comma-separated text list of player ids that hit a boss and decides who counts as a
    /// participant in a kill. ParseHitters reads the text, AddHitter rewrites it, and Participants
    /// combines it with online positions.
    /// </summary>
    public static class BossParticipation61
    {
        public static string AddHitter(string list, long playerId)
        {
            var ids = ParseHitters(list);
            // Zero ids, repeats and a full list (MaxHitters, 16) return the input as is, with null
            // turned into "" and no reformatting.
            if (playerId == 0 || ids.Contains(playerId) || ids.Count >= UnlockRules61.MaxHitters) return list ?? "";
            ids.Add(playerId);
            var outv = new List<string>();
            foreach (var id in ids) outv.Add(id.ToString(CultureInfo.InvariantCulture));
            // The list is rebuilt from parsed ids, so "12, 7" with 9 added becomes "12,7,9".
            return string.Join(",", outv.ToArray());
        }

        public static List<long> ParseHitters(string list)
        {
            var ids = new List<long>();
            foreach (var p in (list ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                // Entries are skipped if they are not integers, are zero, repeat an earlier id, or
                // come after 16 ids are already kept.
                if (long.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0 && !ids.Contains(id) && ids.Count < UnlockRules61.MaxHitters)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>Online players within the kill radius of the kill point, or hitters within the hit
        /// range, each counted once.</summary>
        public static List<long> Participants(float x, float z, IEnumerable<long> hitters, IEnumerable<Unlocks61Online> online,
                                              float killRadius, float hitRange)
        {
            var hit = new HashSet<long>(hitters ?? new long[0]);
            var result = new List<long>();
            foreach (var m in online ?? new Unlocks61Online[0])
            {
                // A player listed twice online is counted once.
                if (m == null || m.PlayerId == 0 || result.Contains(m.PlayerId)) continue;
                var dx = m.X - x;
                var dz = m.Z - z;
                var d = (float)Math.Sqrt(dx * dx + dz * dz);
                // Distance uses X and Z only. With killRadius 50 and hitRange 150, a player 100
                // away counts only if listed as a hitter.
                if (d <= killRadius || (hit.Contains(m.PlayerId) && d <= hitRange)) result.Add(m.PlayerId);
            }
            return result;
        }
    }
}
