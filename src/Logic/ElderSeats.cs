using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// The elder seats, as a single pure row.
    /// </summary>
    public static class ElderSeats
    {
        /// <summary>
        /// One row of the seat table: the seat id, its generation and the elder name it starts
        /// with.
        /// </summary>
        public struct Definition
        {
            public string Id;
            public int Generation;
            public string ElderName;

            public Definition(string id, int generation, string elderName)
            {
                Id = id;
                Generation = generation;
                ElderName = elderName;
            }
        }

        /// <summary>Every seat with its generation and default elder name.</summary>
        public static readonly Definition[] All = new[]
        {
            new Definition("elder_enoch",               2, "Enoch"),
            new Definition("elder_irad",                2, "Irad"),
            new Definition("elder_zillah",              2, "Zillah"),
            new Definition("elder_Eikthyr",             3, "Eikthyr"),
            new Definition("elder_gd_king",             3, "The Elder"),
            new Definition("elder_Bonemass",            3, "Bonemass"),
            new Definition("elder_Dragon",              3, "Moder"),
            new Definition("elder_GoblinKing",          3, "Yagluth"),
            new Definition("elder_SeekerQueen",         3, "The Queen"),
            new Definition("elder_Fader",               3, "Fader"),
            new Definition("elder_Skeleton_Hildir",     3, "Brenna"),
            new Definition("elder_Fenring_Cultist_Hildir", 3, "Geirrhafa"),
            new Definition("elder_sea",                 3, "Hafgufa"),
        };

        /// <summary>Seat ids that are no longer in use.</summary>
        public static readonly string[] RetiredSeatIds = new[]
        {
            "elder_FrozenKing", "elder_GoblinShaman_Hildir", "elder_GoblinBrute_Hildir", "elder_custom_13",
        };

        /// <summary>
        /// Keyed by the same ids as All. A seat missing here falls back to its raw id in SeatToken
        /// and to its stored name in ElderDisplay.
        /// </summary>
        private static readonly Dictionary<string, string> ElderTokens = new Dictionary<string, string>
        {
            { "elder_enoch",                     "$vg_name_seat_elder_enoch" },
            { "elder_irad",                      "$vg_name_seat_elder_irad" },
            { "elder_zillah",                    "$vg_name_seat_elder_zillah" },
            { "elder_Eikthyr",                   "$vg_name_p84_seatboss_eikthyr" },
            { "elder_gd_king",                   "$vg_name_p84_seatboss_gd_king" },
            { "elder_Bonemass",                  "$vg_name_p84_seatboss_bonemass" },
            { "elder_Dragon",                    "$vg_name_p84_seatboss_dragon" },
            { "elder_GoblinKing",                "$vg_name_p84_seatboss_goblinking" },
            { "elder_SeekerQueen",               "$vg_name_p84_seatboss_seekerqueen" },
            { "elder_Fader",                     "$vg_name_p84_seatboss_fader" },
            { "elder_Skeleton_Hildir",           "$vg_name_p84_seatboss_skeleton_hildir" },
            { "elder_Fenring_Cultist_Hildir",    "$vg_name_p84_seatboss_fenring_cultist_hildir" },
            { "elder_sea",                       "$vg_name_seat_elder_sea" },
        };

        /// <summary>The name token a seat is shown under; the id itself for an unknown seat, "" for none.</summary>
        public static string SeatToken(string seatId)
        {
            // Null becomes "", and an id with no token comes back unchanged. The caller always
            // gets a string.
            return seatId != null && ElderTokens.TryGetValue(seatId, out string token) ? token : seatId ?? "";
        }

        /// <summary>The name to show for a seat on the card: the token when the seat still holds its default
        /// boss, the stored vanilla name when it has actually been filled.</summary>
        public static string ElderDisplay(string seatId, string storedName)
        {
            // The token is shown only while the stored name still equals the seat's default elder
            // name. Any other stored name is shown as it stands, and a null name shows as "".
            if (seatId != null && ElderTokens.TryGetValue(seatId, out string token))
            {
                foreach (Definition d in All)
                    if (d.Id == seatId && d.ElderName == storedName)
                        return token;
            }
            return storedName ?? "";
        }

        /// <summary>Removes retired seats from a list; returns them in their original order so the caller can
        /// file them where the holder data they carry belongs.</summary>
        public static List<Seat> RemoveRetired(List<Seat> seats)
        {
            var removed = new List<Seat>();
            if (seats == null) return removed;
            // Walks backwards so RemoveAt never shifts an entry that has not been checked yet.
            // Insert(0) then puts the removed seats back into their list order.
            for (int i = seats.Count - 1; i >= 0; i--)
            {
                // Null entries and seats that are not retired stay where they are.
                if (seats[i] == null || System.Array.IndexOf(RetiredSeatIds, seats[i].Id) < 0) continue;
                removed.Insert(0, seats[i]);
                seats.RemoveAt(i);
            }
            return removed;
        }

        /// <summary>Brings each seat's stored founding clan in line with where the seat actually belongs.</summary>
        public static int FillClans(List<Seat> seats)
        {
            int changed = 0;
            if (seats == null) return 0;
            foreach (Seat s in seats)
            {
                if (s == null) continue;
                // A seat with no clan of its own is cleared to "", and that counts as a change.
                // Running this a second time returns 0.
                string own = VampireClans24.ClanOfSeat(s.Id) ?? "";
                if (s.Founder != own) { s.Founder = own; changed++; }
            }
            return changed;
        }

        /// <summary>The full seat shape, ready for a list that has never had one.</summary>
        public static List<Seat> CreateAll()
        {
            // Sized to All and built in All's order, so the new list has exactly one seat per
            // definition.
            var seats = new List<Seat>(All.Length);
            foreach (Definition d in All)
                seats.Add(new Seat
                {
                    Id = d.Id, Generation = d.Generation, ElderName = d.ElderName,
                    Founder = VampireClans24.ClanOfSeat(d.Id) ?? "", HolderPlayerId = 0,
                });
            return seats;
        }

        /// <summary>Appends any seat the list does not carry yet; returns how many were added.</summary>
        public static int AddMissing(List<Seat> seats)
        {
            // seats and every entry in it must be non-null, because the lambda reads s.Id. Seats
            // already present, including retired ones, are left untouched.
            int added = 0;
            foreach (Definition d in All)
            {
                if (seats.Exists(s => s.Id == d.Id)) continue;
                seats.Add(new Seat
                {
                    Id = d.Id, Generation = d.Generation, ElderName = d.ElderName,
                    Founder = VampireClans24.ClanOfSeat(d.Id) ?? "",
                });
                added++;
            }
            return added;
        }
    }
}
