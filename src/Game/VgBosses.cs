/*
 * Creates vampire clones of the vanilla bosses and their lair locations through Jotunn's prefab,
 * zone and item managers, and adds the runtime rules that use them. Install binds the lair
 * configuration and subscribes RegisterBosses, RegisterLairs and ApplyRecipes to Jotunn events, so
 * the cloning runs only once the vanilla assets exist. Boss torpor and draining live in ZDO keys:
 * AfterBossDamage writes a torpor deadline, BlocksDamage and FindTorpidBoss read it, and
 * OnBossKill marks the boss drained and kills it. Egg breaking is a round trip: the client sends a
 * request, the server checks the prefab, the distance and a ledger, and on approval the client
 * destroys the egg and spawns tears. Starred drops, three configurable recipes and a lair check at
 * boot complete the module.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Game.Health;
using ZaltaVel.Game.Shared;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Holds only static state, so the registration flags, the lists and the egg and clone-key
    /// tracking are shared by every caller for the whole process.
    /// </summary>
    internal static class VgBosses
    {
        /// <summary>
        /// One lair to clone: the vanilla location name, its placement band in metres from the
        /// world centre, and a text that Install passes to the config binding.
        /// </summary>
        internal sealed class LairDef
        {
            public string Location;
            public float Min, Max;
            public string Why;
            public LairDef(string l, float min, float max, string why)
            { Location = l; Min = min; Max = max; Why = why; }
        }

        // Clone location -> the distance band it is placed in, and why.
        internal static readonly LairDef[] Lairs = new LairDef[]
        {
            new LairDef("Eikthyrnir",                       3100f,  5100f,
                "Meadows can occur only up to 5000 m (+-100 m with the angle); its outermost band is where it competes with Plains, 3000-5000 m (+-100), so 3100-5100 m."),
            new LairDef("GDKing",                           8000f, 10000f,
                "Black Forest is the world generator's fallback beyond 5000 m and reaches the world edge; its outermost band, where only Mistlands compete, is 8000-10000 m."),
            new LairDef("Bonemass",                         4500f,  6000f,
                "Swamps occur 2000-6000 m in current worlds; outer band 4500-6000 m."),
            new LairDef("Dragonqueen",                      8000f, 10000f,
                "Mountains occur at any distance up to the world edge; outermost band 8000-10000 m (east and west, between the Ashlands and the Deep North)."),
            new LairDef("GoblinKing",                       6000f,  8000f,
                "Plains occur 3000-8000 m; outer band 6000-8000 m."),
            new LairDef("Mistlands_DvergrBossEntrance1",    8500f, 10000f,
                "Mistlands occur 6000-10000 m; outer band from 8500 m."),
            new LairDef("FaderLocation",                    9000f, 10500f,
                "Ashlands start about 8000 m south and curve north at the sides; outer band from 9000 m."),
            new LairDef("Hildir_crypt",                     8000f, 10000f,
                "Black Forest, as the Elder's lair."),
            new LairDef("Hildir_cave",                      8000f, 10000f,
                "Mountain, as Moder's lair."),
        };

        /// <summary>
        /// Names of the boss clones that were added; RegisterBosses fills it and uses it only for
        /// its summary log.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();
        /// <summary>
        /// Human-readable summaries of each cloned lair location, built in RegisterLairs for its
        /// log line.
        /// </summary>
        internal static readonly List<string> LairsRegistered = new List<string>();
        /// <summary>
        /// Vanilla location names switched off for new worlds; the Contains check keeps each name
        /// from being listed twice when RegisterLairs runs again.
        /// </summary>
        internal static readonly List<string> Disabled = new List<string>();

        /// <summary>
        /// One-shot guards, so a repeated Jotunn event does not clone the bosses or the red items a
        /// second time.
        /// </summary>
        private static bool _prefabsDone, _itemsDone;

        internal const float BossReachExtra = 8f;

        /// <summary>
        /// Several Hildir dungeon spawns, including their _nochest variants, share one clone name.
        /// Lookups are ordinal and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, string> SpawnerMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Skeleton_Hildir", "VG_Skeleton_Hildir" },
            { "Skeleton_Hildir_nochest", "VG_Skeleton_Hildir" },
            { "Fenring_Cultist_Hildir", "VG_Fenring_Cultist_Hildir" },
            { "Fenring_Cultist_Hildir_nochest", "VG_Fenring_Cultist_Hildir" },
        };

        /// <summary>
        /// Built once from VampireBosses.AllCloned, so CloneForVanilla can test a name without
        /// searching the array.
        /// </summary>
        private static readonly HashSet<string> VanillaBossNames = new HashSet<string>(VampireBosses.AllCloned, StringComparer.Ordinal);

        /// <summary>
        /// Binds one minimum-distance entry per lair, keyed by clone name with lair.Min as its
        /// default. RegisterLairs later reads that entry by the same key, so binding has to happen
        /// first. The recipes are added right away, and ApplyRecipes rewrites them both after item
        /// registration and whenever the recipe config changes.
        /// </summary>
        internal static void Install(ConfigFile cfg)
        {
            foreach (LairDef lair in Lairs)
                VgConfig9.BindLair(cfg, VampireBosses.CloneName(lair.Location), lair.Min, lair.Why);

            PrefabManager.OnVanillaPrefabsAvailable += RegisterBosses;
            ZoneManager.OnVanillaLocationsAvailable += RegisterLairs;
            ItemManager.OnItemsRegistered += ApplyRecipes;
            VgConfig5.RecipesChanged += ApplyRecipes;
            AddRecipes();
        }

        // ------------------------------------------------------------------ the bosses

        private static void RegisterBosses()
        {
            // Vanilla prefabs can become available more than once, for example on a reconnect, and
            // the clones must exist only once.
            if (_prefabsDone)
                return;
            _prefabsDone = true;

            // Creates the VG_ Eikthyr item clones that the default-item swap at the end of this
            // method looks up.
            RedEikthyrItems();

            foreach (string vanilla in VampireBosses.AllCloned)
            {
                try
                {
                    // A missing vanilla boss is logged and skipped; the other bosses are still
                    // cloned.
                    GameObject src = PrefabManager.Instance.GetPrefab(vanilla);
                    if (src == null)
                    {
                        Plugin.Log.LogError("Boss prefab not found: " + vanilla);
                        continue;
                    }

                    // The clone's prefab name comes from VampireBosses.CloneName; RegisterLairs
                    // and CloneForVanilla use the same naming.
                    GameObject clone = PrefabManager.Instance.CreateClonedPrefab(VampireBosses.CloneName(vanilla), src);
                    // A clone without a Character keeps its marker but no health, defeat key or
                    // name changes.
                    Character ch = clone.GetComponent<Character>();

                    // The marker carries the vanilla name, the base health and the defeat key of
                    // the source; Marker() later finds it on live instances.
                    VgBossMarker mark = clone.AddComponent<VgBossMarker>();
                    mark.VanillaName = vanilla;
                    if (ch != null)
                    {
                        mark.BaseHealth = ch.m_health;
                        mark.DefeatKey = ch.m_defeatSetGlobalKey;
                        // Replace the authored placeholder with the assigned name of this instance,
                        // then give the clone the Vampirizm founder's title.
                        ch.m_name = OwnNames84.NameToken(clone.name) ?? ch.m_name;
                        // The own-name token is applied first, falling back to the vanilla name
                        // when there is none, and the founder title then wraps the result.
                        ch.m_name = FounderTitles38.CloneName(ch.m_name, clone.name);
                    }

                    PrefabManager.Instance.AddPrefab(clone);
                    // Only clones that were added reach this list; any exception in the block goes
                    // to the catch and skips the add.
                    Registered.Add(clone.name);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not clone boss " + vanilla + ": " + e.Message);
                }
            }

            // Point the clone's attack items at their red clones so the lightning stays red too.
            Humanoid eik = PrefabManager.Instance.GetPrefab("VG_Eikthyr")?.GetComponent<Humanoid>();
            // Changes the Eikthyr clone's default item array in place. An entry is replaced only
            // when a VG_ prefab with its name exists, so items without a red clone stay vanilla.
            if (eik != null && eik.m_defaultItems != null)
                for (int i = 0; i < eik.m_defaultItems.Length; i++)
                {
                    GameObject d = eik.m_defaultItems[i];
                    if (d == null)
                        continue;
                    GameObject cloneItem = PrefabManager.Instance.GetPrefab("VG_" + d.name);
                    if (cloneItem != null)
                        eik.m_defaultItems[i] = cloneItem;
                }

            // Lists every boss clone added during this call.
            Plugin.Log.LogInfo("Vampire bosses registered: " + string.Join(", ", Registered));
        }

        // One link of a clone's phase chain: the clone's death effect that spawned `from` spawns `to` instead.
        private static void ReplaceDeathSpawn(string clone, string from, string to)
        {
            // Both prefabs must exist and the clone needs a death-effect list; otherwise the link
            // is logged and nothing changes.
            Character self = PrefabManager.Instance.GetPrefab(clone)?.GetComponent<Character>();
            GameObject next = PrefabManager.Instance.GetPrefab(to);
            if (self == null || next == null || self.m_deathEffects?.m_effectPrefabs == null)
            {
                Plugin.Log.LogError("Phase chain " + clone + " -> " + to + " not set.");
                return;
            }
            int n = 0;
            // Each death effect whose prefab name equals `from` exactly is repointed to `to`, so
            // two matching entries both change and n becomes 2.
            foreach (var eff in self.m_deathEffects.m_effectPrefabs)
                if (eff?.m_prefab != null && eff.m_prefab.name == from)
                {
                    eff.m_prefab = next;
                    n++;
                }
            // Zero matches means `from` was misspelled or is not among the clone's death effects;
            // the error is logged but execution continues.
            if (n == 0)
                Plugin.Log.LogError("Phase chain: " + clone + " has no death effect " + from + ".");
        }

        /// <summary>
        /// Adds a guaranteed drop of exactly one creature: chance 1, min and max 1, and no scaling
        /// by level. Nothing happens if either prefab or the CharacterDrop is missing.
        /// </summary>
        private static void AddCreatureDrop(string clone, string creature)
        {
            CharacterDrop cd = PrefabManager.Instance.GetPrefab(clone)?.GetComponent<CharacterDrop>();
            GameObject c = PrefabManager.Instance.GetPrefab(creature);
            if (cd != null && c != null)
                cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = c, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false });
        }

        // Eikthyr's attack items, cloned with their trigger effect swapped to red lightning.
        private static void RedEikthyrItems()
        {
            // Guarded separately from the boss flag, because RegisterBosses calls this on every
            // run past its own guard.
            if (_itemsDone)
                return;
            _itemsDone = true;

            // Each row lists the vanilla item, the trigger effect to replace and the red effect
            // that replaces it.
            foreach (string[] item in new[]
            {
                new[] { "Eikthyr_charge", "fx_eikthyr_forwardshockwave", "fx_redlightning_launch" },
                new[] { "Eikthyr_stomp",  "fx_eikthyr_stomp",            "fx_Lightning_red" },
            })
            {
                try
                {
                    // A missing red effect leaves the trigger effects unchanged, but the item
                    // clone is still registered below and the warning reports it.
                    GameObject red = PrefabManager.Instance.GetPrefab(item[2]);
                    var def = new CustomItem("VG_" + item[0], item[0]);
                    // The shared data belongs to the new CustomItem, so the swap below changes
                    // only the VG_ clone and not the vanilla item.
                    var shared = def.ItemDrop.m_itemData.m_shared;
                    // Counts swapped effects so the case with no match can be reported without
                    // aborting.
                    int touched = 0;
                    if (red != null)
                        foreach (var eff in shared.m_triggerEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
                            if (eff?.m_prefab != null && eff.m_prefab.name == item[1])
                            {
                                eff.m_prefab = red;
                                touched++;
                            }
                    // Registered whether or not anything was swapped, so the VG_ name always
                    // resolves for the Eikthyr default-item lookup.
                    VgRegister.AddItem(def, item[0]);
                    if (touched == 0)
                        Plugin.Log.LogWarning("Red lightning: " + item[0] + " has no trigger effect " + item[1]
                            + " (or " + item[2] + " is missing).");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Red lightning item " + item[0] + " failed: " + e.Message);
                }
            }
        }

        // ------------------------------------------------------------------ the lairs

        private static void RegisterLairs()
        {
            // Read once, so every lair in this run follows the same setting.
            bool remove = VgConfig9.RemoveVanillaBosses.Value;
            foreach (LairDef lair in Lairs)
            {
                try
                {
                    // A vanilla location missing from the zone list skips only this lair.
                    ZoneSystem.ZoneLocation vanilla = ZoneManager.Instance.GetZoneLocation(lair.Location);
                    if (vanilla == null)
                    {
                        Plugin.Log.LogError("Vanilla location not found: " + lair.Location);
                        continue;
                    }

                    // Uses the same clone naming as the bosses, which is also the key the lair
                    // config was bound under in Install.
                    string cloneLoc = VampireBosses.CloneName(lair.Location);
                    // Skips the clone on a repeated event, while the enable toggle below still
                    // runs each time, so a changed setting is applied.
                    if (!CustomLocations.Exists(cloneLoc))
                    {
                        ZoneSystem.ZoneLocation added = ZoneManager.Instance.CreateClonedLocation(cloneLoc, lair.Location).ZoneLocation;
                        float defaultMin = VgConfig9.LairMinDistance[cloneLoc].Value;
                        bool upgradedDefault;
                        // EffectiveMin may swap the configured value for lair.Min, when the config
                        // still holds an older default, and reports this through upgradedDefault.
                        defaultMin = LairDistanceRules.EffectiveMin(lair.Location, defaultMin, lair.Min, out upgradedDefault);
                        if (upgradedDefault)
                            Plugin.Log.LogWarning(string.Format(
                                "[Lairs] {0}MinDistance is still the P-VAMP-09 default {1:0}; using the P-VAMP-10 band minimum {2:0} instead.",
                                cloneLoc, LairDistanceRules.OldDefault(lair.Location), lair.Min));
                        // The clone keeps the vanilla biome and quantity and only gets a new
                        // distance band.
                        added.m_minDistance = defaultMin;
                        // Keeps the band at least 500 m wide. With a configured minimum of 9800
                        // and Max 10000, the maximum becomes 10300; with the default 8000 it stays
                        // 10000.
                        added.m_maxDistance = Math.Max(defaultMin + 500f, lair.Max);
                        // Enabled explicitly, whatever the enabled state of the source location
                        // was.
                        added.m_enable = true;
                        LairsRegistered.Add(string.Format("{0} ({1}, x{2}, {3:0}-{4:0} m)",
                            cloneLoc, added.m_biome, added.m_quantity, added.m_minDistance, added.m_maxDistance));
                    }

                    // Disabling the vanilla location is what keeps the altar silent in new worlds.
                    vanilla.m_enable = !remove;
                    // Only records the name; the vanilla location itself is already disabled by
                    // the line above.
                    if (remove && !Disabled.Contains(lair.Location))
                        Disabled.Add(lair.Location);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Lair " + lair.Location + " failed: " + e.Message);
                }
            }

            // One summary line for the whole lair pass, naming the disabled locations when removal
            // is on.
            Plugin.Log.LogInfo("Vampire lairs: " + string.Join("; ", LairsRegistered)
                + (remove ? ". Vanilla boss and Hildir dungeon locations disabled for new worlds: " + string.Join(", ", Disabled)
                          : ". Vanilla boss locations kept."));
        }

        /// <summary>True when the point is inside one of the vampire lairs.</summary>
        internal static bool InLair(Vector3 pos, out string lair)
        {
            // Reset first, so every false return leaves the out value null.
            lair = null;
            Location loc = Location.GetLocation(pos, true);
            if (loc == null)
                return false;
            // Any location whose prefab name starts with VG_ counts, not only the entries in
            // Lairs.
            string name = Utils.GetPrefabName(loc.gameObject);
            if (!name.StartsWith("VG_", StringComparison.Ordinal))
                return false;
            lair = name;
            return true;
        }

        // ------------------------------------------------------------------ substitutions

        internal static string CloneForVanilla(string vanilla)
        {
            // Null means there is no substitute, both for empty input and for names that are
            // neither Hildir spawns nor boss names.
            if (string.IsNullOrEmpty(vanilla))
                return null;
            // Hildir spawns are checked first, because their clone names do not come from
            // CloneName.
            if (SpawnerMap.TryGetValue(vanilla, out var hildir))
                return hildir;
            return VanillaBossNames.Contains(vanilla) ? VampireBosses.CloneName(vanilla) : null;
        }

        // True when the seat's global key says a player holds it.
        internal static bool SeatHeldByPlayer(string seatId)
            => !string.IsNullOrEmpty(seatId)
                && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey("vg_seatheld_" + seatId.ToLowerInvariant());

        /// <summary>
        /// Delegates to VampireBosses, which maps a clone name to its seat id.
        /// </summary>
        internal static string SeatForSummon(string clone) => VampireBosses.SeatOf(clone);

        /// <summary>
        /// A null ZDO or a missing key counts as not torpid, since the deadline then defaults to 0
        /// ticks.
        /// </summary>
        internal static bool IsTorpid(ZDO zdo) => zdo != null
            && BossTorporRules.IsTorpid(zdo.GetLong("vg_boss_torpor_until", 0L), VgState.NowTicks());

        /// <summary>
        /// When no marker is live, the GetComponent lookup is skipped. Players never get a marker.
        /// </summary>
        internal static VgBossMarker Marker(Character c)
            => VgBossMarker.Live > 0 && c != null && !(c is Player) ? c.GetComponent<VgBossMarker>() : null;

        /// <summary>
        /// Only the owning instance blocks damage, and not while the boss is dying, so other peers
        /// do not decide this from a stale ZDO.
        /// </summary>
        internal static bool BlocksDamage(Character c)
        {
            VgBossMarker m = Marker(c);
            return m != null && m.IsOwner && !m.Dying && IsTorpid(m.Zdo);
        }

        /// <summary>
        /// Acts only when the hit brought health to zero or below and the boss is not already dead
        /// or dying, and only on the owner.
        /// </summary>
        internal static void AfterBossDamage(Character c)
        {
            VgBossMarker m = Marker(c);
            if (m == null || !m.IsOwner || m.Dying || c.IsDead() || c.GetHealth() > 0f)
                return;
            var zdo = m.Zdo;
            // The rules get whether this clone has torpor at all, whether it is already torpid,
            // whether it was drained, and the current health against a threshold of 0.
            if (!BossTorporRules.ShouldEnterTorpor(
                VampireBosses.HasTorpor(m.CloneName), IsTorpid(zdo),
                zdo.GetBool("vg_boss_drained", false), c.GetHealth(), 0f))
                return;
            // The deadline is in ticks. For 60 seconds that is 60 × 10,000,000 = 600,000,000 ticks
            // after NowTicks.
            long until = VgState.NowTicks() + (long)(VgConfig9.BossTorporSeconds.Value * TimeSpan.TicksPerSecond);
            zdo.Set("vg_boss_torpor_until", until);
            // One health point keeps the boss alive while it is torpid; BlocksDamage then refuses
            // further hits until the deadline passes.
            c.SetHealth(1f);
            Plugin.Log.LogInfo(string.Format("{0} fell into torpor for {1:0} s.", m.CloneName, VgConfig9.BossTorporSeconds.Value));
        }

        /// <summary>
        /// RPC handler. Only the peer that owns the boss instance acts; the others return at the
        /// marker check.
        /// </summary>
        internal static void OnBossKill(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            GameObject go = ZNetScene.instance?.FindInstance(id);
            VgBossMarker m = go != null ? go.GetComponent<VgBossMarker>() : null;
            if (m == null || !m.IsOwner)
                return;
            // Drained is written before Die, so FindTorpidBoss and the torpor rules skip this boss
            // from then on.
            m.Zdo.Set("vg_boss_drained", true);
            m.Die(true);
        }

        /// <summary>
        /// Returns the nearest torpid, undrained, living boss within range, or null. Ties go to the
        /// later one in the list because of &lt;=; with range 5 and bosses at 4 m and 3 m, the 3 m
        /// one wins.
        /// </summary>
        internal static Character FindTorpidBoss(Player self, float range)
        {
            Character best = null;
            float bestDistance = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                VgBossMarker m = Marker(c);
                if (m == null || c.IsDead() || !IsTorpid(m.Zdo) || m.Zdo.GetBool("vg_boss_drained", false))
                    continue;
                float d = Vector3.Distance(self.transform.position, c.transform.position);
                if (d <= bestDistance)
                {
                    best = c;
                    bestDistance = d;
                }
            }
            return best;
        }

        // ------------------------------------------------------------------ StarLevelSystem

        internal static void ApplySls(Character c, string clone)
        {
            // StarLevelSystem is optional; without it this returns silently.
            if (!Sls.Available)
                return;
            // Clones with no entry or an empty modifier in the config map get nothing.
            if (!VgConfig9.SlsByClone().TryGetValue(clone, out string mod) || string.IsNullOrEmpty(mod))
                return;
            // The result is logged either way, so a failed modifier shows in the log.
            bool done = Sls.AddBossModifier(c, mod);
            Plugin.Log.LogInfo("StarLevelSystem: " + clone + " " + (done ? "got" : "did not get") + " boss modifier " + mod + ".");
        }

        // ------------------------------------------------------------------ Embraced's two losses

        private static readonly Dictionary<string, float> CloneKeys = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores the real time since startup under a case-insensitive key; a later note for the
        /// same key replaces the earlier time.
        /// </summary>
        internal static void NoteCloneKey(string key)
        {
            if (!string.IsNullOrEmpty(key))
                CloneKeys[key] = Time.realtimeSinceStartup;
        }

        // True when a clone set this global key within the last 30 seconds.
        internal static bool KeyRecentlySetByClone(string key)
            => !string.IsNullOrEmpty(key) && CloneKeys.TryGetValue(key, out float at)
                && Time.realtimeSinceStartup - at < 30f;

        /// <summary>
        /// Removes the status effect of the current guardian power, looked up by the stable hash of
        /// its name, and then clears the power itself.
        /// </summary>
        internal static void ClearForsakenPower(Player p)
        {
            try
            {
                string name = p.GetGuardianPowerName();
                if (string.IsNullOrEmpty(name))
                    return;
                int hash = name.GetStableHashCode();
                // The effect is removed only when it is active; the power name is cleared either
                // way.
                if (p.GetSEMan().HaveStatusEffect(hash))
                    p.GetSEMan().RemoveStatusEffect(hash, true);
                p.SetGuardianPower("");
                p.Message(MessageHud.MessageType.Center, "$vg_msg_boss_forsaken_gone");
                Plugin.Log.LogInfo("Embraced: Forsaken power " + name + " removed.");
            }
            catch (Exception e)
            {
                // Any failure is only logged as a warning, so the caller goes on.
                Plugin.Log.LogWarning("Could not clear the Forsaken power: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ Seekers' Eggs

        internal const string RpcEggBreakReply = "VG_EggBreakReply";
        /// <summary>
        /// Prefab name of the egg. The client compares it with the prefab name, the server with its
        /// stable hash.
        /// </summary>
        internal const string DragonEgg = "DragonEgg";
        /// <summary>
        /// Server-side record of egg requests; it tells a first approval from an egg already broken
        /// by someone else.
        /// </summary>
        private static readonly EggBreakLedger EggLedger = new EggBreakLedger();
        /// <summary>
        /// The last egg this client asked about, used to drop repeated requests.
        /// </summary>
        private static ZDOID _eggAsked = ZDOID.None;
        /// <summary>
        /// Starts far in the past, so the time check never suppresses a first request.
        /// </summary>
        private static float _eggAskedAt = -99f;
        /// <summary>
        /// Metres allowed between the requesting player and the egg on the server side.
        /// </summary>
        private const float EggReach = 10f;
        internal static readonly string EggPrompt = "$vg_hover_egg_break";

        /// <summary>True when the egg would break if the player struck it now. Used by the hover
        /// prompt, so the line only shows where the hit would actually do something.</summary>
        internal static bool WouldBreak(ItemDrop drop, Player p)
            => drop != null && p != null && EggBreakRules.Breaks(
                Utils.GetPrefabName(drop.gameObject) == DragonEgg, OnItemStand(drop),
                HoldsPickaxe(p), HoldsHammer(p));

        /// <summary>Asks the server to break a Seekers' Egg the local player struck. Returns
        /// true when the swing was spent on it.</summary>
        internal static bool TryBreakEgg(ItemDrop drop, Humanoid character)
        {
            // Only the local player's own hits count, and only on an egg with a valid network
            // view.
            if (!(character is Player player) || player != Player.m_localPlayer || drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
                return false;
            if (!WouldBreak(drop, player))
                return false;
            // Returns true as soon as the request is sent, before the server answers, so the swing
            // is spent either way.
            RequestEggBreak(drop);
            return true;
        }

        /// <summary>
        /// The request handler is registered server-side and the reply handler client-side.
        /// </summary>
        internal static void RegisterEggRpcs(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_EggBreak", OnEggBreakRequest);
            VgNet.Client(rpc, RpcEggBreakReply, OnEggBreakReply);
        }

        /// <summary>
        /// Clears the ledger, the pending request and the hammer target, so nothing from a previous
        /// session carries over.
        /// </summary>
        internal static void ResetEggs()
        {
            EggLedger.Clear();
            _eggAsked = ZDOID.None;
            _eggUnderHammer = null;
        }

        /// <summary>
        /// Sends at most one request per egg every 3 s: asked at t=10, a repeat at 11.5 is dropped
        /// and one at 13.1 is sent.
        /// </summary>
        private static void RequestEggBreak(ItemDrop egg)
        {
            ZDOID id = egg.m_nview.GetZDO().m_uid;
            if (id == _eggAsked && Time.time - _eggAskedAt < 3f)
                return;
            _eggAsked = id;
            _eggAskedAt = Time.time;
            VgNet.ToServer("VG_EggBreak", VgNet.Pkg(id));
        }

        /// <summary>
        /// Runs on the server; the decision is sent back to the sender only.
        /// </summary>
        internal static void OnEggBreakRequest(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            VgServer.ModuleOnline sp = null;
            // Finds the sender among online players by uid; if none matches, sp stays null and the
            // request ends as Gone.
            foreach (VgServer.ModuleOnline m in VgServer.OnlineForModules())
                if (m.Uid == sender)
                {
                    sp = m;
                    break;
                }
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            // The prefab is compared by stable hash, because the ZDO stores the hash and not the
            // name.
            bool isEgg = zdo != null && zdo.GetPrefab() == DragonEgg.GetStableHashCode();
            // Distance is measured from the sender's player ZDO, not from anything the client
            // sent, and must be within EggReach.
            bool near = sp?.Zdo != null && zdo != null && Vector3.Distance(sp.Zdo.GetPosition(), zdo.GetPosition()) <= EggReach;
            // The ledger is consulted only for a real egg within reach; its key is built from both
            // parts of the ZDOID.
            EggBreakDecision decision = isEgg && near
                ? EggLedger.Request(EggBreakLedger.Key(id.UserID, id.ID), true, Time.realtimeSinceStartup)
                : EggBreakDecision.Gone;
            // A reply always goes back, Gone included, so the client can clear its pending request
            // and show a message.
            VgNet.ToPeer(sender, RpcEggBreakReply, VgNet.Pkg((int)decision, id));

            // Only approvals and races lost to another player are logged; Gone is not.
            if (decision == EggBreakDecision.Approved)
            {
                Plugin.Log.LogInfo("Egg break approved for " + (sp != null ? sp.Name : null) + " (" + id + ").");
            }
            else if (decision == EggBreakDecision.AlreadyBroken)
            {
                Plugin.Log.LogInfo("Egg break refused for " + (sp != null ? sp.Name : null) + " (" + id + "): another player already broke it.");
            }
        }

        internal static void OnEggBreakReply(long sender, ZPackage pkg)
        {
            var decision = (EggBreakDecision)pkg.ReadInt();
            ZDOID id = pkg.ReadZDOID();
            // Clears the pending id so the next hit can send again without waiting out the 3 s
            // window.
            if (id == _eggAsked)
                _eggAsked = ZDOID.None;

            Player local = Player.m_localPlayer;
            // Losing the race gets its own message, distinct from the general refusal below.
            if (decision == EggBreakDecision.AlreadyBroken)
            {
                local?.Message(MessageHud.MessageType.Center, "$vg_msg_egg_already_broken");
                return;
            }
            // Every decision other than Approved or AlreadyBroken, Gone included, shows the "not
            // here" message.
            if (decision != EggBreakDecision.Approved)
            {
                local?.Message(MessageHud.MessageType.Center, "$vg_msg_egg_not_here");
                return;
            }

            // The approved egg is looked up again by id, since the reply arrives later than the
            // hit.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            ItemDrop approved = go != null ? go.GetComponent<ItemDrop>() : null;
            // The egg may be gone by the time the reply arrives.
            if (approved == null || approved.m_nview == null || !approved.m_nview.IsValid())
                return;
            // The client that got the approval does the destroying and spawns the tears.
            BreakEgg(approved);
        }

        // The hover prompt on a Seekers' Egg. The game composes the line as
        // "[<KEY_Use>] <m_name>" (ItemDrop.GetHoverText), so this appends a second line while
        // the hit would actually break the egg.
        internal static string EggHoverSuffix(ItemDrop drop)
        {
            // Returns an empty suffix when the hit would do nothing, so only the game's own line
            // is shown.
            Player p = Player.m_localPlayer;
            if (!WouldBreak(drop, p))
                return "";
            // The key name is resolved like any other token, so it shows the player's bound key.
            return VgText.Resolve(VgLang.Concat("\n[<color=yellow><b>$KEY_Use</b></color>] ", EggPrompt));
        }

        // ------------------------------------------------------------------ the egg under the hammer

        private static ItemDrop _eggUnderHammer;
        /// <summary>
        /// Created lazily inside OnGUI, because GUI.skin can be read only during a GUI call.
        /// </summary>
        private static GUIStyle _eggStyle;

        /// <summary>
        /// Checks the right hand first, then the left; a null player gives false.
        /// </summary>
        internal static bool HoldsPickaxe(Player p)
        {
            if (IsPickaxe(p?.GetRightItem()))
                return true;
            return IsPickaxe(p?.GetLeftItem());
        }

        /// <summary>
        /// Same order as HoldsPickaxe, right hand before left.
        /// </summary>
        internal static bool HoldsHammer(Player p)
        {
            if (IsHammer(p?.GetRightItem()))
                return true;
            return IsHammer(p?.GetLeftItem());
        }

        /// <summary>
        /// Any item with the Pickaxes skill counts, not one named item.
        /// </summary>
        private static bool IsPickaxe(ItemDrop.ItemData item)
            => item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Pickaxes;

        /// <summary>
        /// Matches the hammer either by its shared name token or by the name of its drop prefab.
        /// </summary>
        private static bool IsHammer(ItemDrop.ItemData item)
            => item?.m_shared != null && (item.m_shared.m_name == "$item_hammer"
                || item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer");

        /// <summary>
        /// An egg on an item stand is a parented child of the stand, so both the parent check and
        /// the ItemStand search have to pass.
        /// </summary>
        private static bool OnItemStand(ItemDrop drop)
            => drop.transform.parent != null && drop.GetComponentInParent<ItemStand>() != null;

        // While in build mode holding a hammer, find the egg right under the crosshair and offer the
        // press.
        private static void UpdateHammerEgg(Player p)
        {
            // Cleared every tick, so the on-screen prompt disappears as soon as any condition
            // below fails.
            _eggUnderHammer = null;
            if (p == null || p.IsDead() || !p.InPlaceMode() || !HoldsHammer(p) || GameCamera.instance == null || VgClient.ActionsBlocked)
                return;

            Transform cam = GameCamera.instance.transform;
            // The ray reaches 50 m along the camera view against the player's interact mask; the
            // actual reach is checked against the eye point further down.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, p.m_interactMask))
                return;
            ItemDrop drop = hit.collider != null ? hit.collider.GetComponentInParent<ItemDrop>() : null;
            // WouldBreak also keeps items that are not eggs, or eggs on a stand, from being
            // offered.
            if (drop == null || !WouldBreak(drop, p))
                return;
            // Hits beyond the player's normal interact distance are ignored even if the ray found
            // them.
            if (Vector3.Distance(p.GetEyePoint(), hit.point) > p.m_maxInteractDistance)
                return;

            _eggUnderHammer = drop;
            // Acts on the frame the Use or JoyUse button goes down, and only when VgInput allows
            // taking input.
            if (VgInput.TakeInput() && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")))
            {
                if (drop.m_nview != null && drop.m_nview.IsValid())
                {
                    RequestEggBreak(drop);
                    // Hides the prompt right after the press, until the next tick finds the egg
                    // again.
                    _eggUnderHammer = null;
                }
            }
        }

        /// <summary>
        /// Draws the hammer prompt only while UpdateHammerEgg has a target.
        /// </summary>
        internal static void OnGUI()
        {
            if (_eggUnderHammer == null)
                return;
            if (_eggStyle == null)
                _eggStyle = new GUIStyle(GUI.skin.box) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            // Falls back to "E" when localization is not loaded yet.
            string key = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "E";
            // A 260 × 28 px box, centred horizontally and 40 px below the middle of the screen.
            GUI.Label(new Rect(Screen.width / 2f - 130f, Screen.height / 2f + 40f, 260f, 28f),
                VgText.L("$vg_hover_egg_key_prompt", key, VgText.L(EggPrompt)), _eggStyle);
        }


        private static void BreakEgg(ItemDrop egg)
        {
            Vector3 pos = egg.transform.position;
            // Ownership is taken before the destroy, so this client removes the networked egg as
            // its owner.
            egg.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(egg.gameObject);
            GameObject tearPrefab = ObjectDB.instance?.GetItemPrefab("DragonTear");
            // The number of tears comes from the configured value through EggRules.
            int tears = EggRules.TearsFromBreaking(VgConfig9.TearsPerEgg.Value);
            // Each tear spawns 0.3 m above the egg with up to 0.3 m of random offset, so they do
            // not stack in one spot. No tears appear if the DragonTear prefab is missing.
            if (tearPrefab != null)
                for (int i = 0; i < tears; i++)
                    UnityEngine.Object.Instantiate(tearPrefab, pos + Vector3.up * 0.3f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$vg_msg_egg_breaks");
        }


        // ------------------------------------------------------------------ starred drops

        internal static void AddStarredDrops(CharacterDrop drop, List<KeyValuePair<GameObject, int>> list)
        {
            // Players and a missing CharacterDrop or list are skipped; the rolled drops are
            // appended to the caller's list.
            Character c = (drop != null) ? drop.GetComponent<Character>() : null;
            if (c == null || list == null || c is Player)
            {
                return;
            }
            // The roll uses the creature's prefab name and star level, the configured drop table
            // and Unity's random value.
            foreach (KeyValuePair<string, int> item in StarredDrops.Roll(Utils.GetPrefabName(c.gameObject), c.GetLevel(), VgConfig9.Drops, () => UnityEngine.Random.value))
            {
                // Items are looked up in ObjectDB first, then among all network prefabs, so
                // non-item prefabs can drop too.
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(item.Key) ?? ZNetScene.instance?.GetPrefab(item.Key);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("[BossItems] item not found: " + item.Key);
                }
                else
                {
                    list.Add(new KeyValuePair<GameObject, int>(prefab, item.Value));
                }
            }
        }

        // ------------------------------------------------------------------ P-VAMP-09 recipes

        internal const string HatefulBloodRecipe = "Recipe_VG_HatefulBlood";
        /// <summary>
        /// Names under which the recipes are added and later found again by ApplyRecipes.
        /// </summary>
        internal const string SwampKeyRecipe = "Recipe_VG_CryptKey";
        internal const string ShrineWaterRecipe = "Recipe_VG_HolyWater_Shrine";

        /// <summary>
        /// Called once from Install with the current config text. The shrine recipe gets no
        /// station, so it has no crafting table.
        /// </summary>
        private static void AddRecipes()
        {
            AddRecipe(HatefulBloodRecipe, "HatefulBlood", "piece_magetable", VgConfig9.HatefulBloodRecipe.Value);
            AddRecipe(SwampKeyRecipe, "CryptKey", "piece_workbench", VgConfig9.SwampKeyRecipe.Value);
            // The shrine procedure, not a work table, is the crafting station.
            AddRecipe(ShrineWaterRecipe, "VG_HolyWater", null, VgConfig9.ShrineHolyWaterRecipe.Value);
        }

        /// <summary>
        /// Always crafts one item. The requirements are parsed from the config text, and a failure
        /// is logged so the other recipes are still added.
        /// </summary>
        private static void AddRecipe(string name, string item, string station, string text)
        {
            try
            {
                var cfg = new RecipeConfig { Name = name, Item = item, Amount = 1,
                    Requirements = VgItems.ParseRequirements(text) };
                // A null or empty station leaves the recipe without a crafting station.
                if (!string.IsNullOrEmpty(station))
                    cfg.CraftingStation = station;
                ItemManager.Instance.AddRecipe(new CustomRecipe(cfg));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Recipe " + name + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the existing recipes from the current config text. All three share one try, so
        /// a failure stops the ones after it.
        /// </summary>
        private static void ApplyRecipes()
        {
            try
            {
                VgItems.SetRecipeByName(HatefulBloodRecipe, VgConfig9.HatefulBloodRecipe.Value);
                VgItems.SetRecipeByName(SwampKeyRecipe, VgConfig9.SwampKeyRecipe.Value);
                VgItems.SetRecipeByName(ShrineWaterRecipe, VgConfig9.ShrineHolyWaterRecipe.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-09 recipes not applied: " + e.Message);
            }
        }

        /// <summary>True when the local player may make holy water at a nearby shrine.</summary>
        internal static bool ShrineWaterAllowed(Player p)
        {
            // Needs the FotG integration loaded; without it holy water is never allowed at a
            // shrine.
            if (p == null || !FotG.Loaded)
                return false;
            // The configured shrine range is passed both to the shrine search and to the rule
            // check below.
            float dist = FotG.NearestShrineDistance(p.transform.position, VgConfig9.ShrineRange.Value);
            bool known = FotG.LocalPatron(out int god, out int army);
            // The god counts only when the patron lookup succeeded and returned a god index of 0
            // or more.
            return GodRules.ShrineHolyWaterAllowed(dist, VgConfig9.ShrineRange.Value, army,
                3, known && god >= 0);
        }

        // ------------------------------------------------------------------ client tick

        internal static void ClientUpdate(Player p)
        {
            // The hammer-egg check runs inside a try, so an error cannot stop the rest of the
            // client update.
            try
            {
                UpdateHammerEgg(p);
            }
            catch (Exception e)
            {
                // Drops the target after an error, so OnGUI does not keep drawing a stale prompt.
                _eggUnderHammer = null;
                Plugin.Log.LogWarning("Egg check failed: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ boot

        internal static void WarnIfNoLairs()
        {
            try
            {
                // Only matters when vanilla boss locations are removed; otherwise the vanilla
                // altars are still there.
                if (!VgConfig9.RemoveVanillaBosses.Value || ZoneSystem.instance == null)
                    return;
                int n = 0;
                // Counts placed location instances whose prefab name starts with VG_, the same
                // test InLair uses.
                foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
                    if (li.m_location?.m_prefab.name != null && li.m_location.m_prefab.name.StartsWith("VG_", StringComparison.Ordinal))
                        n++;
                // With no lairs in the world, the removed vanilla altars leave nothing to summon.
                if (n == 0)
                    Plugin.Log.LogWarning("RemoveVanillaBosses is on, but this world has no vampire lairs (it was generated before 0.4.0). Vanilla altars are silent and boss Vegvisirs find nothing. Use a new world, or set [Bosses] RemoveVanillaBosses = false for this world.");
                else
                    Plugin.Log.LogInfo("This world has " + n + " vampire lairs.");
                // Besides the log line, the missing lairs are reported to the health checks under
                // "world".
                if (n == 0)
                    HealthHooks.Report("world",
                        "No vampire lairs in this world (generated before 0.4.0) while [Bosses] RemoveVanillaBosses is on: vanilla altars are silent, boss Vegvisirs find nothing.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Lair check failed: " + e.Message);
            }
        }
    }
}
