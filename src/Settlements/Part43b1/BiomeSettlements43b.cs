/*
 * Turns three biome settlement sites into world locations and builds one settler NPC prefab per
 * biome. Bind fills per-site config dictionaries keyed by location id, and Register reads them
 * when it builds a site's layout into a location container and hands it to the zone manager; a
 * site with no entry uses its own defaults. RegisterLocations and CreateSettlers do nothing while
 * the separate settlements module is loaded, and after their first full run later calls return at
 * once. A failure for one site or one settler is logged and does not stop the others. Settlers are
 * clones of the vanilla VS_Settler whose name token and armour pools are replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements.Part43b1
{
    /// <summary>The layouts become world locations with NPC settlements in swamp, mountains
    /// and mistlands, each its own registered location and its own settler NPC. Nothing is
    /// registered when SettlementsModule43.SeparateLoaded().</summary>
    internal static class BiomeSettlements43b
    {
        /// <summary>No settlement is placed closer than this many metres to a Vikings Village
        /// town site or a vampire boss altar or lair; 0 = no guard.</summary>
        internal static ConfigEntry<float> GuardDistance;

        /// <summary>Per-location settings, keyed by the settlement's location id. A config change
        /// takes effect on the next world load.</summary>
        private static readonly Dictionary<string, ConfigEntry<int>> Counts
            = new Dictionary<string, ConfigEntry<int>>();
        /// <summary>
        /// Distance from the world centre per location id, passed on as LocationConfig.MinDistance.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> MinDistances
            = new Dictionary<string, ConfigEntry<float>>();
        /// <summary>
        /// Distance to other settlements per location id, passed on as
        /// LocationConfig.MinDistanceFromSimilar.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Spacings
            = new Dictionary<string, ConfigEntry<float>>();

        /// <summary>Admin-only configuration.</summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range)
        {
            // The range bounds the accepted value, and the attribute object marks the entry as
            // admin-only for the configuration manager.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Must run before RegisterLocations, or Register finds no entries and falls back to each
        /// site's default count and distances.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Defaults to 300 m and accepts 0 to 5000 m.
            GuardDistance = cfg.Bind("SettlementBiomes", "GuardDistance", 300f, Admin(
                "P-VAMP-43b: no Viking Settlements place (village, outpost, steading, camp) and no Swamp, Mountain or Mistlands settlement is placed closer than this (metres) "
                + "to a Vikings Village town site or a vampire boss altar or lair. "
                + "0 = no guard. New worlds or unexplored areas.",
                new AcceptableValueRange<float>(0f, 5000f)));
            // SiteOf supplies the location id used as the dictionary key and the default values,
            // while the key text only forms the entry names, e.g. "SwampSettlements",
            // "SwampMinDistance" and "SwampSpacing".
            BindSite(cfg, "Swamp", WorldGen43b.SiteOf("VG_SwampSettlement"));
            BindSite(cfg, "Mountain", WorldGen43b.SiteOf("VG_MountainSettlement"));
            BindSite(cfg, "Mistlands", WorldGen43b.SiteOf("VG_MistlandsSettlement"));
        }

        private static void BindSite(ConfigFile cfg, string key, BiomeSite43b s)
        {
            // The indexer assignment replaces any earlier entry for the same location, so binding
            // twice keeps the latest entry instead of throwing.
            Counts[s.Location] = cfg.Bind("SettlementBiomes", key + "Settlements", s.DefaultCount, Admin(
                "How many " + key + " settlements the world generator tries to place (new "
                + "worlds or unexplored areas). 0 = none.",
                new AcceptableValueRange<int>(0, 500)));
            MinDistances[s.Location] = cfg.Bind("SettlementBiomes", key + "MinDistance", s.DefaultMinDistance, Admin(
                "No " + key + " settlement closer than this to the world centre "
                + "(metres; new worlds or unexplored areas).",
                new AcceptableValueRange<float>(0f, 10000f)));
            Spacings[s.Location] = cfg.Bind("SettlementBiomes", key + "Spacing", s.DefaultSpacing, Admin(
                "No " + key + " settlement closer than this to another settlement with people "
                + "(metres; new worlds or unexplored areas).",
                new AcceptableValueRange<float>(0f, 10000f)));
        }

        /// <summary>
        /// Set only after the separate-module check passes, so a call made while that module is
        /// loaded leaves a later call free to register.
        /// </summary>
        private static bool _registered;

        /// <summary>Registers one custom location per site, once.</summary>
        internal static void RegisterLocations()
        {
            if (_registered) return;
            if (SettlementsModule43.SeparateLoaded()) return;
            _registered = true;
            foreach (var site in WorldGen43b.Sites)
            {
                // Each site gets its own try, so an exception for one site is logged and the loop
                // goes on with the next.
                try { Register(site); }
                catch (Exception e) { Plugin.Log.LogError("P-VAMP-43b location " + site.Location + " not registered: " + e.Message); }
            }
        }

        private static void Register(BiomeSite43b s)
        {
            int quantity;
            // A missing entry falls back to the site's DefaultCount; a configured count of 0 or
            // less skips the site with an info log.
            if (!Counts.TryGetValue(s.Location, out var qty))
                quantity = s.DefaultCount;
            else quantity = qty.Value;
            if (quantity <= 0)
            {
                Plugin.Log.LogInfo("Location " + s.Location + " disabled via config");
                return;
            }
            // A site whose layout is not loaded is skipped with a warning before any container is
            // created.
            var layout = World.Layouts.ForLocation(s.Location);
            if (layout == null)
            {
                Plugin.Log.LogWarning("Location " + s.Location + ": its layout is not loaded, not registered");
                return;
            }
            // The container is named by the location id, and BuildInto builds the layout's parts
            // under it and returns how many it placed.
            var root = Jotunn.Managers.ZoneManager.Instance.CreateLocationContainer(s.Location);
            var placed = World.LayoutBuilder.BuildInto(root.transform, layout);
            if (placed == 0)
            {
                Plugin.Log.LogWarning("Location " + s.Location + " has no valid parts, not registered");
                return;
            }
            // Reached only when at least one part was placed.
            World.SettlementLocations.RegisterRebuild(s.Location, root.transform);
            // The site's biome text is parsed by enum name, so an unknown name throws and is
            // caught by RegisterLocations; the parsed biome then goes through Strip. The distances
            // come from the bound entries or from the site's defaults.
            var lc = new Jotunn.Configs.LocationConfig
            {
                Biome = Game.Village56.NoAshlands56Game.Strip((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), s.Biome)),
                Quantity = quantity,
                Priotized = s.Prioritized,
                ExteriorRadius = s.ExteriorRadius,
                ClearArea = s.ClearArea,
                RandomRotation = true,
                MinAltitude = s.MinAltitude,
                MaxAltitude = s.MaxAltitude,
                MinDistance = MinDistances.TryGetValue(s.Location, out var min) ? min.Value : s.DefaultMinDistance,
                MinDistanceFromSimilar = Spacings.TryGetValue(s.Location, out var spc) ? spc.Value : s.DefaultSpacing,
                MaxTerrainDelta = s.MaxTerrainDelta,
                Group = s.Group
            };
            // Placed51R gets the same container and config before the location is added to the
            // zone manager.
            World.SettlementLocations.Placed51R(s.Location, root.transform, lc);
            Jotunn.Managers.ZoneManager.Instance.AddCustomLocation(new Jotunn.Entities.CustomLocation(root, false, lc));
            Plugin.Log.LogInfo(string.Format(
                "Registered location {0} ({1} parts, quantity {2}, layout {3})",
                s.Location, placed, quantity, layout.Name));
        }

        // ------------------------------------------------------------------
        // The settler NPCs: VS_Settler clones carrying our settlement's appearance.
        // ------------------------------------------------------------------

        /// <summary>Creates the settler NPC prefabs, once, when the vanilla prefabs are
        /// available (VS_Settler is a vanilla prefab).</summary>
        internal static void CreateSettlers()
        {
            // The separate-module check comes before the once-only flag, so a call skipped here
            // does not use up the single run.
            if (SettlementsModule43.SeparateLoaded()) return;
            if (_created) return;
            _created = true;
            // Each name also serves as the key for NameToken and GearOf.
            foreach (var name in new[] { "VG_SwampSettler", "VG_MountainSettler", "VG_MistlandsSettler" })
            {
                try { CreateSettler(name); }
                catch (Exception e) { Plugin.Log.LogError("P-VAMP-43b settler " + name + " not created: " + e.Message); }
            }
        }

        private static void CreateSettler(string name)
        {
            // The clone is made only when the vanilla source exists; otherwise a warning is logged
            // and nothing is registered for that name.
            var source = Jotunn.Managers.PrefabManager.Instance.GetPrefab("VS_Settler");
            if (source == null) { Plugin.Log.LogWarning("Could not create " + name + ": VS_Settler not found"); return; }
            var clone = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, "VS_Settler");
            var humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // Sets the display name token and the armour only when the clone has a Humanoid.
                humanoid.m_name = Logic.Settlements43.Layouts43b.NameToken(name);
                Dress(humanoid, Logic.Settlements43.Layouts43b.GearOf(name), name);
            }
            var ai = clone.GetComponent<BaseAI>();
            // Turns off m_aggravatable on the clone's AI, when it has one.
            if (ai != null) ai.m_aggravatable = false;  // calm
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(clone, false));
            Plugin.Log.LogInfo("Created settlement NPC prefab " + name);
        }

        /// <summary>Replaces the clone's armour with our sets: armour is filtered out of the
        /// clone's RandomArmor, RandomItems and RandomSets pools, and our sets are added to the
        /// clone's existing sets (or become the sets when the clone has none).</summary>
        private static void Dress(Humanoid h, string[][] gear, string name)
        {
            // With no gear the clone keeps all of its vanilla equipment.
            if (gear == null) return;
            var sets = new List<UnityEngine.GameObject[]>();
            foreach (var names in gear)
            {
                var ists = new List<UnityEngine.GameObject>();
                foreach (var itemName in names)
                {
                    var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(itemName);
                    // Only prefabs that carry an ItemDrop are taken; any other name is logged and
                    // skipped.
                    if (prefab != null && prefab.GetComponent<ItemDrop>() != null) ists.Add(prefab);
                    else Plugin.Log.LogWarning(name + ": gear item '" + itemName + "' not found, skipped");
                }
                // An item list with nothing found is dropped, so the number of sets can be smaller
                // than the number of gear rows.
                if (ists.Count > 0) sets.Add(ists.ToArray());
            }
            // When no set survives, nothing is filtered and the clone keeps its own armour.
            if (sets.Count == 0) return;
            // A null armour array becomes empty before the armour is filtered out.
            h.m_randomArmor = (h.m_randomArmor ?? new UnityEngine.GameObject[0])
                .Where(g => !IsArmour(g)).ToArray();
            // Null entries are kept; only entries whose prefab is armour are removed.
            if (h.m_randomItems != null)
                h.m_randomItems = h.m_randomItems.Where(r => r == null || !IsArmour(r.m_prefab)).ToArray();
            if (h.m_randomSets != null && h.m_randomSets.Length > 0)
            {
                // Our sets ride the clone's existing set names.
                for (int i = 0; i < h.m_randomSets.Length; i++)
                {
                    // Existing set i receives our set i modulo our count; with 3 existing sets and
                    // 2 of ours, they get ours 0, 1 and 0. Null sets are left as they are.
                    var old = h.m_randomSets[i];
                    if (old != null)
                        old.m_items = (old.m_items ?? new UnityEngine.GameObject[0])
                            .Where(g => !IsArmour(g)).Concat(sets[i % sets.Count]).ToArray();
                }
                // When existing sets were reused, our sets are not also added as new ones.
                return;
            }
            // With no existing sets, each of ours becomes its own set, named like name_0, name_1
            // and so on.
            h.m_randomSets = sets.Select((o, i) => new Humanoid.ItemSet { m_name = name + "_" + i, m_items = o }).ToArray();
        }

        /// <summary>The item types counted as armour.</summary>
        private static readonly ItemDrop.ItemData.ItemType[] ArmourTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder
        };

        /// <summary>
        /// A null object or one without an ItemDrop is not armour. Only helmet, chest, legs and
        /// shoulder items count, so weapons and shields stay in the pools.
        /// </summary>
        private static bool IsArmour(UnityEngine.GameObject go)
        {
            var id = go != null ? go.GetComponent<ItemDrop>() : null;
            return id != null && Array.IndexOf(ArmourTypes, id.m_itemData.m_shared.m_itemType) >= 0;
        }

        /// <summary>
        /// Once-only flag for CreateSettlers, set after the separate-module check.
        /// </summary>
        private static bool _created;
    }
}
