using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Installs the custom items and building pieces, each cloned off a vanilla prefab.
    /// (Registration is deferred to OnVanillaPrefabsAvailable and runs once.)
    /// </summary>
    internal static class VgItems
    {
        /// <summary>Prefab names.</summary>
        internal const string Stake = "VG_WoodenStake";
        internal const string Garlic = "VG_Garlic";
        internal const string GarlicSeeds = "VG_GarlicSeeds";
        internal const string GarlicSapling = "VG_sapling_garlic";
        internal const string GarlicPickable = "VG_Pickable_Garlic";
        internal const string Wreath = "VG_GarlicWreath";
        internal const string HolyWater = "VG_HolyWater";
        internal const string HolyProjectile = "VG_HolyWater_projectile";
        internal const string Font = "VG_ConsecratedFont";
        internal const string FenCure = "VG_FenCure";

        /// <summary>The four brews, each cloned off a vanilla mead.</summary>
        internal static readonly string[] Brews = new[] { "VG_SunBrew", "VG_GarlicBrew", "VG_SilverBrew", "VG_HolyBrew" };

        private static bool _registered;

        /// <summary>The Garlic item's prefab - used to point the plant's pickable at the item.</summary>
        private static GameObject _garlicPrefab;

        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += ApplyRecipes;
            VgConfig5.RecipesChanged += ApplyRecipes;
        }

        /// <summary>True if this inventory item is one of the brews.</summary>
        internal static bool IsBrew(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null && Array.IndexOf(Brews, item.m_dropPrefab.name) >= 0;

        /// <summary>
        /// Matches on the drop prefab's name, so a null item or one without a drop prefab is never
        /// a match.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item, string prefab) => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;

        // ------------------------------------------------------------------ registration

        private static void Register()
        {
            // The flag is set before any step runs, so a failing step can never cause registration
            // to run again.
            if (_registered) return;
            _registered = true;
            _ = VgConfig5.S;

            // 1. Wooden stake.
            try { AddItem(Stake, "KnifeFlint", "$vg_item_stake", "$vg_item_stake_desc", "piece_workbench", VgConfig5.StakeRecipe.Value, null); }
            catch (Exception e) { Fail(Stake, e); }

            // 2. Garlic food item (the Garlic Breath self-buff on eat).
            try
            {
                var onion = AddItem(Garlic, "Onion", "$vg_item_garlic", "$vg_item_garlic_desc", null, null,
                    sh => sh.m_consumeStatusEffect = VgEffects5.GarlicBreathSE);
                // AddGarlicPlant in step 4 reads this, so the garlic item must be created first.
                // If this step fails the field stays null and the plant's pickable keeps the yield
                // it was cloned with.
                _garlicPrefab = onion.ItemPrefab;
            }
            catch (Exception e) { Fail(Garlic, e); }

            // 3. Garlic clove seeds.
            try { AddItem(GarlicSeeds, "OnionSeeds", "$vg_item_garlicseeds", "$vg_item_garlicseeds_desc", null, null, null); }
            catch (Exception e) { Fail(GarlicSeeds, e); }

            // 4. The garlic plant: a new sapling (cloned off sapling_onion, placed from the cultivator table),
            //    growing into a pickable that yields the Garlic item.
            try { AddGarlicPlant(); }
            catch (Exception e) { Fail(GarlicSapling, e); }

            // 5. Holy water - a thrown flask with its own harmless projectile.
            try { AddHolyWater(); }
            catch (Exception e) { Fail(HolyWater, e); }

            // 6. The four brews.
            var effects = new[] { "MeadPoisonResist", "MeadFrostResist", "MeadStaminaMinor", "MeadHealthMinor" };
            // These values are read once for creation. ApplyRecipes later re-applies them to
            // ObjectDB when items are registered or the config changes.
            var recipes = new[] { VgConfig5.SunBrewRecipe.Value, VgConfig5.GarlicBrewRecipe.Value, VgConfig5.SilverBrewRecipe.Value, VgConfig5.HolyBrewRecipe.Value };
            for (int i = 0; i < 4; i++)
            {
                // Copies the index so the lambda uses this iteration's value rather than the
                // shared loop variable.
                int k = i;
                try
                {
                    AddItem(Brews[k], effects[k], BrewItemNames[k], BrewDescNames[k], "piece_MeadCauldron", recipes[k], sh =>
                    {
                        sh.m_consumeStatusEffect = VgEffects5.BrewSE[k];
                        // Zeroing all three food values means eating it only applies the brew's
                        // status effect.
                        sh.m_food = sh.m_foodStamina = sh.m_foodEitr = 0f;            // a pure charm-brew: no hunger bar, just the buff
                    });
                }
                catch (Exception e) { Fail(Brews[k], e); }
            }

            // 6b. Fen cure.
            try
            {
                AddItem(FenCure, "MeadTasty", "$vg_item_fencure", "$vg_item_fencure_desc", null, null, sh =>
                {
                    // Clears the status effect inherited from MeadTasty and zeroes its food values
                    // as well.
                    sh.m_consumeStatusEffect = null;
                    sh.m_food = sh.m_foodStamina = sh.m_foodEitr = 0f;
                });
            } catch (Exception e) { Fail(FenCure, e); }

            // 7. Pieces.
            try
            {
                AddPiece(Wreath, new[] { "piece_xmascrown" }, "$vg_piece_item_garlicwreath", "$vg_piece_item_garlicwreath_desc",
                    "_HammerPieceTable", "Furniture", "piece_workbench", VgConfig5.GarlicWreathRecipe.Value, VgAura.AuraKind.Garlic);
            }
            catch (Exception e) { Fail(Wreath, e); }

            try
            {
                AddPiece(Font, new[] { "piece_pot1_red", "stone_pile" }, "$vg_piece_item_font", "$vg_piece_item_font_desc",
                    "_HammerPieceTable", "Misc", null, VgConfig5.FontRecipe.Value, VgAura.AuraKind.Holy);
            }
            catch (Exception e) { Fail(Font, e); }

            // Unsubscribes only after every step. The _registered flag already blocks a second
            // run.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            Plugin.Log.LogInfo("Items/pieces registered: " + string.Join(", ", ClonedFrom.Select(kv => kv.Key + " <- " + kv.Value)));
        }

        private static void Fail(string what, Exception e) => Plugin.Log.LogError($"Could not create {what}: {e.Message}");

        /// <summary>A custom item, cloned off a vanilla one (its model + shared data ride along).</summary>
        private static CustomItem AddItem(string name, string source, string displayName, string description, string station, string recipe, Action<ItemDrop.ItemData.SharedData> edit)
        {
            var config = new ItemConfig { Name = displayName, Description = description };
            // With no recipe text the item gets neither station nor requirements. Garlic, seeds,
            // holy water and the fen cure are created this way.
            if (!string.IsNullOrEmpty(recipe))
            {
                config.CraftingStation = station;
                config.Requirements = ParseRequirements(recipe);
            }
            var item = new CustomItem(name, source, config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Edits are applied to the shared data before VgRegister.AddItem, so the item is
            // registered in its final state.
            edit?.Invoke(shared);
            VgRegister.AddItem(item, source);
            // Setting the same name twice overwrites the earlier source entry.
            ClonedFrom[name] = source;
            return item;
        }

        private static void AddGarlicPlant()
        {
            var sapling = PrefabManager.Instance.GetPrefab("sapling_onion");
            var onionPlant = sapling?.GetComponent<Plant>();
            // The thrown exception is caught in Register and logged under the sapling's name.
            if (onionPlant == null || onionPlant.m_grownPrefabs == null || onionPlant.m_grownPrefabs.Length == 0)
                throw new Exception("sapling_onion has no Plant/grown prefab");

            var grownSource = onionPlant.m_grownPrefabs[0];

            // 1. Grown plant -> pickable -> garlic.
            var grown = PrefabManager.Instance.CreateClonedPrefab(GarlicPickable, grownSource);
            var pickable = grown.GetComponent<Pickable>();
            var garlic = _garlicPrefab;
            // With no garlic prefab the pickable is left as cloned rather than pointed at a
            // missing item.
            if (pickable != null && garlic != null)
            {
                pickable.m_itemPrefab = garlic;
                pickable.m_overrideName = "$vg_name_item_garlicpickable";
            }
            // The grown plant and the sapling both carry a GarlicPlant aura, so each of them
            // counts in CountAround.
            grown.AddComponent<VgAura>().Kind = VgAura.AuraKind.GarlicPlant;
            PrefabManager.Instance.AddPrefab(grown);
            ClonedFrom[GarlicPickable] = grownSource.name;

            // 2. The sapling - cloned off sapling_onion and placed from the cultivator table like a
            //    vanilla crop; its grown prefab is the world object made above.
            var piece = new PieceConfig
            {
                Name = "$vg_piece_item_garlicsapling",
                Description = "$vg_piece_item_garlicsapling_desc",
                PieceTable = "_CultivatorPieceTable",
                Requirements = new[] { new RequirementConfig(GarlicSeeds, 1, 0, false) },
            };
            var plant = new CustomPiece(GarlicSapling, "sapling_onion", piece);
            var sap = plant.PiecePrefab.GetComponent<Plant>();
            if (sap != null)
            {
                // Replaces the onion grown prefab so the sapling grows into the garlic pickable
                // made above.
                sap.m_grownPrefabs = new[] { grown };
                sap.m_name = "$vg_name_item_garlicplant";
            }
            plant.PiecePrefab.AddComponent<VgAura>().Kind = VgAura.AuraKind.GarlicPlant;
            VgRegister.AddPiece(plant, "sapling_onion");
            ClonedFrom[GarlicSapling] = "sapling_onion";
        }

        private static void AddHolyWater()
        {
            // default zeroes every damage type on the flask itself.
            var item = AddItem(HolyWater, "BombOoze", "$vg_item_holywater", "$vg_item_holywater_desc", null, null, sh => sh.m_damages = default);
            var source = item.ItemDrop.m_itemData.m_shared.m_attack?.m_attackProjectile;
            if (source == null) throw new Exception("BombOoze has no projectile");
            // The projectile is cloned rather than edited, so the vanilla BombOoze projectile
            // keeps its damage.
            var proj = PrefabManager.Instance.CreateClonedPrefab(HolyProjectile, source);
            var dmg = proj.GetComponent<Projectile>();
            // If the clone has no Projectile component it keeps the source's damage, spawn and
            // area settings.
            if (dmg != null) { dmg.m_damage = default; dmg.m_spawnOnHit = null; dmg.m_aoe = 0f; }   // no damage, no spawn, no area
            PrefabManager.Instance.AddPrefab(proj);
            // m_attack is known to be non-null here, because a null m_attack makes source null and
            // throws above.
            item.ItemDrop.m_itemData.m_shared.m_attack.m_attackProjectile = proj;
            ClonedFrom[HolyProjectile] = source.name;
        }

        /// <summary>Clones the first of a piece's candidate prefabs that exists in this game,
        /// strips its container/fireplace components so it is decorative-only, adds the aura component, registers it to the table/tab.</summary>
        private static void AddPiece(string name, string[] sources, string displayName, string description, string table, string category, string station, string recipe, VgAura.AuraKind aura)
        {
            // Candidates are tried in order, so the first is preferred. The font falls back to
            // stone_pile only when piece_pot1_red does not exist.
            string source = sources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null)
                          ?? throw new Exception("no source prefab found among " + string.Join("/", sources));
            var config = new PieceConfig
            {
                Name = displayName,
                Description = description,
                PieceTable = table,
                Category = category,
                Requirements = ParseRequirements(recipe),
            };
            if (!string.IsNullOrEmpty(station)) config.CraftingStation = station;

            var piece = new CustomPiece(name, source, config);
            var prefab = piece.PiecePrefab;
            // DestroyImmediate removes the components at once, before the aura is added and the
            // piece registered. Destroy would only take effect later.
            foreach (var c in prefab.GetComponentsInChildren<Container>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var f in prefab.GetComponentsInChildren<Fireplace>(true)) UnityEngine.Object.DestroyImmediate(f);
            prefab.AddComponent<VgAura>().Kind = aura;
            VgRegister.AddPiece(piece, source);
            ClonedFrom[name] = source;
        }

        // ------------------------------------------------------------------ recipe overrides

        /// <summary>Parses "Item:amount, Item:amount" (separated by ',' or ';') into requirement configs.
        /// A missing or unreadable amount counts as 1; friendly aliases are mapped to their prefab names.</summary>
        internal static RequirementConfig[] ParseRequirements(string text)
        {
            var list = new List<RequirementConfig>();
            if (string.IsNullOrWhiteSpace(text)) return list.ToArray();
            foreach (var part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // LastIndexOf keeps any earlier colons in the name. A colon at index 0 counts as
                // no amount, so ":3" becomes the name ":3" with amount 1.
                int colon = part.LastIndexOf(':');
                string name = (colon > 0 ? part.Substring(0, colon) : part).Trim();
                int amount = 1;
                // int.TryParse sets amount to 0 when it fails, so it is reset to 1 here. For
                // example "Wood:x" costs 1 Wood, while "Wood:0" and "Wood:-2" are dropped below.
                if (colon > 0 && !int.TryParse(part.Substring(colon + 1).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out amount))
                    amount = 1;
                // The alias table ignores case and is checked after trimming, so " garlic BREW "
                // maps to VG_GarlicBrew.
                if (Aliases.TryGetValue(name, out var real))
                    name = real;

                // An empty name or an amount of zero or less adds no requirement. "Wood:5; Resin"
                // gives Wood ×5 and Resin ×1.
                if (name.Length > 0 && amount > 0)
                    list.Add(new RequirementConfig(name, amount, 0, true));
            }
            return list.ToArray();
        }

        /// <summary>Resolves "Item:amount, Item:amount" (names or prefab names) into a requirement list. Unknown items are warned about and skipped.</summary>
        private static Piece.Requirement[] Resolve(string text)
        {
            var db = ObjectDB.instance;
            var result = new List<Piece.Requirement>();
            foreach (var req in ParseRequirements(text))
            {
                var prefab = db != null ? db.GetItemPrefab(req.Item) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Unknown names are skipped, and so is every item while ObjectDB.instance is null,
                // which gives an empty list.
                if (drop == null)
                {
                    Plugin.Log.LogWarning($"Recipe item '{req.Item}' not found; ignored.");
                    continue;
                }
                result.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_amountPerLevel = 0, m_recover = true });
            }
            return result.ToArray();
        }

        internal static void ApplyRecipes()
        {
            try
            {
                var db = ObjectDB.instance;
                // Returns quietly until ObjectDB exists. The handlers wired in Install re-apply
                // the recipes on later calls.
                if (db == null || db.m_recipes == null) return;
                SetRecipe(db, Stake, VgConfig5.StakeRecipe.Value);
                SetRecipe(db, Brews[0], VgConfig5.SunBrewRecipe.Value);
                SetRecipe(db, Brews[1], VgConfig5.GarlicBrewRecipe.Value);
                SetRecipe(db, Brews[2], VgConfig5.SilverBrewRecipe.Value);
                SetRecipe(db, Brews[3], VgConfig5.HolyBrewRecipe.Value);
                SetPieceCost(Wreath, VgConfig5.GarlicWreathRecipe.Value);
                SetPieceCost(Font, VgConfig5.FontRecipe.Value);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not apply [Items] recipes: " + e.Message); }
        }

        /// <summary>Re-resolves one named crafting recipe (e.g. "Recipe_ArmorWolf") from the given text.</summary>
        internal static void SetRecipeByName(string recipeName, string text)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return;
            var resources = Resolve(text);
            // An empty result leaves the existing recipe untouched, so a config string with no
            // resolvable items never wipes a cost.
            if (resources.Length == 0) return;
            foreach (var r in db.m_recipes)
                if (r != null && r.name == recipeName)
                    r.m_resources = resources;
        }

        private static void SetRecipe(ObjectDB db, string item, string text)
        {
            var resources = Resolve(text);
            foreach (var recipe in db.m_recipes)
                if (recipe != null && recipe.m_item != null && recipe.m_item.name == item && resources.Length > 0)
                    recipe.m_resources = resources;
        }

        private static void SetPieceCost(string name, string text)
        {
            var resources = Resolve(text);
            // Same rule as for recipes: nothing resolved means the current cost stays.
            if (resources.Length == 0) return;
            var piece = PieceManager.Instance.GetPiece(name)?.Piece;
            // Both the piece registered with PieceManager and the prefab known to ZNetScene get
            // the new cost.
            if (piece != null) piece.m_resources = resources;   // the registered custom piece
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var pieceComp = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (pieceComp != null) pieceComp.m_resources = resources;                   // and the prefab
        }

        /// <summary>Friendly aliases for the config - "Wooden stake", "Garlic brew" or "Garlic" instead of the prefab name.</summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Wooden stake"] = Stake, ["Garlic"] = Garlic, ["Garlic seeds"] = GarlicSeeds, ["Holy water"] = HolyWater,
            ["Sun brew"] = Brews[0], ["Garlic brew"] = Brews[1], ["Silver brew"] = Brews[2], ["Holy brew"] = Brews[3], ["Fen cure"] = FenCure,
        };

        /// <summary>What each custom name was cloned off - logged after registration so a recipe miss is traceable.</summary>
        internal static readonly Dictionary<string, string> ClonedFrom = new Dictionary<string, string>();

        /// <summary>
        /// Order must match Brews, the effects and recipes arrays in Register, and
        /// VgEffects5.BrewSE.
        /// </summary>
        private static readonly string[] BrewItemNames = { "$vg_item_brew_sun", "$vg_item_brew_garlic", "$vg_item_brew_silver", "$vg_item_brew_holy" };
        private static readonly string[] BrewDescNames = { "$vg_item_brew_sun_desc", "$vg_item_brew_garlic_desc", "$vg_item_brew_silver_desc", "$vg_item_brew_holy_desc" };
    }

    /// <summary>
    /// Protection-by-proximity for the garlic wreath / font / garlic plants: every enabled aura registers itself, and CountAround counts the placed
    /// ones of a kind within a radius. An object without a valid ZNetView (e.g. a placement ghost) does not count.
    /// </summary>
    internal sealed class VgAura : MonoBehaviour
    {
        internal enum AuraKind { Garlic, Holy, GarlicPlant }

        public AuraKind Kind;
        public bool Fixed;    // always counts as placed, whether or not it has a network view

        /// <summary>
        /// Static and shared across the scene. Entries leave the set on disable or destroy, so it
        /// holds only enabled auras.
        /// </summary>
        internal static readonly HashSet<VgAura> All = new HashSet<VgAura>();

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);
        private void OnDestroy() => All.Remove(this);

        internal bool IsPlaced
        {
            get
            {
                // A Fixed aura counts even with no ZNetView at all.
                if (Fixed) return true;
                ZNetView view = GetComponent<ZNetView>();
                // A ghost shown during placement has no valid view, so it never counts as
                // protection.
                return view != null && view.IsValid();   // no valid view = not a placed object
            }
        }

        internal static int CountAround(AuraKind kind, Vector3 pos, float radius)
        {
            int n = 0;
            // Compares squared distances to avoid a square root. With radius 5, r2 is 25 and a
            // point 4 units away counts, since 16 <= 25.
            float r2 = radius * radius;
            foreach (var a in All)
                if (a != null && a.Kind == kind && a.IsPlaced && (a.transform.position - pos).sqrMagnitude <= r2)
                    n++;
            return n;
        }
    }
}
