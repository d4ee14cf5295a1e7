using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Logic.Village56
{
    // Raiders that meet a caravan: whether a raid is on, and the robbery of its goods.
    public static class Caravans56_3
    {
        // did `t` meet raiders now? a raid that is fighting, and a raider still standing
        public static bool RaidersPresent(CaravanTrip54 t, int raidersAlive)
        {
            // A raid not fighting, or one with no raider standing, means no raiders are present.
            return t != null && t.Raid == RaidState54.Fighting && raidersAlive > 0;
        }

        public static TripEvent54 RaidersTake(CaravanTrip54 t)
        {
            if (t == null) return TripEvent54.None;
            bool carried = Caravans55_6.Carrying(t);  // robbing an empty train is no robbery at all
            // The pack is emptied even when nothing was carried. Carrying is read before it is
            // cleared.
            t.Pack = "";
            if (!carried) return TripEvent54.None;
            Caravans54_2.Rob(t);
            return TripEvent54.Robbed;
        }
    }
}
