using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Settlements;

namespace ZaltaVel.Settlements.Index44
{
    /// <summary>Asks the server where a courier crate's settlement is. The answer is compared
    /// against the destination it was asked about, so an answer that arrives late, about a place
    /// the crate has been driven away from, is not taken for the one it wants and is asked again.</summary>
    internal static class CourierPlace44
    {
        /// <summary>
        /// Per crate, at most one request goes to the server every 10 seconds.
        /// </summary>
        private const float AskEverySeconds = 10.0f;

        internal static void Ask(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return;

            var zdo = nview.GetZDO();
            var destination = zdo.GetVec3("vs_cdest", Vector3.zero);

            Answer _;
            // An answer already held for this destination, within 1 unit, means no new request is
            // sent.
            if (Known(zdo.m_uid, destination, out _)) return;

            float next;
            if (NextAsk.TryGetValue(zdo.m_uid, out next) && Time.time < next) return;

            // The next allowed time is set before sending, so a reply that never comes still holds
            // back the next request for 10 seconds.
            NextAsk[zdo.m_uid] = Time.time + AskEverySeconds;
            // Over 256 crates the whole table is dropped to bound memory, which lets every crate
            // ask again at once.
            if (NextAsk.Count > 256) NextAsk.Clear();

            if (AskedDest.Count > 256) AskedDest.Clear();
            AskedDest[zdo.m_uid] = destination;
            VgNet.ToServer("VG_S44_CourierPlace", VgNet.Pkg(zdo.m_uid));
        }

        internal static void OnReply(long sender, ZPackage pkg)
        {
            var id = pkg.ReadZDOID();
            var verdict = (CourierPlaceVerdict44)pkg.ReadInt();
            var kind = (StopKind43)pkg.ReadInt();
            var center = pkg.ReadVector3();
            var reach = pkg.ReadSingle();

            // Verdicts other than Ok, NoPlace and turn-round ones are not stored, so the crate
            // goes on asking.
            if (verdict != CourierPlaceVerdict44.Ok && verdict != CourierPlaceVerdict44.NoPlace
                && !CourierReturn48.TurnsRound(verdict)) return;

            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // A reply about a crate whose ZDO is not known here is dropped.
            if (zdo == null) return;

            // The answer is stamped with the destination that was asked about, not the current one.
            Vector3 asked;
            if (!AskedDest.TryGetValue(id, out asked)) return;

            if (Answers.Count > 256) Answers.Clear();
            Answers[id] = new Answer
            {
                Verdict = verdict,
                Kind = kind,
                Center = center,
                Reach = reach,
                Dest = asked,
                At = Time.time,
            };
        }

        /// <summary>Whether the server told this crate to turn round, and with which plan — or
        /// <c>false</c> while no such answer is known for this destination.</summary>
        internal static bool TurnBack(ZNetView nview, Vector3 destination, out CourierPlan48 plan)
        {
            // Deliver is the plan whenever this returns false.
            plan = CourierPlan48.Deliver;
            if (nview == null || !nview.IsValid()) return false;

            var id = nview.GetZDO().m_uid;

            Answer answer;
            if (!Known(id, destination, out answer) || !CourierReturn48.TurnsRound(answer.Verdict)) return false;

            plan = CourierReturn48.PlanOf(answer.Verdict);
            // The answer is forgotten once acted on, so each turn-back is reported only once.
            Done(id);
            return true;
        }

        private static bool Known(ZDOID id, Vector3 dest, out Answer answer)
        {
            // Destinations within 1 unit of each other count as the same.
            return Answers.TryGetValue(id, out answer) && Vector3.Distance(answer.Dest, dest) <= 1.0f;
        }

