using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.Admin26;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Board40
{
    /// <summary>Bounty board client side and the coin payout.</summary>
    internal static class Bounty40Client
    {
        internal const string Kind = "bounty";

        /// <summary>Seconds the bounty areas stay pinned on the map.</summary>
        internal const float PinSeconds = 600f;

        /// <summary>Minimap pins of the shown bounties; removed on a new list, on a reset or after
        /// <see cref="PinSeconds"/>.</summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        private static float _pinsUntil;

        /// <summary>Floor between two requests.</summary>
        private static float _nextRequest;

        /// <summary>Reads the bounty notices.</summary>
        internal static void Read()
        {
            // Allows at most one list request per second. Taps inside that second are dropped
            // without any message.
            if (Time.time < _nextRequest) return;
            _nextRequest = Time.time + 1f;
            VgNet.ToServer("VG_BountyListRequest", VgNet.Pkg(string.Empty));
        }

        internal static void OnList(long sender, ZPackage pkg)
        {
            List<BountyNotice> raw = Bounty40.NoticesFromJson(pkg.ReadString());
            // Old pins are cleared before the new list is drawn, so an empty list still removes
            // the previous marks.
            ClearPins();
            StringBuilder body = new StringBuilder();
            if (raw.Count == 0)
            {
                body.Append(VgText.L("$vg_ui_p40_bounty_none"));
            }
            else
            {
                body.Append(VgText.L("$vg_ui_p40_bounty_intro")).Append("\n\n");
                foreach (BountyNotice notice in raw)
                {
                    // Angle brackets become look-alike characters, so notice text cannot open or
                    // close rich-text tags in the window body, which renders rich text.
                    body.Append("• ").Append(VgText
                        .Resolve(Bounty40.NoticeLine(notice))
                        .Replace("<", "‹").Replace(">", "›"))
                        .Append("\n\n");
                }
                AddPins(raw);
            }
            BoardWindow40.Show(Kind, VgText.L("$vg_ui_p40_bounty_title"), body.ToString());
        }

        /// <summary>Marks every shown bounty: an event area of its radius and a marker at the middle,
        /// so the searcher sees the ground to search and where to start.</summary>
        private static void AddPins(List<BountyNotice> notices)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            foreach (BountyNotice n in notices)
            {
                Vector3 at = new Vector3(n.X, 0f, n.Z);
                try
                {
                    // Only the area pin is guarded. If it throws, the failure is logged and the
                    // centre marker below is still added.
                    Minimap.PinData area = map.AddPin(at, Minimap.PinType.EventArea, "", false, false, 0L, default(Splatform.PlatformUserID));
                    area.m_worldSize = n.Radius * 2f;
                    Pins.Add(area);
                }
                catch (Exception ex) { Plugin.Log.LogDebug("Bounty area pin: " + ex.Message); }
                Pins.Add(map.AddPin(at, Minimap.PinType.Icon3, VgText.L("$vg_name_p40_bounty_pin", n.Price), false, false, 0L, default(Splatform.PlatformUserID)));
            }
            // Every new non-empty list restarts the full ten minutes.
            _pinsUntil = Time.time + PinSeconds;
        }

        private static void ClearPins()
        {
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in Pins) map?.RemovePin(pin);
            Pins.Clear();
        }

        /// <summary>Credits the coin amount to the local player's inventory and shows the message the
        /// server built.</summary>
        internal static void OnPay(long sender, ZPackage pkg)
        {
            // The amount is clamped to 0..1,000,000. At zero, or with no local player, the method
            // returns before the server's message is shown.
            int amount = Math.Max(0, Math.Min(pkg.ReadInt(), 1000000));
            string message = pkg.ReadString();
            Player player = Player.m_localPlayer;
            if (player == null || amount <= 0) return;
            try
            {
                GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (coin == null) { Plugin.Log.LogWarning("Bounty: no Coins prefab on this client."); return; }
                Inventory inv = player.GetInventory();
                int left = amount;
                // Valheim caps a stack of coins (999 by default, the item's own m_maxStackSize), so a
                // bounty is given across as many stacks as it takes; what does not fit is dropped.
                ItemDrop coinDrop = coin.GetComponent<ItemDrop>();
                int perStack = coinDrop != null && coinDrop.m_itemData?.m_shared != null
                    ? Math.Max(1, coinDrop.m_itemData.m_shared.m_maxStackSize) : 999;
                while (left > 0)
                {
                    // With 999 per stack, 2500 coins go as 999, 999 and 502. If one chunk cannot
                    // be added, the whole remainder is dropped at the player and the loop ends.
                    int chunk = Math.Min(left, perStack);
                    if (inv != null && inv.CanAddItem(coin, chunk)
                        && inv.AddItem("Coins", chunk, 1, 0, player.GetPlayerID(),
                            player.GetPlayerName(), new Vector2i(-1, -1), false, false, false) != null) left -= chunk;
                    else { AdminClient26.Drop(coin, left, player); left = 0; }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bounty: coins not given: " + ex.Message); }
            // The message is shown even when the coins failed with a logged exception.
            if (!string.IsNullOrEmpty(message)) VgClient.Show(VgText.Resolve(message));
            Plugin.Log.LogInfo("Bounty: " + amount + " coins paid to the local player.");
        }

        /// <summary>Turns off the bounty areas once <see cref="PinSeconds"/> has passed.</summary>
        internal static void ClientUpdate()
        {
            // The count check skips the clear when nothing is pinned.
            if (Pins.Count > 0 && Time.time > _pinsUntil) ClearPins();
        }

        /// <summary>
        /// Resetting the throttle lets the first read after a reset go out at once.
        /// </summary>
        internal static void Reset() { ClearPins(); _nextRequest = 0f; }
    }
}
