/*
 * Handles Alt+Use on a caravan drop chest for the local player. The interact prefix finds the
 * chest and calls Deliver. Deliver first tries a needs delivery for that chest, then packs the
 * held counts of the village's goods into a VG_P532UpgradeDeliver request. The hover postfix adds
 * the command to the crosshair text. AskedAtChest tells the result handler in UpgradeClient53_2
 * that the answer came from a chest.
 */
using System;
using HarmonyLib;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Game.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Game.Village51;

/// <summary>Delivering upgrade goods at a village's caravan drop chest: Alt+Use on the chest sends what the
/// player holds of the goods the village needs, after any needs delivery for that chest has been tried.
/// Hovering the chest names the command.</summary>
internal static class UpgradeChest53_6
{
    /// <summary>
    /// The earliest Time.time at which another delivery may be sent; each accepted attempt moves it
    /// one second ahead, so repeated presses inside that second are dropped.
    /// </summary>
    private static float _nextSend;

    /// <summary>Whether the last delivery was sent from the chest.</summary>
    internal static bool AskedAtChest;

    internal static Container DropChest(UnityEngine.GameObject go)
    {
        if (go == null) return null;
        var c = go.GetComponentInParent<Container>();
        // The chest is found among the hit object's parents and accepted only when its prefab is
        // VG_CaravanDropChest; any other container gives null, so the caller falls back to the
        // normal interaction.
        if (c == null || global::Utils.GetPrefabName(c.gameObject) != "VG_CaravanDropChest") return null;
        return c;
    }

    internal static void Deliver(Container chest)
    {
        var player = Player.m_localPlayer;
        var netview = chest != null ? chest.GetComponent<ZNetView>() : null;
        var target = netview != null && netview.IsValid() ? netview.GetZDO() : null;
        // Without a valid ZDO there is no target id for the server, so nothing is sent and the
        // cooldown is not started.
        if (player == null || target == null || UnityEngine.Time.time < _nextSend) return;
        _nextSend = UnityEngine.Time.time + 1f;

        var inv = player.GetInventory();
        // Held is given a counter that reports how many of each candidate item the player carries,
        // looked up by its shared name.
        var items = ChestDelivery53_6.Held(ChestDelivery53_6.Items(Config53_2.Settings(), UpgradeClient53_2.LastJobItems()),
            item =>
            {
                var name = SettlerWork.SharedName(item);
                return name == null ? 0 : inv.CountItems(name, -1, true);
            });
        // Needs delivery for the same chest is tried before the upgrade goods; its result only
        // decides whether the nothing-to-deliver message appears.
        var fulfilled = NeedsClient54_1.Deliver(target.m_uid);

        if (items.Count == 0)
        {
            if (!fulfilled) VgClient.Show(VgText.L("$vg_l532_msg_nothing"));
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(target.m_uid);
        pkg.Write(items.Count);
        foreach (var it in items)
        {
            pkg.Write(it.Key);
            pkg.Write(it.Value);
        }
        // Set just before sending; OnResult in UpgradeClient53_2 reads it and clears it to choose
        // a chest-specific refusal message.
        AskedAtChest = true;
        VgNet.ToServer("VG_P532UpgradeDeliver", pkg);
    }

    internal static void Reset() { _nextSend = 0f; AskedAtChest = false; }
}

/// <summary>The command is Alt+Use at the drop chest.</summary>
[HarmonyPatch(typeof(Player), "Interact")]
internal static class UpgradeChestInteractPatch53_6
{
    /// <summary>
    /// Harmony calls Prepare before patching, so the patch is applied only while the settlements
    /// module is active.
    /// </summary>
    private static bool Prepare() => SettlementsModule43.Active;

    private static bool Prefix(Player __instance, UnityEngine.GameObject go, bool hold, bool alt)
    {
        // Only the local player's Alt presses, not held ones, are handled; returning true lets the
        // game's own Interact run.
        if (!alt || hold || __instance != Player.m_localPlayer) return true;
        try
        {
            var c = UpgradeChest53_6.DropChest(go);
            if (c == null) return true;
            UpgradeChest53_6.Deliver(c);
            // Returning false skips the game's Interact, so the chest's normal use does not also
            // run.
            return false;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Upgrade delivery at the drop chest failed: " + e.Message); return true; }
    }
}

/// <summary>The hover line: the command the drop chest adds.</summary>
[HarmonyPatch(typeof(global::Hud), "UpdateCrosshair")]
internal static class UpgradeChestHoverPatch53_6
{
    private static bool Prepare() => SettlementsModule43.Active;

    private static void Postfix(global::Hud __instance, Player player)
    {
        if (player == null || player != Player.m_localPlayer || __instance.m_hoverName == null) return;
        try
        {
            if (UpgradeChest53_6.DropChest(player.GetHoverObject()) == null) return;
            var line = VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ", "$vg_l532_btn_deliver"));
            // The Contains check stops the line from being added twice when the hover text already
            // carries it.
            if (!__instance.m_hoverName.text.Contains(line)) __instance.m_hoverName.text += line;
        }
        catch { }
    }
}
