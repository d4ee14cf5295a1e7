/*
 * Holds four VG_-prefixed weapon names for Enoch, Irad and Zillah and three lowercase vg_ keys;
 * Ids10 holds the matching summon, altar and lair names.
 */
namespace ZaltaVel.Game.Elders;

internal static class ElderIds
{
    internal const string EnochStaff = "VG_Enoch_Staff";
    internal const string EnochSword = "VG_Enoch_Sword";
    internal const string IradGreatsword = "VG_Irad_Greatsword";
    internal const string ZillahKnives = "VG_Zillah_Knives";
    internal const string SlsDoneKey = "vg_elder_sls";
    internal const string AltarSnappedKey = "vg_altar_snapped";
    internal const string LairGroup = "vg_elder_lair";
}
