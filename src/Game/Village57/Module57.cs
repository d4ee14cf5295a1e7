/*
 * Groups the module's two Harmony patch classes in one array, so they can be handed to a patcher
 * together.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ZaltaVel.Settlements;
using ZaltaVel.Logic.Village57;

namespace ZaltaVel.Game.Village57
{
    internal static class Module57
    {
        internal static readonly Type[] Patches =
        {
            typeof(LootChestInteractPatch57),
            typeof(LootChestHoverPatch57),
        };
    }
}
