using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Game.Board40;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village54;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Settlements.Part43b3 {
    // P-VAMP-43b part 3: the trades. A settlement Trader sells the stock of its place's biome (or of the place it
    // is visiting while its merchant is out on a caravan), opens only while its place is trading, and buys the
    // village's own goods for the trader's coin.
    internal static class TraderStock43b3 {
        /// <summary>
        /// Matching is by prefab name, so only objects spawned from the "VS_Trader" prefab count as
        /// settlement traders; every other trader keeps its vanilla behaviour in all the patches
        /// below.
        /// </summary>
        internal static bool IsSettlementTrader(Component c) {
            return c != null && Utils.GetPrefabName(c.gameObject) == "VS_Trader";
        }

        internal static TradeStock43 StockAt(Vector3 pos) {
            // With no world generator the biome name is empty, and the stock then depends on what
            // Traders43b.BiomeOf makes of "".
            string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos).ToString() : "";
            return Config43b3.StockFor(Traders43b.BiomeOf(biome));
        }

        // P-VAMP-54 part 2: the stock the trader at hand is selling -- the visited place's own while it is out there,
        // and the standing place's when the merchant never left.
        internal static TradeStock43 StockOf(Component trader) {
            // A caravan visit takes precedence, so a merchant out on a caravan sells the visited
            // biome's stock wherever he stands.
            TradeBiome43? visit = CaravanClient54_2.VisitBiome(trader);
            return visit.HasValue ? Config43b3.StockFor(visit.Value) : StockAt(trader.transform.position);
        }

        // A trader opens only where its nearest village heart's place state allows trading.
        internal static bool Open(Component trader) {
            // Only a heart within 48 m counts; with none in range the place is treated as
            // unfounded with state 0.
            VillageHeart heart = VillageHeart.FindNearest(trader.transform.position, 48f);
            ZNetView nv = heart != null ? heart.GetComponent<ZNetView>() : null;
            bool founded = nv != null && nv.IsValid();
            // A missing "vg_s43_place_state" key reads as 0, the same value used when there is no
            // heart.
            PlaceState43 state = (PlaceState43)(founded ? nv.GetZDO().GetInt("vg_s43_place_state", 0) : 0);
            // 54: a merchant visiting elsewhere keeps his shutters closed at home.
            return Traders43b.Open(founded, state) && !CaravanClient54_2.Away(trader);
        }

        // Called from Trader.Start: the trader's item list becomes the place's stock.
        internal static void Apply(Trader trader) {
            TradeStock43 stock = StockOf(trader);
            List<Trader.TradeItem> items = new List<Trader.TradeItem>();
            foreach (TradeSell43 s in stock.Sells) {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s.Item) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // A configured item this client cannot resolve is skipped with a warning, so one
                // bad entry neither throws nor empties the shelf.
                if (drop == null) {
                    Plugin.Log.LogWarning("[SettlementTraders] item '" + s.Item + "' not found, skipped.");
                    continue;
                }
                items.Add(new Trader.TradeItem {
                    m_prefab = drop,
                    m_price = s.Price,
                    m_stack = s.Stack,
                    m_tooltip = "",
                    m_buyPlayerEffects = new EffectList()
                });
            }
            // The vanilla list is replaced outright and assigned last; an exception before this
            // line leaves the vanilla items in place.
            trader.m_items = items;
        }

        // The prefab name of an inventory item (its drop prefab's name), or "" when it has none.
        internal static string PrefabOf(ItemDrop.ItemData item) {
            // Null items and items without a drop prefab give "".
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }
    }

    // A settlement trader's shelves are set from its place's stock when it starts.
    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class TraderStartPatch43b3 {
        static void Postfix(Trader __instance) {
            try {
                if (!SettlementsModule43.Active || !TraderStock43b3.IsSettlementTrader(__instance)) {
                    return;
                }

                TraderStock43b3.Apply(__instance);
            }
            catch (Exception e) {
                Plugin.Log.LogWarning("Settlement trader stock not set: " + e.Message);
            }
        }
    }

    // The trader door: closed merchants keep the hard no; an open one refuses only at a shunned place.
    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class TraderInteractPatch43b3 {
        static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result) {
            // Held interactions and non-settlement traders go straight to vanilla.
            if (hold || !SettlementsModule43.Active || !TraderStock43b3.IsSettlementTrader(__instance)) {
                return true;
            }

            if (TraderStock43b3.Open(__instance)) {
                // P-VAMP-44: a shunned place's trader refuses the local player.
                if (character != null && character == Player.m_localPlayer
                    && Reveals44.LocalShunnedAt(__instance.transform.position)) {
                    VgClient.Show(VgText.L("$vg_msg_p44_trader_refuses"));
                    __result = false;
                    return false;
                }

                // An open trader runs the vanilla interaction.
                return true;
            }

            // Every character is refused at a closed trader, but only the local player sees the
            // closed message.
            if (character == Player.m_localPlayer) {
                VgClient.Show(VgText.L(CaravanClient54_2.ClosedToken(__instance)));
            }

            // Skipping vanilla with a false result keeps the shop window from opening.
            __result = false;
            return false;
        }
    }

    // The hover tells the truth about a settlement trader's door.
    [HarmonyPatch(typeof(Trader), "GetHoverText")]
    internal static class TraderHoverPatch43b3 {
        static void Postfix(Trader __instance, ref string __result) {
            try {
                if (!SettlementsModule43.Active || !TraderStock43b3.IsSettlementTrader(__instance)) {
                    return;
                }

                if (TraderStock43b3.Open(__instance)) {
                    // P-VAMP-44: a trader of a shunned place offers nothing (same gate as Interact).
                    if (Reveals44.LocalShunnedAt(__instance.transform.position)) {
                        __result += "\n" + VgText.L("$vg_msg_p44_trader_refuses");
                    }
                    // P-VAMP-54: a visited place's trader is out on a caravan -- say so.
                    if (CaravanClient54_2.Visiting(__instance)) {
                        __result += "\n" + VgText.L("$vg_l542_trader_visiting");
                    }
                    return;
                }

                __result += "\n" + VgText.L(CaravanClient54_2.ClosedToken(__instance));
            } catch { /* display only */ }
        }
    }

    // The shop's sell half: when vanilla finds nothing to sell, the first carried item this village buys is offered.
    [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
    internal static class StoreSellablePatch43b3 {
        internal static Trader TraderRef(StoreGui gui) {
            return gui != null ? gui.m_trader : null;
        }

        static void Postfix(StoreGui __instance, ref ItemDrop.ItemData __result) {
            try {
                // The vanilla choice always wins; a village buy is offered only when vanilla found
                // nothing sellable.
                if (__result != null || !SettlementsModule43.Active || Player.m_localPlayer == null) {
                    return;
                }

                Trader trader = TraderRef(__instance);
                if (!TraderStock43b3.IsSettlementTrader(trader)) {
                    return;
                }

                TradeStock43 stock = TraderStock43b3.StockOf(trader); // P-VAMP-54: the visited place's own sell-list when the merchant is out.
                // The first inventory item with a positive buy price in this stock is the one
                // offered, in inventory order.
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems()) {
                    if (item != null && stock.BuyPrice(TraderStock43b3.PrefabOf(item)) > 0) {
                        __result = item;
                        return;
                    }
                }
            } catch { /* the vanilla choice stands */ }
        }
    }

    // Selling an item without a catalogue value to a settlement trader: the village pays its SellValue in the
    // trader's coin and the vanilla sold message is shown. Everything else keeps the vanilla sale.
    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    internal static class StoreSellPatch43b3 {
        static bool Prefix(StoreGui __instance) {
            try {
                if (!SettlementsModule43.Active) {
                    return true;
                }

                Trader trader = StoreSellablePatch43b3.TraderRef(__instance);
                if (!TraderStock43b3.IsSettlementTrader(trader)) {
                    return true;
                }

                // P-VAMP-57: only a place that is trading buys anything; else the shop gives its door voice.
                if (!TraderStock43b3.Open(trader)) {
                    VgClient.Show(VgText.L(CaravanClient54_2.ClosedToken(trader)));
                    return false;
                }

                ItemDrop.ItemData item = __instance.GetSellableItem();
                Player player = Player.m_localPlayer;
                // Items with a catalogue value keep the vanilla sale; only valueless items are
                // bought by the village.
                if (item == null || player == null || item.m_shared.m_value > 0) {
                    return true;
                }

                int coins = Traders43b.SellValue(TraderStock43b3.StockOf(trader), TraderStock43b3.PrefabOf(item), item.m_stack); // P-VAMP-54: the visited place's own trade cut.
                // A zero price hands the sale back to vanilla.
                if (coins <= 0) {
                    return true;
                }

                ItemDrop coinPrefab = __instance.m_coinPrefab;
                player.GetInventory().RemoveItem(item);
                // The coins take the name, quality and variant of the store's own coin prefab.
                player.GetInventory().AddItem(
                    coinPrefab.gameObject.name, coins,
                    coinPrefab.m_itemData.m_quality, coinPrefab.m_itemData.m_variant, 0, "", false, false);
                // A stack of 3 reads "3x" followed by the item name; a single item shows the name
                // alone.
                string what = item.m_stack <= 1 ? item.m_shared.m_name : item.m_stack + "x" + item.m_shared.m_name;
                player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", what, coins.ToString()), 0,
                    item.m_shared.m_icons.Length != 0 ? item.m_shared.m_icons[0] : null, false);
                trader.OnSold();
                // The list is refilled so the next sellable item shows at once.
                __instance.FillList();
                return false;
            } catch (Exception e) {
                // Any failure falls back to the vanilla sale.
                Plugin.Log.LogWarning("Settlement trader sale: " + e.Message);
                return true;
            }
        }
    }
}
