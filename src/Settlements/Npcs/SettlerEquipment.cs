namespace ZaltaVel.Settlements.Npcs
{
    /// <summary>
    /// A settler's gear as its ZDO carries it: five slots (weapon, shield, helmet, chest, legs),
    /// each "Prefab:stack:quality" or empty. A captive's or stowed settler's record keeps them in
    /// this order (Camps43b.Record).
    /// </summary>
    internal static class SettlerEquipment
    {
        internal static readonly string[] SlotKeys =
        {
            "vs_eq_weapon", "vs_eq_shield", "vs_eq_helmet", "vs_eq_chest", "vs_eq_legs",
        };
    }
}
