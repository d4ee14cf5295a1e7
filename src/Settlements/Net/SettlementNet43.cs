/*
 * Carries settlement traffic between client and server. Requests and standing reports are packed
 * and sent to the server, and the reply handlers act on what comes back: they show refusals, take
 * coins, pass accepted actions to the matching settler, build an ordered layout in front of the
 * local player, or add a map pin. The chest helpers feed local and shared in-use state and
 * ownership into SettlementServer43's BeforeClaim and AfterClaim. Each reply handler does nothing
 * while the settlements module is inactive or its inputs are out of range.
 */
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Settlements;
using ZaltaVel.Settlements.World;

namespace ZaltaVel.Settlements.Net
{
    /// <summary>The multiplayer half of settlements: what the client says to the server, and what
    /// the server says back.</summary>
    internal static class SettlementNet43
    {
        // ============================================================ client -> server

        /// <summary>Asks the server to do something for a settlement. The server re-checks all of
        /// it: it never believes the client, and that is the whole reason this is not local.</summary>
        internal static void Request(SettlementAction action, ZDOID settler, Vector3 banner)
        {
            // Nothing is sent while the module is off or when no settler is named.
            if (!SettlementsModule43.Active || settler.IsNone()) return;

            // The package holds the action as an int, the settler, the coins the player holds now,
            // and the banner position. The count is only reported. Coins are removed later, in
            // OnResult, and only when an accepted reply names a cost.
            VgNet.ToServer("VG_SettlementAct",
                VgNet.Pkg((int)action, settler, CoinsHeld(), banner));
        }

        /// <summary>The player did a singular thing near a settler — took an enemy's chest, put
        /// out a fire. The server decides whether a settler there remembers it.</summary>
        internal static void ReportStanding(StandingReason reason, ZDOID source, Vector3 place)
        {
            if (!SettlementsModule43.Active || !ModConfig.ReputationEnabled.Value) return;

            VgNet.ToServer("VG_SettlementStanding", VgNet.Pkg((int)reason, source, place));
        }

        // ============================================================ server -> client

        internal static void OnResult(long sender, ZPackage pkg)
        {
            // These reads must stay in the same order the server writes them: action, settler,
            // verdict, coins to spend, value.
            var action = (SettlementAction)pkg.ReadInt();
            var settler = pkg.ReadZDOID();
            var refusal = (SettlementVerdict)pkg.ReadInt();
            var spendCoins = pkg.ReadInt();
            var value = pkg.ReadInt();

            var player = Player.m_localPlayer;
            if (!SettlementsModule43.Active || player == null) return;

            // A refusal shows a localized centre message if its token is non-empty, then stops. No
            // coins are taken and no settler is told.
            if (refusal != SettlementVerdict.Ok)
            {
                var token = SettlementServer43.RefusalToken(refusal);
                if (token.Length > 0)
                    player.Message(MessageHud.MessageType.Center,
                        Localization.instance.Localize(token));
                return;
            }

            // TakeCoins removes at most what is held. A cost of 30 with 20 coins held removes 20.
            if (spendCoins > 0) TakeCoins(player, spendCoins);

            // If the settler is not loaded on this machine, the coins are still taken but nothing
            // else happens.
            var instance = Find(settler);
            if (instance != null) instance.OnServerAccepted(action, player, value);
        }

