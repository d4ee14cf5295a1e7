using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    // Soft compat with Revive Allies: a vampire reviving a downed vampire pays for it in blood.
    // Optional and looked up by reflection; when the plugin is missing nothing is patched.
    internal static class ReviveAllies
    {
        /// <summary>
        /// The patches below apply only when this GUID is in the BepInEx plugin table and the
        /// reflected Revivable type resolves.
        /// </summary>
        internal const string RevivePluginGuid = "com.andres.reviveallies";

        /// <summary>
        /// These types are looked up again on every access, not cached.
        /// </summary>
        internal static Type RevivableType { get { return VgReflect.TypeByName("ReviveAllies.Components.Revivable"); } }
        internal static Type MarkerViewType { get { return VgReflect.TypeByName("ReviveAllies.Components.DownedMarkerView"); } }
        internal static Type ExtType { get { return VgReflect.TypeByName("ReviveAllies.Components.PlayerDownedExtensions"); } }

        internal static bool Loaded
        {
            get { return Chainloader.PluginInfos.ContainsKey(RevivePluginGuid) && RevivableType != null; }
        }

        // The corpse a downed marker stands over; its ZDO points at the downed player's ZDO.
        internal static ZDO DownedZdo(Component marker)
        {
            // Any failure returns null: no valid net view above the marker, an unset ZDOID key, or
            // a throw from the lookup.
            try
            {
                ZNetView corpse = marker.GetComponentInParent<ZNetView>();
                ZDO mine = corpse != null && corpse.IsValid() ? corpse.GetZDO() : null;
                if (mine == null) return null;
                // IsNone means the corpse's ZDO records no downed player under this key.
                ZDOID id = mine.GetZDOID(ZDO.GetHashZDOID("RevivalRevived_playerZDOID"));
                return id.IsNone() ? null : ZDOMan.instance?.GetZDO(id);
            }
            catch { return null; } // the loaded version may name things differently
        }

        internal static bool IsDowned(Player p)
        {
            try
            {
                // The method is reflected on each call. If it is missing, the player counts as not
                // downed.
                MethodInfo isd = ExtType != null ? AccessTools.Method(ExtType, "IsDowned") : null;
                return isd != null && (bool)isd.Invoke(null, new object[] { p });
            }
            catch { return false; } // extension method missing on this version
        }

        internal static Player PlayerOfPeer(long peerUid)
        {
            // This matches by ZDO owner and returns null when no listed player's ZDO is owned by
            // that peer.
            foreach (Player p in Player.GetAllPlayers())
            {
                ZDO z = VgState.Zdo(p);
                if (z != null && z.GetOwner() == peerUid) return p;
            }
            return null;
        }
    }

    // A local vampire trying to revive a downed vampire needs enough blood; otherwise the
    // interaction is refused with a message.
    [HarmonyPatch]
    internal static class ReviveInteractPatch
    {
        private static bool Prepare() { return ReviveAllies.Loaded; }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(ReviveAllies.RevivableType, "Interact");
        }

        private static bool Prefix(Component __instance, Humanoid user, ref bool __result)
        {
            Player p = user as Player;
            // Only the local player's own interaction is judged here. Remote users and
            // non-vampires run the original.
            if (p == null || p != Player.m_localPlayer || !VgState.IsVampire(p)) return true;
            ZDO corpse = ReviveAllies.DownedZdo(__instance);
            if (corpse == null || !VgState.IsVampire(corpse)) return true;

            Vampirizm.Core.VampireController c = Vampirizm.Core.VampireController.Local;
            // With no local controller, the blood counts as zero.
            float blood = c != null ? c.State.Blood : 0f;
            if (ReviveRules.Check(false, true, true, true, blood, VgConfig9.ReviveBloodCost.Value) == ReviveCheck.Ok)
                return true;

            p.Message(MessageHud.MessageType.Center, VgLang.T("$vg_msg_revive_need_blood",
                VgConfig9.ReviveBloodCost.Value.ToString("0")));
            // The original is skipped and the interaction is reported as not done.
            __result = false;
            return false;
        }
    }

    // Client-side: a vampire revived by a vampire restores its own health and tells the server who revived it.
    [HarmonyPatch]
    internal static class ReviveDonePatch
    {
        private static bool Prepare() { return ReviveAllies.Loaded && ReviveAllies.ExtType != null; }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(ReviveAllies.ExtType, "ReviveFromDowned");
        }

        private static void Postfix(Player player, long reviverId)
        {
            try
            {
                // This runs only on the revived player's own client, and only when a nonzero
                // reviver id is given.
                if (player == null || player != Player.m_localPlayer || !VgState.IsVampire(player) || reviverId == 0L) return;
                Player reviver = ReviveAllies.PlayerOfPeer(reviverId);
                if (reviver == null || !VgState.IsVampire(reviver)) return;

                // Health is set from the configured fraction of max health, replacing whatever the
                // revive left.
                player.SetHealth(ReviveRules.RevivedHealth(player.GetMaxHealth(), VgConfig9.ReviveHealthFraction.Value));
                // The reviver's peer id goes to the server, which acts on VG_VampireRevived.
                VgNet.ToServer("VG_VampireRevived", VgNet.Pkg(reviverId));
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so a failure here does not surface from
                // ReviveFromDowned.
                Plugin.Log.LogWarning("Vampire revive hook failed: " + e.Message);
            }
        }
    }
}
