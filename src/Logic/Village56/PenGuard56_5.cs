using System;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Logic.Village56
{
    // A player does not harm the penned animals of a settlement.
    public static class PenGuard56_5
    {
        /// <summary>
        /// Prefab names are matched exactly, including case.
        /// </summary>
        public static readonly string[] Guarded =
        {
            "VG_PenHen56", "VG_PenBoar56", "VG_PenLox56",
        };

        /// <summary>
        /// A null prefab is never a pen animal.
        /// </summary>
        public static bool IsPenAnimal(string prefab) => prefab != null && Array.IndexOf(Guarded, prefab) >= 0;

        // a player's attack on a pen animal is refused
        public static bool Refuse(string victimPrefab, PenAttacker56_5 attacker)
            => attacker == PenAttacker56_5.Player && IsPenAnimal(victimPrefab);
    }
}
