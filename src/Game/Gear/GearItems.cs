/*
 * Registers one cloned item per catalog entry once the vanilla prefabs are available, plus two
 * cloned crafting pieces: a hunter bench made from the workbench and a blood forge made from the
 * forge. Each item starts with a disabled placeholder recipe. ApplyRecipes runs again whenever
 * items, prefabs or the config change. It rewrites the live ObjectDB recipes, choosing a station
 * per side, resolving ingredients from config text and switching off any other recipe for a gear
 * item, then rewrites the build costs of both pieces. Static dictionaries and last-logged strings
 * are shared across calls. AltarNear and its one-slot cache answer whether a configured altar
 * piece stands near a forge.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear
{
    /// <summary>
    /// Materialises the gear pieces listed in <see cref="GearCatalog"/>.
    /// </summary>
    internal static class GearItems
    {
        /// <summary>
        /// Maps an item's name token to its definition, filled only for items whose registration
        /// got past AddItem; keys compare ordinally.
        /// </summary>
        internal static readonly Dictionary<string, GearDef> ByToken =
            new Dictionary<string, GearDef>(StringComparer.Ordinal);

        /// <summary>
        /// Clone prefab name to the prefab it was cloned from. It holds items and, after
        /// AddBench/AddForge succeed, the two crafting pieces, so the registration log's first
        /// count includes those pieces.
        /// </summary>
        internal static readonly Dictionary<string, string> ClonedFrom =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Item names already warned about by Resolve, so a missing name is logged once even though
        /// ApplyRecipes runs many times.
        /// </summary>
        private static readonly HashSet<string> WarnedItems =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Guards Register against a second run even if the event fires again before the
        /// unsubscribe takes effect.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Last station state logged by ReportStations; logging is skipped while the state string
        /// stays the same.
        /// </summary>
        private static string _lastStationState;

        /// <summary>
        /// Last recipe summary logged, compared so repeated ApplyRecipes calls stay quiet unless
        /// the outcome changes.
        /// </summary>
        private static string _lastRecipeSummary;

        // Blood-altar lookup cache (per forge instance, ~1 s).
        private const float AltarCacheSeconds = 1.0f;
        /// <summary>
        /// One-slot cache: only the most recently queried forge is remembered, and querying another
        /// forge replaces it.
        /// </summary>
        private static int _altarCacheId;
        private static float _altarCacheUntil;
        private static bool _altarCacheValue;
        /// <summary>
        /// Reused buffers shared by every AltarNear call, so scans do not allocate new lists.
        /// </summary>
        private static readonly List<Piece> AltarScan = new List<Piece>();
        private static readonly List<float> AltarDistances = new List<float>();

        /// <summary>Names of the vanilla crafting stations, from the logic list.</summary>
        private static List<string> VanillaStationNames()
        {
            // Prefabs that cannot be found, or whose station has an empty name, are skipped, so
            // the result can be shorter than the rules list.
            var names = new List<string>();
            foreach (string prefab in GearRules.VanillaStationPrefabs)
            {
                CraftingStation station = StationOf(FindPrefab(prefab));
                if (station != null && !string.IsNullOrEmpty(station.m_name))
                {
                    names.Add(station.m_name);
                }
            }
            return names;
        }

        internal static string RecipeName(GearDef d)
        {
            // ApplyRecipes matches this exact name to tell this module's recipe from any other
            // recipe producing the same item, e.g. prefab "X" gives "VG_GearRecipe_X".
            return "VG_GearRecipe_" + d.Prefab;
        }

        internal static void Install()
        {
            // Register runs once. ApplyRecipes is hooked to three events so recipes are rewritten
            // after registration, after prefab registration and after every config change.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += ApplyRecipes;
            PrefabManager.OnPrefabsRegistered += ApplyRecipes;
            VgConfig19.Changed += ApplyRecipes;
        }

        internal static GearDef Of(ItemDrop.ItemData item)
        {
            return GearClient.DefOf(item);
        }

        private static void Register()
        {
            // Unsubscribes first so the registration work runs at most once per session.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered)
            {
                return;
            }
            _registered = true;

            List<string> skipped = new List<string>();
            foreach (GearDef d in GearCatalog.All)
            {
                // Each entry gets its own try, so one failing item is only added to the skipped
                // list and the rest still register.
                try
                {
                    string config = SourceText(d);
                    // The predicate lets the rules pick only a candidate that exists in the prefab
                    // registry; null means none of the configured names exists.
                    string source = GearRules.PickSource(
                        config,
                        delegate (string name)
                        {
                            return PrefabManager.Instance.GetPrefab(name) != null;
                        });
                    if (source == null)
                    {
                        skipped.Add(d.Prefab + " (no '" + config + "')");
                        continue;
                    }

                    ItemConfig cfg = new ItemConfig();
                    cfg.Name = d.NameToken;
                    cfg.Description = d.DescToken;

                    CustomItem item = new CustomItem(d.Prefab, source, cfg);
                    // Caps the clone at quality 4, whatever the source item allowed.
                    item.ItemDrop.m_itemData.m_shared.m_maxQuality = 4;

                    VgRegister.AddItem(item, new string[] { source });
                    ClonedFrom[d.Prefab] = source;
                    ByToken[d.NameToken] = d;
                    // Adds a disabled placeholder; the real ingredients and station come later
                    // from ApplyRecipes.
                    AddRecipe(d, item.ItemDrop);
                }
                catch (Exception e)
                {
                    skipped.Add(d.Prefab + " (" + e.Message + ")");
                }
            }
            if (skipped.Count > 0)
            {
                Plugin.Log.LogWarning("Gear: " + skipped.Count.ToString() +
                    " piece(s) skipped, clone source missing: " + string.Join(", ", skipped.ToArray()));
            }

            // Bench and forge are in separate trys so a failure creating one still lets the other
            // be created.
            try
            {
                AddBench();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gear: could not create VG_HunterBench: " + e.Message);
            }
            try
            {
                AddForge();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gear: could not create VG_BloodForge: " + e.Message);
            }

            Plugin.Log.LogInfo("Gear: " + ClonedFrom.Count.ToString() + "/" +
                GearCatalog.All.Count.ToString() + " items registered: " +
                string.Join(", ", ClonedFrom.Select(delegate (KeyValuePair<string, string> kv)
                {
                    return kv.Key + " <- " + kv.Value;
                }).ToArray()));
        }

        private static string SourceText(GearDef d)
        {
            if (d.IsArmor)
            {
                // Armour text comes from a config helper; weapons index per-side config arrays by
                // WeaponIndex.
                return VgConfig19.ArmorSourceText(d);
            }
            return d.Side == GearSide.Vampire
                ? VgConfig19.VampireWeaponSource[d.WeaponIndex].Value
                : VgConfig19.HunterWeaponSource[d.WeaponIndex].Value;
        }

        private static string RecipeText(GearDef d)
        {
            if (d.IsArmor)
            {
                return VgConfig19.ArmorRecipeText(d);
            }
            return d.Side == GearSide.Vampire
                ? VgConfig19.VampireWeaponRecipe[d.WeaponIndex].Value
                : VgConfig19.HunterWeaponRecipe[d.WeaponIndex].Value;
        }

        private static void AddRecipe(GearDef d, ItemDrop drop)
        {
            // Disabled, stationless and with no ingredients, so the item cannot be crafted until
            // ApplyRecipes fills it in.
            Recipe vanilla = ScriptableObject.CreateInstance<Recipe>();
            vanilla.name = RecipeName(d);
            vanilla.m_item = drop;
            vanilla.m_amount = 1;
            vanilla.m_enabled = false;
            vanilla.m_craftingStation = null;
            vanilla.m_minStationLevel = 1;
            vanilla.m_resources = new Piece.Requirement[0];

            CustomRecipe custom = new CustomRecipe(vanilla, false, false);
            ItemManager.Instance.AddRecipe(custom);
        }

        private static void AddBench()
        {
            // Checked up front so the failure carries a readable message, which Register catches
            // and logs.
            if (PrefabManager.Instance.GetPrefab("piece_workbench") == null)
            {
                throw new Exception("source prefab piece_workbench not found");
            }

            PieceConfig cfg = new PieceConfig();
            cfg.Name = "$vg_piece_hunterbench";
            cfg.Description = "$vg_piece_hunterbench_desc";
            cfg.PieceTable = "_HammerPieceTable";
            cfg.Category = "Crafting";
            cfg.CraftingStation = "piece_workbench";
            // The config text is parsed here for the initial cost; ApplyBenchCost later replaces
            // it with item-resolved requirements.
            cfg.Requirements = VgItems.ParseRequirements(VgConfig19.HunterBenchRecipe.Value);

            CustomPiece bench = new CustomPiece("VG_HunterBench", "piece_workbench", cfg);
            CraftingStation station = bench.PiecePrefab.GetComponent<CraftingStation>();
            if (station == null)
            {
                throw new Exception("piece_workbench has no CraftingStation");
            }
            // A distinct station name separates the bench from the workbench it clones;
            // HunterBenchUsePatch matches on this token.
            station.m_name = "$vg_piece_hunterbench";

            VgRegister.AddPiece(bench, new string[] { "piece_workbench" });
            ClonedFrom["VG_HunterBench"] = "piece_workbench";
        }

        private static void AddForge()
        {
            if (PrefabManager.Instance.GetPrefab("forge") == null)
            {
                throw new Exception("source prefab forge not found");
            }

            PieceConfig cfg = new PieceConfig();
            cfg.Name = "$vg_piece_bloodforge";
            cfg.Description = "$vg_piece_bloodforge_desc";
            cfg.PieceTable = "_HammerPieceTable";
            cfg.Category = "Crafting";
            // The forge itself is built at the workbench, not at a forge.
            cfg.CraftingStation = "piece_workbench";
            cfg.Requirements = VgItems.ParseRequirements(VgConfig19.BloodForgeRecipe.Value);

            CustomPiece forge = new CustomPiece("VG_BloodForge", "forge", cfg);
            CraftingStation station = forge.PiecePrefab.GetComponent<CraftingStation>();
            if (station == null)
            {
                throw new Exception("forge has no CraftingStation");
            }
            // HaveRequirements and Interact patches match on this token to apply the altar rule.
            station.m_name = "$vg_piece_bloodforge";

            VgRegister.AddPiece(forge, new string[] { "forge" });
            ClonedFrom["VG_BloodForge"] = "forge";
        }

        /// <summary>
        /// A prefab from Jötunn's registry or the loaded scene, or null.
        /// </summary>
        private static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject p = null;
            // Registry lookup failures are swallowed so the scene lookup below can still be tried.
            try
            {
                p = PrefabManager.Instance.GetPrefab(name);
            }
            catch
            {
            }
            if (p == null && ZNetScene.instance != null)
            {
                p = ZNetScene.instance.GetPrefab(name);
            }
            return p;
        }

        private static CraftingStation StationOf(GameObject go)
        {
            // Searches inactive children too, since a prefab's station component may be on a
            // disabled child.
            return go == null ? null : go.GetComponentInChildren<CraftingStation>(true);
        }

        /// <summary>
        /// Applies the <c>[Gear]</c> config onto the live <c>Recipe</c> objects
        /// held by <c>ObjectDB.m_recipes</c>.
        /// </summary>
        internal static void ApplyRecipes()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                // Returns quietly before ObjectDB exists; a later event call will apply the
                // recipes.
                if (db == null || db.m_recipes == null)
                {
                    return;
                }

                // The blood forge gates vampire gear.
                string forgeName = GearRules.StationPrefab(GearSide.Vampire);
                // Prefers the piece registered by Jötunn and falls back to looking up the rules'
                // forge prefab name.
                GameObject forgePrefab = PieceManager.Instance.GetPiece("VG_BloodForge")?.PiecePrefab ?? FindPrefab(forgeName);
                CraftingStation forge = StationOf(forgePrefab);
                // Vampire recipes need both the forge prefab and its station, and the rules must
                // also accept the forge station's name against the vanilla station names.
                bool vampireOn = GearRules.RecipeEnabled(forgePrefab != null, forge != null)
                    && GearRules.VampireStationUsable(
                        forgePrefab != null,
                        forge != null ? forge.m_name : null,
                        VanillaStationNames());

                // The hunter's bench gates hunter gear.
                CraftingStation bench = StationOf(
                    PieceManager.Instance.GetPiece("VG_HunterBench")?.PiecePrefab) ?? StationOf(FindPrefab("VG_HunterBench"));
                // The hunter side only depends on the bench station being found.
                bool hunterOn = GearRules.RecipeEnabled(bench != null, bench != null);

                ReportStations(forgeName, forgePrefab != null, forge, vampireOn, hunterOn);

                int on = 0;
                foreach (Recipe r in db.m_recipes)
                {
                    if (r == null || r.m_item == null)
                    {
                        continue;
                    }
                    // Recipes whose item is not in the gear catalog are left untouched.
                    GearDef d = GearCatalog.Find(r.m_item.name);
                    if (d == null)
                    {
                        continue;
                    }
                    // Another recipe for the same gear item is switched off.
                    if (r.name != RecipeName(d))
                    {
                        r.m_enabled = false;
                        continue;
                    }

                    // A side that is off gets a null station, which also disables its recipes
                    // below.
                    CraftingStation station = d.Side == GearSide.Vampire
                        ? (vampireOn ? forge : null)
                        : (hunterOn ? bench : null);
                    var recipe = ZaltaVel.Game.Gear21.U.Upgrades21U.WithPerLevel(d, Resolve(RecipeText(d)));

                    r.m_resources = recipe;
                    // Resources, station and level are rewritten on every call, so config edits
                    // take effect without restarting.
                    r.m_craftingStation = station;
                    r.m_minStationLevel = 1;
                    // No ingredient, no recipe.
                    r.m_enabled = station != null && recipe.Length != 0;
                    if (r.m_enabled)
                    {
                        on++;
                    }
                }

                // The summary is logged only when it differs from the last one.
                string summary = "Gear: " + on.ToString() + " gear recipe(s) on" +
                    " (vampire gear " + (vampireOn ? "at the Blood forge" : "OFF") +
                    ", hunter gear " + (hunterOn ? "at the Hunter's bench" : "OFF") + ").";
                if (summary != _lastRecipeSummary)
                {
                    _lastRecipeSummary = summary;
                    Plugin.Log.LogInfo(summary);
                }

                // The build costs of the two crafting pieces, from the config rows.
                ApplyBenchCost();
                ApplyForgeCost();
                // Raised only after recipes and both build costs are in place.
                ZaltaVel.Game.Gear21.Gear21Hooks.RaiseRecipesApplied();
            }
            catch (Exception e)
            {
                // Any failure stops the pass; recipes already rewritten earlier in the loop keep
                // their new values.
                Plugin.Log.LogWarning("Gear: could not apply [Gear] recipes: " + e.Message);
            }
        }

        private static void ReportStations(
            string altarName, bool altarFound, CraftingStation altar,
            bool vampireOn, bool hunterOn)
        {
            // Logged only when the station state changes.
            string state = altarName + "|" + altarFound.ToString() + "|"
                + (altar != null ? altar.m_name : "") + "|" + hunterOn.ToString();
            if (state == _lastStationState)
            {
                return;
            }
            _lastStationState = state;

            if (!vampireOn)
            {
                Plugin.Log.LogWarning("Gear: the Blood forge is missing: vampire gear recipes are off.");
            }
            else
            {
                // Reports the altar prefab and radius the forge will require.
                Plugin.Log.LogInfo("Gear: vampire gear recipes use the Blood forge (" +
                    altar.m_name + "), vampires only, with a blood altar ('" +
                    VgConfig19.BloodAltarPrefab.Value + "') within " +
                    VgConfig19.BloodForgeAltarRadius.Value.ToString() + " m.");
            }
            if (!hunterOn)
            {
                Plugin.Log.LogWarning("Gear: the Hunter's bench is missing: hunter gear recipes are off.");
            }
        }

        private static Piece.Requirement[] Resolve(string text)
        {
            ObjectDB db = ObjectDB.instance;
            var list = new List<Piece.Requirement>();
            // Parses the config text and resolves each name to an ItemDrop in ObjectDB; unknown
            // names are dropped, and empty text yields an empty array.
            foreach (RequirementConfig cfg in VgItems.ParseRequirements(text))
            {
                GameObject prefab = db != null ? db.GetItemPrefab(cfg.Item) : null;
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    if (WarnedItems.Add(cfg.Item))
                    {
                        Plugin.Log.LogWarning("Gear: recipe item '" + cfg.Item +
                            "' not found; ignored (not reported again).");
                    }
                    continue;
                }
                // Amount per level is fixed at 0 here, and the resources are recoverable.
                list.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = cfg.Amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }
            return list.ToArray();
        }

        private static void ApplyForgeCost()
        {
            Piece.Requirement[] resolved = Resolve(VgConfig19.BloodForgeRecipe.Value);
            // An empty result leaves the existing cost unchanged, so a config naming no known
            // items never makes the forge free.
            if (resolved.Length == 0)
            {
                return;
            }
            Piece forge = PieceManager.Instance.GetPiece("VG_BloodForge")?.Piece;
            if (forge != null)
            {
                forge.m_resources = resolved;
            }
            // Also patches the scene prefab, which is the copy newly placed pieces come from.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("VG_BloodForge")
                : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_resources = resolved;
            }
        }

        /// <summary>Is a blood altar within range of a forge?</summary>
        internal static bool AltarNear(Vector3 pos)
        {
            try
            {
                float radius = VgConfig19.BloodForgeAltarRadius.Value;
                AltarScan.Clear();
                // Collects every piece within the radius, then keeps the distances of those the
                // rules accept as the configured altar.
                Piece.GetAllPiecesInRadius(pos, radius, AltarScan);
                string prefab = VgConfig19.BloodAltarPrefab.Value;
                AltarDistances.Clear();
                foreach (Piece p in AltarScan)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    // Compares the prefab name without the instance clone suffix.
                    if (GearRules.IsBloodAltar(Utils.GetPrefabName(p.gameObject), prefab))
                    {
                        AltarDistances.Add(Vector3.Distance(pos, p.transform.position));
                    }
                }
                return GearRules.AltarInRange(AltarDistances, radius);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gear: blood altar check failed: " + e.Message);
                // A failing scan counts as no altar.
                return false;
            }
            finally
            {
                // Clears the buffer even on failure so it does not keep piece references between
                // calls.
                AltarScan.Clear();
            }
        }

        /// <summary>
        /// Altar check for a blood forge, cached (~1 s) per forge instance.
        /// </summary>
        internal static bool AltarNearCached(CraftingStation forge)
        {
            if (forge == null)
            {
                return false;
            }
            int id = forge.GetInstanceID();
            float now = Time.time;
            // Hit only when the same forge is asked again before expiry, e.g. forge A checked at
            // t=10.0 stays cached until 11.0; a query at 10.5 returns the cached value, while
            // forge B at 10.6 rescans and evicts A.
            if (id == _altarCacheId && now < _altarCacheUntil)
            {
                return _altarCacheValue;
            }
            _altarCacheId = id;
            _altarCacheUntil = now + AltarCacheSeconds;
            _altarCacheValue = AltarNear(forge.transform.position);
            return _altarCacheValue;
        }

        internal static void ForgetAltarCache()
        {
            // A zero expiry makes the next AltarNearCached call rescan for any forge.
            _altarCacheUntil = 0f;
        }

        private static void ApplyBenchCost()
        {
            Piece.Requirement[] resolved = Resolve(VgConfig19.HunterBenchRecipe.Value);
            // Same rule as the forge: an empty resolution leaves the bench cost unchanged.
            if (resolved.Length == 0)
            {
                return;
            }

            Piece bench = PieceManager.Instance.GetPiece("VG_HunterBench")?.Piece;
            if (bench != null)
            {
                bench.m_resources = resolved;
            }
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("VG_HunterBench")
                : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null)
            {
                piece.m_resources = resolved;
            }
        }
    }
}
