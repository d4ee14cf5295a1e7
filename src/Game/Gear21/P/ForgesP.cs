/*
 * Registers two build pieces cloned from the vanilla UpgradeStation, one per side, and keeps their
 * build costs in step with the configured recipe text. Install wires Register to run once when
 * vanilla prefabs exist, and ApplyCosts to rerun on item registration, prefab registration and
 * config changes. A forge's side is read from its station name token or its prefab name, and its
 * unsealed state is a bool on the forge's ZDO. The Harmony patches use these helpers to filter the
 * build menu, refuse placing or using the other side's forge, handle the Sealbreaker on any
 * upgrader station and extend the hover text.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear21.P
{
    /// <summary>
    /// Forge of Potential: two forges, one per side, cloned from the vanilla
    /// UpgradeStation. Registers them, applies their configured costs and
    /// keeps the per-forge unsealed flag.
    /// </summary>
    internal static class ForgesP
    {
        /// <summary>
        /// These prefab names are the keys for SideOfPrefab, the piece manager lookup and the
        /// ZNetScene lookup in Apply, so all of them must match.
        /// </summary>
        private const string BloodPrefab = "VG_BloodForgeOfPotential";
        private const string HunterPrefab = "VG_HunterForgeOfPotential";
        /// <summary>
        /// Written into the cloned station's m_name; SideOfStation compares against these tokens,
        /// so a station renamed elsewhere would read as ForgeOfPotentialSide.None.
        /// </summary>
        private const string PieceToken = "$vg_piece_bloodforgeofpotential";
        private const string HunterPieceToken = "$vg_piece_hunterforgeofpotential";
        /// <summary>
        /// The build prerequisite and the Sealbreaker below both resolve to this same item prefab.
        /// </summary>
        private const string GearSearchKeyPrefab = "DvergrKey";
        private const string SealbreakerPrefab = "DvergrKey";
        private const string SealbreakerToken = "$item_dvergrkey";
        /// <summary>
        /// ZDO key for the per-forge flag; the shown code only ever sets it to true.
        /// </summary>
        private const string UnsealedKey = "vg_forge_unsealed";

        /// <summary>
        /// Second guard next to the self-unsubscribe in Register, so the two clones are created at
        /// most once per process.
        /// </summary>
        private static bool _registered;

        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            // ApplyCosts is subscribed to three events; each run reparses the config text and
            // replaces m_resources, so repeated runs just rewrite the same costs.
            Jotunn.Managers.ItemManager.OnItemsRegistered += ApplyCosts;
            PrefabManager.OnPrefabsRegistered += ApplyCosts;
            VgConfig21P.Changed += ApplyCosts;
        }

        private static void Register()
        {
            // Unsubscribes itself first so a later firing of the event does nothing, even before
            // _registered is checked.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered) return;
            _registered = true;
            List<string> made = new List<string>();
            if (Add(BloodPrefab, PieceToken, VgConfig21P.BloodForgeOfPotentialRecipe.Value))
                made.Add(BloodPrefab);
            if (Add(HunterPrefab, HunterPieceToken, VgConfig21P.HunterForgeOfPotentialRecipe.Value))
                made.Add(HunterPrefab);
            // Reports how many of the two clones succeeded, e.g. "1/2" with a single name when one
            // Add failed.
            Plugin.Log.LogInfo("Gear: Forges of Potential registered (" + made.Count + "/2, clones of UpgradeStation): " + string.Join(", ", made.ToArray()));
        }

        /// <summary>
        /// Clone of the vanilla station: keeps its CraftingStation/Piece wiring
        /// (upgrader flag). Name, costs and the place effect are set here.
        /// </summary>
        private static bool Add(string prefab, string token, string recipe)
        {
            try
            {
                // Checked before cloning so the log names the missing source prefab rather than a
                // vaguer clone failure.
                if (PrefabManager.Instance.GetPrefab("UpgradeStation") == null)
                    throw new Exception("source prefab UpgradeStation not found");
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(prefab, "UpgradeStation");
                if (go == null) throw new Exception("could not clone UpgradeStation");
                // The true argument also searches inactive children, since the station component
                // may sit on a disabled child.
                CraftingStation station = go.GetComponentInChildren<CraftingStation>(true);
                if (station == null) throw new Exception("UpgradeStation has no CraftingStation");
                station.m_name = token;
                // m_upgrader is what IsUnsealed, the Sealbreaker patch and the hover patch test,
                // so the clones must keep it set.
                station.m_upgrader = true; // vanilla truth: item-drop upgrades work here
                // Adds a Piece when the clone lacks one, so the place effect and CustomPiece
                // always have a component to work on.
                Piece piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
                // Borrow the vanilla forge's place effect.
                GameObject forge = PrefabManager.Instance.GetPrefab("forge");
                Piece forgePiece = forge != null ? forge.GetComponent<Piece>() : null;
                // Only copied when the vanilla forge has an effect; otherwise the clone keeps the
                // effect it inherited.
                if (forgePiece != null && forgePiece.m_placeEffect != null)
                    piece.m_placeEffect = forgePiece.m_placeEffect;
                PieceConfig cfg = new PieceConfig
                {
                    Name = token,
                    Description = token + "_desc",
                    PieceTable = "_HammerPieceTable",
                    Category = "Crafting",
                    Icon = IconFor(forgePiece),
                    Requirements = ToConfigs(recipe)
                };
                // Registered with the vanilla forge and the search key as prerequisites.
                CustomPiece custom = new CustomPiece(go, false, cfg);
                // Both "forge" and the search key item are passed as prerequisites for this piece.
                VgRegister.AddPiece(custom, new string[] { "forge", GearSearchKeyPrefab });
                return true;
            }
            catch (Exception e)
            {
                // Returning false lets Register continue with the other forge, so one bad recipe
                // or clone does not block both.
                Plugin.Log.LogError("Gear: could not create " + prefab + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Piece icon: the vanilla forge's icon; the search key's icon otherwise.</summary>
        private static Sprite IconFor(Piece lookPiece)
        {
            // Prefers the vanilla forge icon; only when that is missing does it fall back to the
            // search key item's icon, and null if neither exists.
            if (lookPiece != null && lookPiece.m_icon != null) return lookPiece.m_icon;
            GameObject drop = PrefabManager.Instance.GetPrefab(GearSearchKeyPrefab);
            ItemDrop key = drop != null ? drop.GetComponent<ItemDrop>() : null;
            return key != null ? key.m_itemData.GetIcon() : null;
        }

        /// <summary>Recipe text to Jotunn requirement configs.</summary>
        private static RequirementConfig[] ToConfigs(string text)
        {
            List<RequirementConfig> list = new List<RequirementConfig>();
            // A null skip list means unparsable parts are not reported here; Apply reports them
            // later through its own list. Each part becomes a config with no per-level amount and
            // recovery on.
            foreach (RecipePart p in Gear21PRules.ParseRecipe(text, null))
                list.Add(new RequirementConfig(p.Item, p.Amount, 0, true));
            return list.ToArray();
        }

        // --- runtime cost application ------------------------------------

        internal static void ApplyCosts()
        {
            try
            {
                // Both forges are updated in one try, so an exception on the first skips the
                // second until the next event.
                Apply(BloodPrefab, VgConfig21P.BloodForgeOfPotentialRecipe.Value);
                Apply(HunterPrefab, VgConfig21P.HunterForgeOfPotentialRecipe.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: could not apply the Forge of Potential costs: " + e.Message);
            }
        }

        private static void Apply(string prefab, string text)
        {
            ObjectDB db = ObjectDB.instance;
            // Before a world's ObjectDB exists the early events do nothing; a later event fills
            // the costs in.
            if (db == null) return;
            List<Piece.Requirement> built = new List<Piece.Requirement>();
            List<string> skipped = new List<string>();
            foreach (RecipePart p in Gear21PRules.ParseRecipe(text, skipped))
            {
                GameObject go = db.GetItemPrefab(p.Item);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // HashSet.Add returns false for a name already seen, so each missing item is
                    // logged once per process.
                    if (WarnedItems.Add(p.Item))
                        Plugin.Log.LogWarning("Gear: Forge of Potential recipe item '" + p.Item + "' not found; ignored (not reported again).");
                    continue;
                }
                built.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = p.Amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }
            // Keys are prefixed with the prefab so the same skipped text is still reported once
            // for each forge.
            foreach (string s in skipped)
                if (WarnedItems.Add(prefab + "|" + s))
                    Plugin.Log.LogWarning("Gear: " + prefab + " recipe: " + s);
            // An empty result leaves the existing costs in place instead of making the piece free.
            if (built.Count == 0) return;
            Piece.Requirement[] reqs = built.ToArray();
            // Both the piece manager's piece and the live ZNetScene prefab get the same array
            // instance, so either source shows the new cost.
            Piece fromManager = PieceManager.Instance.GetPiece(prefab)?.Piece;
            if (fromManager != null) fromManager.m_resources = reqs;
            GameObject live = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece fromScene = live != null ? live.GetComponent<Piece>() : null;
            if (fromScene != null) fromScene.m_resources = reqs;
        }

        // --- forge side and unsealed state -------------------------------

        internal static ForgeOfPotentialSide SideOfStation(CraftingStation s)
        {
            if (s == null) return ForgeOfPotentialSide.None;
            // Compares the station's display token, so a station with either token counts as that
            // side wherever it was built.
            return Gear21PRules.SideOf(s.m_name, PieceToken, HunterPieceToken);
        }

        internal static ForgeOfPotentialSide SideOfPrefab(string prefab)
        {
            return Gear21PRules.SideOf(prefab, BloodPrefab, HunterPrefab);
        }

        /// <summary>The forge's own valid ZNetView, or null.</summary>
        private static ZNetView ViewOf(CraftingStation s)
        {
            if (s == null) return null;
            // Searches up the hierarchy because the station may be on a child of the object that
            // carries the network view.
            ZNetView v = s.GetComponentInParent<ZNetView>();
            return v != null && v.IsValid() ? v : null;
        }

        internal static bool IsUnsealed(CraftingStation s)
        {
            try
            {
                if (s == null || !s.m_upgrader) return false;
                ZDO zdo = ViewOf(s)?.GetZDO();
                // ReadUnsealed receives both whether a ZDO exists and the stored flag (false when
                // absent), so a missing ZDO is decided by the rules rather than here.
                return Gear21PRules.ReadUnsealed(zdo != null, zdo != null && zdo.GetBool(UnsealedKey, false));
            }
            catch { return false; }
        }

        /// <summary>
        /// False when there is no valid view; the Sealbreaker patch then keeps the item and logs.
        /// </summary>
        internal static bool WriteUnsealed(CraftingStation s)
        {
            ZNetView view = ViewOf(s);
            if (view == null) return false;
            view.ClaimOwnership(); // a ZDO write needs ownership on a dedicated server
            view.GetZDO().Set(UnsealedKey, true);
            return true;
        }

        /// <summary>The Sealbreaker, by its drop prefab name or its shared item name.</summary>
        internal static bool IsSealbreaker(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // Either the drop prefab name or the shared item name may match, so items whose drop
            // prefab is unset can still qualify.
            return Gear21PRules.IsSealbreaker(prefab, item.m_shared?.m_name, SealbreakerPrefab, SealbreakerToken);
        }

        private static readonly HashSet<string> WarnedItems = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Hides the forges the local player may not see from the build menu.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class ForgeP21MenuPatch
    {
        /// <summary>
        /// Runs after other postfixes so pieces they add to the lists are filtered as well.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PieceTable __instance, Player player)
        {
            try
            {
                if (player == null || player != Player.m_localPlayer || __instance == null) return;
                bool vampire = VgState.IsVampire(player);
                // Pieces are removed from both the set and every category list, since each is read
                // separately.
                __instance.m_availablePieces.RemoveWhere(delegate (Piece p)
                {
                    return Hide(p, vampire);
                });
                foreach (List<Piece> category in __instance.m_availablePiecesByCategory)
                {
                    if (category != null) category.RemoveAll(delegate (Piece p) { return Hide(p, vampire); });
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: Forge of Potential menu filter failed: " + e.Message);
            }
        }

        private static bool Hide(Piece p, bool vampire)
        {
            // Pieces that are not one of the two forges map to None; HideFromMenu decides from the
            // side and the player's state.
            return p != null && Gear21PRules.HideFromMenu(ForgesP.SideOfPrefab(Utils.GetPrefabName(p.gameObject)), vampire);
        }
    }

    /// <summary>Refuses placing the other side's forge.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class ForgeP21PlacePatch
    {
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Placements by other players pass through untouched.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            ForgeOfPotentialSide side = ForgesP.SideOfPrefab(Utils.GetPrefabName(piece.gameObject));
            // Any piece that is not a forge, or a forge this player may build, continues into
            // vanilla placement.
            if (side == ForgeOfPotentialSide.None || Gear21PRules.MayBuild(side, VgState.IsVampire(__instance)))
                return true;
            __instance.Message(MessageHud.MessageType.Center, Gear21PRules.BuildRefusal(side));
            // Reports failure and skips the vanilla body, so no piece is placed.
            __result = false;
            return false;
        }
    }

    /// <summary>Refuses using the other side's forge.</summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    internal static class ForgeP21UsePatch
    {
        private static bool Prefix(CraftingStation __instance, Humanoid __0, bool __1, ref bool __result)
        {
            // When the second bool argument is true the vanilla method runs without this check.
            if (__instance == null || __1) return true;
            ForgeOfPotentialSide side = ForgesP.SideOfStation(__instance);
            if (side == ForgeOfPotentialSide.None) return true;
            Player player = __0 as Player;
            // Non-player users and remote players are not refused here.
            if (player == null || player != Player.m_localPlayer || Gear21PRules.MayUse(side, VgState.IsVampire(player)))
                return true;
            player.Message(MessageHud.MessageType.Center, Gear21PRules.UseRefusal(side));
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Using the Sealbreaker on an upgrade station: distance-gated; the seal
    /// decision may write the permanent unsealed flag, consume the item and
    /// show a message.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.UseItem))]
    internal static class ForgeP21SealPatch
    {
        private static void Postfix(CraftingStation __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            try
            {
                // A true result means vanilla already consumed the use, so only declined uses are
                // considered.
                if (__result || __instance == null || __1 == null) return;
                Player user = __0 as Player;
                if (user == null || user != Player.m_localPlayer) return;
                if (!__instance.m_upgrader || !ForgesP.IsSealbreaker(__1)) return;

                if (!__instance.InUseDistance(user))
                {
                    user.Message(MessageHud.MessageType.Center, "$piece_toofar");
                    // Too far counts as handled, so vanilla shows no other message and nothing
                    // changes.
                    __result = true;
                    return;
                }

                // The rules receive the upgrader flag, a fixed true for the item being the
                // Sealbreaker, the current seal state, the side and the player state.
                SealDecision d = Gear21PRules.DecideSeal(
                    __instance.m_upgrader, true, ForgesP.IsUnsealed(__instance),
                    ForgesP.SideOfStation(__instance), VgState.IsVampire(user));
                // An unhandled decision leaves __result false, keeping the vanilla response.
                if (!d.Handled) return;

                // The flag is written before the item is removed, so a failed write never costs
                // the player a Sealbreaker.
                if (d.WriteUnsealed && !ForgesP.WriteUnsealed(__instance))
                {
                    Plugin.Log.LogWarning("Gear: could not unseal the Forge of Potential (no valid ZNetView); the Sealbreaker was kept.");
                    __result = true;
                    return;
                }
                // Consume is the count to remove; a failed removal is logged but the unseal
                // already stands.
                if (d.Consume > 0 && !user.GetInventory().RemoveItem(__1, d.Consume))
                    Plugin.Log.LogWarning("Gear: the forge was unsealed but the Sealbreaker could not be removed from the inventory.");
                if (!string.IsNullOrEmpty(d.Message)) user.Message(MessageHud.MessageType.Center, d.Message);
                __result = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: Sealbreaker use failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Appends the seal state line to an upgrade station's hover text when in use distance.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    internal static class ForgeP21HoverPatch
    {
        private static void Postfix(CraftingStation __instance, ref string __result)
        {
            try
            {
                // Applies to every upgrader station, vanilla stations included, not only the two
                // clones.
                if (__instance == null || !__instance.m_upgrader) return;
                Player p = Player.m_localPlayer;
                if (p == null || !__instance.InUseDistance(p)) return;
                string line = Gear21PRules.HoverLine(true, ForgesP.IsUnsealed(__instance));
                // Only appended when the rules return a line, with a newline separating it from
                // the vanilla text.
                if (!string.IsNullOrEmpty(line)) __result += "\n" + VgText.Resolve(line);
            }
            catch { }
        }
    }
}
