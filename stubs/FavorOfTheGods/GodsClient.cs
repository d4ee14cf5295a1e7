// Stand-in for Favor of the Gods' client half: the local player's patron and favor as the server last sent them,
// the tiers worked out from them, the pledges and offerings the shrine makes, and the shrines themselves (a hammer
// piece per god: Use pledges to its god, the alternative Use offers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gods
{
    public static class GodsClient
    {
        internal const string StateRpc = "Gods_State";
        internal const string RefundRpc = "Gods_Refund";
        internal const int Gods = 5;
        internal static readonly string[] Names = { "Odin", "Thor", "Freya", "Njord", "Loki" };
        private const string CoinName = "$item_coins";

        public static bool HasData;
        public static int Patron = -1;
        public static float[] Favor = new float[Gods];

        /// <summary>The local player's tier with the god (0 without data).</summary>
        public static int Tier(int god)
        {
            return HasData && god >= 0 && god < Gods ? Settings.FromConfig().TierOf(Favor[god]) : 0;
        }

        /// <summary>Pledges the local player to the god with the pledge's coins; the reply to show.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Pledge(int god)
        {
            return Send(god, GodsPlugin.PledgeCoins.Value, true);
        }

        /// <summary>Offers the offering's coins to the god; the reply to show.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Offer(int god)
        {
            return Send(god, GodsPlugin.OfferCoins.Value, false);
        }

        private static string Send(int god, int coins, bool pledge)
        {
            Player p = Player.m_localPlayer;
            if (p == null || god < 0 || god >= Gods || ZRoutedRpc.instance == null) return "";
            if (p.GetInventory().CountItems(CoinName) < coins) return "You need " + coins + " coins.";
            p.GetInventory().RemoveItem(CoinName, coins);
            var pkg = new ZPackage();
            pkg.Write(god);
            pkg.Write(coins);
            pkg.Write(p.GetPlayerID());
            pkg.Write(p.GetPlayerName());
            pkg.Write(pledge);
            ZRoutedRpc.instance.InvokeRoutedRPC(GodsServer.PledgeRpc, pkg);
            return "You offer " + coins + " coins to " + Names[god] + ".";
        }

        internal static void RPC_State(long sender, ZPackage pkg)
        {
            Patron = pkg.ReadInt();
            for (int g = 0; g < Gods; g++) Favor[g] = pkg.ReadSingle();
            for (int g = 0; g < Gods; g++) pkg.ReadBool();
            HasData = true;
        }

        internal static void RPC_Refund(long sender, int coins)
        {
            Player p = Player.m_localPlayer;
            if (p != null && coins > 0) p.GetInventory().AddItem("Coins", coins, 1, 0, 0L, "");
        }
    }

    /// <summary>A god's shrine where it stands in the world.</summary>
    public class GodShrine : MonoBehaviour, Hoverable, Interactable
    {
        private static readonly List<GodShrine> s_all = new List<GodShrine>();

        public int m_god;

        // A shrine of each god on the Hammer's build table, once the game's prefabs exist.
        internal static void AddPieces()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
            for (int g = 0; g < GodsClient.Gods; g++)
            {
                GameObject shrine = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab("Gods_Shrine_" + GodsClient.Names[g]);
                shrine.layer = LayerMask.NameToLayer("piece");
                shrine.AddComponent<Piece>().m_name = "Shrine of " + GodsClient.Names[g];
                shrine.AddComponent<GodShrine>().m_god = g;
                Jotunn.Managers.PieceManager.Instance.AddPiece(new Jotunn.Entities.CustomPiece(shrine, false, new Jotunn.Configs.PieceConfig { PieceTable = "Hammer" }));
            }
        }

        public string GetHoverName() { return "Shrine of " + GodsClient.Names[m_god]; }

        public string GetHoverText() { return GetHoverName() + "\n[E] Pledge\n[Shift+E] Offer"; }

        // Use pledges the local player to the shrine's god, the alternative Use offers to it.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user != Player.m_localPlayer) return false;
            user.Message(MessageHud.MessageType.Center, alt ? GodsClient.Offer(m_god) : GodsClient.Pledge(m_god));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private void Awake() { s_all.Add(this); }

        private void OnDestroy() { s_all.Remove(this); }

        /// <summary>The nearest shrine within range of the point, or null.</summary>
        public static GodShrine Nearest(Vector3 point, float range)
        {
            GodShrine best = null;
            float bestDistance = range;
            foreach (GodShrine s in s_all)
            {
                float d = Vector3.Distance(point, s.transform.position);
                if (d <= bestDistance) { best = s; bestDistance = d; }
            }
            return best;
        }
    }
}
