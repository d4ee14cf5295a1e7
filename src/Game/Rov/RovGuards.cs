using System.Reflection;
using HarmonyLib;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Rov
{
    /// <summary>
    /// Races of Valheim's ward used by the local player: it works only where Blóðætt's race rules let it through.
    /// </summary>
    [HarmonyPatch]
    internal static class RovWardUseItemPatch
    {
        private static MethodBase Target() => RovInterop.Method(RovInterop.WardBehaviourType,
            "RacesOfValheim.RaceMenuWardBehavior", "UseItem", new[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
        private static bool Prepare() => RovInterop.Installed && Target() != null;
        private static MethodBase TargetMethod() => Target();

        /// <summary>
        /// First, so the gate decides before other prefixes on the ward run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid user, ref bool __result)
        {
            // Only the local player is gated; any other humanoid goes through untouched. A null
            // user is treated as the local player.
            if (user != null && user != Player.m_localPlayer) return true;
            if (RovInterop.Pass(RaceHook.WardUseItem, true)) return true;
            // Returning false skips the ward's own UseItem, so the result it would have set is
            // written here.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Races of Valheim's reset command: refused with Blóðætt's own text where the race rules do not let it through.
    /// </summary>
    [HarmonyPatch]
    internal static class RovResetCommandPatch
    {
        private static MethodBase Target() => RovInterop.Method(RovInterop.ResetCommandType,
            "RacesOfValheim.ResetRaceCommand", "Run", new[] { typeof(string[]) });
        private static bool Prepare() => RovInterop.Installed && Target() != null;
        private static MethodBase TargetMethod() => Target();

        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            // When the rules refuse, the command body never runs; the text is printed only if a
            // console exists.
            if (RovInterop.Pass(RaceHook.ResetCommand, false)) return true;
            global::Console.instance?.Print(VgText.L(RaceRules.RefusalText));
            return false;
        }
    }
}
