/*
 * Decides whether raiders attack settlers or villagers. Classify sorts a candidate into a foe
 * kind, Fight requires the setting on, the "raiders" kind, a live foe and a spot outside held
 * places, and InsideAny checks points against held circles.
 */
using System; using System.Collections.Generic;
namespace ZaltaVel.Logic.Settlements43 {
 public static class BloodreaverFoes87 {
    public const string Section = "SettlementSettlers", Key = "FightBloodreavers";
    public const bool DefaultEnabled = true;
    public static FoeKind87 Classify(bool personPrefab, int settlerState, bool captive, bool vvVillager) {
        if (personPrefab) return (settlerState == 0 && !captive) ? FoeKind87.WildSettler : FoeKind87.None;
        return vvVillager ? FoeKind87.VvVillager : FoeKind87.None; }
    public static bool Fight(bool on, string npcKind, FoeKind87 foe, bool foeDead, bool inHeldPlace) { return on && npcKind == "raiders" && foe != FoeKind87.None && !foeDead && !inHeldPlace; }
    /// <summary>
    /// Largest default radius among all sites, or 0 when there are none.
    /// </summary>
    public static float SiteRadius { get { float r = 0f; foreach (VillageSiteDef d in VillageSites41.Sites) r = Math.Max(r, d.DefaultRadius); return r; } }
    public static bool InsideAny(float x, float z, IList<float[]> held) { if (held == null) return false;
        // Each entry is x, z, radius; null or short entries are skipped, and squared distances are
        // compared so no square root is needed, with the edge counting as inside.
        foreach (float[] h in held) { if (h == null || h.Length < 3) continue; float dx = x - h[0], dz = z - h[1]; if (dx * dx + dz * dz <= h[2] * h[2]) return true; } return false; }
    public static bool Held(int placeState) { return placeState == 1; }
 }
}
