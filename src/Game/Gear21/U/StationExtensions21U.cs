/*
 * Registers extension pieces for two custom stations once vanilla prefabs are available. Each
 * piece is cloned from a vanilla extension, its StationExtension is pointed at the custom station,
 * and its cost is read from config. The costs are resolved again against ObjectDB each time
 * RecipesApplied fires. RecipeText chooses the cost text: the configured text when it parses to at
 * least one requirement, otherwise the default. The two prefab sets feed MayBuild and IsOurs. The
 * Harmony patches use those to hide the other side's extensions in the build menu and to refuse
 * placing them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Gear;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game.Gear21.U
{
    // Each side's extensions are clones of a vanilla extension, attached to that side's station (§P-VAMP-21.3).
    // The clone's vanilla requirements are replaced by the configured cost.
    internal static class Extensions21U
    {
        private static bool _registered;

        internal static void Install()
        {
            // The id tables must match the sizes the logic expects; a mismatch is reported.
            if (Ids21U.BloodForgeExtPrefabs.Length != 6 || Ids21U.HunterBenchExtPrefabs.Length != 4)
                Plugin.Log.LogError("Gear: P-VAMP-21 extension tables do not match (ids vs logic); extensions may be incomplete.");
            // Register removes itself from this event on its first call.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            Gear21Hooks.RecipesApplied += ApplyCosts;
        }

        /// <summary>
        /// Both sets are passed in, so the answer depends on which set, if any, contains the
        /// prefab.
        /// </summary>
        internal static bool MayBuild(string prefab, bool isVampire)
        {
            return Gear21U.MayBuildExtension(prefab, isVampire, BloodForgeExts, HunterBenchExts);
        }

        internal static bool IsOurs(string prefab)
        {
            // A non-null side means the prefab appears in one of the two sets.
            return Gear21U.ExtensionSide(prefab, BloodForgeExts, HunterBenchExts) != null;
        }

        private static void Register()
        {
            // The unsubscribe comes first, so the handler runs at most once per subscription.
            // _registered also blocks a second pass if Install subscribed again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered) return;
            _registered = true;
            AddSet("VG_BloodForge", Ids21U.BloodForgeExtPrefabs, Ids21U.BloodForgeExtTokens, Ids21U.BloodForgeExtClones,
                BloodForgeExtBuildAt, VgConfig21U.BloodForgeExtRecipe, Gear21U.BloodForgeExtRecipeDefaults);
            AddSet("VG_HunterBench", Ids21U.HunterBenchExtPrefabs, Ids21U.HunterBenchExtTokens, Ids21U.HunterBenchExtClones,
                HunterBenchExtBuildAt, VgConfig21U.HunterBenchExtRecipe, Gear21U.HunterBenchExtRecipeDefaults);
            Plugin.Log.LogInfo("Gear: " + Registered.Count + " station extension(s) registered: " + string.Join(", ", Registered.ToArray()));
        }

        /// <summary>
        /// Parallel to Ids21U.BloodForgeExtPrefabs: index i gives the station that prefab i is
        /// built at. The six entries match the size checked in Install.
        /// </summary>
        private static readonly string[] BloodForgeExtBuildAt = { "piece_workbench", "piece_workbench", "piece_workbench", "piece_workbench", "piece_workbench", "piece_workbench" };
        /// <summary>
        /// Index i pairs with HunterBenchExtPrefabs[i]: the first two are built at the workbench
        /// and the last two at the forge.
        /// </summary>
        private static readonly string[] HunterBenchExtBuildAt = { "piece_workbench", "piece_workbench", "forge", "forge" };

        private static void AddSet(string stationPrefab, string[] prefabs, string[] tokens, string[] clones, string[] buildAt,
            ConfigEntry<string>[] recipes, string[] defaults)
        {
            // The station lookup yields null when the custom station piece is not registered; the
            // whole set is then skipped.
            var station = StationOf(PieceManager.Instance.GetPiece(stationPrefab)?.PiecePrefab);
            if (station == null)
            {
                Plugin.Log.LogError("Gear: " + stationPrefab + " is missing; its extensions are not registered.");
                return;
            }
            // All the arrays are read at the same index. An index out of range in any of them
            // throws inside the try, so only that one extension is skipped.
            for (int i = 0; i < prefabs.Length; i++)
            {
                try
                {
                    if (PrefabManager.Instance.GetPrefab(clones[i]) == null)
                    {
                        Plugin.Log.LogWarning("Gear: extension " + prefabs[i] + " skipped, clone source '" + clones[i] + "' missing.");
                        continue;
                    }
                    var cfg = new PieceConfig
                    {
                        Name = tokens[i],
                        Description = tokens[i] + "_desc",
                        PieceTable = "_HammerPieceTable",
                        Category = "Crafting",
                        CraftingStation = buildAt[i],
                        Requirements = VgItems.ParseRequirements(RecipeText(recipes, defaults, i))
                    };
                    var piece = new CustomPiece(prefabs[i], clones[i], cfg);
                    // Inactive children are included so that an extension component on a disabled
                    // child object is still found.
                    var ext = piece.PiecePrefab.GetComponentInChildren<StationExtension>(true);
                    // Thrown so that the catch below logs it, and the loop goes on with the next
                    // extension.
                    if (ext == null) throw new Exception(clones[i] + " has no StationExtension");
                    // Points the clone's extension at the custom station's component in place of
                    // the station it came with.
                    ext.m_craftingStation = station;
                    VgRegister.AddPiece(piece, new[] { clones[i] });
                    // Kept only for the summary log line in Register.
                    Registered.Add(prefabs[i] + " <- " + clones[i]);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Gear: extension " + prefabs[i] + " not registered: " + e.Message);
                }
            }
        }

        private static CraftingStation StationOf(GameObject prefab)
        {
            return prefab == null ? null : prefab.GetComponentInChildren<CraftingStation>(true);
        }

        private static string RecipeText(ConfigEntry<string>[] entries, string[] defaults, int i)
        {
            // A missing config array, an index past its end or a null entry all count as unset.
            string t = entries != null && i < entries.Length && entries[i] != null ? entries[i].Value : null;
            // For example, empty text or text with no parseable items falls back to defaults[i],
            // so defaults must have an entry at every index.
            return !string.IsNullOrWhiteSpace(t) && VgItems.ParseRequirements(t).Length > 0 ? t : defaults[i];
        }

        private static void ApplyCosts()
        {
            // Nothing is applied before ObjectDB exists, since items could not be resolved.
            if (ObjectDB.instance == null) return;
            ApplySet(Ids21U.BloodForgeExtPrefabs, VgConfig21U.BloodForgeExtRecipe, Gear21U.BloodForgeExtRecipeDefaults);
            ApplySet(Ids21U.HunterBenchExtPrefabs, VgConfig21U.HunterBenchExtRecipe, Gear21U.HunterBenchExtRecipeDefaults);
        }

        private static void ApplySet(string[] prefabs, ConfigEntry<string>[] entries, string[] defaults)
        {
            for (int i = 0; i < prefabs.Length; i++)
            {
                var req = Resolve(RecipeText(entries, defaults, i));
                // If no item resolves, the piece keeps whatever cost it had before.
                if (req.Length == 0) continue;
                // Sets the cost on both the registered piece and the prefab known to ZNetScene.
                // Either lookup can come up null and is then skipped.
                var own = PieceManager.Instance.GetPiece(prefabs[i])?.Piece;
                if (own != null) own.m_resources = req;
                var live = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabs[i]) : null;
                var placed = live != null ? live.GetComponent<Piece>() : null;
                if (placed != null) placed.m_resources = req;
            }
        }

        private static Piece.Requirement[] Resolve(string text)
        {
            var db = ObjectDB.instance;
            var outList = new List<Piece.Requirement>();
            foreach (var rc in VgItems.ParseRequirements(text))
            {
                // Item names are resolved against ObjectDB; a name with no ItemDrop component is
                // dropped from the cost.
                var go = db != null ? db.GetItemPrefab(rc.Item) : null;
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    // HashSet.Add returns false for a name already seen, so each missing item is
                    // logged once. The set is never cleared.
                    if (WarnedItems.Add(rc.Item))
                        Plugin.Log.LogWarning("Gear: extension cost item '" + rc.Item + "' not found; ignored (not reported again).");
                    continue;
                }
                // Each line has no per-level amount and is marked m_recover.
                outList.Add(new Piece.Requirement { m_resItem = drop, m_amount = rc.Amount, m_amountPerLevel = 0, m_recover = true });
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Comparison is ordinal, so prefab names must match case exactly.
        /// </summary>
        internal static readonly HashSet<string> BloodForgeExts = new HashSet<string>(Ids21U.BloodForgeExtPrefabs, StringComparer.Ordinal);
        internal static readonly HashSet<string> HunterBenchExts = new HashSet<string>(Ids21U.HunterBenchExtPrefabs, StringComparer.Ordinal);
        private static readonly List<string> Registered = new List<string>();
        private static readonly HashSet<string> WarnedItems = new HashSet<string>(StringComparer.Ordinal);
    }

    // Hides from the local player's build menu the extensions that player's side may not build.
    [HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
    internal static class ExtensionMenuPatch21U
    {
        /// <summary>
        /// Runs after other postfixes, so pieces they add are filtered as well.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(PieceTable __instance, Player player)
        {
            try
            {
                // Only the local player's menu is filtered.
                if (player == null || player != Player.m_localPlayer || __instance == null) return;
                bool vampire = VgState.IsVampire(player);
                // Both the flat set and every category list are filtered with the same test, so
                // the two views agree.
                __instance.m_availablePieces.RemoveWhere(p =>
                    p != null && !Extensions21U.MayBuild(Utils.GetPrefabName(p.gameObject), vampire));
                foreach (var cat in __instance.m_availablePiecesByCategory)
                    cat?.RemoveAll(p => p != null && !Extensions21U.MayBuild(Utils.GetPrefabName(p.gameObject), vampire));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gear: extension build menu filter failed: " + e.Message); }
        }
    }

    /// <summary>
    /// Refuses to let the local player place one of these extensions when that player's side may
    /// not build it, and shows a centred message.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class ExtensionPlacePatch21U
    {
        internal static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Returning true lets the original TryPlacePiece run unchanged.
            if (__instance != Player.m_localPlayer || piece == null) return true;
            string prefab = Utils.GetPrefabName(piece.gameObject);
            if (!Extensions21U.IsOurs(prefab)) return true;
            bool vampire = VgState.IsVampire(__instance);
            if (Extensions21U.MayBuild(prefab, vampire)) return true;
            // A vampire is shown the hunter refusal token and anyone else the blood refusal token.
            __instance.Message(MessageHud.MessageType.Center,
                vampire ? "$vg_msg_ext_hunterrefused" : "$vg_msg_ext_bloodrefused");
            // Setting the result to false and returning false skips the original, so the placement
            // fails.
            __result = false;
            return false;
        }
    }
}
