/*
 * Fills in per-level upgrade amounts for a gear item's requirement list. It pairs the crafted item
 * names and amounts with the lines of the vanilla recipe the item was cloned from, when that is
 * enabled, and hands both to Gear21U.UpgradeLines. The vanilla recipe is found through
 * GearItems.ClonedFrom and a map of recipes keyed by item name. That map is rebuilt only when the
 * ObjectDB instance or its recipe count changes, or after Reset. The caller's requirement objects
 * are changed in place on both the normal path and the fallback path.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZaltaVel.Logic;
using ZaltaVel.Game.Gear;

namespace ZaltaVel.Game.Gear21.U
{
    // P-VAMP-21 U: per-level upgrade costs. Each requirement's amountPerLevel comes from the upgrade
    // lines of the crafted cost and, when enabled, the vanilla recipe the item was cloned from; lines
    // only the vanilla recipe has are added with no craft amount. If that fails, the half-cost rule applies.
    internal static class Upgrades21U
    {
        internal const int MaxQuality = 4;

        /// <summary>
        /// Together, _cacheDb and _cacheCount identify the ObjectDB snapshot that VanillaByItem was
        /// built from. The count starts at -1, so the first call always rebuilds.
        /// </summary>
        private static int _cacheDb;
        private static int _cacheCount = -1;
        private static readonly Dictionary<string, Recipe> VanillaByItem = new Dictionary<string, Recipe>(StringComparer.Ordinal);
        private static bool _warned;

        internal static Piece.Requirement[] WithPerLevel(GearDef d, Piece.Requirement[] req)
        {
            // Null or empty input is returned as it is.
            if (d == null || req == null || req.Length == 0) return req;
            try
            {
                // When the config entry is absent, using the vanilla cost counts as on.
                bool moveCost = VgConfig21U.UpgradeCostFromVanilla == null || VgConfig21U.UpgradeCostFromVanilla.Value;
                var crafted = new List<KeyValuePair<string, int>>(req.Length);
                // A requirement with a null item throws here, which leads to the half-cost
                // fallback.
                foreach (var r in req) crafted.Add(new KeyValuePair<string, int>(r.m_resItem.name, r.m_amount));

                var vanilla = new List<VanillaLine>();
                var dropByName = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
                Recipe rv = moveCost ? VanillaRecipe(d) : null;
                if (rv != null && rv.m_resources != null)
                    foreach (var rq in rv.m_resources)
                        if (rq != null && rq.m_resItem != null)
                        {
                            vanilla.Add(new VanillaLine(rq.m_resItem.name, rq.m_amount, rq.m_amountPerLevel, rq.m_upgraderResource));
                            // Supplies the ItemDrop for lines that only the vanilla recipe has. If
                            // an item name repeats, its last line wins.
                            dropByName[rq.m_resItem.name] = rq.m_resItem;
                        }

                var lines = Gear21U.UpgradeLines(crafted, vanilla, moveCost);

                var outList = new List<Piece.Requirement>(lines.Count);
                for (int i = 0; i < lines.Count; i++)
                {
                    // The first req.Length lines are matched to req by position, and the existing
                    // Requirement objects are mutated.
                    if (i < req.Length)
                    {
                        req[i].m_amountPerLevel = lines[i].PerLevel;
                        outList.Add(req[i]);
                    }
                    else if (dropByName.TryGetValue(lines[i].Item, out var extra))
                    {
                        // A line added from the vanilla recipe costs nothing to craft and only
                        // contributes its per-level amount.
                        outList.Add(new Piece.Requirement { m_resItem = extra, m_amount = 0, m_amountPerLevel = lines[i].PerLevel, m_recover = true });
                    }
                }
                return outList.ToArray();
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Gear: per-level upgrade cost failed (" + e.Message + "); upgrades use half the craft amount.");
                }
                // The fallback overwrites every line's per-level amount, including any changed
                // before the failure, and returns the same array.
                foreach (var r in req)
                    if (r != null) r.m_amountPerLevel = Gear21U.HalfRule(r.m_amount);
                return req;
            }
        }
        private static Recipe VanillaRecipe(GearDef d)
        {
            string name;
            // When the item has no recorded clone source, there is no vanilla recipe and no
            // vanilla lines.
            if (!GearItems.ClonedFrom.TryGetValue(d.Prefab, out name) || string.IsNullOrEmpty(name)) return null;
            var db = ObjectDB.instance;
            if (db == null || db.m_recipes == null) return null;
            if (db.GetInstanceID() != _cacheDb || db.m_recipes.Count != _cacheCount)
            {
                _cacheDb = db.GetInstanceID();
                _cacheCount = db.m_recipes.Count;
                VanillaByItem.Clear();
                foreach (var rr in db.m_recipes)
                {
                    // Recipes named with the VG_ prefix are skipped, so the mod's own recipes
                    // never count as vanilla.
                    if (rr == null || rr.m_item == null || rr.name == null || rr.name.StartsWith("VG_", StringComparison.Ordinal)) continue;
                    string key = rr.m_item.name;
                    Recipe prev;
                    // The first recipe for an item is kept, unless a later enabled one follows a
                    // disabled one. For example, disabled A then enabled B keeps B, while enabled
                    // A then enabled B keeps A.
                    if (VanillaByItem.TryGetValue(key, out prev) && !(!prev.m_enabled && rr.m_enabled)) continue;
                    VanillaByItem[key] = rr;
                }
            }
            Recipe vanilla;
            // The lookup uses the name of the item the gear was cloned from, not the gear's own
            // prefab.
            return VanillaByItem.TryGetValue(name, out vanilla) ? vanilla : null;
        }

        internal static void Reset()
        {
            VanillaByItem.Clear();
            _cacheDb = 0;
            _cacheCount = -1;
        }
    }
}
