// Stand-in for ReviveAllies' components: the downed state on the player's ZDO (downing, reviving, bleeding
// out), the marker left where a player went down (an ally interacts with it to revive him) and its label.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ReviveAllies.Components
{
    public static class PlayerDownedExtensions
    {
        internal const string ReviveRpc = "RevivalRevived_Revive";
        internal const string DownedKey = "RevivalRevived_downed";
        internal const string DownedAtKey = "RevivalRevived_downedAt";
        internal const string PlayerKey = "RevivalRevived_playerZDOID";
        internal static bool BleedingOut;

        public static bool IsDowned(this Player player)
        {
            ZDO zdo = Zdo(player);
            return zdo != null && zdo.GetBool(DownedKey, false);
        }

        /// <summary>Stands the downed player up again with part of his health; the reviver is the peer who revived him.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReviveFromDowned(this Player player, long reviverId)
        {
            if (!player.IsDowned()) return;
            Clear(player);
            player.SetHealth(player.GetMaxHealth() * ReviveAlliesPlugin.RevivedHealth.Value);
            ReviveAlliesPlugin.Log.LogInfo(player.GetPlayerName() + " was revived (by peer " + reviverId + ").");
        }

        internal static float DownedAt(Player player)
        {
            ZDO zdo = Zdo(player);
            return zdo != null ? zdo.GetFloat(DownedAtKey, 0f) : 0f;
        }

        internal static void Down(Player player)
        {
            ZDO zdo = Zdo(player);
            if (zdo == null) return;
            zdo.Set(DownedKey, true);
            zdo.Set(DownedAtKey, Time.time);
            player.SetHealth(1f);
            var marker = new GameObject("RevivalRevived_Marker");
            marker.transform.position = player.transform.position;
            marker.AddComponent<ZNetView>();
            marker.AddComponent<Revivable>();
            marker.AddComponent<DownedMarkerView>();
            marker.GetComponent<ZNetView>().GetZDO()?.Set(PlayerKey, player.GetZDOID());
            player.Message(MessageHud.MessageType.Center, "You are down: an ally can revive you.");
            ReviveAlliesPlugin.Log.LogInfo(player.GetPlayerName() + " is down.");
        }

        internal static void BleedOut(Player player)
        {
            Clear(player);
            BleedingOut = true;
            try
            {
                player.SetHealth(0f);
                player.CheckDeath();
            }
            finally { BleedingOut = false; }
        }

        /// <summary>The downed player's owner revives him on being asked by an ally.</summary>
        internal static void RPC_Revive(long sender, long reviverId)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.ReviveFromDowned(reviverId);
        }

        private static void Clear(Player player)
        {
            Zdo(player)?.Set(DownedKey, false);
            foreach (Revivable r in Object.FindObjectsOfType<Revivable>())
                if (r.DownedPlayer() == player.GetZDOID()) ZNetScene.instance.Destroy(r.gameObject);
        }

        private static ZDO Zdo(Player player)
        {
            return player != null && player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
        }
    }

    /// <summary>The marker a downed player lies at: an ally's use revives him.</summary>
    public class Revivable : MonoBehaviour, Interactable
    {
        internal ZDOID DownedPlayer()
        {
            ZNetView nview = GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO().GetZDOID(PlayerDownedExtensions.PlayerKey) : ZDOID.None;
        }

        /// <summary>Asks the downed player's owner to revive him; false when nobody lies here downed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || ZDOMan.instance == null || ZRoutedRpc.instance == null) return false;
            ZDO downed = ZDOMan.instance.GetZDO(DownedPlayer());
            if (downed == null || !downed.GetBool(PlayerDownedExtensions.DownedKey, false)) return false;
            long reviver = user.m_nview != null && user.m_nview.IsValid() ? user.m_nview.GetZDO().GetOwner() : ZDOMan.GetSessionID();
            ZRoutedRpc.instance.InvokeRoutedRPC(downed.GetOwner(), PlayerDownedExtensions.ReviveRpc, reviver);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    /// <summary>The marker's label: whom an ally revives here.</summary>
    public class DownedMarkerView : MonoBehaviour, Hoverable
    {
        public string GetHoverText()
        {
            return "[Use] Revive " + GetHoverName();
        }

        public string GetHoverName()
        {
            Revivable r = GetComponent<Revivable>();
            ZDO downed = r != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(r.DownedPlayer()) : null;
            return downed != null ? downed.GetString(ZDOVars.s_playerName, "") : "";
        }
    }
}
