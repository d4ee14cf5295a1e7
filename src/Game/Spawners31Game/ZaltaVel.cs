/*
 * Turns cloned vanilla spawner prefabs into hammer-built spawner pieces that periodically raise
 * creatures, and patches the game so those creatures get tier-based health and damage, custom
 * enemy rules and optional drop suppression. Install hooks Register to prefab availability. Each
 * VgSpawner31 polls on its network owner and calls Raise, which writes vg_sp_* tags into the
 * creature's ZDO. Note then decodes those tags into the shared Raised cache, and the Awake patch
 * does the same for creatures loaded later. The builder list from OnBuilders decides whether
 * builder-owned spawners and creatures count as active, and Reset clears that session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Game.Spawners32Game;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Spawners31Game
{
    internal static class Spawners31Client
    {
        /// <summary>
        /// Player ID to clan, rebuilt from each builder list. _haveList separates "no list received
        /// yet" from a list that is empty.
        /// </summary>
        private static readonly Dictionary<long, string> Builders = new Dictionary<long, string>();
        /// <summary>
        /// Original requirement amounts per spawner prefab, copied once so every cost rescale
        /// starts from the base instead of compounding on the last result.
        /// </summary>
        private static readonly Dictionary<string, Piece.Requirement[]> BaseCost =
            new Dictionary<string, Piece.Requirement[]>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of decoded raised-creature tags keyed by character instance. Keys can become
        /// Unity-null once a creature is destroyed, and Note prunes those.
        /// </summary>
        internal static readonly Dictionary<Character, RaisedInfo> Raised =
            new Dictionary<Character, RaisedInfo>();
        /// <summary>
        /// Clan the current piece costs were last computed for. It starts null, so the first pass
        /// with an empty clan string still runs.
        /// </summary>
        private static string _costClan;
        private static bool _registered;
        private static bool _haveList;
        /// <summary>
        /// Time.time before which ClientUpdate does nothing, giving one cost check every 2 seconds.
        /// </summary>
        private static float _nextCost;

        /// <summary>
        /// Harmony patch classes for the caller to apply, including the two drop patches defined at
        /// the end.
        /// </summary>
        internal static Type[] Patches
        {
            get
            {
                return new[]
                {
                    typeof(SpawnerPlacePatch31),
                    typeof(RaisedHealthPatch31),
                    typeof(RaisedDamagePatch31),
                    typeof(RaisedEnemyPatch31),
                    typeof(RaisedLeashPatch31),
                    typeof(SpawnerDamagePatch31),
                    typeof(SpawnerRpcDamagePatch31),
                    typeof(RaisedAwakePatch31),
                    typeof(RaisedNoDropListPatch34),
                    typeof(RaisedNoDeathDropPatch34)
                };
            }
        }

        /// <summary>
        /// Register removes itself from this event after its first run.
        /// </summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Clears per-session state. With _haveList false, BuilderActive reports nothing active
        /// until a new list arrives. Registered prefabs and the BaseCost snapshot are kept.
        /// </summary>
        internal static void Reset()
        {
            Builders.Clear();
            _haveList = false;
            _costClan = null;
            Raised.Clear();
            Spawners32Client.Reset();
        }

        /// <summary>
        /// Returns false with an empty clan before any list arrives or for builder 0. For an
        /// unknown builder, TryGetValue returns false and sets clan to null.
        /// </summary>
        internal static bool BuilderActive(long builder, out string clan)
        {
            clan = "";
            if (!_haveList || builder == 0L)
                return false;
            return Builders.TryGetValue(builder, out clan);
        }

        /// <summary>
        /// Parses "id:clan" entries separated by semicolons and replaces the whole map. For
        /// example, "12:red;bad;34:" yields 12 mapped to "red" and 34 mapped to "". "bad" is
        /// skipped because it has no colon, and a duplicate id keeps its last clan.
        /// </summary>
        internal static void OnBuilders(long sender, ZPackage pkg)
        {
            string list = pkg.ReadString();
            Builders.Clear();
            if (list == null)
                list = "";
            foreach (string entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                long id;
                if (colon > 0 && long.TryParse(entry.Substring(0, colon), out id))
                    Builders[id] = entry.Substring(colon + 1);
            }
            // Set even when the list is empty, so every builder then reads as inactive rather than
            // unknown.
            _haveList = true;
        }

        private static void Register()
        {
            // The flag and the unsubscribe together make registration run once, even if the event
            // fires again.
            if (_registered)
                return;
            _registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (SpawnerDef def in Spawners31.All)
            {
                try
                {
                    string source = Spawners32Client.SourceFor(def);
                    if (source == null)
                    {
                        Plugin.Log.LogWarning("Spawner " + def.Prefab +
                            ": no vanilla spawner prefab to clone; not built.");
                        continue;
                    }
                    // Removing SpawnArea and CreatureSpawner, including those on inactive
                    // children, leaves VgSpawner31 as the only spawning logic on the clone.
                    GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(def.Prefab, source);
                    foreach (SpawnArea area in prefab.GetComponentsInChildren<SpawnArea>(true))
                        UnityEngine.Object.DestroyImmediate(area);
                    foreach (CreatureSpawner spawner in prefab.GetComponentsInChildren<CreatureSpawner>(true))
                        UnityEngine.Object.DestroyImmediate(spawner);
                    // A Piece is needed for hammer placement and for GetCreator in
                    // VgSpawner31.Start.
                    if (prefab.GetComponent<Piece>() == null)
                        prefab.AddComponent<Piece>();
                    // Kind is all the component stores; it looks up the rest of the definition
                    // through Spawners31.Def.
                    prefab.AddComponent<VgSpawner31>().Kind = def.Kind;
                    AddLook(prefab, def);
                    // Build cost comes from the configured recipe string for this definition,
                    // parsed into requirements.
                    PieceConfig config = new PieceConfig
                    {
                        Name = def.NameToken,
                        Description = def.DescToken,
                        PieceTable = "_HammerPieceTable",
                        Category = "Misc",
                        Requirements = VgItems.ParseRequirements(VgConfig32S.Recipe(def))
                    };
                    // When AddPiece returns false, the success log is skipped.
                    if (!VgRegister.AddPiece(new CustomPiece(prefab, false, config), def.IconPrefabs))
                        continue;
                    // Only used in the log line: the first icon prefab that resolves to an icon,
                    // otherwise "Hammer".
                    string icon = def.IconPrefabs.FirstOrDefault(n => VgRegister.IconOf(n) != null) ?? "Hammer";
                    Plugin.Log.LogInfo(string.Format(
                        "Spawner registered: {0} <- {1} (raises {2}, tier {3}, {4}; icon {5}).",
                        def.Prefab, source, def.Creature, def.Tier, def.Clan, icon));
                }
                catch (Exception ex)
                {
                    // A failing definition is logged and the loop goes on to the next one.
                    Plugin.Log.LogError("Spawner " + def.Prefab + " not built: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies one mesh per look prefab onto a new child object. Children sit at height 0.6 with
        /// scale 1.5, starting at x = -0.35 and stepping 0.7, so three parts land at -0.35, 0.35
        /// and 1.05.
        /// </summary>
        private static void AddLook(GameObject go, SpawnerDef def)
        {
            float x = -0.35f;
            foreach (string name in def.LookPrefabs)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(name);
                MeshFilter filter = source != null
                    ? source.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.sharedMesh != null)
                    : null;
                MeshRenderer renderer = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                // A MeshFilter without a MeshRenderer leaves mesh null, so the skinned-mesh
                // fallback below is tried.
                Mesh mesh = renderer != null ? filter.sharedMesh : null;
                Material[] materials = renderer != null ? renderer.sharedMaterials : null;
                if (mesh == null && source != null)
                {
                    SkinnedMeshRenderer skinned = source.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                        .FirstOrDefault(m => m.sharedMesh != null);
                    if (skinned != null)
                    {
                        mesh = skinned.sharedMesh;
                        materials = skinned.sharedMaterials;
                    }
                }
                if (mesh == null)
                {
                    Plugin.Log.LogInfo("Spawner " + def.Prefab + ": look part " + name + " not found (skipped).");
                    // x only advances for parts that were found, so a skipped part leaves no gap.
                    continue;
                }
                GameObject look = new GameObject("vg_look_" + name);
                look.transform.SetParent(go.transform, false);
                look.transform.localPosition = new Vector3(x, 0.6f, 0f);
                look.transform.localScale = Vector3.one * 1.5f;
                look.AddComponent<MeshFilter>().sharedMesh = mesh;
                look.AddComponent<MeshRenderer>().sharedMaterials = materials;
                x += 0.7f;
            }
        }

        /// <summary>
        /// Every 2 seconds, rescales spawner piece costs, but only when the local player's clan has
        /// changed since the last pass. A non-vampire counts as the empty clan.
        /// </summary>
        internal static void ClientUpdate(Player p)
        {
            if (p == null || Time.time < _nextCost)
                return;
            _nextCost = Time.time + 2f;
            string clan = VgState.IsVampire(p) ? VgClient.KnownClan : "";
            if (clan == _costClan)
                return;
            _costClan = clan;
            foreach (SpawnerDef def in Spawners31.All)
            {
                // Spawner definitions whose piece was never registered, or has no resources, are
                // skipped.
                Piece piece = PieceManager.Instance.GetPiece(def.Prefab)?.Piece;
                if (piece == null || piece.m_resources == null)
                    continue;
                Piece.Requirement[] baseCost;
                // First sighting of a prefab: copy its requirements field by field as the base
                // cost.
                if (!BaseCost.TryGetValue(def.Prefab, out baseCost))
                {
                    BaseCost[def.Prefab] = baseCost = piece.m_resources.Select(r => new Piece.Requirement
                    {
                        m_resItem = r.m_resItem,
                        m_amount = r.m_amount,
                        m_recover = r.m_recover,
                        m_amountPerLevel = r.m_amountPerLevel
                    }).ToArray();
                }
                bool ownClan = Spawners31.OwnClan(clan, def);
                // Only m_amount is rewritten, index by index against the base. The loop stops at
                // the shorter array, and the result depends on whether this is the player's own
                // clan and on the configured percent.
                for (int i = 0; i < piece.m_resources.Length && i < baseCost.Length; i++)
                    piece.m_resources[i].m_amount = Spawners31.Cost(baseCost[i].m_amount, ownClan,
                        VgConfig31.OwnClanCostPercent.Value);
            }
        }

        /// <summary>
        /// Returns null for null, uncached, or empty-clan characters. The Count check skips the
        /// lookup when nothing is raised.
        /// </summary>
        internal static RaisedInfo Info(Character c)
        {
            if (c == null || Raised.Count == 0)
                return null;
            RaisedInfo info;
            if (!Raised.TryGetValue(c, out info))
                return null;
            if (info.Clan.Length == 0)
                return null;
            return info;
        }

        /// <summary>
        /// Rebuilds cached info from the vg_sp_* ZDO tags that Raise wrote. Characters without a
        /// raised clan tag are not cached.
        /// </summary>
        internal static void Note(Character c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo == null)
                return;
            string clan = zdo.GetString("vg_sp_rclan", "");
            if (clan.Length == 0)
                return;
            Raised[c] = new RaisedInfo
            {
                Clan = clan,
                Builder = zdo.GetLong("vg_sp_rbuilder", 0L),
                Tier = zdo.GetInt("vg_sp_tier", 1),
                From = new ZDOID(zdo.GetLong("vg_sp_from_u", 0L), (uint)zdo.GetLong("vg_sp_from_i", 0L)),
                Side = zdo.GetInt("vg_sp_side", 0),
                Kind = zdo.GetInt("vg_sp_kind", 0)
            };
            // Only past 256 entries, and only destroyed (Unity-null) keys are dropped; live
            // creatures stay.
            if (Raised.Count > 256)
            {
                foreach (Character gone in Raised.Keys.Where(k => k == null).ToList())
                    Raised.Remove(gone);
            }
            Spawners32Client.NoteGolem(c, Raised[c]);
        }

        /// <summary>
        /// Hunter-side creatures (Side 1) are active whenever Spawners32Client has its lists.
        /// Others need their builder in the current builder list.
        /// </summary>
        internal static bool Active(RaisedInfo info)
        {
            if (info == null)
                return false;
            if (info.Side == 1)
                return Spawners32Client.HaveLists;
            string clan;
            return BuilderActive(info.Builder, out clan);
        }

        /// <summary>
        /// Linear scan counting live, undead cached creatures whose From matches this spawner's
        /// ZDOID. Update uses it against the cap, and the hover text displays it.
        /// </summary>
        internal static int AliveFrom(ZDOID spawner)
        {
            int alive = 0;
            foreach (KeyValuePair<Character, RaisedInfo> pair in Raised)
            {
                if (pair.Key != null && !pair.Key.IsDead() && pair.Value.From == spawner)
                    alive++;
            }
            return alive;
        }

        /// <summary>
        /// Spawns the creature Spawners32.CreatureFor picks for this raise count. It lands within
        /// 2.5 units of the spawner horizontally, 0.5 units up, with a random yaw. Tags are
        /// written, then cached, then tier health is applied.
        /// </summary>
        internal static Character Raise(SpawnerDef d, Vector3 at, ZDOID from, long builder, string clan,
            int count = 0)
        {
            string creature = Spawners32.CreatureFor(d, count);
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Spawner: vanilla creature " + creature + " not found.");
                return null;
            }
            // Hunter definitions always use the "hunters" clan, whatever clan was passed in.
            if (d.Hunters)
                clan = "hunters";
            Vector3 position = at + new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), 0.5f,
                UnityEngine.Random.Range(-2.5f, 2.5f));
            Character character = UnityEngine.Object.Instantiate(prefab, position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<Character>();
            ZDO zdo = character != null && character.m_nview != null ? character.m_nview.GetZDO() : null;
            // Without a ZDO the creature is returned untagged, so it never becomes a raised
            // creature.
            if (zdo == null)
                return character;
            zdo.Set("vg_sp_rclan", clan ?? "");
            zdo.Set("vg_sp_rbuilder", builder);
            zdo.Set("vg_sp_tier", d.Tier);
            zdo.Set("vg_sp_from_u", from.UserID);
            // ZDOID.ID is a uint stored as a long; Note casts it back to rebuild From.
            zdo.Set("vg_sp_from_i", (long)from.ID);
            zdo.Set("vg_sp_side", d.Hunters ? 1 : 0);
            zdo.Set("vg_sp_kind", (int)d.Kind);
            // With stars disallowed, the level is forced from Spawners31.Level and StarLevelSystem
            // is told through reflection.
            if (!VgConfig31.AllowStars.Value)
            {
                character.SetLevel(Spawners31.Level(false, 1));
                SlsNoStars(character);
            }
            // Note reads the tags just written, and ApplyHealth looks the creature up in Raised,
            // so both must follow the Set calls in this order.
            Note(character);
            ApplyHealth(character);
            BaseAI ai = character.GetComponent<BaseAI>();
            if (ai != null)
                ai.SetPatrolPoint(at);
            return character;
        }

        /// <summary>
        /// Owner-only. Sets max health to the tier value and keeps a full creature full. Otherwise
        /// it only lowers current health if it exceeds the new maximum. For example, 100/100
        /// becomes 300/300 with a 300 tier, 50/100 becomes 50/300, and 50/100 becomes 40/40 with a
        /// 40 tier.
        /// </summary>
        internal static void ApplyHealth(Character c)
        {
            RaisedInfo info = Info(c);
            if (info == null || c.m_nview == null || !c.m_nview.IsOwner())
                return;
            float health = VgConfig31.Health(info.Tier);
            // Differences under 0.01 are treated as already applied, which also keeps repeated
            // SetupMaxHealth calls from resetting health.
            if (Math.Abs(c.GetMaxHealth() - health) < 0.01f)
                return;
            bool full = c.GetHealth() >= c.GetMaxHealth() - 0.01f;
            c.SetMaxHealth(health);
            if (full || c.GetHealth() > health)
                c.SetHealth(health);
        }

        /// <summary>
        /// Looks up StarLevelSystem's API type by name and calls each static two-parameter
        /// SetCreatureSpawnManaged or UpdateCreatureLevel overload. The second argument is true for
        /// a bool parameter or 1 for an int, and calls only go through when the first parameter
        /// accepts this character. Any failure is logged at debug level and ignored.
        /// </summary>
        private static void SlsNoStars(Character c)
        {
            try
            {
                Type api = ZaltaVel.Game.Shared.VgReflect.TypeByName(
                    "StarLevelSystem.modules.APIReciever");
                if (api == null)
                    return;
                foreach (MethodInfo method in api.GetMethods().Where(m =>
                    m.Name == "SetCreatureSpawnManaged" || m.Name == "UpdateCreatureLevel"))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != 2)
                        continue;
                    object value = parameters[1].ParameterType == typeof(bool) ? (object)true
                        : parameters[1].ParameterType == typeof(int) ? (object)1
                        : null;
                    if (value != null && parameters[0].ParameterType.IsAssignableFrom(c.GetType()))
                        method.Invoke(null, new object[] { c, value });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("StarLevelSystem: raised creature level not set: " +
                    ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Classifies a character for targeting in this order: player (with vampire flag and
        /// vg_bloodline clan), raised (with its clan), tamed, then anything else.
        /// </summary>
        internal static TargetKind KindOf(Character c, out bool vampire, out string clan)
        {
            vampire = false;
            clan = "";
            Player player = c as Player;
            if ((object)player != null)
            {
                vampire = VgState.IsVampire(player);
                clan = VgState.Zdo(player)?.GetString("vg_bloodline", "") ?? "";
                return TargetKind.Player;
            }
            RaisedInfo info = Info(c);
            if (info != null)
            {
                clan = info.Clan;
                return TargetKind.Raised;
            }
            if (c.IsTamed())
                return TargetKind.Tame;
            return TargetKind.Other;
        }

        /// <summary>
        /// Only VgSpawner31 objects are considered. "Held" means some holder is reported at the
        /// spawner's land, and the raid check runs only then. Spawners31.CanDamage decides, and any
        /// exception allows the damage.
        /// </summary>
        internal static bool DamageRefused(Component spawner)
        {
            if (spawner == null || spawner.GetComponent<VgSpawner31>() == null)
                return false;
            try
            {
                bool held = !string.IsNullOrEmpty(
                    ZaltaVel.Game.SectAccess.SectAccessGame.HolderAt(spawner.transform.position));
                bool raid = held && ClanWars.ClanWard.UnderRaid(spawner);
                return !Spawners31.CanDamage(held, raid);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Spawner land check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decoded tags of one raised creature. Side is 1 for hunter spawns and 0 otherwise; Kind
        /// is the SpawnerKind as an int.
        /// </summary>
        internal sealed class RaisedInfo
        {
            public long Builder;
            public int Tier;
            public ZDOID From;
            public int Side;
            public int Kind;
            public string Clan = "";
        }
    }

    /// <summary>
    /// Runs one placed spawner. All raising happens only on the ZDO owner, with persistent state
    /// kept in the spawner's ZDO.
    /// </summary>
    internal sealed class VgSpawner31 : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every loaded spawner instance, added in Awake and removed in OnDestroy. The placement
        /// patch counts a player's spawners of each kind from it.
        /// </summary>
        internal static readonly List<VgSpawner31> Live = new List<VgSpawner31>();

        public SpawnerKind Kind;
        private ZNetView _view;
        private Piece _piece;
        private float _next;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            Live.Add(this);
        }

        private void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// Owner-only, first placement only. A spawner reloaded with vg_sp_builder already set
        /// keeps its original builder, clan and placed time. The clan is recorded only when the
        /// local player is the creator.
        /// </summary>
        private void Start()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner())
                return;
            ZDO zdo = _view.GetZDO();
            if (zdo.GetLong("vg_sp_builder", 0L) != 0L)
                return;
            long builder = _piece != null ? _piece.GetCreator() : 0L;
            if (builder == 0L)
                return;
            zdo.Set("vg_sp_builder", builder);
            Player local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == builder)
                zdo.Set("vg_sp_clan", VgClient.KnownClan ?? "");
            zdo.Set("vg_sp_placed", VgState.NowTicks());
        }

        /// <summary>
        /// Every 2 seconds on the owner, checks whether a raise is due. One-time definitions are
        /// handed entirely to CairnUpdate.
        /// </summary>
        private void Update()
        {
            if (Time.time < _next || _view == null || !_view.IsValid() || !_view.IsOwner())
                return;
            _next = Time.time + 2f;
            SpawnerDef def = Spawners31.Def(Kind);
            ZDO zdo = _view.GetZDO();
            long builder = zdo.GetLong("vg_sp_builder", 0L);
            if (def.OneTime)
            {
                Spawners32Client.CairnUpdate(this, _view, def);
                return;
            }
            string clan;
            bool active = Spawners32Client.Active(def, builder, out clan);
            // The cap depends on whether the spawner's clan is this definition's own clan; alive
            // counts only cached creatures from this spawner.
            int cap = VgConfig31.Cap(Spawners31.OwnClan(clan, def));
            int alive = Spawners31Client.AliveFrom(zdo.m_uid);
            // Both the stored last-raise value and now are scaled by the same 1e7 divisor before
            // ShouldRaise compares them.
            double now = VgState.NowTicks() / 1e7;
            double last = zdo.GetLong("vg_sp_last_raise", 0L) / 1e7;
            if (!Spawners32.ShouldRaise(def, active, alive, cap, last, now, VgConfig31.RaiseSeconds.Value,
                EnvMan.IsNight()))
                return;
            // The time and count are saved before Raise, so a raise that finds no prefab still
            // uses up its interval. The pre-increment count is passed, so the first raise uses 0.
            zdo.Set("vg_sp_last_raise", VgState.NowTicks());
            int count = zdo.GetInt("vg_sp_count", 0);
            zdo.Set("vg_sp_count", count + 1);
            Spawners31Client.Raise(def, transform.position, zdo.m_uid, builder, clan, count);
        }

        public string GetHoverName()
        {
            // A kind without a definition shows an empty name.
            return VgText.L(Spawners31.Def(Kind)?.NameToken ?? "", Array.Empty<object>());
        }

        /// <summary>
        /// Only a tap by the local player counts. Den routing takes precedence; otherwise only
        /// one-time spawners handle the interaction, and all else returns false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
                return false;
            Player player = user as Player;
            if ((object)player == null || player != Player.m_localPlayer)
                return false;
            SpawnerDef def = Spawners31.Def(Kind);
            if (def != null && Patrol35.RouteOnDen(def.Kind) && _view != null && _view.IsValid())
                return Spawners32Client.DenInteract(player, _view.GetZDO(), transform.position);
            return def != null && def.OneTime && _view != null && _view.IsValid() &&
                Spawners32Client.CairnInteract(player, _view.GetZDO(), transform.position);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Hunter and night-only spawners get their hover text from Spawners32Client. Others show
        /// the creature, alive count, cap and clan while their builder is active, or an "off" text
        /// otherwise.
        /// </summary>
        public string GetHoverText()
        {
            SpawnerDef def = Spawners31.Def(Kind);
            ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            if (def == null || zdo == null)
                return GetHoverName();
            long builder = zdo.GetLong("vg_sp_builder", 0L);
            if (def.Hunters || def.NightOnly)
                return Spawners32Client.HoverText(this, zdo, def, builder);
            string clan;
            bool active = Spawners31Client.BuilderActive(builder, out clan);
            int cap = VgConfig31.Cap(Spawners31.OwnClan(clan, def));
            return GetHoverName() + (active
                ? VgText.L("$vg_hover_p31_spawner", new object[]
                {
                    def.Creature, Spawners31Client.AliveFrom(zdo.m_uid), cap, VampireClans24.Show(clan)
                })
                : VgText.L("$vg_hover_p31_spawner_off", Array.Empty<object>()));
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class SpawnerPlacePatch31
    {
        /// <summary>
        /// Runs before vanilla placement, for the local player and spawner prefabs only. Returning
        /// false with __result false cancels placement and shows the reason.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || piece == null)
                return true;
            SpawnerDef def = Spawners31.ByPrefab(Utils.GetPrefabName(piece.gameObject));
            if (def == null)
                return true;
            Vector3 position = __instance.transform.position;
            // Distance from the player, not the ghost, to the nearest placed blood forge; it stays
            // float.MaxValue when none exists.
            float forgeDistance = float.MaxValue;
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if (wear != null && Utils.GetPrefabName(wear.gameObject) == "VG_BloodForgeOfPotential")
                    forgeDistance = Math.Min(forgeDistance, Vector3.Distance(position, wear.transform.position));
            }
            long me = __instance.GetPlayerID();
            // Only loaded spawners of this kind created by this player are counted, since Live
            // holds loaded instances only.
            int placed = VgSpawner31.Live.Count(s =>
            {
                if (s == null || s.Kind != def.Kind)
                    return false;
                Piece owned = s.GetComponent<Piece>();
                return (object)owned != null && owned.GetCreator() == me;
            });
            // Land and water checks use the placement ghost's position, falling back to the
            // player's position.
            Vector3 at = __instance.m_placementGhost != null
                ? __instance.m_placementGhost.transform.position
                : position;
            PlaceCheck check = Spawners32.CanPlace(def, VgState.IsVampire(__instance), placed,
                VgConfig31.LimitPerKind.Value, forgeDistance, VgConfig31.ForgeRange.Value,
                Spawners32Client.OnOwnClanLand(me, at), Spawners32Client.InWater(at),
                Spawners32Client.GolemsAndCairns(me), VgConfig32S.GolemLimit.Value);
            if (check == PlaceCheck.Ok)
                return true;
            string message;
            switch (check)
            {
                case PlaceCheck.GolemLimit:
                    message = VgLang.T("$vg_msg_p32_golem_limit", new object[] { VgConfig32S.GolemLimit.Value });
                    break;
                case PlaceCheck.NotInWater:
                    message = "$vg_msg_p32_not_in_water";
                    break;
                case PlaceCheck.NotOwnClanLand:
                    message = "$vg_msg_p32_not_own_land";
                    break;
                case PlaceCheck.NotMortal:
                    message = "$vg_msg_p32_not_mortal";
                    break;
                case PlaceCheck.NoForge:
                    message = VgLang.T("$vg_msg_p31_no_forge",
                        new object[] { VgConfig31.ForgeRange.Value.ToString("0") });
                    break;
                case PlaceCheck.NotVampire:
                    message = "$vg_msg_p31_not_vampire";
                    break;
                // Any other refusal is reported as the per-kind limit message.
                default:
                    message = VgLang.T("$vg_msg_p31_limit", new object[] { VgConfig31.LimitPerKind.Value });
                    break;
            }
            __instance.Message(MessageHud.MessageType.Center, VgText.Resolve(message), 0, null, false);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class RaisedNoDropListPatch34
    {
        /// <summary>
        /// Runs last, after other postfixes, and empties the drop list for raised creatures when
        /// Spawners34.Drops returns false. Errors leave the list unchanged.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result != null && __result.Count > 0 && !Spawners34.Drops(RaisedNoDrops34.Raised(__instance)))
                    __result.Clear();
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    internal static class RaisedNoDeathDropPatch34
    {
        /// <summary>
        /// Runs first. Returning false skips vanilla death-drop handling for raised creatures when
        /// drops are off; on error it lets vanilla run.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(CharacterDrop __instance)
        {
            try
            {
                return Spawners34.Drops(RaisedNoDrops34.Raised(__instance));
            }
            catch
            {
                return true;
            }
        }
    }

    internal static class RaisedNoDrops34
    {
        /// <summary>
        /// Players never count. The cache is checked first, then the ZDO tags directly, which also
        /// catches creatures with a kind tag but no clan, since Note never caches those.
        /// </summary>
        internal static bool Raised(CharacterDrop cd)
        {
            if (cd == null)
                return false;
            Character character = cd.GetComponent<Character>();
            if (character == null || character is Player)
                return false;
            if (Spawners31Client.Info(character) != null)
                return true;
            ZDO zdo = character.m_nview != null && character.m_nview.IsValid() ? character.m_nview.GetZDO() : null;
            return zdo != null && (zdo.GetInt("vg_sp_kind", 0) > 0 || zdo.GetString("vg_sp_rclan", "").Length > 0);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class RaisedAwakePatch31
    {
        /// <summary>
        /// Caches every non-player character that spawns with raised tags, including ones loaded
        /// from the network or a save rather than created by Raise.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try
            {
                if (!(__instance is Player))
                    Spawners31Client.Note(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    internal static class RaisedHealthPatch31
    {
        /// <summary>
        /// Re-applies the tier health after vanilla setup so it is not overwritten.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try
            {
                Spawners31Client.ApplyHealth(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class RaisedDamagePatch31
    {
        /// <summary>
        /// Scales the outgoing hit of a raised attacker by the factor Spawners31.DamageFactor
        /// derives from total damage and the tier's configured damage. Factors within 0.0001 of 1
        /// are skipped.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            if (hit == null || Spawners31Client.Raised.Count == 0)
                return;
            Spawners31Client.RaisedInfo info = Spawners31Client.Info(hit.GetAttacker());
            if (info == null)
                return;
            float factor = Spawners31.DamageFactor(hit.GetTotalDamage(), VgConfig31.Damage(info.Tier));
            if (Math.Abs(factor - 1f) > 0.0001f)
                hit.m_damage.Modify(factor);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    [HarmonyPriority(Priority.Low)]
    internal static class RaisedEnemyPatch31
    {
        // Uses the first raised character of the pair: if a is raised, b is the other one. Nothing
        // changes unless that creature is active and Spawners32Client.IsEnemy returns a value;
        // null keeps the vanilla answer.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (Spawners31Client.Raised.Count == 0 || a == null || b == null)
                return;
            Spawners31Client.RaisedInfo first = Spawners31Client.Info(a);
            Spawners31Client.RaisedInfo second = first == null ? Spawners31Client.Info(b) : null;
            if (first == null && second == null)
                return;
            Spawners31Client.RaisedInfo info = first ?? second;
            Character other = first != null ? b : a;
            if (!Spawners31Client.Active(info))
                return;
            bool? enemy = Spawners32Client.IsEnemy(info, other);
            if (enemy.HasValue)
                __result = enemy.Value;
        }
    }
}
