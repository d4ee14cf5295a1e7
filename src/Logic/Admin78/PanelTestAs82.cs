using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Admin78
{
    /// <summary>
    /// 8.2 - the decision core of the admin panel with the test-as-player
    /// button, no engine types. An admin testing as a player gets a
    /// back-only panel; everyone else gets the full list of buttons.
    /// </summary>
    public static class PanelTestAs82
    {
        /// <summary>One button each, in the order they are drawn.</summary>
        public static readonly PanelPart82[] FullButtons =
        {
            PanelPart82.Make,
            PanelPart82.Apply,
            PanelPart82.Cure,
            PanelPart82.Torpor,
            PanelPart82.Wake,
            PanelPart82.Frenzy,
            PanelPart82.ResetSpawn,
            PanelPart82.Close,
            PanelPart82.UnlockList,
            PanelPart82.UnlockGive,
            PanelPart82.UnlockTake,
            PanelPart82.TestAsPlayer,
        };

        /// <summary>JSON flag: the panel is back-only.</summary>
        public const string JsonBackOnly = "backOnly";

        /// <summary>The buttons to draw. A back-only panel is the back button alone.</summary>
        public static List<PanelPart82> Buttons(bool backOnly)
        {
            // TestAsAdmin appears in neither list; the back button is the only control a back-only
            // panel shows.
            if (backOnly) return new List<PanelPart82> { PanelPart82.BackToAdmin };
            // A new list each call, so changing the result never touches FullButtons.
            return new List<PanelPart82>(FullButtons);
        }

        /// <summary>Whether the words are the panel command.</summary>
        public static bool IsPanelCommand(string[] words)
            => words != null && words.Length >= 1 && string.Equals(words[0], "panel", StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether the server lets this client use the part. Going back
        /// to admin is for any real admin, Close for everyone, the rest for
        /// effective admins only.</summary>
        public static bool ServerAllows(PanelPart82 part, bool realAdmin, bool testingAsPlayer)
        {
            switch (part)
            {
                // These need only a real admin, so an admin testing as a player can always come
                // back. Under the effective-admin rule they would be locked out.
                case PanelPart82.BackToAdmin:
                case PanelPart82.TestAsAdmin:
                    return realAdmin;
                case PanelPart82.Close: return true;
                // This includes TestAsPlayer: only an effective admin can start testing.
                default: return AdminView78.IsEffectiveAdmin(realAdmin, testingAsPlayer);
            }
        }

        /// <summary>The panel command opens back-only for a real admin who is
        /// testing as a player.</summary>
        public static bool OpensBackOnly(string[] words, bool realAdmin, bool testingAsPlayer)
            => IsPanelCommand(words) && realAdmin && testingAsPlayer;

        /// <summary>What one tap of the test-as button asks for (player, or
        /// admin), reduced to a verdict.</summary>
        public static TestAsVerdict78 Button(bool realAdmin, bool testingAsPlayer, bool player)
            => !ServerAllows(player ? PanelPart82.TestAsPlayer : PanelPart82.TestAsAdmin, realAdmin, testingAsPlayer)
                ? TestAsVerdict78.NotAdmin
                : AdminView78.DecideButton(realAdmin, player);

        /// <summary>A snapshot for the panel to open as its back-only self.</summary>
        public static PanelSnapshot BackOnlySnapshot(long adminId)
            => new PanelSnapshot { AdminId = adminId, BackOnly = true };
    }
}