        /// <summary>Builds the ordered settlement in front of the local player.</summary>
        internal static void OnSpawnOrder(long sender, ZPackage pkg)
        {
            var kind = pkg.ReadInt();

            var player = Player.m_localPlayer;
            // The kind is bounded by the length of KindWords, so the log line below can index
            // KindWords with it.
            if (!SettlementsModule43.Active || player == null
                || kind < 0 || kind >= SettlementServer43.KindWords.Length) return;

            SettlementLayout layout;
            switch ((SettlementKind)kind)
            {
                case SettlementKind.Outpost:
                    layout = Layouts.ForestOutpost();
                    break;
                case SettlementKind.Steading:
                    layout = Layouts.PlainsSteading();
                    break;
                case SettlementKind.Camp:
                    layout = Layouts.ClanlessCamp();
                    break;
                // Other kinds use the layout for their location, falling back to the meadows
                // village when there is none. The three named kinds can still give null, which is
                // handled below.
                default:
                    layout = Layouts.ForLocation(
                                 SettlementServer43.KindLocation((SettlementKind)kind))
                             ?? Layouts.MeadowsVillage();
                    break;
            }

            if (layout == null)
            {
                Plugin.Log.LogWarning("vg settlement spawn: the layout is not loaded; nothing placed.");
                return;
            }

            // The layout is placed 15 units ahead of the player and turned 180 degrees from the
            // direction the player faces.
            var where = player.transform.position + player.transform.forward * 15.0f;
            var rot = Quaternion.Euler(0, player.transform.eulerAngles.y + 180.0f, 0);
            var placed = LayoutBuilder.BuildAt(where, rot, layout);
            Plugin.Log.LogInfo("vg settlement spawn: placed " + SettlementServer43.KindWords[kind]
                + " (" + placed + " objects).");
        }

        // --------------------------------------------------------------- the pin

        /// <summary>Puts the settlement on this machine's map as a named pin.</summary>
        internal static void OnFindPin(long sender, ZPackage pkg)
        {
            var kind = pkg.ReadInt();
            var where = pkg.ReadVector3();

            if (!SettlementsModule43.Active || Minimap.instance == null
                || kind < 0 || kind >= SettlementServer43.KindWords.Length) return;

            Minimap.instance.AddPin(where, Minimap.PinType.Icon1,
                SettlementServer43.KindWords[kind], true, false);
        }

        // --------------------------------------------------------------- the chests

        internal static bool ChestUsable(Container container)
        {
            var nview = container != null ? container.GetComponent<ZNetView>() : null;
            var exists = nview != null && nview.IsValid();

            // A chest is usable only when BeforeClaim returns Use. A missing container or an
            // invalid view passes false for all four inputs.
            return SettlementServer43.BeforeClaim(
                    exists,
                    exists && container.IsInUse(),
                    exists && nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1,
                    exists && nview.IsOwner()) == ChestUse.Use;
        }

        /// <summary>Takes the chest, and says whether the drawer opens.</summary>
        internal static bool ClaimChest(Container container)
        {
            var nview = container != null ? container.GetComponent<ZNetView>() : null;
            var exists = nview != null && nview.IsValid();

            var before = SettlementServer43.BeforeClaim(exists,
                exists && container.IsInUse(),
                exists && nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1,
                exists && nview.IsOwner());

            if (before != ChestUse.Use) return false;

            // After claiming, ownership is checked again. AfterClaim decides from the earlier
            // verdict and whether this machine now owns the view.
            nview.ClaimOwnership();

            return SettlementServer43.AfterClaim(before, nview.IsOwner()) == ChestUse.Use;
        }

        // -----------------------------------------------------------------------------

        private static SettlerRecruitable Find(ZDOID id)
        {
            // This is a linear scan over the settler instances, skipping destroyed entries.
            foreach (var s in SettlerRecruitable.Instances)
                if (s != null && s.Id == id) return s;

            return null;
        }

        private static string CoinsName()
        {
            // The coin name is the prefab's shared item name, which inventory counts match on. It
            // is null when the database or the prefab is absent. In that case CoinsHeld reports 0
            // and TakeCoins removes nothing.
            var coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            var drop = coins != null ? coins.GetComponent<ItemDrop>() : null;

            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        private static int CoinsHeld()
        {
            var player = Player.m_localPlayer;
            var name = CoinsName();

            return player != null && name != null ? player.GetInventory().CountItems(name) : 0;
        }

        private static void TakeCoins(Player player, int cost)
        {
            var name = CoinsName();
            if (name == null) return;

            var held = player.GetInventory().CountItems(name);
            if (held > 0) player.GetInventory().RemoveItem(name, Mathf.Min(held, cost));
        }
    }
}
