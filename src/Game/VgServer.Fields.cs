/*
 * Holds the shared static state of the VgServer partial class: per-key maps and sets, lists, time
 * marks, ZDO key hashes, command specs, rate limiters, random generators and helper objects,
 * mostly keyed by long, ZDOID, string or int. All fields are static, so one copy exists per
 * process, and entries stay until code clears them or reassigns a non-readonly field. Within this
 * file, initializers run top to bottom when VgServer's type initializer runs. C# does not define
 * their order relative to fields in other partial files of the class. The Dictionary, HashSet and
 * List collections are not synchronized, so access to them must stay on one thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;
using static ZaltaVel.Logic.Lairs45.Buyback45;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lore68;
using ZaltaVel.Logic.Ranks67;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Logic.Village57;
using ZaltaVel.Logic.Village58;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Holds at most one PendingBlood26 per long key. Storing through the indexer replaces an
        /// earlier entry for that key, while Add throws on a duplicate key.
        /// </summary>
        private static readonly Dictionary<long, PendingBlood26> PendingBlood26ByTarget =
            new Dictionary<long, PendingBlood26>();

        /// <summary>
        /// A List keeps insertion order and allows the same PanelBlood29 to appear more than once,
        /// unlike the keyed maps around it.
        /// </summary>
        private static readonly List<PanelBlood29> PanelBloodQueue29 = new List<PanelBlood29>();

        /// <summary>
        /// Starts at -1, which no count starting at zero can equal, so it matches no real day until
        /// it is first assigned.
        /// </summary>
        private static int _nightDay37 = -1;

        /// <summary>
        /// Both bounty specs use the same command word and differ only in their terminator. This
        /// one uses Number, and it is the only spec in this file that does not use None.
        /// </summary>
        private static readonly ZaltaVel.Logic.CommandNameSpec BountySetSpec =
            new ZaltaVel.Logic.CommandNameSpec("bounty", ZaltaVel.Logic.NameTerminator.Number);
        private static readonly ZaltaVel.Logic.CommandNameSpec BountyClearSpec =
            new ZaltaVel.Logic.CommandNameSpec("bounty", ZaltaVel.Logic.NameTerminator.None);

        /// <summary>
        /// Values are doubles, like most time marks here such as _codex67TotemsAt. LastPush and
        /// City100Inside use float instead.
        /// </summary>
        private static readonly Dictionary<long, double> RecentKills40 =
            new Dictionary<long, double>();

        /// <summary>
        /// int.MinValue lies below every day number from zero upward, so this field equals no real
        /// day until it is first set.
        /// </summary>
        private static int _bountyDay40 = int.MinValue;

        /// <summary>
        /// Starts at -1000 instead of 0, so a mark taken at time zero or later is never equal to
        /// the initial value.
        /// </summary>
        private static double _codex67TotemsAt = -1000d;

        /// <summary>
        /// GetStableHashCode gives the same int for a string in every process, which
        /// string.GetHashCode does not promise. That lets these hashes serve as keys that survive
        /// between sessions and machines.
        /// </summary>
        private static readonly int RevealedHash67 = "vg_revealed".GetStableHashCode();
        private static readonly int LecternHash67 = "VG_CodexLectern67".GetStableHashCode();
        private static readonly int AltarKeyHash67 = "vg_codex67_altar".GetStableHashCode();

        private static readonly ZaltaVel.Logic.CommandNameSpec CodexSpec67 =
            new ZaltaVel.Logic.CommandNameSpec("codex", ZaltaVel.Logic.NameTerminator.None);

        private static readonly Dictionary<long, string> CureWindowSent =
            new Dictionary<long, string>();

        private static readonly Dictionary<long, int> CoffinTier37 =
            new Dictionary<long, int>();

        /// <summary>
        /// One TrackStore instance is shared by every caller of this class, because the field is
        /// static and readonly.
        /// </summary>
        private static readonly ZaltaVel.Logic.HunterTools37.TrackStore Tracks37 =
            new ZaltaVel.Logic.HunterTools37.TrackStore();

        /// <summary>
        /// Keyed by ZDOID rather than by a long, so each entry belongs to one networked object and
        /// not to one player-style id.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> TrapReady37 =
            new Dictionary<ZDOID, double>();

        /// <summary>
        /// The values are arrays, which are reference types. A stored int[] can therefore be
        /// changed in place without writing the dictionary entry again.
        /// </summary>
        private static readonly Dictionary<long, int[]> Hunts73Seen =
            new Dictionary<long, int[]>();

        private static readonly Dictionary<long, string> Hunts73Rounds =
            new Dictionary<long, string>();

        /// <summary>
        /// Ordinal comparison makes string matching case-sensitive and independent of culture.
        /// Entries differing only in letter case count as different.
        /// </summary>
        private static readonly HashSet<string> Hunts73TakeBackLogged =
            new HashSet<string>(StringComparer.Ordinal);

        private static readonly StairState45 Stair455 = new StairState45();
        private static readonly List<ZDO> StairSteps455 = new List<ZDO>();
        /// <summary>
        /// -1 lies outside every possible List count, such as StairSteps455.Count, so it cannot
        /// match a real count before it is set.
        /// </summary>
        private static int _stairN455 = -1;
        private static double _frameLookAt455 = -1000d;

        private static readonly Dictionary<long, double> Lowered455 =
            new Dictionary<long, double>();

        private static readonly int StairHash455 = "VG_BloodStair45".GetStableHashCode();
        /// <summary>
        /// Hashes the prefab name "LocationProxy" with the same stable scheme as the mod's own
        /// names around it.
        /// </summary>
        private static readonly int ProxyHash455 = "LocationProxy".GetStableHashCode();
        private static readonly int EnochHash455 = "VG_Lair_Enoch".GetStableHashCode();
        private static readonly int StepKey455 = "vg_l45_stair_step".GetStableHashCode();

        /// <summary>
        /// Not readonly, so the whole RescueBook can be replaced with a new instance. Code holding
        /// the old reference would then keep the old object.
        /// </summary>
        private static RescueBook _rescues455 = new RescueBook();

        private static readonly int LandingHash48 = "VG_BloodLanding48".GetStableHashCode();

        private static readonly PendingAims47 Aims473 = new PendingAims47();

        /// <summary>
        /// The five vg_l47 key hashes are built the same way and stay fixed for the life of the
        /// process.
        /// </summary>
        private static readonly int KeyLayout473 = "vg_l47_layout".GetStableHashCode();
        private static readonly int KeyFlags473 = "vg_l47_flags".GetStableHashCode();
        private static readonly int KeyPart473 = "vg_l47_part".GetStableHashCode();
        private static readonly int KeyFloor473 = "vg_l47_floor".GetStableHashCode();
        private static readonly int StandIn473 = "vg_l47_standin".GetStableHashCode();

        /// <summary>
        /// Uses the default string comparer, which for strings is ordinal and behaves like the
        /// explicit Ordinal comparers in this file.
        /// </summary>
        private static readonly HashSet<string> Missing473 = new HashSet<string>();

        private static readonly OverseerGreet68 Greet68 = new OverseerGreet68(60d);
        private static readonly List<OverseerSpot68> Spots68 = new List<OverseerSpot68>();

        /// <summary>
        /// Maps each long key to at most one ZDOID. Spots68, a List of OverseerSpot68, has no key
        /// and may hold several entries.
        /// </summary>
        private static readonly Dictionary<long, ZDOID> SpotIds68 =
            new Dictionary<long, ZDOID>();

        private static readonly HashSet<long> City100Told = new HashSet<long>();

        /// <summary>
        /// A bool per long key lets a stored false be told apart from a key that is absent.
        /// </summary>
        private static readonly Dictionary<long, bool> City100Leave =
            new Dictionary<long, bool>();

        private static readonly Dictionary<long, float> City100Inside =
            new Dictionary<long, float>();

        /// <summary>
        /// A float time mark, unlike the double marks such as _heartsAt43. Float keeps fewer digits
        /// as its magnitude grows.
        /// </summary>
        private static float _city100HeartsAt = -1000f;
        private static double _forge100Last = -1d;

        /// <summary>
        /// Counts are stored per ordinal string key. The separate _forge100Day holds a single long
        /// day value beside them.
        /// </summary>
        private static readonly Dictionary<string, int> Forge100Today =
            new Dictionary<string, int>(StringComparer.Ordinal);

        private static long _forge100Day = -1L;
        /// <summary>
        /// Written as System.Random because UnityEngine, also imported, has its own Random class,
        /// and the plain name would be ambiguous. This is one of six System.Random instances in
        /// this file. Random is not thread-safe.
        /// </summary>
        private static readonly System.Random Forge100Rng = new System.Random();
        /// <summary>
        /// Starts at -100000, far below the -1000 used by most other time marks here.
        /// </summary>
        private static float _lake100FishLast = -100000f;

        private static readonly Dictionary<string, double> People100EmptySince =
            new Dictionary<string, double>(StringComparer.Ordinal);

        private static readonly int RoleHash100 = "vg_p100_role".GetStableHashCode();

        private static readonly ZaltaVel.Logic.CommandNameSpec Quest67Spec =
            new ZaltaVel.Logic.CommandNameSpec("quest", ZaltaVel.Logic.NameTerminator.None);

        /// <summary>
        /// These three hashes use plain prefab names, so they can be compared with the prefab hash
        /// a ZDO carries.
        /// </summary>
        private static readonly int WorkbenchHash67 = "piece_workbench".GetStableHashCode();
        private static readonly int GarlicHash67 = "VG_sapling_garlic".GetStableHashCode();
        private static readonly int TraderHash67 = "VS_Trader".GetStableHashCode();

        /// <summary>
        /// Each value pairs a double with a nullable Vector3. An entry can exist with a null
        /// position, which is a different case from a missing key.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<double, Vector3?>> Nearest67 =
            new Dictionary<string, KeyValuePair<double, Vector3?>>(StringComparer.Ordinal);

        /// <summary>
        /// The Ranks67Host and the Ranks67Server are both created during type initialization. An
        /// exception in either constructor would make every use of VgServer fail with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Ranks67Server _ranks67 = new Ranks67Server(new Ranks67Host());
        private static readonly DrivenOff67 _drivenOff67 = new DrivenOff67();

        private static readonly Dictionary<long, string> _tagSignatures88 =
            new Dictionary<long, string>();

        private static readonly Dictionary<long, double> LastRevert81 =
            new Dictionary<long, double>();

        /// <summary>
        /// Created with capacity 3 and a refill of 1.0 second. ReportLimiter uses 4 and 2.0, and
        /// LogLimiter uses 5 and 0.5, so each sender source has its own settings.
        /// </summary>
        private static readonly SenderRateLimiter SagaLimiter77 =
            new SenderRateLimiter(capacity: 3, refillSeconds: 1.0);

        /// <summary>
        /// Written without a namespace, this resolves through the ZaltaVel.Logic import to the same
        /// CommandNameSpec type that the other specs name in full.
        /// </summary>
        private static readonly CommandNameSpec SeasonPointsSpec =
            new CommandNameSpec("season", NameTerminator.None);

        /// <summary>
        /// Not readonly, so the list can be swapped for a new one instead of being cleared.
        /// </summary>
        private static List<Stop43> _havens48 = new List<Stop43>();
        private static double _havensAt48 = -1000d;

        private static readonly int HeartHash43 = "VS_VillageHeart".GetStableHashCode();
        private static readonly int BoardHash43 = "VS_BountyBoard".GetStableHashCode();
        private static readonly int BannerHash43 = "VS_SettlementBanner".GetStableHashCode();

        /// <summary>
        /// ToArray takes a snapshot of Places43b.SettlerPrefabs when VgServer is initialized, so
        /// later changes to that source do not show up here. If SettlerPrefabs is null at that
        /// moment, the type initializer throws.
        /// </summary>
        private static readonly int[] SettlerHashes43 = Places43b.SettlerPrefabs
            .Select(s => s.GetStableHashCode()).ToArray();

        /// <summary>
        /// One of six SettlementCooldowns43 instances in this file, each constructed separately
        /// with no arguments.
        /// </summary>
        private static readonly SettlementCooldowns43 StandingCooldowns43 =
            new SettlementCooldowns43();

        private static double _heartsAt43 = -1000d;

        /// <summary>
        /// Hashes the same string as HeartHash43 and HeartHash51R, so all three hold the same
        /// value.
        /// </summary>
        private static readonly int HeartHash43b2 = "VS_VillageHeart".GetStableHashCode();
        private static readonly int BoardHash43b3 = "VS_BountyBoard".GetStableHashCode();
        private static readonly int SiteHash43b3 = "VG_VillageSite".GetStableHashCode();
        private static readonly int ChestHash43b3 = "VG_CaravanDropChest".GetStableHashCode();
        private static readonly int PlayerHash43b3 = "Player".GetStableHashCode();

        /// <summary>
        /// Starts empty, unlike SettlerHashes43, which is filled from SettlerPrefabs when VgServer
        /// is initialized.
        /// </summary>
        private static readonly HashSet<int> SettlerHashes43b3 = new HashSet<int>();

        private static readonly SettlementCooldowns43 AmbushCooldowns43b3 =
            new SettlementCooldowns43();

        /// <summary>
        /// Each long key maps to one pair of a MissionPlace43 and a Vector3, and both parts are
        /// replaced together.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<ZaltaVel.Logic.Settlements43.MissionPlace43, UnityEngine.Vector3>>
            HunterBoard43b3 = new Dictionary<long, KeyValuePair<ZaltaVel.Logic.Settlements43.MissionPlace43, UnityEngine.Vector3>>();

        /// <summary>
        /// Stores an int per long key, separate from HunterBoard43b3, so the two maps can hold
        /// different key sets.
        /// </summary>
        private static readonly Dictionary<long, int> HunterBoardDay43b3 =
            new Dictionary<long, int>();

        private static readonly Dictionary<long, ZDOID> GoodsRunners43b3 =
            new Dictionary<long, ZDOID>();

        /// <summary>
        /// A set of long keys, apart from GoodsRunners43b3, which maps long keys to a ZDOID.
        /// </summary>
        private static readonly HashSet<long> GoodsWithTrader43b3 = new HashSet<long>();

        private static double _placesAt43b3 = -1000d;

        /// <summary>
        /// These five ZDO lists are not readonly, so each can be replaced with a new List as a
        /// whole.
        /// </summary>
        private static List<ZDO> _boards43b3 = new List<ZDO>();
        private static List<ZDO> _hearts43b3 = new List<ZDO>();
        private static List<ZDO> _sites43b3 = new List<ZDO>();
        private static List<ZDO> _chests43b3 = new List<ZDO>();
        private static List<ZDO> _banners43b3 = new List<ZDO>();

        /// <summary>
        /// Not readonly, so the Store can be swapped out for a new instance.
        /// </summary>
        private static ZaltaVel.Logic.Settlements43.Camps43b.Store _store4 =
            new ZaltaVel.Logic.Settlements43.Camps43b.Store();

        /// <summary>
        /// TotemMatch4 and DeathMatch4 are both DestroyMatch43b and differ only in the flag passed
        /// to the constructor: false here, true below.
        /// </summary>
        private static readonly ZaltaVel.Logic.Settlements43.DestroyMatch43b TotemMatch4 =
            new ZaltaVel.Logic.Settlements43.DestroyMatch43b(false);

        private static readonly ZaltaVel.Logic.Settlements43.DestroyMatch43b DeathMatch4 =
            new ZaltaVel.Logic.Settlements43.DestroyMatch43b(true);

        private static readonly System.Random Rng4 = new System.Random();

        private static readonly int TotemHash4 = "VS_CampTotem".GetStableHashCode();
        /// <summary>
        /// Equal to SiteHash43b3, SiteHash51R and SiteHash41, since all four hash "VG_VillageSite".
        /// </summary>
        private static readonly int SiteHash4 = "VG_VillageSite".GetStableHashCode();
        /// <summary>
        /// Equal to SabbatHash54_3 and SabbatHash57, since all three hash "VG_SabbatVampire".
        /// </summary>
        private static readonly int SabbatHash4 = "VG_SabbatVampire".GetStableHashCode();

        /// <summary>
        /// Keyed by ZDOID, so each object has at most one TotemInfo4 entry.
        /// </summary>
        private static readonly Dictionary<ZDOID, TotemInfo4> Totems4 =
            new Dictionary<ZDOID, TotemInfo4>();

        private static readonly List<ZDO> ScanList4 = new List<ZDO>();
        private static double _campsAt4 = -1000d;

        /// <summary>
        /// NearVisited4 holds ZoneSystem.SectorIndex values. A HashSet keeps each sector once,
        /// however many times it is added.
        /// </summary>
        private static readonly List<ZDO> Near4 = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> NearVisited4 =
            new HashSet<ZoneSystem.SectorIndex>();

        private static readonly Dictionary<long, double> CampStocked44 =
            new Dictionary<long, double>();

        private static readonly SettlementCooldowns43 RaidCooldowns_b5 =
            new SettlementCooldowns43();

        /// <summary>
        /// One PlaceDeaths43 instance is shared by all callers. HeartKinds_b5 keeps one PlaceKind43
        /// per long key.
        /// </summary>
        private static readonly PlaceDeaths43 Deaths_b5 = new PlaceDeaths43();
        private static readonly Dictionary<long, PlaceKind43> HeartKinds_b5 =
            new Dictionary<long, PlaceKind43>();
        /// <summary>
        /// Holds ZDO references. An entry stays in this map until it is removed, even if the object
        /// it points to changes.
        /// </summary>
        private static readonly Dictionary<long, ZDO> Anchors_b5 = new Dictionary<long, ZDO>();

        private static readonly Dictionary<long, double> GuardTopAt_b5 =
            new Dictionary<long, double>();

        /// <summary>
        /// Keyed by int. The two bool maps below let a stored false be told apart from an int that
        /// was never entered.
        /// </summary>
        private static readonly Dictionary<int, string> PrefabNames_b5 =
            new Dictionary<int, string>();

        private static readonly Dictionary<int, bool> CharacterPrefab_b5 =
            new Dictionary<int, bool>();

        private static readonly Dictionary<int, bool> ContainerPrefab_b5 =
            new Dictionary<int, bool>();

        private static readonly List<ZDO> Near_b5 = new List<ZDO>();
        /// <summary>
        /// Starts at -1000, the same value used by most double time marks in this file.
        /// </summary>
        private static double _placesAt_b5 = -1000d;
        private static readonly System.Random Rng_b5 = new System.Random();

        /// <summary>
        /// Not readonly, so the Thralls43c1 Store can be replaced as a whole.
        /// </summary>
        private static ZaltaVel.Logic.Settlements43.Thralls43c1.Store _store_c1 =
            new ZaltaVel.Logic.Settlements43.Thralls43c1.Store();
        private static readonly Dictionary<long, bool> WasVampire_c1 =
            new Dictionary<long, bool>();

        /// <summary>
        /// Each value pairs a ZDOID with a double, so one long key tracks one object and one number
        /// together.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<ZDOID, double>> Aims_c1 =
            new Dictionary<long, KeyValuePair<ZDOID, double>>();

        private static readonly System.Random Rng_c1 = new System.Random();

        private static readonly ZaltaVel.Logic.CommandNameSpec ThrallSpec_c1 =
            new ZaltaVel.Logic.CommandNameSpec("thrall", ZaltaVel.Logic.NameTerminator.None);

        /// <summary>
        /// A List allows repeats and keeps order. Unconfirmed43c2 below keeps one double per ZDOID.
        /// </summary>
        private static readonly List<PendingBanner43c2> Pending43c2 =
            new List<PendingBanner43c2>();

        private static readonly Dictionary<ZDOID, double> Unconfirmed43c2 =
            new Dictionary<ZDOID, double>();

        /// <summary>
        /// Sweep43c2List runs during VgServer's type initialization. Any static field it reads that
        /// is declared in another partial file may not have been initialized yet, because C# does
        /// not order initializers across partial files.
        /// </summary>
        private static readonly string[] Sweep43c2Prefabs = Sweep43c2List();

        private static readonly List<ZDOID> RefugeeIds53_4 = new List<ZDOID>();

        private static readonly System.Random Rng53_4 = new System.Random();

        /// <summary>
        /// Another independent SettlementCooldowns43, separate from the other five.
        /// </summary>
        private static readonly SettlementCooldowns43 HistoryReads53_4 =
            new SettlementCooldowns43();

        private static readonly Dictionary<long, double> CallUntil37 =
            new Dictionary<long, double>();

        private static readonly ZaltaVel.Logic.CommandNameSpec SpawnChoiceResetSpec =
            new ZaltaVel.Logic.CommandNameSpec("spawnchoice", ZaltaVel.Logic.NameTerminator.None);

        private static string _lastBuilders = "";

        /// <summary>
        /// Built once from Spawners31.All. ToDictionary throws if two entries have the same Prefab
        /// or prefab hash, and that would fail VgServer's type initialization. Lookups afterward
        /// are by the int prefab hash.
        /// </summary>
        private static readonly Dictionary<int, SpawnerDef> SpawnerByHash =
            Spawners31.All.ToDictionary(d => d.Prefab.GetStableHashCode(), d => d);

        private static readonly ZaltaVel.Logic.CommandNameSpec SpawnerSpec =
            new ZaltaVel.Logic.CommandNameSpec("spawner", ZaltaVel.Logic.NameTerminator.None);

        /// <summary>
        /// GolemHash hashes a prefab name. TamerHash and KindHash hash vg_ key names.
        /// </summary>
        private static readonly int GolemHash = "StoneGolem".GetStableHashCode();
        private static readonly int TamerHash = "vg_tamer".GetStableHashCode();
        private static readonly int KindHash = "vg_sp_kind".GetStableHashCode();

        private static string _lastHunters = "";
        private static string _lastTamers = "";

        /// <summary>
        /// Holds one string per long key. Writing a new value for a key replaces the old one.
        /// </summary>
        private static readonly Dictionary<long, string> RoutesSent =
            new Dictionary<long, string>();

        private static readonly List<PendingWrite> Pending = new List<PendingWrite>();

        /// <summary>
        /// Keyed by long: a TorporSource, a KeptTorpor28 and a Vector3. The three maps are
        /// separate, so a key may be present in one and absent from another.
        /// </summary>
        private static readonly Dictionary<long, TorporSource> TorporSourceOf =
            new Dictionary<long, TorporSource>();

        private static readonly Dictionary<long, KeptTorpor28> PausedTorpor =
            new Dictionary<long, KeptTorpor28>();

        private static readonly Dictionary<long, Vector3> TorporSpot =
            new Dictionary<long, Vector3>();

        /// <summary>
        /// Stores a double per long key, the same type as the other double time marks here.
        /// </summary>
        private static readonly Dictionary<long, double> FrenzyReported =
            new Dictionary<long, double>();

        private static readonly ZaltaVel.Logic.CommandNameSpec TorporSpec =
            new ZaltaVel.Logic.CommandNameSpec("torpor", ZaltaVel.Logic.NameTerminator.None);
        private static readonly ZaltaVel.Logic.CommandNameSpec WakeSpec =
            new ZaltaVel.Logic.CommandNameSpec("wake", ZaltaVel.Logic.NameTerminator.None);
        private static readonly ZaltaVel.Logic.CommandNameSpec FrenzySpec =
            new ZaltaVel.Logic.CommandNameSpec("frenzy", ZaltaVel.Logic.NameTerminator.None);

        /// <summary>
        /// Keyed by ZDOID, so an object is counted under one entry however often it is written.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> CountedBosses61 =
            new Dictionary<ZDOID, double>();

        private static readonly ZaltaVel.Logic.MistRefundLedger MistRefunds =
            new ZaltaVel.Logic.MistRefundLedger();

        /// <summary>
        /// The tracker is created with 15d, a double, like the double time marks in this class.
        /// </summary>
        private static readonly ZaltaVel.Logic.DefaultAssignTracker DefaultTracker =
            new ZaltaVel.Logic.DefaultAssignTracker(15d);

        /// <summary>Whom we've greeted this world: each player gets one introduction.</summary>
        private static readonly HashSet<long> GreetedThisSession =
            new HashSet<long>();

        /// <summary>
        /// TorporUntil, StakedUntil and PausedStake store long values, not the double or float used
        /// by the other time maps.
        /// </summary>
        private static readonly Dictionary<long, long> TorporUntil = new Dictionary<long, long>();

        private static readonly Dictionary<long, float> LastPush = new Dictionary<long, float>();
        /// <summary>
        /// Sessions, Channels and BossSessions are Lists, so they can hold more than one session
        /// and keep insertion order.
        /// </summary>
        private static readonly List<DiablerieSession> Sessions = new List<DiablerieSession>();

        /// <summary>
        /// Not readonly, so the OnlinePlayer list can be replaced as a whole.
        /// </summary>
        private static List<OnlinePlayer> _online = new List<OnlinePlayer>();
        private static string _seatSignature = "";
        /// <summary>
        /// A float mark starting at -999 rather than the -1000 used by most marks here.
        /// </summary>
        private static float _lastSeatBroadcast = -999f;

        /// <summary>RPC hashes we've sent, so the spoof check doesn't flag our own messages.</summary>
        internal static readonly HashSet<int> OurRpcHashes = new HashSet<int>();

        /// <summary>Peers we've already warned about, so one attacker doesn't spam the log.</summary>
        private static readonly HashSet<long> SpoofWarned = new HashSet<long>();

        private static readonly ZaltaVel.Logic.SenderRateLimiter ReportLimiter =
            new ZaltaVel.Logic.SenderRateLimiter(capacity: 4, refillSeconds: 2.0);

        private static readonly ZaltaVel.Logic.SenderRateLimiter LogLimiter =
            new ZaltaVel.Logic.SenderRateLimiter(capacity: 5, refillSeconds: 0.5);

        /// <summary>
        /// A single ReviveApprovals instance, shared across the process.
        /// </summary>
        private static readonly ZaltaVel.Logic.ReviveApprovals Approvals =
            new ZaltaVel.Logic.ReviveApprovals();

        private static readonly Dictionary<long, long> StakedUntil = new Dictionary<long, long>();

        /// <summary>
        /// Maps one long to another long. Several keys may share the same value, while each key
        /// holds only one.
        /// </summary>
        private static readonly Dictionary<long, long> StakerOf = new Dictionary<long, long>();

        private static readonly List<ChannelSession> Channels = new List<ChannelSession>();
        /// <summary>
        /// A long-to-long map separate from StakerOf, so the two can disagree for the same key.
        /// </summary>
        private static readonly Dictionary<long, long> Dragging = new Dictionary<long, long>();

        private static readonly Dictionary<long, long> PausedStake =
            new Dictionary<long, long>();

        /// <summary>What we last sent each keeper, so the list goes once, not every frame.</summary>
        private static readonly Dictionary<long, string> BondListSent =
            new Dictionary<long, string>();

        private static readonly List<BossSession> BossSessions = new List<BossSession>();

        /// <summary>
        /// Starts as an empty string, like _seatSignature, _lastBuilders, _lastHunters and
        /// _lastTamers.
        /// </summary>
        private static string _seatKeySignature = "";

        /// <summary>The keys the retired villagers stored, for one sweep each at first seat.</summary>
        private static readonly string[] RetiredWorldKeys =
        {
            "vg_hildir_gone",
            "vg_arikel_roaming",
            "vg_arikel_fighting",
            "vg_arikel_resting",
        };

        /// <summary>
        /// Old51R holds ZDOIDs with no value. TerrainAnswered51R stores a bool per ZDOID, so a
        /// stored false differs from an absent key.
        /// </summary>
        private static readonly HashSet<ZDOID> Old51R = new HashSet<ZDOID>();

        private static readonly Dictionary<ZDOID, bool> TerrainAnswered51R =
            new Dictionary<ZDOID, bool>();

        /// <summary>
        /// HeartHash51R, TotemHash51R and SiteHash51R hash the same strings as HeartHash43,
        /// TotemHash4 and SiteHash4, so each pair holds the same value.
        /// </summary>
        private static readonly int HeartHash51R = "VS_VillageHeart".GetStableHashCode();
        private static readonly int TotemHash51R = "VS_CampTotem".GetStableHashCode();
        private static readonly int SiteHash51R = "VG_VillageSite".GetStableHashCode();

        /// <summary>
        /// Float values under ordinal string keys.
        /// </summary>
        private static readonly Dictionary<string, float> Across51R =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Sites53_2 maps a ZDOID to a Site53_2, and NotSites53_2 keeps ZDOIDs held apart from it.
        /// An id could be placed in both unless code keeps them disjoint.
        /// </summary>
        private static readonly Dictionary<ZDOID, Site53_2> Sites53_2 =
            new Dictionary<ZDOID, Site53_2>();
        private static readonly HashSet<ZDOID> NotSites53_2 = new HashSet<ZDOID>();
        /// <summary>
        /// A reusable list of ZDOs, alongside the sector set ScanVisited53_2.
        /// </summary>
        private static readonly List<ZDO> Scan53_2 = new List<ZDO>();

        private static readonly HashSet<ZoneSystem.SectorIndex> ScanVisited53_2 =
            new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Frames53_3 and Skip53_3 are keyed by ZDOID. Names53_3 maps an int to a string.
        /// </summary>
        private static readonly Dictionary<ZDOID, Frame53_3> Frames53_3 =
            new Dictionary<ZDOID, Frame53_3>();

        private static readonly HashSet<ZDOID> Skip53_3 = new HashSet<ZDOID>();
        private static readonly Dictionary<int, string> Names53_3 = new Dictionary<int, string>();

        /// <summary>
        /// Another ZDO list and SectorIndex set pair, separate from Near4/NearVisited4 and
        /// Scan53_2/ScanVisited53_2.
        /// </summary>
        private static readonly List<ZDO> Near4_53 = new List<ZDO>();

        private static readonly HashSet<ZoneSystem.SectorIndex> Visited53 =
            new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Holds ZDO references under ordinal string keys.
        /// </summary>
        private static readonly Dictionary<string, ZDO> AnnexAnchors53_5 =
            new Dictionary<string, ZDO>(StringComparer.Ordinal);

        private static readonly Dictionary<string, Sent98> SentGround98 =
            new Dictionary<string, Sent98>(StringComparer.Ordinal);

        /// <summary>
        /// Life54ByHeart maps a ZDOID to a Life54, and Life54BySite maps a string to a ZDOID. Each
        /// map is written on its own, with no link kept between them.
        /// </summary>
        private static readonly Dictionary<ZDOID, Life54> Life54ByHeart =
            new Dictionary<ZDOID, Life54>();

        private static readonly Dictionary<string, ZDOID> Life54BySite =
            new Dictionary<string, ZDOID>(StringComparer.Ordinal);

        /// <summary>
        /// Negative infinity is less than every finite double, including the -1000 starting marks
        /// elsewhere. Any subtraction from it leaves positive infinity.
        /// </summary>
        private static double _settingsAt54_1 = double.NegativeInfinity;
        private static readonly System.Random Rng54_1 = new System.Random();

        /// <summary>
        /// Holds float arrays. Each array is a reference that can be changed in place after it is
        /// added.
        /// </summary>
        private static readonly List<float[]> Players54_1 = new List<float[]>();

        /// <summary>
        /// The CaravanDirector54 and the World54_2 are each built once for the process.
        /// </summary>
        private static readonly CaravanDirector54 Caravans54_2Director = new CaravanDirector54();

        private static readonly World54_2 CaravanWorld54_2 = new World54_2();

        private static readonly List<ZDO> Zone54_3 = new List<ZDO>();

        private static readonly HashSet<ZoneSystem.SectorIndex> ZoneSeen54_3 =
            new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Archers54_3State is keyed by ZDOID, and ArcherLayouts54_3 by ordinal string.
        /// </summary>
        private static readonly Dictionary<ZDOID, ArcherSiteState54_3> Archers54_3State =
            new Dictionary<ZDOID, ArcherSiteState54_3>();

        private static readonly Dictionary<string, ArcherSite54_3> ArcherLayouts54_3 =
            new Dictionary<string, ArcherSite54_3>(StringComparer.Ordinal);

        /// <summary>
        /// The eight hashes below mix prefab names, such as "VS_Raider", with vg_ and vs_ key
        /// names.
        /// </summary>
        private static readonly int SabbatHash54_3 = "VG_SabbatVampire".GetStableHashCode();
        private static readonly int VsRaiderHash54_3 = "VS_Raider".GetStableHashCode();
        private static readonly int ArcherHash54_3 = "vg_l543_archer".GetStableHashCode();
        private static readonly int SiteKeyHash54_3 = "vg_l543_site".GetStableHashCode();
        private static readonly int SlotHash54_3 = "vg_l543_slot".GetStableHashCode();
        private static readonly int HitsHash54_3 = "vg_l543_hits".GetStableHashCode();
        private static readonly int NpcKindHash54_3 = "vg_npc_kind".GetStableHashCode();
        private static readonly int StateHash54_3 = "vs_state".GetStableHashCode();

        /// <summary>
        /// One TributeClock54 is shared by the whole process.
        /// </summary>
        private static readonly TributeClock54 Clock54_4 = new TributeClock54();

        /// <summary>
        /// Maps one long to another long, separate from the other long-to-long maps in this class.
        /// </summary>
        private static readonly Dictionary<long, long> OverseerKiller54_4 =
            new Dictionary<long, long>();

        private static readonly SettlementCooldowns43 Takes54_4 = new SettlementCooldowns43();

        private static readonly int OverseerHash54_4 = "vg_l544_overseer".GetStableHashCode();
        private static readonly int ChestKeyHash54_4 = "vg_l544_chest".GetStableHashCode();
        /// <summary>
        /// Equal to ChestHash57, since both hash "VG_LootChest58".
        /// </summary>
        private static readonly int ChestPrefabHash54_4 = "VG_LootChest58".GetStableHashCode();
        private static readonly int CaptiveHash54_4 = "vg_s43_captive".GetStableHashCode();

        /// <summary>
        /// A List of PlaceRef43 that allows repeats.
        /// </summary>
        private static readonly List<PlaceRef43> Due54_4 = new List<PlaceRef43>();

        private static readonly Dictionary<ZDOID, Site54_5> Sites54_5 =
            new Dictionary<ZDOID, Site54_5>();

        private static readonly List<ZDO> Scan54_5 = new List<ZDO>();

        /// <summary>
        /// A bool per ordinal string key, so a stored false differs from a missing key.
        /// </summary>
        private static readonly Dictionary<string, bool> Allowed55_2 =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        private static readonly WorkDirector55_3 Work55_3Director = new WorkDirector55_3();

        private static readonly World55_3 WorkWorld55_3 = new World55_3();

        /// <summary>
        /// ZDO.GetHashZDOID returns a pair of int hashes, the form a ZDO uses to store a ZDOID
        /// under one name. Here it is used for "vg_l554_heart" and "vg_l554_site".
        /// </summary>
        private static readonly KeyValuePair<int, int> HeartLink55_4 = ZDO.GetHashZDOID("vg_l554_heart");
        private static readonly KeyValuePair<int, int> SiteLink55_4 = ZDO.GetHashZDOID("vg_l554_site");

        /// <summary>
        /// Keyed by ZDOID, with a double per object.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> NextPen56_2 =
            new Dictionary<ZDOID, double>();

        private static readonly int PenKeyHash56_2 = "vg_l562_pen".GetStableHashCode();

        /// <summary>
        /// CarryDirector57 and Takes57 are both built once. Takes57 is separate from Takes54_4.
        /// </summary>
        private static readonly CarryDirector57 Carry57 = new CarryDirector57();

        private static readonly SettlementCooldowns43 Takes57 = new SettlementCooldowns43();

        private static readonly int SabbatHash57 = "VG_SabbatVampire".GetStableHashCode();

        private static readonly int ChestHash57 = "VG_LootChest58".GetStableHashCode();

        private static readonly int ChestKeyHash57 = "vg_l57_chest".GetStableHashCode();

        /// <summary>
        /// The ChestGuardDirector58 and the GuardWorld58Chest are each a single shared instance.
        /// </summary>
        private static readonly ChestGuardDirector58 Guard58Chest = new ChestGuardDirector58();

        private static readonly GuardWorld58Chest GuardChestWorld58 = new GuardWorld58Chest();

        /// <summary>
        /// GuardHash58Chest, BaseHash58Chest and OriginHash58Chest hash vg_ key names, and the last
        /// one uses a vg_l57 name.
        /// </summary>
        private static readonly int GuardHash58Chest = "vg_l58chest_guard".GetStableHashCode();

        private static readonly int BaseHash58Chest = "vg_npc_base".GetStableHashCode();

        private static readonly int OriginHash58Chest = "vg_l57_camp".GetStableHashCode();

        /// <summary>
        /// Life58 is keyed by ZDOID, and LifeFiles58 by ordinal string.
        /// </summary>
        private static readonly Dictionary<ZDOID, LifeSite58> Life58 =
            new Dictionary<ZDOID, LifeSite58>();

        private static readonly Dictionary<string, LifeLayouts58> LifeFiles58 =
            new Dictionary<string, LifeLayouts58>(StringComparer.Ordinal);

        private static readonly int SiteHash41 = "VG_VillageSite".GetStableHashCode();

        /// <summary>
        /// A VampireFlags value per long key.
        /// </summary>
        private static readonly Dictionary<long, VampireFlags> RevealFlags =
            new Dictionary<long, VampireFlags>();

        private static readonly Dictionary<long, string> RevealedSent =
            new Dictionary<long, string>();

        /// <summary>
        /// Uses the default comparer, which is ordinal for strings. Values are floats, unlike most
        /// double time maps here.
        /// </summary>
        private static readonly Dictionary<string, float> LastRevealReport =
            new Dictionary<string, float>();
    }
}
