/*
 * Builds and wires in the hunter raid. When Jotunn reports the vanilla prefabs ready, a copy of
 * the arbalest is tuned for AI use and a hunter NPC is built with it, carrying a stake, tuned AI,
 * a fixed look and a HunterBrain. HunterRaidKind chooses online vampire players who have one of
 * their own coffins or croft entrances within the base radius, where the villages allow a raid,
 * and anchors the raid there. On the client, ClientSpawn places hunters at edge points facing the
 * base and writes the base and target onto each ZDO for the brain to read. HuntersModule registers
 * the prefabs, the raid kind, the stake RPC and the patches, runs the vanilla raid guard each
 * server tick and clears shared state on reset.
 */
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Raids
{
    // Builds the hunter NPC and its crossbow once the vanilla prefabs are available.
    internal static class HunterPrefabs
    {
        /// <summary>
        /// Hit points handed to NpcBody.Create for the hunter body.
        /// </summary>
        internal const float Health = 120f;
        internal const string DisplayName = "$vg_name_hunter_npc";

        /// <summary>
        /// Set on the first Create so the prefabs are built only once, even if the event is raised
        /// again.
        /// </summary>
        private static bool _done;
        internal static void Install()
        {
            // Create runs when Jotunn raises the event, and it unsubscribes itself on that first
            // run.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            if (_done) return;
            _done = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            GameObject crossbow = null;
            // A crossbow failure is logged and the hunter is still built with a null crossbow,
            // which CreateHunter then leaves out of the default items.
            try { crossbow = CreateCrossbow(); }
            catch (System.Exception e) { Plugin.Log.LogError("Hunter crossbow not created: " + e.Message); }
            try { CreateHunter(crossbow); }
            catch (System.Exception e) { Plugin.Log.LogError("Hunter NPC not created: " + e); }
        }

        private static GameObject CreateCrossbow()
        {
            // The clone needs its base prefab; the exception thrown here is caught and logged in
            // Create.
            if (PrefabManager.Instance.GetPrefab("CrossbowArbalest") == null)
                throw new System.Exception("CrossbowArbalest not found");
            CustomItem item = new CustomItem("VG_HunterCrossbow", "CrossbowArbalest");
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            // The AI uses the crossbow on enemies between 4 m and 30 m, with at least 3 s between
            // attacks.
            s.m_aiAttackRange = 30f;
            s.m_aiAttackRangeMin = 4f;
            s.m_aiAttackInterval = 3f;
            s.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            // The attack no longer needs a reload, so the AI can fire again without going through
            // a reload step.
            if (s.m_attack != null) s.m_attack.m_requiresReload = false;
            // Registered under the base prefab name it was cloned from.
            VgRegister.AddItem(item, "CrossbowArbalest");
            return item.ItemPrefab;
        }

        private static void CreateHunter(GameObject crossbow)
        {
            // Starting gear for the body; the bone bolts are the crossbow's ammunition, and
            // HunterBrain.Stock later tops them up.
            var items = new[] { "Torch", "BoltBone", "ArmorLeatherChest", "ArmorLeatherLegs" };
            GameObject hunter = NpcBody.Create("VG_Hunter", "hunters", DisplayName, "Charred_Melee",
                Character.Faction.Dverger, HunterPrefabs.Health, items, VgConfig12.HunterDrops.Value);
            Humanoid humanoid = hunter.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                // The body's default items are copied, with null treated as empty, so the crossbow
                // and stake can be appended.
                List<GameObject> defaults = new List<GameObject>(humanoid.m_defaultItems ?? new GameObject[0]);
                if (crossbow != null) defaults.Add(crossbow);
                // The stake is carried along; the brain keeps it from being swung as a weapon.
                GameObject stake = ItemManager.Instance.GetItem("VG_WoodenStake")?.ItemPrefab;
                if (stake != null) defaults.Add(stake);
                else Plugin.Log.LogWarning("Hunter: stake item not found; hunters carry no stake (staking still works server side).");
                humanoid.m_defaultItems = defaults.ToArray();
            }
            TuneAi(hunter.GetComponent<MonsterAI>());
            VgBodyLook look = hunter.GetComponent<VgBodyLook>();
            if (look != null)
            {
                // A fixed look: model 0, Hair1 with no beard, light brown hair and neutral skin.
                look.Model = 0;
                look.HairItem = "Hair1";
                look.BeardItem = "";
                look.HairColor = new Vector3(0.6f, 0.5f, 0.4f);
                look.SkinColor = Vector3.one;
            }
            // HunterBrain chooses targets, runs the flee phase and despawns the hunter.
            hunter.AddComponent<HunterBrain>();
            Plugin.Log.LogInfo($"Hunter NPC VG_Hunter created ({humanoid?.m_defaultItems?.Length ?? 0} default items).");
        }

        // Hunters never flee, hunt or chase on their own; the brain picks their targets.
        private static void TuneAi(MonsterAI ai)
        {
            if (ai == null) return;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeInLava = true;
            ai.m_aggravatable = false;
            ai.m_passiveAggresive = false;
            ai.m_enableHuntPlayer = false;
            ai.m_sleeping = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_attackPlayerObjects = false;
            ai.m_maxChaseDistance = 0f;
            // View and hearing ranges are raised to at least 50 m and 30 m; a larger value from
            // the base prefab is kept.
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
            ai.m_hearRange = Mathf.Max(ai.m_hearRange, 30f);
        }

    }

    /// <summary>
    /// Raid kind registered with RaidScheduler; its Kind "hunters" is also the group name used when
    /// the NPCs are built and spawned.
    /// </summary>
    internal sealed class HunterRaidKind : IRaidKind
    {
        public string Kind { get { return "hunters"; } }
        /// <summary>
        /// Read from config on each access, so a changed chance applies without registering again.
        /// </summary>
        public float Chance { get { return VgConfig12.HunterChance.Value; } }
        public string StartText { get { return "$vg_msg_raid_hunters_start"; } }
        public string EndText { get { return "$vg_msg_raid_hunters_end"; } }

        /// <summary>
        /// Prefab hash sets filled lazily by Hashes; the stable hashes match what ZDO.GetPrefab
        /// returns.
        /// </summary>
        private static HashSet<int> _coffins, _crofts;
        // Interior height stored on a croft entrance's ZDO.
        private const string HavenInteriorHeightKey = "OU_InteriorHeight";
        private static void Hashes()
        {
            if (_coffins != null) return;
            _coffins = new HashSet<int> { StringExtensionMethods.GetStableHashCode("VampirizmWoodenCoffin"), StringExtensionMethods.GetStableHashCode("VampirizmVampireCoffin") };
            _crofts = new HashSet<int> { StringExtensionMethods.GetStableHashCode("OdinsUndercroft"), StringExtensionMethods.GetStableHashCode("OdinsMinicroft") };
        }

        /// <summary>
        /// Also used by HunterBrain.PieceOk to recognise croft entrances among pieces.
        /// </summary>
        internal static bool IsCroftEntrance(int prefabHash) { Hashes(); return _crofts.Contains(prefabHash); }

        public void SizeRange(out int min, out int max)
        {
            min = VgConfig12.HunterMobMin.Value;
            max = VgConfig12.HunterMobMax.Value;
        }

        /// <summary>
        /// For each online module player it needs a valid ZDO, vampire state, an owned haven within
        /// BaseRadius and village permission; only then is a target added.
        /// </summary>
        public void FindTargets(List<RaidTarget> into)
        {
            if (ZDOMan.instance == null) return;
            Hashes();
            float radius = VgConfig12.BaseRadius.Value;
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
            {
                Vector3 anchor;
                float dist;
                if (o.Zdo == null || !VgState.IsVampire(o.Zdo) ||
                    !FindHaven(o.PlayerId, o.Zdo.GetPosition(), radius, out anchor, out dist) ||
                    !Villages.VillageSense.RaidAllowed(anchor, o.Zdo.GetPosition())) continue;
                var t = new RaidTarget { Uid = o.Uid, PlayerId = o.PlayerId, Name = o.Name,
                    AnchorPos = anchor, IsVampire = true };
                // The player is placed at the found distance from the anchor, in the player's direction.
                Vector3 away = o.Zdo.GetPosition() - anchor;
                // Example: anchor at the origin, player at (6,0,8), dist 10 gives PlayerPos
                // (6,0,8); with an interior-band dist of 4 it gives (2.4,0,3.2). A player on the
                // anchor maps to the anchor itself.
                t.PlayerPos = anchor + (away.sqrMagnitude > 1e-4f ? away.normalized * dist : Vector3.zero);
                into.Add(t);
            }
        }

        // Nearest coffin or croft entrance owned by the player within the radius; a croft's interior band
        // counts as close.
        internal static bool FindHaven(long playerId, Vector3 playerPos, float radius,
            out Vector3 anchor, out float distance)
        {
            // distance starts at MaxValue, so the first owned haven inside the radius is taken and
            // later ones must be strictly closer.
            anchor = Vector3.zero;
            distance = float.MaxValue;
            // Scan and Visited are shared static buffers, so two FindHaven calls must not overlap.
            Scan.Clear();
            Visited.Clear();
            Vector2s around = ZoneSystem.GetZone(playerPos);
            // Zones are 64 m wide; a radius of 100 gives 2 steps, so a 5x5 block of 25 zones
            // around the player's zone is searched.
            int steps = Mathf.CeilToInt(radius / 64f);
            for (int dx = -steps; dx <= steps; dx++)
                for (int dy = -steps; dy <= steps; dy++)
                    ZDOMan.instance.FindObjects(new Vector2s(around.x + dx, around.y + dy), Scan, Visited);
            bool found = false;
            foreach (ZDO zdo in Scan)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                int prefab = zdo.GetPrefab();
                bool coffin = _coffins.Contains(prefab);
                // A prefab found in the coffin set is never also treated as a croft.
                bool croft = !coffin && _crofts.Contains(prefab);
                if (!coffin && !croft) continue;
                long creator = RaidScheduler.CreatorOf(zdo);
                // Coffins are checked against both the owner field and the creator, while croft
                // entrances are checked against the creator only.
                if (coffin && !HunterRules.OwnsCoffin(playerId, zdo.GetLong(ZDOVars.s_owner, 0L), creator)) continue;
                if (croft && !HunterRules.OwnsEntrance(playerId, creator)) continue;
                Vector3 p = zdo.GetPosition();
                float dx = playerPos.x - p.x, dy = playerPos.y - p.y, dz = playerPos.z - p.z;
                // The interior height comes from the entrance's ZDO and is NaN when the key is
                // absent; HavenRules decides how a NaN height is handled.
                bool interior = croft && HavenRules.InInteriorBand(dx, dz, dy, zdo.GetFloat(HavenInteriorHeightKey, float.NaN));
                float d = HunterRules.EffectiveDistance(dx, dy, dz, interior);
                // Havens beyond the radius are dropped, and on equal distance the one found first
                // is kept.
                if (d > radius || d >= distance) continue;
                distance = d;
                anchor = p;
                found = true;
            }
            // Cleared again so the static buffer does not hold on to ZDOs between calls.
            Scan.Clear();
            return found;
        }

        /// <summary>
        /// A seeded System.Random means the same seed gives the same edge points; at most 50
        /// hunters are spawned, whatever the size.
        /// </summary>
        public System.Collections.Generic.List<ZDOID> ClientSpawn(long raidId, Vector3 basePos, int size, int seed)
        {
            var ids = new System.Collections.Generic.List<ZDOID>();
            Player local = Player.m_localPlayer;
            // The local player becomes the hunters' target id, or 0 when there is no local player.
            long targetId = local != null ? local.GetPlayerID() : 0L;
            System.Random rnd = new System.Random(seed);
            for (int i = 0; i < size && i < 50; i++)
            {
                Vector3 point = RaidScheduler.EdgePoint(rnd, basePos);
                Vector3 toward = basePos - point;
                toward.y = 0f;
                // Hunters face the base horizontally; when an edge point lies within 0.1 m of the
                // base, the identity rotation is used.
                Quaternion rot = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity;
                Character hunter = NpcBody.Spawn("VG_Hunter", point, rot, "hunters", raidId,
                    delegate (ZDO zdo)
                    {
                        // Runs on each new hunter's ZDO; HunterBrain reads vg_hunter_base as its
                        // flee origin and piece area, and vg_hunter_target as the owner whose
                        // pieces it may attack.
                        zdo.Set("vg_hunter_base", basePos);
                        zdo.Set("vg_hunter_target", targetId);
                    });
                if (hunter != null) ids.Add(hunter.GetZDOID());
            }
            Plugin.Log.LogInfo($"Hunter raid {raidId}: {ids.Count} hunters spawned around {basePos}.");
            return ids;
        }

        /// <summary>
        /// Reused per call to avoid new allocations; see FindHaven for their use.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
    }

    // Wires the hunter raid in: its patches, prefabs, raid kind and stake RPC.
    internal static class HuntersModule
    {
        /// <summary>
        /// Harmony patch classes for the module, including HunterFleePatch, which carries out the
        /// brain's flee moves.
        /// </summary>
        internal static System.Type[] Patches
        {
            get
            {
                return new[]
                {
                    typeof(VanillaRaidBlockPatch),
                    typeof(AdminEventScopePatch),
                    typeof(SlsRaidCheckPatch),
                    typeof(SlsForcedRaidPatch),
                    typeof(HunterFleePatch),
                    typeof(SlsRelayedCommandScopePatch),
                };
            }
        }

        internal static void Install(ConfigFile cfg)
        {
            // Subscribing here must come before Jotunn raises OnVanillaPrefabsAvailable, or the
            // hunter prefabs are never built.
            HunterPrefabs.Install();
            RaidScheduler.Register(new HunterRaidKind());
        }

        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            // Server handler for the stake request that HunterBrain.Channel sends once a channel
            // completes.
            VgNet.Server(rpc, "VG_HunterStake", VgServer.OnHunterStake);
        }

        internal static void ClientUpdate(Player p)
        {
        }

        internal static void ServerTick()
        {
            // Called on each server tick; the guard is kept by VanillaRaids.
            VanillaRaids.ServerGuard();
        }

        internal static void OnGUI()
        {
        }

        /// <summary>
        /// Clears vanilla raid state and the static flee map that HunterFleePatch reads.
        /// </summary>
        internal static void Reset()
        {
            VanillaRaids.Reset();
            HunterBrain.Fleeing.Clear();
        }
    }
}
