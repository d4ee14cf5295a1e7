using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Board40;

namespace ZaltaVel.Game.Admin29; // P29: the game menu and cursor give way to the admin panel and the board

// The game's menu yields Esc while the admin panel or the board holds it.
[HarmonyPatch(typeof(Menu), "Update")]
internal static class AdminPanelMenuPatch29
{
    /// <summary>
    /// Returning false skips Menu.Update for that frame, so Esc reaches the open window instead of
    /// the game menu.
    /// </summary>
    private static bool Prefix() => !AdminPanelClient29.HoldsEscape
        && !BoardWindow40.HoldsEscape;
}

// While the admin panel or the board is open, the cursor stays free for the buttons.
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class AdminPanelCursorPatch29
{
    private static void Postfix()
    {
        if (!AdminPanelClient29.IsOpen && !BoardWindow40.IsOpen)
        {
            return;
        }
        // Runs after the game's own capture every frame, so it overrides the lock for as long as a
        // window is open.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