        /// <summary>Where this crate's place is, asking the server the first time — and <c>false</c>
        /// until the server has answered for the destination the crate is asking about.</summary>
        internal static bool Where(ZNetView nview, Vector3 destination, float settlementRadius,
            out bool found, out Vector3 center, out float reach)
        {
            // These defaults stand whenever no answer is used: found, centred on the destination
            // itself, with the reach of the stop kind.
            found = true;
            center = destination;

            var zdo = nview.GetZDO();
            var stop = (StopKind43)zdo.GetInt("vg_s43_cstop", 0);
            reach = Search44.ReachOf(stop, settlementRadius);

            Answer answer;
            if (Known(zdo.m_uid, destination, out answer))
            {
                // An answer that is no longer fresh is asked of the server again rather than trusted.
                if (CourierReturn48.Fresh(Time.time - answer.At) || CourierReturn48.TurnsRound(answer.Verdict))
                {
                    // A NoPlace answer is reported as not found.
                    found = answer.Verdict == CourierPlaceVerdict44.Ok;
                    center = answer.Center;
                    reach = answer.Reach;
                    return true;
                }

                // The rate limit is cleared as well, so Ask below sends at once. The wait clock
                // restarts from now.
                Answers.Remove(zdo.m_uid);
                NextAsk.Remove(zdo.m_uid);
                WaitingSince[zdo.m_uid] = Time.time;

                Ask(nview);
                return false;
            }

            Ask(nview);

            // An answer that never comes must not leave a stop waiting forever.
            float since;
            if (!WaitingSince.TryGetValue(zdo.m_uid, out since))
            {
                // Over 256 waiting crates the table is dropped, which restarts every crate's
                // 30-second wait.
                if (WaitingSince.Count > 256) WaitingSince.Clear();
                WaitingSince[zdo.m_uid] = Time.time;
                return false;
            }

            // After 30 seconds with no answer this returns true with the defaults above.
            return Time.time - since >= 30.0f;
        }

        internal static void Done(ZDOID id)
        {
            Answers.Remove(id);
            NextAsk.Remove(id);
            WaitingSince.Remove(id);
            AskedDest.Remove(id);
        }

        internal static void Reset()
        {
            Answers.Clear();
            NextAsk.Clear();
            WaitingSince.Clear();
            AskedDest.Clear();
        }

        private sealed class Answer
        {
            public CourierPlaceVerdict44 Verdict;
            public StopKind43 Kind;
            public Vector3 Center;
            public float Reach;
            public Vector3 Dest;
            public float At;
        }

        private static readonly Dictionary<ZDOID, Answer> Answers = new Dictionary<ZDOID, Answer>();
        private static readonly Dictionary<ZDOID, float> NextAsk = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> WaitingSince = new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, Vector3> AskedDest = new Dictionary<ZDOID, Vector3>();
    }

    /// <summary>
    /// One spatial index of the world's searched-for components, shared by every searcher.
    /// </summary>
    internal static class SettlementIndex44
    {
        /// <summary>
        /// A single index serves every searcher.
        /// </summary>
        private static readonly SearchIndex44<Component> Index = new SearchIndex44<Component>(32.0f);

        /// <summary>Things added to the index whose position is refreshed on the next Update.</summary>
        private static readonly List<Component> Fresh = new List<Component>();

        /// <summary>
        /// The lookup is by exact type, so a subclass of a listed type gives None.
        /// </summary>
        internal static SearchKind44 KindOf(Type t)
        {
            SearchKind44 kind;
            return t != null && Kinds.TryGetValue(t, out kind) ? kind : SearchKind44.None;
        }

        /// <summary>How many things are indexed.</summary>
        internal static int Count { get { return Index.Count; } }

        internal static void Track(Component c, SearchKind44 kind)
        {
            // Nothing is tracked while there is no world. A failure only logs at debug level and
            // leaves the object out of the index.
            if (c == null || kind == SearchKind44.None || ZNetScene.instance == null) return;

            try
            {
                var p = c.transform.position;

                // Anything under a rigidbody can move without telling the index.
                bool moves = Search44.MovesOnItsOwn(kind)
                    || c.GetComponentInParent<Rigidbody>() != null;

                // The moves flag decides whether the twice-a-second pass in Update picks the
                // object up.
                Index.Add(c, kind, p.x, p.y, p.z, moves);

                // The position is read again on the next Update, once the object has settled.
                Fresh.Add(c);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Settlement index: not tracked: " + ex.Message);
            }
        }

        internal static void Untrack(Component c)
        {
            // ReferenceEquals is used rather than ==, so a destroyed Unity object, which compares
            // equal to null, is still removed.
            if (!ReferenceEquals(c, null)) Index.Remove(c);
        }

        /// <summary>Everything of a kind within <c>radius</c> of a point.
        ///
        /// With <c>cache</c> false the shared memo is skipped and the query runs into a scratch
        /// list instead.</summary>
        internal static List<T> Near<T>(SearchKind44 kind, Vector3 center, float radius, bool cache = true) where T : Component
        {
            var r = new List<T>();
            if (kind == SearchKind44.None) return r;

            List<Component> found;
            if (cache)
            {
                // Cached gives the index's shared list. Results are copied into r, so callers
                // never hold that list.
                found = Index.Cached(kind, center.x, center.y, center.z, radius + 0.5f, radius + 16.0f);
            }
            else
            {
                // QueryScratch is shared by all calls and is emptied again below, before
                // returning.
                Index.Query(kind, center.x, center.y, center.z, radius + 0.5f, radius + 16.0f, QueryScratch);
                found = QueryScratch;
            }

            List<Component> dead = null;
            for (int i = 0; i < found.Count; i++)
            {
                var c = found[i];
                // Destroyed components are only collected here, because removing them mid-loop
                // could change the list being walked.
                if (c == null) { (dead ?? (dead = new List<Component>())).Add(c); continue; }

                // Inactive objects are skipped.
                if (!c.gameObject.activeInHierarchy) continue;

                // A kind that does not match T yields nothing rather than failing.
                var o = c as T;
                if (o != null) r.Add(o);
            }

            if (!cache) QueryScratch.Clear();

            // Destroyed entries are dropped from the index.
            if (dead != null) foreach (var d in dead) Index.Remove(d);

            return r;
        }

