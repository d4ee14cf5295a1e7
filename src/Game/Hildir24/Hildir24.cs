using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Health;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hildir24
{
    /// <summary>
    /// Shows, hides and gates trade with Hildir traders by whether the local player is a vampire.
    /// All state is static, and Reset clears it for a fresh session.
    /// </summary>
    internal static class HildirModule
    {
        internal const string RefusedText = "$vg_msg_hildir_vampires_only";

        // Hildir traders, collected as their Start runs; nothing here requires one to exist.
        static readonly List<Trader> Traders = new List<Trader>();
        static readonly HashSet<Trader> Tracked = new HashSet<Trader>();
        /// <summary>
        /// An entry exists only after a state has been applied once. Its value is what the renderer
        /// and collider loops last wrote.
        /// </summary>
        static readonly Dictionary<Trader, bool> Applied = new Dictionary<Trader, bool>();       // tracker -> the visible state we applied
        /// <summary>
        /// Present only while a trader is hidden. It holds each renderer's and collider's enabled
        /// flag from before hiding.
        /// </summary>
        static readonly Dictionary<Trader, List<KeyValuePair<Component, bool>>> Originals = new Dictionary<Trader, List<KeyValuePair<Component, bool>>>();
        /// <summary>
        /// Scratch list, because the dictionaries cannot be modified while their keys are
        /// enumerated.
        /// </summary>
        static readonly List<Trader> Gone = new List<Trader>();
        /// <summary>
        /// Time of the next allowed ClientUpdate pass. Setting it to 0 makes the next call run at
        /// once.
        /// </summary>
        static float _next;
        static bool _visible = true;
        static List<Trader.TradeItem> _stock; // the parsed stock, or null until parsed against the current ObjectDB
        /// <summary>
        /// The ObjectDB that _stock was resolved against. A different instance makes the cache
        /// stale.
        /// </summary>
        static ObjectDB _stockDb;
        /// <summary>
        /// The config text whose problems were last reported.
        /// </summary>
        static string _stockErrorsFor;

        internal static Type[] Patches => new[] { typeof(HildirStartPatch), typeof(HildirInteractPatch), typeof(HildirUseItemPatch), typeof(HildirHoverTextPatch), typeof(HildirHoverNamePatch), typeof(HildirUpdatePatch), typeof(HildirTalkPatch), typeof(HildirStockPatch), typeof(HildirBuyPatch), typeof(HildirSellPatch) };

        /// <summary>
        /// Destroyed Unity objects compare equal to null but stay as keys, so they are collected
        /// first and removed afterwards.
        /// </summary>
        static void PruneDestroyed()
        {
            Gone.Clear();
            foreach (Trader t in Applied.Keys)
                if (t == null) Gone.Add(t);
            foreach (Trader t in Originals.Keys)
                if (t == null && !Gone.Contains(t)) Gone.Add(t);
            foreach (Trader t in Gone) { Applied.Remove(t); Originals.Remove(t); }
            Gone.Clear();
        }

        internal static void Install()
        {
            // A settings change drops the cached stock and forces the next update, rather than
            // waiting out the 0.5s throttle.
            VgConfig24S.Changed += () => { _stock = null; _next = 0f; };
        }

        internal static void Reset()
        {
            Traders.Clear(); Tracked.Clear(); Applied.Clear(); Originals.Clear(); _next = 0f; _visible = true; _stock = null; _stockDb = null;
        }

        internal static bool IsHildir(Trader t)
        {
            if (t == null) return false;
            if (Utils.GetPrefabName(t.gameObject) == "Hildir") return true; // GetPrefabName strips "(Clone)"
            ZNetView view = t.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetPrefab() == "Hildir".GetStableHashCode(); // otherwise by the networked prefab hash
        }

        internal static bool IsTracked(Trader t)
        {
            return t != null && Tracked.Contains(t); // only traders this module actually shows or hides
        }

        internal static void Track(Trader t) // one prefab comparison at Start, not a per-frame scan
        {
            // Tracked.Add returns false for a trader already seen, so a repeated Start never lists
            // her twice.
            if (IsHildir(t) && Tracked.Add(t)) { Traders.Add(t); _next = 0f; }
        }

        static bool LocalIsVampire()
        {
            Player me = Player.m_localPlayer;
            return me != null && VgState.IsVampire(me);
        }

        // What the local machine behaves like.
        internal static bool LocalMayTrade()
        {
            return HildirTradeRules.MayTrade(VgConfig24S.HildirVampiresOnly.Value, LocalIsVampire());
        }

        internal static bool Hidden(Trader t)
        {
            return IsTracked(t) && !_visible;
        }

        internal static void ClientUpdate(Player p)
        {
            // Runs at most every 0.5s. Visibility therefore changes within half a second of a
            // status or setting change.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // Pruning is only needed when a destroyed trader actually left the list.
            if (Traders.RemoveAll(t => t == null) > 0) PruneDestroyed();
            Tracked.RemoveWhere(t => t == null); // trim the O(1) set in step with the list above
            _visible = HildirTradeRules.VisibleTo(VgConfig24S.HildirVampiresOnly.Value, p != null && VgState.IsVampire(p));
            foreach (Trader t in Traders)
            {
                // Only a change from the last applied state touches components. This keeps the
                // loops out of the steady state.
                bool? prevB = Applied.TryGetValue(t, out bool prev) ? (bool?)prev : null; // no entry -> never applied
                if (!HildirTradeRules.NeedsApply(prevB, _visible)) continue;
                Applied[t] = _visible;
                // Hiding covers inactive children too, because of the includeInactive flag.
                if (!_visible)
                {
                    // Remember original renderer/collider enabled states once, so a trader who owns both stays fully hidden and restorable.
                    if (!Originals.ContainsKey(t))
                    {
                        var saved = new List<KeyValuePair<Component, bool>>();
                        foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) saved.Add(new KeyValuePair<Component, bool>(r, r.enabled));
                        foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) saved.Add(new KeyValuePair<Component, bool>(c, c.enabled));
                        Originals[t] = saved;
                    }
                    foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                    foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                }
                else if (Originals.TryGetValue(t, out var snap))
                {
                    // The snapshot is dropped before restoring, so the next hide takes a fresh
                    // one.
                    Originals.Remove(t);
                    foreach (var kv in snap)
                    {
                        // Components destroyed while she was hidden are skipped.
                        if (kv.Key is Renderer r && r != null) r.enabled = kv.Value;
                        else if (kv.Key is Collider c && c != null) c.enabled = kv.Value;
                    }
                }
            }
            // An already open store with her is closed as she disappears.
            if (!_visible && StoreGui.instance != null && StoreGui.IsVisible() && IsHildir(StoreGui.instance.m_trader)) StoreGui.instance.Hide();
        }

        // --- the stock ------------------------------------------------------------------------------

        // Hildir's list: the configured stock, with or without the vanilla one.
        internal static List<Trader.TradeItem> Stock(List<Trader.TradeItem> vanilla)
        {
            List<Trader.TradeItem> ours = OurStock();
            return HildirTradeRules.Stock(vanilla, VgConfig24S.HildirKeepVanillaStock.Value, ours);
        }

        static List<Trader.TradeItem> OurStock()
        {
            // The cache is reused only while ObjectDB is the same instance the items were resolved
            // from.
            if (_stock != null && _stockDb == ObjectDB.instance) return _stock;
            var items = new List<Trader.TradeItem>();
            var issues = new List<string>();
            string csv = VgConfig24S.HildirStock.Value;
            foreach (HildirStockLine line in HildirTradeRules.Parse(csv, issues))
            {
                // With no ObjectDB, every line fails here and nothing is cached below.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(line.Prefab) : null;
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null; // only item prefabs can be sold
                if (drop == null) { issues.Add("'" + line.Prefab + "' is not an item prefab (skipped)"); continue; }
                items.Add(new Trader.TradeItem { m_prefab = drop, m_stack = line.Stack, m_price = line.Price, m_requiredGlobalKey = "" });
            }
            if (issues.Count > 0 && _stockErrorsFor != csv)
            {
                _stockErrorsFor = csv; // log each distinct bad config value once, never once per open
                foreach (string i in issues) Plugin.Log.LogWarning("[Hildir] Stock: " + i);
                HealthHooks.Report("config", "[Hildir] Stock: " + string.Join("; ", issues.ToArray()));
            }
            if (ObjectDB.instance != null) { _stock = items; _stockDb = ObjectDB.instance; } // an empty result is cached too - a bad config is re-parsed once, not per open
            return items;
        }

        // --- refusal: one opinion for every path a stock item can be reached by -----------------

        // Refuses whenever the local player may not trade; only the local player is told.
        internal static bool RefuseLocal(Humanoid user)
        {
            // The decision depends only on the local player. The user is consulted only to decide
            // who sees the message.
            if (LocalMayTrade()) return false;
            Player p = user as Player;
            if (p != null && p == Player.m_localPlayer) p.Message(MessageHud.MessageType.Center, RefusedText);
            return true;
        }
    }

    [HarmonyPatch(typeof(Trader), "Start")]
    internal static class HildirStartPatch
    {
        /// <summary>
        /// A tracking failure must not break the trader's own Start.
        /// </summary>
        static void Postfix(Trader __instance) { try { HildirModule.Track(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class HildirInteractPatch
    {
        /// <summary>
        /// Runs ahead of lower-priority prefixes, so a refusal takes effect first.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Trader __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Held interactions and other characters fall through to vanilla untouched.
            if (hold || !HildirModule.IsHildir(__instance) || character as Player is not { } p || p != Player.m_localPlayer) return true; // only the local player's own interaction
            if (!HildirModule.RefuseLocal(character)) return true;
            __result = false; // she does not claim the interaction
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), "UseItem")]
    internal static class HildirUseItemPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        static bool Prefix(Trader __instance, Humanoid user, ref bool __result)
        {
            if (!HildirModule.IsHildir(__instance) || user as Player is not { } p || p != Player.m_localPlayer) return true;
            if (!HildirModule.RefuseLocal(user)) return true;
            __result = true; // true = "an item was used, consume the push" - keeps an attack/equip off her
            return false;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    internal static class HildirHoverTextPatch
    {
        static void Postfix(Trader __instance, ref string __result)
        {
            if (HildirModule.Hidden(__instance)) __result = ""; // the "[E] Talk" prompt vanilla Hover() would otherwise show
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverName))]
    internal static class HildirHoverNamePatch
    {
        static void Postfix(Trader __instance, ref string __result)
        {
            // Hidden traders show no name on hover.
            if (HildirModule.Hidden(__instance)) __result = "";
        }
    }

    [HarmonyPatch(typeof(Trader), "Update")]
    internal static class HildirUpdatePatch
    {
        static bool Prefix(Trader __instance) { return !HildirModule.Hidden(__instance); } // hidden from others, she stays silent
    }

    [HarmonyPatch(typeof(Trader), "RandomTalk")]
    internal static class HildirTalkPatch
    {
        static bool Prefix(Trader __instance) { return !HildirModule.Hidden(__instance); }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class HildirStockPatch
    {
        /// <summary>
        /// On failure __result keeps the vanilla list.
        /// </summary>
        static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            try
            {
                if (HildirModule.IsHildir(__instance)) __result = HildirModule.Stock(__result);
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-24 A9: Hildir stock failed: " + e.Message); } // stock must show, not vanish
        }
    }

    // Defence in depth. GetAvailableItems is the stock; these decide what a buy/sell against her yields.
    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    internal static class HildirBuyPatch
    {
        static bool Prefix(StoreGui __instance)
        {
            // Catches a store opened before the rules or the player's state changed.
            if (__instance == null || !HildirModule.IsHildir(__instance.m_trader) || HildirModule.LocalMayTrade()) return true;
            HildirModule.RefuseLocal(Player.m_localPlayer);
            // The store is closed so no further buy or sell is attempted against her.
            __instance.Hide();
            return false;
        }
    }

    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    internal static class HildirSellPatch
    {
        static bool Prefix(StoreGui __instance)
        {
            if (__instance == null || !HildirModule.IsHildir(__instance.m_trader) || HildirModule.LocalMayTrade()) return true;
            HildirModule.RefuseLocal(Player.m_localPlayer);
            __instance.Hide();
            return false;
        }
    }
}
