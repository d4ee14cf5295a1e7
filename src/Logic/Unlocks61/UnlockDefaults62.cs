/*
 * Default condition text for each race, written as "all:" followed by comma-separated key=value
 * terms. Of matches "Dvergar", "Trenta" or "Alfar" exactly and case-sensitively, and returns ""
 * for any other race, null included.
 */
namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>Shipped default unlock conditions per race.</summary>
    public static class UnlockDefaults62
    {
        public const bool Enabled = true;
        public const string Dvergar = "all: boss=Eikthyr, hours=5, missions=3, biome=Mountain";
        public const string Trenta = "all: boss=gd_king, standing=20, hours=10, camps=1, biome=Swamp, missions=5";
        public const string Alfar = "all: boss=Bonemass, boss=Dragon, standing=50, camps=2, hours=20";
        public static string Of(string race) { switch (race) {
            case "Dvergar": return Dvergar; case "Trenta": return Trenta; case "Alfar": return Alfar; default: return ""; } }
    }
}