        /// <summary>Everything of the type within <c>radius</c>.</summary>
        internal static List<T> Near<T>(Vector3 center, float radius) where T : Component
        {
            var kind = KindOf(typeof(T));
            bool warn = false;

            // The warning is given once in all, whichever type first has no kind.
            if (kind == SearchKind44.None && !_warnedKind)
            {
                _warnedKind = true;
                warn = true;
            }

            if (warn)
                Plugin.Log.LogWarning("Settlement index: " + typeof(T).Name + " is not tracked; "
                    + "the search finds nothing.");

            return Near<T>(kind, center, radius);
        }

        /// <summary>Keeps the cells where things actually are: new entries at once, moving ones
        /// twice a second, and everything else a slice per second.</summary>
        internal static void Update()
        {
            // Without a ZNetScene there is no world, so the index lets go of what it holds.
            if (ZNetScene.instance == null)
            {
                // Clear also drops every courier answer, since they belong to a world that is
                // gone.
                if (Index.Count > 0 || Fresh.Count > 0) Clear();
                return;
            }

            float now;

            if (Fresh.Count > 0)
            {
                Work.Clear();
                // Fresh is emptied before the loop, so anything tracked during the refresh waits
                // for the next Update.
                Work.AddRange(Fresh);
                Fresh.Clear();
                for (int i = 0; i < Work.Count; i++)
                    Refresh(Work[i]);
                Work.Clear();
            }

            now = Time.time;
            if (now >= _nextMovers)
            {
                // Entries flagged as moving are refreshed every 0.5 seconds.
                _nextMovers = now + 0.5f;

                Index.CopyItems(Work, true);
                for (int i = 0; i < Work.Count; i++) Refresh(Work[i]);
                Work.Clear();
            }

            if (now >= _nextSweep)
            {
                _nextSweep = now + 1.0f;

                // A new snapshot is taken only after the last one has been walked to the end.
                if (_sweepAt >= SweepList.Count)
                {
                    Index.CopyItems(SweepList, false);
                    _sweepAt = 0;
                }

                // 256 entries per second: 1000 entries take four passes (256, 256, 256, 232), so a
                // full sweep takes four seconds.
                int end = Math.Min(SweepList.Count, _sweepAt + SweepPerSecond);
                while (_sweepAt < end) { Refresh(SweepList[_sweepAt]); _sweepAt++; }

                // The finished snapshot is released, so it does not hold on to components until
                // the next pass.
                if (_sweepAt >= SweepList.Count) SweepList.Clear();
            }
        }

        private static void Refresh(Component c)
        {
            // A missing reference is skipped; a destroyed component is removed from the index.
            if (ReferenceEquals(c, null))
                return;

            if (c == null)
            {
                Index.Remove(c);
                return;
            }

            var p = c.transform.position;
            // Entries that are still alive are moved to the cell of their current position.
            Index.Move(c, p.x, p.y, p.z);
        }

        /// <summary>Drops everything.</summary>
        internal static void Clear()
        {
            Index.Clear();
            Fresh.Clear();
            Work.Clear();
            SweepList.Clear();
            _sweepAt = 0;
            CourierPlace44.Reset();
        }

        // The full sweep is one list of every indexed thing in the world, walked a slice
        // per second. Work holds the things refreshed in one go.
        private static readonly List<Component> Work = new List<Component>();
        private static readonly List<Component> SweepList = new List<Component>();
        private static readonly List<Component> QueryScratch = new List<Component>();
        private static int _sweepAt;
        private static float _nextMovers;
        private static float _nextSweep;
        /// <summary>
        /// The number of entries the slow sweep refreshes each second.
        /// </summary>
        private const int SweepPerSecond = 256;
        private static bool _warnedKind;

