/*
 * Decides which inventory stacks a portal will not carry and, when there are any, tries to move
 * them into a newly spawned tombstone; if no grave is made, those stacks are taken from the player
 * and logged as lost. Blocked turns the inventory into MistItem shapes for MistGraveRules.Select.
 * Preview asks MistGraveRules.Decide and moves nothing, while Apply does the work. Inside Apply,
 * TryMakeGrave spawns, fills, saves and verifies the grave, and Rollback undoes a partial move
 * whenever a step throws. The grave is flagged in its ZDO so MistGraveNoBoostPatch can suppress
 * its boost, and VgMistRefund24 only sends a refund request to the server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static class VgMistGrave
    {
        /// <summary>
        /// Read in Blocked; whether this global key is set is passed to MistGraveRules.Select as
        /// the endGate flag.
        /// </summary>
        private const GlobalKeys EndGateKey = (GlobalKeys)35;

        // Items the portal refuses to carry. The indexes the rules return follow
        // the player inventory's own item order.
        internal static List<ItemDrop.ItemData> Blocked(Player p)
        {
            // A null player or a null inventory yields this empty list, which means nothing is
            // blocked; only an exception is treated as an unreadable inventory, and Apply handles
            // that case.
            var blocked = new List<ItemDrop.ItemData>();
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return blocked;
            bool endGate = false;
            // A missing or throwing ZoneSystem leaves endGate false, so the rules run as if the
            // key were unset.
            try { endGate = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(EndGateKey); }
            catch { }
            var all = inv.GetAllItems();
            // live and shape grow together and skip the same null entries, so shape[i] always
            // describes live[i]; if the items are [sword, null, ore], index 1 from the rules means
            // ore, not the null slot.
            var live = new List<ItemDrop.ItemData>();
            var shape = new List<MistItem>();
            foreach (var item in all)
            {
                if (item == null || item.m_shared == null) continue;
                live.Add(item);
                shape.Add(new MistItem
                {
                    Teleportable = item.m_shared.m_teleportable,
                    ToolTier = item.m_shared.m_toolTier,
                    QuestItem = item.m_shared.m_questItem,
                    Stack = item.m_stack,
                });
            }
            // Select returns positions in shape, and live maps them back to the real item objects
            // that Apply and LoseItems act on.
            foreach (int i in MistGraveRules.Select(shape, endGate)) blocked.Add(live[i]);
            return blocked;
        }

        /// <summary>
        /// Checks the tombstone prefab, the network scene and the player profile, not a spawned
        /// grave; TryMakeGrave repeats the component checks on the instance. Any exception counts
        /// as unavailable.
        /// </summary>
        internal static bool GraveAvailable(Player p)
        {
            try
            {
                if (p == null || p.m_tombstone == null || ZNetScene.instance == null
                    || global::Game.instance == null) return false;
                if (global::Game.instance.GetPlayerProfile() == null) return false;
                return p.m_tombstone.GetComponent<Container>() != null
                       && p.m_tombstone.GetComponent<TombStone>() != null
                       && p.m_tombstone.GetComponent<ZNetView>() != null;
            }
            catch { return false; }
        }

        internal static MistGraveOutcome Preview(Player p, bool isReturn)
        {
            // Uses the same inputs as Apply but calls Decide before any attempt, so a spawn that
            // later fails can still make Apply's outcome differ from this preview.
            return MistGraveRules.Decide(Blocked(p).Count, GraveAvailable(p), isReturn);
        }

        internal static MistGraveOutcome Apply(Player p, bool isReturn)
        {
            List<ItemDrop.ItemData> blocked;
            // Blocked returns an empty list rather than null for a missing player or inventory, so
            // null here can only come from this catch.
            try { blocked = Blocked(p); }
            catch (Exception ex)
            {
                // An unreadable inventory is a read failure, not an empty one:
                // nothing is checked, moved or lost, and the error below says so.
                Plugin.Log.LogWarning("Mist grave: inventory unreadable (" + ex.Message + ").");
                blocked = null;
            }
            if (blocked == null)
            {
                Plugin.Log.LogError("Mist grave: the inventory of " + SafeName(p)
                    + " could not be read before the " + (isReturn ? "Mist Return" : "Mist Escape")
                    + "; no item was checked, moved or lost, and the mist carries everything this"
                    + " time.");
                return MistGraveOutcome.Nothing;
            }
            // Nothing blocked means no grave, no message and no log.
            if (blocked.Count == 0) return MistGraveOutcome.Nothing;

            string reason = null;
            bool made = false;
            // The test switch forces the failure path: reason is set and made stays false, so
            // AfterAttempt sees a failed attempt exactly as if the grave could not be made.
            if (VgConfig24E.MistGraveTestFailure != null && VgConfig24E.MistGraveTestFailure.Value)
                reason = "[Mist] TestGraveFailure is on (testing only)";
            else if (!GraveAvailable(p))
                reason = "no grave possible here (no tombstone prefab with a container, no"
                         + " network scene, or no player profile)";
            else made = TryMakeGrave(p, blocked, out reason);

            // Only a Lost outcome removes items here; a Grave outcome has already moved them
            // inside TryMakeGrave.
            var outcome = MistGraveRules.AfterAttempt(blocked.Count, made, isReturn);
            if (outcome == MistGraveOutcome.Lost) LoseItems(p, blocked, isReturn, reason);
            Say(p, outcome);
            if (outcome == MistGraveOutcome.Grave)
                Plugin.Log.LogInfo("Mist grave: " + blocked.Count
                    + " portal-blocked item stack(s) left at " + p.transform.position + " ("
                    + (isReturn ? "Mist Return" : "Mist Escape") + ").");
            return outcome;
        }

        /// <summary>
        /// Returns "?" for a null player or when reading the name throws, so log lines can always
        /// be built.
        /// </summary>
        private static string SafeName(Player p)
        {
            try { return p != null ? p.GetPlayerName() : "?"; } catch { return "?"; }
        }

        /// <summary>
        /// Removes each blocked stack that is still in the inventory, records one MistLostItem per
        /// removed stack and writes them all in a single error line from LossLogLine; stacks that
        /// are gone or that throw are listed in a second error line and stay with the player.
        /// </summary>
        private static void LoseItems(Player p, List<ItemDrop.ItemData> blocked, bool isReturn,
                                      string reason)
        {
            var lost = new List<MistLostItem>();
            var leftBehind = new List<string>();
            Inventory inv = null;
            try { inv = p.GetInventory(); } catch { }
            foreach (var item in blocked)
            {
                // Falls back from the drop prefab name to the shared item name, then to "?", so
                // every log entry has a label.
                string prefab = "?";
                try
                {
                    prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name
                             : (item.m_shared != null ? item.m_shared.m_name : "?");
                    // Only items still in the list are removed; with no inventory every blocked
                    // item lands in leftBehind.
                    if (inv == null || !inv.m_inventory.Contains(item))
                    {
                        leftBehind.Add(prefab + " (not in the inventory any more)");
                        continue;
                    }
                    // Stop the bonuses first, whatever the engine does on removal.
                    bool equipped = item.m_equipped || p.IsItemEquiped(item);
                    if (equipped) p.UnequipItem(item, false);
                    // The entry is built before Remove, so it records the stack, quality and
                    // variant as they were when taken.
                    var entry = new MistLostItem
                    {
                        Prefab = prefab, Stack = item.m_stack,
                        Quality = item.m_quality, Variant = item.m_variant, Equipped = equipped,
                    };
                    // Removal goes straight to the raw list, which is why Changed is called once
                    // after the loop instead of per item.
                    inv.m_inventory.Remove(item);
                    lost.Add(entry);
                }
                catch (Exception ex) { leftBehind.Add(prefab + " (" + ex.Message + ")"); }
            }
            try { if (inv != null) inv.Changed(false, false); } catch { }
            // Position and id default to zero if reading them throws, so the loss line is still
            // written.
            Vector3 pos = Vector3.zero; long pid = 0;
            try { pos = p.transform.position; pid = p.GetPlayerID(); } catch { }
            Plugin.Log.LogError(MistGraveRules.LossLogLine(SafeName(p), pid, pos.x, pos.y, pos.z,
                isReturn, reason, lost));
            if (leftBehind.Count > 0)
                Plugin.Log.LogError("Mist grave: these blocked items could not be taken and stay"
                    + " with the vampire: " + string.Join(", ", leftBehind.ToArray()) + ".");
        }

        private static void Say(Player p, MistGraveOutcome outcome)
        {
            // An outcome with no message text shows nothing.
            string text = MistGraveRules.Message(outcome);
            if (text == null || p == null) return;
            try { p.Message(MessageHud.MessageType.TopLeft, text, 0, null, false); } catch { }
        }

        /// <summary>
        /// Steps run in a fixed order: spawn at the player's centre point, check the instance's
        /// components, require an empty grave, copy the inventory's grid size, unequip, move, set
        /// the owner, flag the ZDO, mark both inventories changed, save and verify. Any throw
        /// reaches the catch, which rolls back using the moved and wasEquipped lists as far as they
        /// got.
        /// </summary>
        private static bool TryMakeGrave(Player p, List<ItemDrop.ItemData> blocked,
                                         out string reason)
        {
            reason = null;
            Inventory inv = p.GetInventory();
            GameObject go = null;
            Container container = null;
            Inventory grave = null;
            // Declared outside the try so Rollback receives exactly the items moved and unequipped
            // before the failure; MoveTo fills moved.
            var moved = new List<ItemDrop.ItemData>();
            var wasEquipped = new List<ItemDrop.ItemData>();
            try
            {
                go = UnityEngine.Object.Instantiate<GameObject>(
                    p.m_tombstone, p.GetCenterPoint(), p.transform.rotation);
                container = go.GetComponent<Container>();
                TombStone tomb = go.GetComponent<TombStone>();
                ZNetView nview = go.GetComponent<ZNetView>();
                if (container == null || tomb == null || nview == null || !nview.IsValid()
                    || nview.GetZDO() == null)
                    throw new InvalidOperationException("tombstone prefab has no live container");
                grave = container.GetInventory();
                // A grave that already holds items would break the counts Verify compares, so it
                // is rejected before anything moves.
                if (grave == null || grave.NrOfItems() != 0)
                    throw new InvalidOperationException("tombstone inventory not empty or missing");
                grave.m_width = inv.m_width;
                grave.m_height = inv.m_height;
                foreach (var item in blocked)
                {
                    if (item.m_equipped || p.IsItemEquiped(item))
                    {
                        p.UnequipItem(item, false);
                        wasEquipped.Add(item);
                    }
                }
                MistGraveRules.MoveTo(inv.m_inventory, grave.m_inventory, blocked, moved);
                // With nothing moved the rollback has no items to return but still removes the
                // spawned grave.
                if (moved.Count == 0) throw new InvalidOperationException("nothing moved");
                var profile = global::Game.instance.GetPlayerProfile();
                tomb.Setup(profile.GetName(), profile.GetPlayerID());
                // No vanilla loot status effect on this grave.
                tomb.m_lootStatusEffect = null;
                // MistGraveNoBoostPatch reads this flag to skip GiveBoost for this grave.
                nview.GetZDO().Set("vg_mist_grave", true);
                inv.Changed(false, false);
                grave.Changed(false, false);
                // Save must precede Verify, which reads the item bytes back from the ZDO.
                container.Save();
                if (!Verify(nview, grave, moved))
                    throw new InvalidOperationException(
                        "saved grave data does not match the moved items");
                // Runs only after verification, so a grave that is rolled back gets no map pin and
                // triggers no save.
                AfterVerified(p, go.transform.position);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mist grave failed, rolling back: " + ex.Message);
                // This text reaches the loss log through Apply when AfterAttempt returns Lost.
                reason = "making the grave failed (" + ex.GetType().Name + ": " + ex.Message + ")";
                Rollback(p, inv, go, container, grave, moved, wasEquipped);
                return false;
            }
        }

        private static void AfterVerified(Player p, Vector3 pos)
        {
            // Two extra steps, each best effort and on its own: a missed map pin
            // or an unsaved character must not undo a grave that verified.
            try
            {
                if (Minimap.instance != null && EnvMan.instance != null && ZNet.instance != null)
                    Minimap.instance.AddPin(pos, Minimap.PinType.Death,
                        "$hud_mapday " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                            .ToString(), true, false, 0L, default(Splatform.PlatformUserID));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Mist grave: map pin not added ("
                                                         + ex.Message + ")."); }
            try
            {
                // Only the local player's profile is saved; any other player is left to the next
                // autosave.
                if (global::Game.instance != null && p != null && ReferenceEquals(p, Player.m_localPlayer))
                    global::Game.instance.SavePlayerProfile(false, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mist grave: the character could not be saved right away ("
                                      + ex.Message + "); the next autosave writes it.");
            }
        }

        // Read the bytes that will actually be written back, into a scratch
        // inventory: catches a serialization that came back empty or short even
        // when the first count checks out.
        private static bool Verify(ZNetView nview, Inventory grave, List<ItemDrop.ItemData> moved)
        {
            // Missing bytes fail at once. For moved stacks of 20 and 5, GraveVerified gets 2 items
            // and 25 expected, against what the scratch load holds, and the live grave must also
            // hold 2 items.
            byte[] raw = nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
            if (raw == null) return false;
            // The scratch inventory has the grave's grid size, so the load has the same room the
            // grave has.
            var scratch = new Inventory("vg_mist_grave_check", null, grave.m_width, grave.m_height);
            scratch.Load(new ZPackage(raw));
            int stacks = 0;
            foreach (var item in scratch.GetAllItems()) stacks += item.m_stack;
            int expected = 0;
            foreach (var item in moved) expected += item.m_stack;
            return MistGraveRules.GraveVerified(moved.Count, expected, scratch.NrOfItems(), stacks)
                   && grave.NrOfItems() == moved.Count;
        }

        /// <summary>
        /// Each step has its own try so one failure does not stop the rest: items go back first,
        /// then the inventory is refreshed, equipment is restored, and the grave is emptied and
        /// removed last.
        /// </summary>
        private static void Rollback(Player p, Inventory inv, GameObject go,
                                     Container container, Inventory grave,
                                     List<ItemDrop.ItemData> moved,
                                     List<ItemDrop.ItemData> wasEquipped)
        {
            try
            {
                MistGraveRules.MoveBack(inv.m_inventory,
                    grave != null ? grave.m_inventory : null, moved);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Mist grave rollback could not return an item: " + ex.Message);
            }
            try { inv.Changed(false, false); } catch { }
            foreach (var item in wasEquipped)
            {
                try
                {
                    // Only items that are back in the inventory and not yet equipped are equipped
                    // again.
                    if (inv.m_inventory.Contains(item) && !p.IsItemEquiped(item))
                        p.EquipItem(item, false);
                }
                catch { }
            }
            // Without a spawned grave there is nothing further to empty or remove.
            if (go == null) return;
            // Empty the grave before removing it, so nothing is left behind in it.
            try
            {
                if (grave != null)
                {
                    grave.m_inventory.Clear();
                    if (container != null) container.Save();
                }
            }
            catch { }
            try
            {
                ZNetView nview = go.GetComponent<ZNetView>();
                // A valid network view is destroyed through the network; otherwise only the local
                // object is destroyed.
                if (nview != null && nview.IsValid()) nview.Destroy(); else UnityEngine.Object.Destroy(go);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mist grave rollback: the empty grave could not be removed ("
                                      + ex.Message + "); it despawns by itself when empty.");
                try { UnityEngine.Object.Destroy(go); } catch { }
            }
        }
    }

    // A mist grave gives no tombstone boost.
    [HarmonyLib.HarmonyPatch(typeof(TombStone), "GiveBoost")]
    internal static class MistGraveNoBoostPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips GiveBoost. Only a valid view whose ZDO has
        /// vg_mist_grave set returns false; a missing view, an invalid view, an unset flag or any
        /// exception lets the boost run.
        /// </summary>
        private static bool Prefix(ZNetView ___m_nview)
        {
            try
            {
                return ___m_nview == null || !___m_nview.IsValid()
                       || !___m_nview.GetZDO().GetBool("vg_mist_grave", false);
            }
            catch { return true; }
        }
    }

    internal static class VgMistRefund24
    {
        /// <summary>
        /// A null reason is sent as an empty string, and anything longer than 200 characters is cut
        /// to its first 200; a failed send is only logged.
        /// </summary>
        internal static void Request(string reason)
        {
            // The client only asks; the server handles the refund request.
            try
            {
                string r = reason ?? "";
                if (r.Length > 200) r = r.Substring(0, 200);
                // This literal name is the one VgNet.Register binds to VgServer.OnMistGraveRefund
                // as a server handler.
                VgNet.ToServer("VG_MistGraveRefund", VgNet.Pkg(r));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Mist Escape refund request not sent: " + ex.Message);
            }
        }
    }
}
