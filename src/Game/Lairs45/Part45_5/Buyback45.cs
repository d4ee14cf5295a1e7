/*
 * Lets a vampire who betrayed a camp's clan pay coins and vials at that camp's totem. The patch on
 * CampTotem.Awake attaches TotemOffering45 to each totem, and the hover patch appends the price
 * when Buyback45.ShowsOffer agrees. On use, the component checks the local player, their vampire
 * state, the betrayal recorded for the totem's clan and their inventory against Cost, then sends
 * the totem's ZDO id to the server. Nothing is taken on the client until OnReply receives an
 * accepted answer, and only the amounts that answer carries are removed.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Raids;
using ZaltaVel.Settlements.Part43b4;
using ZNetViewI = global::ZNetView;

namespace ZaltaVel.Game.Lairs45.Part45_5
{
    /// <summary>
    /// Lets a vampire who betrayed a camp's clan offer payment at its totem
    /// to buy their way back.
    /// </summary>
    internal sealed class TotemOffering45 : MonoBehaviour, Interactable
    {
        private ZNetView _nview;
        /// <summary>
        /// Starts far in the past so the first use is never throttled: Time.time - (-100) is at
        /// least 100, well over the 2-second gap.
        /// </summary>
        private float _askedAt = -100f;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        /// <summary>
        /// The clan is read from the totem's ZDO, so every client sees the same value; with no
        /// valid view it is empty.
        /// </summary>
        internal string Clan => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString("vg_s43_clan", "") : "";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A hold, or a use by anyone but the local player, returns false so the game treats it
            // as not handled.
            if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
            if (_nview == null || !_nview.IsValid()) return false;
            // A missing config entry counts as enabled.
            if (!(Module45_5.BuybackEnabled?.Value ?? true)) return false;

            if (!VgState.IsVampire(player))
            {
                player.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_offer_mortal"), 0, null);
                // Returning true marks the use as handled even though only a message was shown.
                return true;
            }

            string clan = Clan;
            if (!Betrayals43b4.Has(player.GetPlayerID(), clan))
            {
                player.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_offer_not_betrayed"), 0, null);
                return true;
            }

            int coins, vials; string vialItem;
            Buyback45Game.Cost(out coins, out vials, out vialItem);
            var inv = player.GetInventory();
            int haveCoins = Buyback45Game.Count(inv, "Coins");
            int haveVials = Buyback45Game.Count(inv, vialItem);
            // This local count is only a pre-check before asking; the server's reply decides what
            // is actually taken.
            if (!Buyback45.CanPay(haveCoins, haveVials, coins, vials))
            {
                player.Message(MessageHud.MessageType.Center,
                    VgText.L("$vg_msg_l45_offer_need", coins, vials, Buyback45Game.ItemName(vialItem)), 0, null);
                return true;
            }

            // Repeated presses inside 2 seconds are swallowed: a use at 10.0 s sends, one at 11.5
            // s does not, one at 12.1 s sends again.
            if (Time.time - _askedAt < 2f) return true;
            _askedAt = Time.time;
            // Only the totem's id is sent; the cost and the betrayal are left to the server to
            // judge.
            VgNet.ToServer("VG_L45_Offer", VgNet.Pkg(_nview.GetZDO().m_uid));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// The offer's cost, how its items are counted, and the server's reply,
    /// after which the client takes what was paid.
    /// </summary>
    internal static class Buyback45Game
    {
        internal static void Cost(out int coins, out int vials, out string vialItem)
        {
            // Without config entries the offer costs 500 coins and 5 vials.
            coins = Module45_5.OfferCoins?.Value ?? 500;
            vials = Module45_5.OfferVials?.Value ?? 5;
            vialItem = Module45_5.VialItem?.Value;
            // A blank item setting falls back to Bloodbag, and trimming lets " Bloodbag " still
            // match a prefab.
            if (string.IsNullOrWhiteSpace(vialItem)) vialItem = "Bloodbag";
            vialItem = vialItem.Trim();
        }

        /// <summary>
        /// The item's in-game name, which is what an inventory is searched
        /// by, looked up from its prefab name. Falls back to the prefab name.
        /// </summary>
        internal static string SharedName(string prefab)
        {
            try
            {
                // Any failure during the lookup is swallowed and the prefab name itself is
                // returned.
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var idrop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (idrop != null) return idrop.m_itemData.m_shared.m_name;
            }
            catch { }
            return prefab;
        }

        internal static string ItemName(string prefab) => VgText.Resolve(SharedName(prefab));

        /// <summary>
        /// A null inventory counts as holding none.
        /// </summary>
        internal static int Count(Inventory inv, string prefab) => inv != null ? inv.CountItems(SharedName(prefab), -1, true) : 0;

        internal static void OnReply(long sender, ZPackage pkg)
        {
            // The fields are read in a fixed order: accepted, coins, vials, item, message; it has
            // to match the order the server writes them.
            bool accepted = pkg.ReadBool();
            int coins = pkg.ReadInt();
            int vials = pkg.ReadInt();
            string vialItem = pkg.ReadString();
            string message = pkg.ReadString();

            var player = Player.m_localPlayer;
            if (player == null) return;

            // The client lifts only what the server confirmed.
            if (accepted)
            {
                var inv = player.GetInventory();
                if (inv != null)
                {
                    // Zero or negative amounts skip removal, so a reply with nothing to pay takes
                    // nothing.
                    if (coins > 0) inv.RemoveItem(SharedName("Coins"), coins, -1, true);
                    if (vials > 0) inv.RemoveItem(SharedName(vialItem), vials, -1, true);
                }
            }
            // Only messages carrying this module's key prefix are shown, so the reply cannot put
            // arbitrary text on screen.
            if (!string.IsNullOrEmpty(message) && message.StartsWith("$vg_msg_l45_", StringComparison.Ordinal))
                player.Message(MessageHud.MessageType.Center, VgText.Resolve(message), 0, null);
        }
    }

    [HarmonyPatch(typeof(CampTotem), "Awake")]
    internal static class TotemAwakePatch45
    {
        private static void Postfix(CampTotem __instance)
        {
            try
            {
                // The check keeps a totem from getting a second offering component if it already
                // has one.
                if (__instance != null && __instance.GetComponent<TotemOffering45>() == null)
                    __instance.gameObject.AddComponent<TotemOffering45>();
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 totem offering not added: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(CampTotem), "GetHoverText")]
    internal static class TotemHoverPatch45
    {
        private static void Postfix(CampTotem __instance, ref string __result)
        {
            try
            {
                var player = Player.m_localPlayer;
                var offer = __instance != null ? __instance.GetComponent<TotemOffering45>() : null;
                if (player == null || offer == null) return;
                // The price line is added only for the case ShowsOffer accepts from the enabled
                // setting, the vampire state and the recorded betrayal.
                if (!Buyback45.ShowsOffer(Module45_5.BuybackEnabled?.Value ?? true,
                        VgState.IsVampire(player), Betrayals43b4.Has(player.GetPlayerID(), offer.Clan))) return;

                int coins, vials; string vialItem;
                Buyback45Game.Cost(out coins, out vials, out vialItem);
                __result += "\n[<color=yellow><b>" + VgText.Resolve("$KEY_Use") + "</b></color>] "
                    + VgText.L("$vg_l45_totem_offer", coins, vials, Buyback45Game.ItemName(vialItem));
            }
            catch { }
        }
    }
}