        // How the engine's type maps onto the mod's: looked up by the concrete type,
        // never through inheritance.
        private static readonly Dictionary<Type, SearchKind44> Kinds = new Dictionary<Type, SearchKind44>
        {
            { typeof(Container), SearchKind44.Container },
            { typeof(Door), SearchKind44.Door },
            { typeof(Bed), SearchKind44.Bed },
            { typeof(CraftingStation), SearchKind44.CraftingStation },
            { typeof(Turret), SearchKind44.Turret },
            { typeof(Beehive), SearchKind44.Beehive },
            { typeof(CookingStation), SearchKind44.CookingStation },
            { typeof(Fermenter), SearchKind44.Fermenter },
            { typeof(MeadHallMarker), SearchKind44.MeadHall },
            { typeof(Tameable), SearchKind44.Tameable },
            { typeof(ItemDrop), SearchKind44.ItemDrop },
            { typeof(WearNTear), SearchKind44.WearNTear },
            { typeof(RaiderDespawn), SearchKind44.Raider },
            { typeof(SettlerRecruitable), SearchKind44.Settler },
            { typeof(PlayerSettlement), SearchKind44.Banner },
            { typeof(VillageHeart), SearchKind44.Heart },
            { typeof(ConstructionSite), SearchKind44.Site },
            { typeof(BuildChest), SearchKind44.BuildChest }
        };
    }

    /// <summary>What gets tracked, and what comes back out.</summary>
    internal static class Patches44
    {
        internal static void Track(Component c, SearchKind44 kind)
        {
            try
            {
                if (SettlementsModule43.Active) SettlementIndex44.Track(c, kind);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Settlement index: " + kind + " not tracked: " + ex.Message); }
        }

        internal static void Untrack(Component c)
        {
            // An untrack failure is swallowed without a log, so the game's destroy call always
            // completes.
            try { SettlementIndex44.Untrack(c); } catch { }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch44
    {
        private static void Postfix(Container __instance) { Patches44.Track(__instance, SearchKind44.Container); }
    }

    [HarmonyPatch(typeof(Door), "Awake")]
    internal static class DoorAwakePatch44
    {
        private static void Postfix(Door __instance) { Patches44.Track(__instance, SearchKind44.Door); }
    }

    [HarmonyPatch(typeof(Bed), "Awake")]
    internal static class BedAwakePatch44
    {
        private static void Postfix(Bed __instance) { Patches44.Track(__instance, SearchKind44.Bed); }
    }

    /// <summary>
    /// Crafting stations are tracked on OnEnable and untracked on OnDestroy.
    /// </summary>
    [HarmonyPatch(typeof(CraftingStation), "OnEnable")]
    internal static class CraftingStationEnablePatch44
    {
        private static void Postfix(CraftingStation __instance) { Patches44.Track(__instance, SearchKind44.CraftingStation); }
    }

    [HarmonyPatch(typeof(CraftingStation), "OnDestroy")]
    internal static class CraftingStationDestroyPatch44
    {
        private static void Postfix(CraftingStation __instance) { Patches44.Untrack(__instance); }
    }

    [HarmonyPatch(typeof(Turret), "Awake")]
    internal static class TurretAwakePatch44
    {
        private static void Postfix(Turret __instance) { Patches44.Track(__instance, SearchKind44.Turret); }
    }

    [HarmonyPatch(typeof(Beehive), "Awake")]
    internal static class BeehiveAwakePatch44
    {
        private static void Postfix(Beehive __instance) { Patches44.Track(__instance, SearchKind44.Beehive); }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingStationAwakePatch44
    {
        private static void Postfix(CookingStation __instance) { Patches44.Track(__instance, SearchKind44.CookingStation); }
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class FermenterAwakePatch44
    {
        private static void Postfix(Fermenter __instance) { Patches44.Track(__instance, SearchKind44.Fermenter); }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableAwakePatch44
    {
        private static void Postfix(Tameable __instance) { Patches44.Track(__instance, SearchKind44.Tameable); }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class ItemDropAwakePatch44
    {
        private static void Postfix(ItemDrop __instance) { Patches44.Track(__instance, SearchKind44.ItemDrop); }
    }

    [HarmonyPatch(typeof(ItemDrop), "OnDestroy")]
    internal static class ItemDropDestroyPatch44
    {
        private static void Postfix(ItemDrop __instance) { Patches44.Untrack(__instance); }
    }

    /// <summary>
    /// Types with no OnDestroy patch stay in the index until a refresh or a search finds them
    /// destroyed.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class WearNTearAwakePatch44
    {
        private static void Postfix(WearNTear __instance) { Patches44.Track(__instance, SearchKind44.WearNTear); }
    }

    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    internal static class WearNTearDestroyPatch44
    {
        private static void Postfix(WearNTear __instance) { Patches44.Untrack(__instance); }
    }
}
