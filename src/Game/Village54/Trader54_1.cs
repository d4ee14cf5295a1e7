using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b3;

namespace ZaltaVel.Game.Village54
{
    /// <summary>P-VAMP-54.1 module 54.1b client: a settlement's trader charges
    ///   by the village's price factor and sells the village's own stock;
    ///   buying a stock ware tells the server which line was taken.</summary>
    internal static class Trader54_1
    {
        private static FieldInfo[] _fields;

        private static Trader.TradeItem Copy(Trader.TradeItem t)
        {
            // The field list is cached once. The copy is shallow: every public instance field is
            // copied, and references such as the prefab are shared.
            if (_fields == null)
                _fields = typeof(Trader.TradeItem).GetFields(BindingFlags.Public | BindingFlags.Instance);
            Trader.TradeItem copy = new Trader.TradeItem();
            foreach (FieldInfo f in _fields) f.SetValue(copy, f.GetValue(t));
            return copy;
        }

        /// <summary>The settlement trader's list with the village's prices and
        ///   its own goods: each price is scaled by the village's factor
        ///   (1 to 3) and the city factor, and the trader also sells one unit
        ///   of each stock item the village lists. Other traders keep their
        ///   list as it was.</summary>
        internal static List<Trader.TradeItem> Adjust(Trader trader, List<Trader.TradeItem> list)
        {
            if (list == null || trader == null) return list;
            float cheaper = CityRulesClient100.PriceFactor(trader.transform.position);
            // Any city factor more than 0.0001 away from 1 counts as borderlands pricing.
            bool borderlands = Mathf.Abs(cheaper - 1f) > 0.0001f;
            bool settlement = TraderStock43b3.IsSettlementTrader(trader);
            if (!settlement && !borderlands) return list;
            ZDO heart = null;
            if (settlement)
            {
                // Only a village heart within 48 units of the trader supplies the factor and the
                // stock.
                VillageHeart place = VillageHeart.FindNearest(trader.transform.position, 48f);
                ZNetView view = place != null ? place.GetComponent<ZNetView>() : null;
                heart = view != null && view.IsValid() ? view.GetZDO() : null;
            }
            if (heart == null && !borderlands) return list;
            // The factor is clamped to 1..3, so a stored 5 charges triple.
            float factor = heart != null ? Mathf.Clamp(heart.GetFloat("vg_l541_price", 1f), 1f, 3f) : 1f;
            List<KeyValuePair<string, int>> stock = heart != null
                ? VillageNeeds54.ParseStock(heart.GetString("vg_l541_stock", ""))
                : new List<KeyValuePair<string, int>>();
            // When nothing would change, the original list is returned as it came.
            if (factor <= 1.0001f && stock.Count == 0 && !borderlands) return list;
            // This is rebuilt on each call, so only the wares of the latest list report a
            // purchase.
            Extra.Clear();
            List<Trader.TradeItem> result = new List<Trader.TradeItem>(list.Count + stock.Count);
            foreach (Trader.TradeItem t in list)
            {
                if (t == null) continue;
                // Prices are set on copies so that the trader's own items keep their base price
                // and a later call does not scale them a second time.
                Trader.TradeItem copy = Copy(t);
                copy.m_price = Prices100.Price(t.m_price, factor, cheaper);
                result.Add(copy);
            }
            // The shop sells from its settlement's own stock, each ware at
            // its own price.
            if (stock.Count > 0 && ObjectDB.instance != null)
            {
                Logic.Settlements43.TradeStock43 ts = TraderStock43b3.StockAt(trader.transform.position);
                foreach (KeyValuePair<string, int> pair in stock)
                {
                    ItemDrop drop = ObjectDB.instance.GetItemPrefab(pair.Key)?.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    Trader.TradeItem ware = new Trader.TradeItem
                    {
                        m_prefab = drop,
                        m_stack = 1,
                        m_price = Prices100.WithCity(VillageNeeds54.StockPrice(ts.BuyPrice(pair.Key), factor,
                            new VillageNeedsSettings54 { StockPrice = Config54_1.StockPrice }), cheaper),
                        m_tooltip = "",
                        m_buyPlayerEffects = new EffectList()
                    };
                    // The heart is set here, because a non-empty stock comes only from a heart.
                    Extra[ware] = new KeyValuePair<ZDOID, string>(heart.m_uid, pair.Key);
                    result.Add(ware);
                }
            }
            return result;
        }

        /// <summary>A bought stock ware tells the server which settlement's
        ///   stock line it took, and how many.</summary>
        internal static void Bought(Trader.TradeItem item)
        {
            // Only the ware objects made by the latest Adjust are found; ordinary trader items
            // send nothing.
            if (item == null || !Extra.TryGetValue(item, out KeyValuePair<ZDOID, string> seat))
                return;
            VgNet.ToServer("VG_L541StockBought",
                VgNet.Pkg(seat.Key, seat.Value, Math.Max(1, item.m_stack)));
        }

        /// <summary>P-VAMP-54.7: line of sight scaled by the settlement's
        ///   wit rate, which scales the view range for the check.</summary>
        internal static bool CanSee(BaseAI ai, Character target, ZDO heart)
        {
            if (ai == null || target == null) return false;
            // The wit rate is clamped to 0.25..3, and without a heart it is 1.
            float rate = heart != null ? Mathf.Clamp(heart.GetFloat("vg_l541_wit", 1f), 0.25f, 3f) : 1f;
            if (Mathf.Abs(rate - 1f) < 0.001f) return ai.CanSeeTarget(target);
            // The view range is scaled only for this check and restored in finally, even if the
            // check throws. For example, a range of 30 at rate 0.5 checks at 15.
            float saved = ai.m_viewRange;
            ai.m_viewRange = saved * rate;
            try { return ai.CanSeeTarget(target); }
            finally { ai.m_viewRange = saved; }
        }

        private static readonly Dictionary<Trader.TradeItem, KeyValuePair<ZDOID, string>> Extra
            = new Dictionary<Trader.TradeItem, KeyValuePair<ZDOID, string>>();
    }

    /// <summary>The list's own prices.</summary>
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class TraderPricePatch54_1
    {
        private static bool Prepare()
        {
            return SettlementsModule43.Active;
        }

        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            // After an exception the unadjusted list is kept.
            try { __result = Trader54_1.Adjust(__instance, __result); }
            catch (Exception e) { Plugin.Log.LogDebug("Settlement trader prices: " + e.Message); }
        }
    }

    /// <summary>Buying a stock ware tells the server.</summary>
    [HarmonyPatch(typeof(Trader), "OnBought")]
    internal static class TraderBoughtPatch54_1
    {
        private static bool Prepare()
        {
            return SettlementsModule43.Active;
        }

        private static void Postfix(object[] __args)
        {
            // Only a first argument that is a TradeItem is reported; anything else sends nothing.
            try { Trader54_1.Bought(__args != null && __args.Length > 0 ? __args[0] as Trader.TradeItem : null); }
            catch (Exception e) { Plugin.Log.LogDebug("Settlement trader stock: " + e.Message); }
        }
    }
}
