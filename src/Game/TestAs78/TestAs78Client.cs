using UnityEngine;
using ZaltaVel.Logic.Admin78;

namespace ZaltaVel.Game.TestAs78
{
    /// <summary>
    /// P-VAMP-78 client side: asks the server whether this client is testing as a player,
    /// keeps the answer, and shows a line on the HUD while it is on.
    /// </summary>
    internal static class TestAs78Client
    {
        private static float _askedAt = -100f;
        private static GUIStyle _style;

        internal static bool Known { get; private set; }
        internal static bool TestingAsPlayer { get; private set; }
        internal static bool RealAdmin { get; private set; }

        /// <summary>Is the local player an admin right now?</summary>
        internal static bool LocalIsAdmin(bool localRealAdmin) =>
            AdminView78.IsEffectiveAdmin(localRealAdmin, TestingAsPlayer);

        internal static void OnState(long sender, ZPackage pkg)
        {
            bool testing = pkg.ReadBool();
            bool real = pkg.ReadBool();
            // The first answer always counts as a change, even when it is false. A change in
            // RealAdmin alone does not count.
            bool changed = !Known || testing != TestingAsPlayer;

            TestingAsPlayer = testing;
            RealAdmin = real;
            Known = true;

            if (!changed) return;
            // The ground-unlock block only applies to admins not testing as a player,
            // so the answer has to be asked again now.
            try { Terrain52.TerrainLock52Game.Forget(); } catch { }
            // The control panel's state copies are now stale as well.
            try { Admin29.AdminPanelClient29.OnTestAsChanged(); } catch { }
        }

        /// <summary>Once per spawn, once connected.</summary>
        internal static void OnLocalPlayerSpawned()
        {
            // Clearing the time stamp keeps the five-second limit from swallowing this ask.
            _askedAt = -100f;
            Ask();
        }

        private static void Ask()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
                return;
            // Asks at most once every five real-time seconds.
            if (Time.realtimeSinceStartup - _askedAt < 5f) return;
            _askedAt = Time.realtimeSinceStartup;
            VgNet.ToServer("VG_L78TestAsAsk", VgNet.Pkg());
        }

        /// <summary>Client side, after the client has saved it: tell the server.</summary>
        internal static void SendSet(bool player) =>
            VgNet.ToServer("VG_L78TestAsSet", VgNet.Pkg(player));

        internal static void Reset()
        {
            // With Known false, OnGUI asks the server again.
            Known = false;
            TestingAsPlayer = false;
            RealAdmin = false;
            _askedAt = -100f;
        }

        /// <summary>
        /// The one-liner above the HUD while it is on, so nobody has to remember the switch
        /// while they are busy playing as a player.
        /// </summary>
        internal static void OnGUI()
        {
            if (Player.m_localPlayer == null) return;
            // OnGUI runs every frame, so this keeps asking until an answer comes; Ask limits it to
            // once every five seconds.
            if (!Known) Ask();
            if (!TestingAsPlayer) return;

            // GUI.skin can only be read inside OnGUI, so the style is built on the first call.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(1f, 0.8f, 0.3f) },
                };
            // The label is 320 px wide and centred: on a 1920-wide screen it starts at x = 800.
            GUI.Label(new Rect(Screen.width / 2f - 160f, 4f, 320f, 22f),
                VgText.L("$vg_l78_hud"), _style);
        }
    }
}
