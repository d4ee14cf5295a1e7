using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Game.Layouts47;

namespace ZaltaVel.Game.Layouts47.Part47_3
{
    // The locally controlled player answers an aim question with where its camera looks: the scan counter the question
    // carried, whether the ray hit, the hit point and the compass heading in degrees.
    internal static class AimClient47_3
    {
        /// <summary>
        /// 0 means the mask is not built yet. It is built on the first question that has a camera
        /// and a player.
        /// </summary>
        private static int _mask;

        internal static void OnAimAsk(long sender, ZPackage pkg)
        {
            // Returned unchanged in the answer.
            var scan = pkg.ReadInt();
            pkg.ReadString();   // not used here
            var hit = false;
            var point = Vector3.zero;
            var heading = 0f;
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (cam != null && Player.m_localPlayer != null)
            {
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                // Looks 80 m ahead along the view. On a miss, hit stays false and the point stays
                // zero.
                if (Physics.Raycast(cam.position, cam.forward, out var hitInfo, 80f, _mask))
                {
                    hit = true;
                    point = hitInfo.point;
                }
                var fwd = cam.forward;
                // 0 degrees is +z and 90 is +x; for example, forward (1,0,0) gives 90. Looking
                // straight up or down leaves the heading at 0.
                if (Mathf.Abs(fwd.x) > 0.0001f || Mathf.Abs(fwd.z) > 0.0001f) heading = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                // Keeps the heading in [0, 360); for example, -90 becomes 270.
                if (heading < 0f) heading += 360f;
            }
            // An answer is always sent. Without a camera or player it says no hit, with heading 0.
            VgNet.ToServer("VG_L47_Aim", VgNet.Pkg(scan, hit, point, heading));
        }
    }

    internal static class Module47_3
    {
        internal static readonly System.Type[] Patches = { typeof(StandInNoSupportPatch47) };
    }

    // P-VAMP-47 A stand-in piece takes no support, roof, snow or ash wear and does not burn.
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class StandInNoSupportPatch47
    {
        private static readonly int Hash = StringExtensionMethods.GetStableHashCode("vg_l47_standin");

        private static void Postfix(WearNTear __instance)
        {
            try
            {
                var zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
                if (zdo == null) return;
                var creator = __instance.m_piece != null ? __instance.m_piece.GetCreator() : 0L;
                // Whether the piece counts is decided by the flag together with its creator.
                if (!RoundTrip47.StandInNoSupport(zdo.GetBool(Hash, false), creator)) return;
                __instance.m_noSupportWear = false;
                __instance.m_noRoofWear = false;
                __instance.m_snowDamageImmune = true;
                __instance.m_ashDamageImmune = true;
                __instance.m_burnable = false;
            }
            catch { }
        }
    }
}
