using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Gear;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Gear21.F
{
    /// <summary>
    /// Adds the idol requirement to the gear recipes, works out per frame whether an upgrade is
    /// allowed and what it costs, and performs the upgrade.
    /// </summary>
    internal static class ForgeUpgrade
    {
        /// <summary>
        /// Keys already warned about. Reset leaves this set alone, so each warning is logged at
        /// most once per run.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab name to ItemDrop. Only successful lookups are stored, so a prefab that is missing
        /// is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> Drops = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        /// <summary>
        /// Stops the same summary being logged again each time the recipes are reapplied.
        /// </summary>
        private static string _lastSummary;

        // The Plan cache: valid for one frame and one station/player pair, and
        // cleared around each upgrade.
        private static int _cacheFrame = -1;
        // The station and the player the Cache holds Plans for; a new pair (the
        // other forge, another player) keeps no Plan of its own.
        private static int _cacheStation;
        private static int _cachePlayer;
        /// <summary>
        /// Plans for the current frame, station and player, keyed by recipe and quality.
        /// </summary>
        private static readonly Dictionary<long, Plan> Cache = new Dictionary<long, Plan>();

        /// <summary>
        /// Runs on every RecipesApplied, so the requirement is added again whenever the recipes are
        /// rebuilt.
        /// </summary>
        internal static void Install()
        {
            Gear21Hooks.RecipesApplied += AddIdolRequirements;
        }

        /// <summary>
        /// Warned and _lastSummary survive a Reset.
        /// </summary>
        internal static void Reset()
        {
            Drops.Clear();
            Cache.Clear();
            _cacheFrame = -1;
            _cacheStation = 0;
            _cachePlayer = 0;
        }

        internal static bool AtForge(Player p, out CraftingStation station)
        {
            station = p != null ? p.GetCurrentCraftingStation() : null;
            // Only stations with m_upgrader count as a forge. A null player or a missing station
            // gives false.
            return station != null && station.m_upgrader;
        }

        internal static GearDef OurGear(Recipe r)
        {
            if (r == null || r.m_item == null) { return null; }
            var def = GearCatalog.Find(r.m_item.name);
            // Both the catalog entry and the catalog's recipe name must match, so another recipe
            // that makes the same item is left alone.
            return def != null && r.name == GearItems.RecipeName(def) ? def : null;
        }

        // Adds the idol as the upgrade requirement of each of our gear recipes,
        // resolved against ObjectDB.
        private static void AddIdolRequirements()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) { return; }
            // The resolved prefab table (resolved against one ObjectDB) is
            // cleared before each resolution; the drops are re-found.
            Drops.Clear();
            int added = 0;
            var missing = new List<string>();
            foreach (Recipe r in db.m_recipes)
            {
                GearDef def = OurGear(r);
                if (def == null) { continue; }
                string idolPrefab = ForgeUpgradeRules.IdolPrefab(def);
                ItemDrop idol = Drop(idolPrefab);
                // Existing upgrader entries are dropped first, so running this again replaces the
                // idol instead of adding a second one. A null m_resources is treated as empty.
                var ingredients = (r.m_resources ?? new Piece.Requirement[0]).Where(q => q != null && !q.m_upgraderResource).ToList();
                if (idol == null)
                {
                    // No idol prefab: the recipe keeps only its ingredients and
                    // the missing prefab is reported.
                    missing.Add(def.Prefab + " (" + idolPrefab + ")");
                    r.m_resources = ingredients.ToArray();
                    continue;
                }
                // Zero amounts and no recovery. The charge in Upgrade comes from plan.Cost, not
                // from this entry.
                ingredients.Add(new Piece.Requirement { m_resItem = idol, m_amount = 0, m_amountPerLevel = 0, m_recover = false, m_upgraderResource = true, m_extraAmountOnlyOneIngredient = 0 });
                r.m_resources = ingredients.ToArray();
                added++;
            }
            string summary = "Forge of Potential: idol requirement on " + added + " gear recipe(s)" + (missing.Count > 0 ? "; idol prefab missing for " + string.Join(", ", missing.ToArray()) : "") + ".";
            if (summary == _lastSummary) { return; }
            _lastSummary = summary;
            if (missing.Count > 0) { Plugin.Log.LogWarning(summary); } else { Plugin.Log.LogInfo(summary); }
        }

        internal static Plan Evaluate(Player p, CraftingStation station, Recipe r, int currentQuality)
        {
            int frame = Time.frameCount;
            int station_id = station != null ? station.GetInstanceID() : 0;
            int player_id = p != null ? p.GetInstanceID() : 0;
            if (!ForgeUpgradeRules.CacheStillValid(frame, station_id, player_id, _cacheFrame, _cacheStation, _cachePlayer))
            {
                _cacheFrame = frame;
                _cacheStation = station_id;
                _cachePlayer = player_id;
                Cache.Clear();
            }
            // Recipe id in the high 32 bits, quality in the low 32. Recipe 5 at quality 3 gives (5
            // << 32) | 3 = 21474836483. The uint cast keeps the quality's sign out of the high
            // bits.
            long key = ((long)(r != null ? r.GetInstanceID() : 0) << 32) | (uint)currentQuality;
            Plan hit;
            if (Cache.TryGetValue(key, out hit)) { return hit; }

            var plan = new Plan { Def = ForgeRecipeCache.OurGear(r), Quality = currentQuality, Target = ForgeUpgradeRules.TargetLevel(currentQuality) };
            // Refusals are cached too, so a repeat query in the same frame does no further work.
            if (p == null || plan.Def == null) { plan.Check = ForgeUpgradeCheck.NotOurGear; Cache[key] = plan; return plan; }
            bool unsealed = false;
            try { unsealed = station != null && Gear21Hooks.IsUnsealed(station); }
            catch (Exception e) { WarnOnce("unsealed", "Forge of Potential: the Sealbreaker check failed (treated as sealed): " + e.Message); }
            plan.Check = ForgeUpgradeRules.Check(plan.Def, VgState.IsVampire(p), VgState.Generation(p), VgConfig19.S.Gates, currentQuality, unsealed);
            // Below quality 4 Cost stays empty, so nothing can be charged or reported as missing.
            if (currentQuality >= 4) { plan.Cost = ForgeUpgradeRules.Cost(plan.Def, plan.Target, BaseRecipe(r), VgConfig21F.S); }
            // No cost: the player's no-cost cheat or the world's no-craft-cost
            // key; the idol requirement is unchanged.
            plan.NoCost = p.NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            if (plan.Check == ForgeUpgradeCheck.Ok && !plan.NoCost)
            {
                Inventory inv = p.GetInventory();
                // A cost prefab that cannot be resolved counts as 0 held, so it always shows up as
                // missing.
                plan.Missing = ForgeUpgradeRules.Missing(plan.Cost, prefab => Count(inv, prefab));
                if (plan.Missing.Count > 0) { plan.Check = ForgeUpgradeCheck.MissingCost; }
            }
            Cache[key] = plan;
            return plan;
        }

        /// <summary>
        /// Lazy. Null entries and entries without an item are skipped, and the upgrader flag is
        /// passed on with each item.
        /// </summary>
        private static IEnumerable<ForgeRecipeItem> BaseRecipe(Recipe r)
        {
            if (r?.m_resources == null) { yield break; }
            foreach (Piece.Requirement q in r.m_resources)
            {
                if (q?.m_resItem != null) { yield return new ForgeRecipeItem(q.m_resItem.name, q.m_amount, q.m_upgraderResource); }
            }
        }

        // The forge upgrade: pays the costs (unless no cost applies), raises the
        // quality, rescales the durability, refreshes the worn equipment and
        // reports the result.
        internal static void Upgrade(InventoryGui gui, Player p)
        {
            CraftingStation station = p != null ? p.GetCurrentCraftingStation() : null;
            ItemDrop.ItemData item = gui.m_craftUpgradeItem;
            Recipe recipe = gui.m_craftRecipe;
            if (p == null || station == null || item == null || recipe == null) { return; }
            Inventory inv = p.GetInventory();
            if (!inv.ContainsItem(item)) { return; }               // belt and braces: the item left the inventory mid-call
            Cache.Clear();                                         // fresh state for the check before charging
            Plan plan = Evaluate(p, station, recipe, item.m_quality);
            if (!plan.Ok) { p.Message(MessageHud.MessageType.Center, plan.Text); return; }

            // The ingredients are gone before the quality goes up; with no cost
            // (the no-cost cheat or the global key) nothing is charged and only
            // the quality goes up.
            if (!plan.NoCost)
            {
                foreach (ForgeCostLine line in plan.Cost)
                {
                    ItemDrop d = Drop(line.Prefab);
                    // Removal goes by the shared display name, not the prefab. A cost line whose
                    // prefab cannot be resolved is skipped without a charge.
                    if (d != null) { inv.RemoveItem(d.m_itemData.m_shared.m_name, line.Amount, -1, true); }
                }
            }
            int oldQuality = item.m_quality;
            // Read before m_quality changes; the call after the change gives the new maximum.
            float oldMax = item.GetMaxDurability();
            item.m_quality = plan.Target;
            if (item.m_shared.m_useDurability)
            {
                // Proportional: a worn piece stays worn on the higher rungs.
                item.m_durability = ForgeUpgradeRules.DurabilityAfter(item.m_durability, oldMax, item.GetMaxDurability());
            }
            inv.Changed(false, false);
            if (item.m_equipped && p.m_visEquipment != null)
            {
                // The held/worn visual is keyed by quality; refresh it after the
                // upgrade.
                try { p.SetupVisEquipment(p.m_visEquipment, false); }
                catch (Exception e) { Plugin.Log.LogWarning("Forge of Potential: equipment refresh after the upgrade failed: " + e.Message); }
            }
            // The gear's name and the new star rating.
            string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
            p.Message(MessageHud.MessageType.Center, ForgeUpgradeRules.SuccessText(name, plan.Target));
            Plugin.Log.LogInfo("Forge of Potential: " + plan.Def.Prefab + " " + oldQuality + " -> " + plan.Target + (plan.NoCost ? " (no craft cost)" : ", paid " + string.Join(", ", plan.Cost.Select(c => c.ToString()).ToArray())) + ".");
            // A failure of the effect is swallowed so the upgrade still counts as done.
            try { station.m_craftItemDoneEffects?.Create(p.transform.position, Quaternion.identity); } catch { /* effect list missing in this build */ }
            // The crafting skill and the crafts stat, as for a crafted item.
            try { if (station.m_craftingSkill != Skills.SkillType.None) { p.RaiseSkill(station.m_craftingSkill, 1f); } }
            catch { /* the raiser/skill setup is game-side; fail soft like the effect call */ }
            try { global::Game.instance?.GetPlayerProfile()?.IncrementStat(PlayerStatType.CraftsOrUpgrades); }
            catch { /* profile stats are game-side; a missing profile must not break the upgrade */ }
            Cache.Clear();                                         // consumed: the next frame must not reuse this plan
        }

        // -------------------------------------------------------------- helpers

        internal static ItemDrop Drop(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return null; }
            ItemDrop d;
            // Unity's null check also catches a cached drop that has since been destroyed, which
            // is then looked up again.
            if (Drops.TryGetValue(prefab, out d) && d != null) { return d; }
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null) { Drops[prefab] = d; }
            return d;
        }

        private static int Count(Inventory inv, string prefab)
        {
            ItemDrop d = Drop(prefab);
            return d == null || inv == null ? 0 : inv.CountItems(d.m_itemData.m_shared.m_name);
        }

        internal static string DisplayName(string prefab)
        {
            ItemDrop d = Drop(prefab);
            // An unresolved prefab is shown by its raw prefab name.
            if (d == null) { return prefab; }
            string n = d.m_itemData.m_shared.m_name;
            return Localization.instance != null ? Localization.instance.Localize(n) : n;
        }

        /// <summary>Logs a warning once per key.</summary>
        private static void WarnOnce(string key, string text)
        {
            if (Warned.Add(key)) { Plugin.Log.LogWarning(text); }
        }

        /// <summary>
        /// The result of one Evaluate. Cost and Missing are never null.
        /// </summary>
        internal sealed class Plan
        {
            public ZaltaVel.Logic.GearDef Def;
            public ForgeUpgradeCheck Check;
            public int Quality;
            public int Target;
            public bool NoCost;
            public List<ForgeCostLine> Cost = new List<ForgeCostLine>();
            public List<ForgeCostLine> Missing = new List<ForgeCostLine>();
            public bool Ok { get { return Check == ForgeUpgradeCheck.Ok; } }
            public string Text
            {
                get
                {
                    if (Check == ForgeUpgradeCheck.Ok) { return ForgeUpgradeRules.ReadyText(Target); }
                    if (Check == ForgeUpgradeCheck.MissingCost) { return ForgeUpgradeRules.MissingText(Target, Missing, prefab => ForgeUpgrade.DisplayName(prefab)); }
                    // Every other check result is turned into text by the rules, using the current
                    // gates.
                    return ForgeUpgradeRules.RefusalText(Check, Def, Quality, VgConfig19.S.Gates);
                }
            }
        }
    }
}
