using System.Collections.Generic;

namespace ZaltaVel.Logic.Village58
{
    /// <summary>A village chest's guard as stored: 0 open, 1 the totem stands, 2 guarded by raiders.</summary>
    public enum ChestGuardVerdict58
    {
        Open = 0,
        TotemStands = 1,
        Guarded = 2,
    }

    /// <summary>The world as the chest guard sees it: the chests of taken places, their totems and raiders.</summary>
    public interface IChestGuardWorld58
    {
        double Now { get; }
        float GuardRadius { get; }
        IList<GuardChest58> Chests();
        float NearestPlayer(float x, float z);
        bool TotemBroken(GuardChest58 chest);
        IList<GuardRaider58> RaidersNear(GuardChest58 chest, float radius);
        /// <summary>The stored guard value of a chest.</summary>
        int GuardOf(string chest);
        void SetGuard(string chest, ChestGuardVerdict58 verdict);
    }
}
