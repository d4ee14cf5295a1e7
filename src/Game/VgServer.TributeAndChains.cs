/*
 * Runs three server-side village features: blood tribute at taken-over places, village production
 * chains, and village archers. Tribute state lives in vars on each place's anchor ZDO. Tick54_4
 * paces the places, and TickPlace54_4 counts the living overseers and captives nearby, then either
 * frees the place or pays vials into the anchor and mirrors them to the tribute chest.
 * OnPlaceTaken54_4 sets this state up, OnPlaceFreed54_4 clears it, and two RPC handlers serve
 * chest takes and overseer death reports. Chains come from a heart scan that is spread over calls
 * into Sites54_5, and each site then runs Cycle54_5 on its own clock. Archers keep per-heart state
 * in memory and refill empty posts.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Village54;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Village55;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b5;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ===== Line 54.4: blood tribute off the place's own vials =====
        // ZDO vars on the place's anchor: vg_l544_paid_night (the night paid
        // through, or nothing), vg_l544_vials (the vials waiting in the chest)
        // and vg_l544_overseers.
        internal static void Tick54_4()
        {
            // The tribute runs only on the server with every module on; if anything is missing the
            // tick exits without a log line.
            if (!Village54.Module54_4.On || !SettlementsModule43.Active || ZDOMan.instance == null ||
                ZNet.instance == null || !ZNet.instance.IsServer() || !Config43b5.On)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // _nextTick54_4 limits the pass to once per real-time second, whatever the frame rate.
            if (now < _nextTick54_4)
            {
                return;
            }

            _nextTick54_4 = now + 1d;
            // Due54_4 is a reused list. Due places are collected first and ticked afterwards, so
            // the walk over Places_b5 is finished before any tick can free a place.
            Due54_4.Clear();
            foreach (PlaceRef43 p in Places_b5(false))
            {
                // Only taken-over places where the tribute applies are offered to the clock.
                // Clock54_4 gets the flat distance to the nearest player and the configured
                // interval and decides whether this place is due now.
                if (p.State == PlaceState43.TakenOver && TributeApplies55_4(p) &&
                    Clock54_4.Due(p.Id, now, NearestPlayer54_4(p), Village54.Module54_4.TickSeconds))
                {
                    Due54_4.Add(p);
                }
            }

            foreach (PlaceRef43 p in Due54_4)
            {
                // Each place is ticked inside its own try, so an exception on one place is logged
                // and the remaining due places still tick.
                try
                {
                    TickPlace54_4(p);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Blood tribute: " + e.Message);
                }
            }
        }

        internal static void RegisterRpcs54_4(ZRoutedRpc rpc)
        {
            // The take and overseer-death requests are handled on the server; the give answer is
            // handled on the client by TributeClient54_4.OnGive.
            VgNet.Server(rpc, Logic.Village54.Tribute54_4.RpcTake, OnTributeTake54_4);
            VgNet.Server(rpc, Logic.Village54.Tribute54_4.RpcOverseerDied, OnOverseerDied54_4);
            VgNet.Client(rpc, Logic.Village54.Tribute54_4.RpcGive, Village54.TributeClient54_4.OnGive);
        }

        private static float NearestPlayer54_4(PlaceRef43 p)
        {
            // The distance is measured flat in x/z, and the place's Y is ignored. With no online
            // player that has a ZDO the result is float.MaxValue.
            return NearestPlayer54_5(new Vector3(p.X, p.Y, p.Z));
        }

        // The world's day, how far through it the sun is and the fraction its day ends at (dusk:
        // 0.85 in vanilla, moved by Equal Day & Night); without an EnvMan it is day 0 at 0.
        private static void DayNow54_4(out long day, out float sortedAt, out float dayEnd)
        {
            EnvMan env = EnvMan.instance;
            day = env != null ? env.GetDay() : 0L;
            sortedAt = env != null ? env.GetDayFraction() : 0f;
            // dayEnd comes from DayNightMath and not from EnvMan, so it is filled even when EnvMan
            // is missing.
            dayEnd = DayNightMath.RealDayEnd(DayNight.Equal, DayNight.Share);
        }

        // The village-life site of the place's anchor, so a freed place cheers its own village.
        private static string SiteId54_4(PlaceRef43 p, ZDO anchor)
        {
            // The town flag decides which site lookup SiteIdOfAnchor54_6 uses: the town's recorded
            // site or the heart's site.
            return SiteIdOfAnchor54_6(anchor, IsTownHeart55_4(anchor));
        }

        // The place's tribute chest, set down beside its anchor and keyed to the holding clan.
        private static ZDO EnsureChest54_4(PlaceRef43 p, string clan)
        {
            // A chest can only be placed relative to a valid anchor; callers get null otherwise
            // and try again on a later tick.
            if (!Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null || !anchor.IsValid())
            {
                return null;
            }

            Quaternion rot = anchor.GetRotation();
            // The offset is turned by the anchor's rotation, so the chest keeps the same spot
            // beside the anchor however the anchor faces. The height is then replaced with the
            // ground height at that x/z.
            Vector3 at = anchor.GetPosition() + rot * new Vector3(Logic.Village54.Tribute54_4.ChestX, 0f,
                Logic.Village54.Tribute54_4.ChestZ);
            at.y = GroundY_b5(p, at.x, at.z);
            ZDO chest = Create_b5(Logic.Village54.Tribute54_4.ChestPrefab, at,
                rot * Quaternion.Euler(0f, Logic.Village54.Tribute54_4.ChestYaw, 0f));
            if (chest == null)
            {
                return null;
            }

            // Scans recognise a tribute chest by prefab hash plus this flag, so an ordinary chest
            // of the same prefab is never treated as one. The vials are copied from the anchor, so
            // a re-created chest shows the current count at once.
            chest.Set(ChestKeyHash54_4, true);
            chest.Set("vg_s43_clan", clan ?? "");
            chest.Set("vg_l544_vials", anchor.GetInt("vg_l544_vials", 0));
            return chest;
        }

        private static void TickPlace54_4(PlaceRef43 p)
        {
            if (!Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null ||
                !anchor.IsValid())
            {
                return;
            }

            // long.MinValue is the sentinel for a place that is not under tribute.
            // OnPlaceTaken54_4 writes a real night index here, and OnPlaceFreed54_4 writes the
            // sentinel back.
            long paid = anchor.GetLong("vg_l544_paid_night", long.MinValue);
            if (paid == long.MinValue)
            {
                return;
            }

            int overseers = anchor.GetInt("vg_l544_overseers", 0);
            int guards = 0;
            int captives = 0;
            string mark = Logic.Village54.Tribute54_4.CaptiveMark(p.X, p.Z);
            ZDO chest = null;
            // Everything within the place radius plus 40 units is checked, so guards and captives
            // standing a little outside the radius still count.
            foreach (ZDO z in ZdosNear_b5(new Vector3(p.X, p.Y, p.Z), p.Radius + 40f))
            {
                int hash = z.GetPrefab();
                if (hash == ChestPrefabHash54_4)
                {
                    // Only the first flagged chest is kept. Chests skip the health check because
                    // they leave the loop with continue first.
                    if (chest == null && z.GetBool(ChestKeyHash54_4, false))
                    {
                        chest = z;
                    }

                    continue;
                }

                // ZDOs without a health var read as 1 and count as alive. Anything at 0 or below
                // is ignored as a guard or captive.
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    continue;
                }

                // A guard counts only when it carries the overseer flag. A captive counts only
                // when its captive string equals this place's mark, which CaptiveMark builds from
                // the place's x/z.
                if (hash == GuardHash_b5)
                {
                    if (z.GetBool(OverseerHash54_4, false))
                    {
                        guards++;
                    }
                }
                else if (z.GetString(CaptiveHash54_4, "") == mark)
                {
                    captives++;
                }
            }

            // "Freed" means the overseers are dead.
            if (Logic.Village54.Tribute54_4.ShouldFree(overseers, guards))
            {
                FreeByOverseers54_4(p);
                return;
            }

            DayNow54_4(out long day, out float sortedAt, out float dayLength);
            int vials = anchor.GetInt("vg_l544_vials", 0);
            // Pay turns the last paid night, the waiting vials, the current day and sun position,
            // and the captive count into the new paid night and vials. It also returns how much
            // was paid (Paid) over how many nights (Nights), capped by ChestMax.
            TributeStep54 r = Logic.Village54.Tribute54_4.Pay(paid, vials, day, sortedAt, captives,
                Village54.Module54_4.VialsPerCaptive, Village54.Module54_4.ChestMax, dayLength);
            // The anchor is written only when something changed, so quiet ticks leave it
            // untouched. Own43 comes before each write here, as it does before every Set in this
            // file.
            if (r.PaidNight != paid || r.Vials != vials)
            {
                Own43(anchor);
                anchor.Set("vg_l544_paid_night", r.PaidNight);
                anchor.Set("vg_l544_vials", r.Vials);
            }

            // A missing chest is re-created on any tick, so a destroyed chest comes back with the
            // anchor's vial count.
            if (chest == null)
            {
                chest = EnsureChest54_4(p, p.Clan);
            }

            // The anchor's count is the one that counts; the chest only mirrors it and is
            // rewritten when the two differ.
            if (chest != null && chest.GetInt("vg_l544_vials", 0) != r.Vials)
            {
                Own43(chest);
                chest.Set("vg_l544_vials", r.Vials);
            }

            // History and the log get a line only on ticks that actually paid something.
            if (r.Paid > 0)
            {
                SettlementHistory53.Add(p.Id, -1L, "$vg_l534_hist_tribute_paid",
                    r.Paid.ToString(CultureInfo.InvariantCulture),
                    Logic.VampireClans24.DisplayToken(p.Clan));
                Plugin.Log.LogInfo(string.Format(
                    "Blood tribute: {0} at ({1:0},{2:0}) paid {3} for {4} night(s) ({5} captives); " +
                    "{6} waiting for the {7}.",
                    p.Kind, p.X, p.Z, r.Paid, r.Nights, captives, r.Vials, p.Clan));
            }
        }

        /// <summary>
        /// Every overseer is dead: the place is freed, the last killer is
        /// written into its history and may count as a betrayal of the
        /// clan that held it.
        /// </summary>
        private static void FreeByOverseers54_4(PlaceRef43 p)
        {
            // With no reported killer, killer stays 0. That counts as unknown, so the history
            // names "$vg_l534_someone" and no betrayal is checked.
            OverseerKiller54_4.TryGetValue(p.Id, out long killer);
            PlayerRecord kr = killer != 0L ? _register?.Get(killer) : null;
            SettlementHistory53.Add(p.Id, -1L, "$vg_l534_hist_overseers_slain",
                kr != null ? kr.Name : "$vg_l534_someone");
            if (kr != null)
            {
                // Betrayal needs the killer's player record, because it reads whether they are a
                // vampire and their bloodline.
                ApplyBetrayal54_4(killer, kr, p.Clan);
            }

            // Free_b5 gets 0 as its second argument and a reason text with the killer id. Its
            // result is logged as the number of guards left.
            int freed = Free_b5(p, 0L,
                "overseers (last kill by " + killer.ToString(CultureInfo.InvariantCulture) + ")");
            Plugin.Log.LogInfo(string.Format(
                "Blood tribute: every overseer of the {0} at ({1:0},{2:0}) is dead: freed (last kill by {3}); {4} guards left.",
                p.Kind, p.X, p.Z, killer, freed));
        }

        /// <summary>
        /// Records the freeing as a betrayal of the holding clan when the
        /// freer belongs to it, and tells the freer if online.
        /// </summary>
        private static void ApplyBetrayal54_4(long freer, PlayerRecord r, string clan)
        {
            // Nothing is recorded unless the betrayal option is on and IsBetrayal says the freer's
            // vampire state and bloodline tie them to the clan.
            if (!ZaltaVel.Settlements.Part43b4.Module43b4.BetrayalEnabled.Value ||
                !Logic.Village54.Tribute54_4.IsBetrayal(r.IsVampire, r.Bloodline, clan))
            {
                return;
            }

            EnsureStore4();
            // When Add reports no new entry, the method stops here, so the player is not messaged
            // or logged a second time.
            if (!_store4.Betrayals.Add(freer, clan, Day4))
            {
                return;
            }

            // Marking the store dirty and dropping the sent-betrayals cache makes both the saved
            // file and the betrayals sent to clients pick up the new entry.
            _store4Dirty = true;
            _betrayalsSent4 = null;
            OnlinePlayer online = FindOnlineByPlayerId(freer);
            if (online != null)
            {
                VgNet.ToPeer(online.Uid, "VG_Message",
                    VgNet.Pkg(VgLang.T("$vg_msg_p43b4_betrayed", Logic.VampireClans24.DisplayToken(clan))));
            }

            Plugin.Log.LogInfo(string.Format(
                "BETRAYAL: {0} ({1}) betrayed the {2} (killed the overseers of a taken place).",
                r.Name, freer, clan));
            // The log file line is tab-separated and starts with a UTC timestamp in invariant
            // culture, like the other WriteLog lines in this file.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\ts43_betrayal\t{1}({2})\tclan={3}\twhy=overseers",
                DateTime.UtcNow, r.Name, freer, clan));
        }

        /// <summary>
        /// A place has just been taken: where the tribute applies, its guards become overseers,
        /// its people nearest the place (and new ones where too few are left) are held as captives,
        /// the night is recorded so no back tribute is owed, and the chest is set down.
        /// </summary>
        internal static void OnPlaceTaken54_4(PlaceRef43 p, string clan)
        {
            // Without a valid anchor there is nowhere to keep tribute state, so the takeover
            // leaves the place as it is.
            if (p == null || !Village54.Module54_4.On || !TributeApplies55_4(p) ||
                !Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null || !anchor.IsValid())
            {
                return;
            }

            try
            {
                Vector3 at = new Vector3(p.X, p.Y, p.Z);
                var guards = new List<ZDO>();
                var people = new List<ZDO>();
                var distances = new List<float>();
                var ids = new List<long>();
                // The nearby list is copied before the loop, and the loop then sets vars on the
                // ZDOs it visits.
                foreach (ZDO z in new List<ZDO>(ZdosNear_b5(at, p.Radius + 40f)))
                {
                    if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                    {
                        continue;
                    }

                    if (z.GetPrefab() == GuardHash_b5)
                    {
                        guards.Add(z);
                    }
                    else if (PersonRef_b5(z, out PersonRef43 _))
                    {
                        // distances and ids stay in step with people by index, so the indices that
                        // CaptiveOrder returns point back into people.
                        Vector3 w = z.GetPosition();
                        people.Add(z);
                        distances.Add(Camps43b.Flat(w.x, w.z, p.X, p.Z));
                        ids.Add(z.m_uid.ID);
                    }
                }

                // OverseersToMark sets the count from the configured overseers and the guards
                // present. The first guards in scan order are then flagged.
                int overseers = Logic.Village54.Tribute54_4.OverseersToMark(Village54.Module54_4.Overseers, guards.Count);
                for (int i = 0; i < overseers; i++)
                {
                    Own43(guards[i]);
                    guards[i].Set(OverseerHash54_4, true);
                }

                string mark = Logic.Village54.Tribute54_4.CaptiveMark(p.X, p.Z);
                // PlanCaptives splits the configured captive count into people taken from those
                // present (fromSurvivors) and new settlers to spawn (toSpawn).
                Logic.Village54.Tribute54_4.PlanCaptives(Village54.Module54_4.Captives, people.Count,
                    out int fromSurvivors, out int toSpawn);
                List<int> order = Logic.Village54.Tribute54_4.CaptiveOrder(distances, ids);
                for (int i = 0; i < fromSurvivors; i++)
                {
                    // order[i] is an index into people, so survivors are marked in the order
                    // CaptiveOrder chose from their distances and ids.
                    ZDO z = people[order[i]];
                    Own43(z);
                    z.Set(CaptiveHash54_4, mark);
                }

                int spawned = 0;
                for (int i = 0; i < toSpawn; i++)
                {
                    // New settlers are spawned at the place's centre with the same captive mark.
                    // Only the spawns that return a ZDO are counted, so the log can report fewer
                    // than toSpawn.
                    if (SpawnHeld4("VS_Settler".GetStableHashCode(), at, mark, "", 0f, 1, 0, new string[0], 0f) != null)
                    {
                        spawned++;
                    }
                }

                // Writing the current night index as already paid means the first payment only
                // counts nights from now on. The stored overseer count is what ShouldFree later
                // compares with the living guards.
                DayNow54_4(out long day, out float sortedAt, out float _);
                Own43(anchor);
                anchor.Set("vg_l544_paid_night", Logic.Village54.Tribute54_4.NightIndex(day, sortedAt));
                anchor.Set("vg_l544_vials", 0);
                anchor.Set("vg_l544_overseers", overseers);
                EnsureChest54_4(p, clan);
                Plugin.Log.LogInfo(string.Format(
                    "Blood tribute: {0} at ({1:0},{2:0}) held by the {3}: {4} overseer(s), {5} captive(s) ({6} new).",
                    p.Kind, p.X, p.Z, clan, overseers, fromSurvivors + spawned, spawned));
            }
            catch (Exception e)
            {
                // Any failure during setup is logged as a warning and not rethrown to the caller.
                Plugin.Log.LogWarning("Blood tribute: " + e.Message);
            }
        }

        /// <summary>
        /// Called when a taken place is freed: the tribute chest goes, the
        /// captives are settlers again and the anchor's tribute state is
        /// cleared.
        /// </summary>
        internal static void OnPlaceFreed54_4(PlaceRef43 p, ZDO anchor)
        {
            // Freeing needs a valid anchor to clear. Without one nothing is removed.
            if (p == null || anchor == null || !anchor.IsValid())
            {
                return;
            }

            try
            {
                // The place counts as having been under tribute whenever the paid-night var holds
                // anything but the sentinel.
                bool taken = anchor.GetLong("vg_l544_paid_night", long.MinValue) != long.MinValue;
                int vials = anchor.GetInt("vg_l544_vials", 0);
                Vector3? at = null;
                string mark = Logic.Village54.Tribute54_4.CaptiveMark(p.X, p.Z);
                int zeroed = 0;
                // The loop works on a copy of the nearby list while it destroys chests and changes
                // captives.
                foreach (ZDO z in new List<ZDO>(ZdosNear_b5(new Vector3(p.X, p.Y, p.Z), p.Radius + 40f)))
                {
                    if (z.GetPrefab() == ChestPrefabHash54_4 &&
                        z.GetBool(ChestKeyHash54_4, false))
                    {
                        // The first chest's position is kept and passed to OnTributeFreed55_6
                        // together with the vials that were waiting.
                        if (!at.HasValue)
                        {
                            at = z.GetPosition();
                        }

                        try
                        {
                            // The server takes ownership of the chest before destroying it. A
                            // failure is logged per chest, and the loop goes on with the rest.
                            z.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(z);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Blood tribute: the chest was not removed: " +
                                                  e.Message);
                        }

                        continue;
                    }

                    // The captive mark is cleared on dead and living settlers alike, but only the
                    // living ones are counted as freed.
                    if (z.GetString("vg_s43_captive", "") == mark)
                    {
                        Own43(z);
                        z.Set("vg_s43_captive", "");
                        if (z.GetFloat(ZDOVars.s_health, 1f) > 0f)
                        {
                            zeroed++;
                        }
                    }
                }

                // The recorded killer and the tick clock for this place are dropped, so a later
                // takeover starts fresh.
                OverseerKiller54_4.Remove(p.Id);
                Clock54_4.Forget(p.Id);
                // This call runs before the early return below, so it runs even when the anchor
                // needs no cleanup.
                OnTributeFreed55_6(p, taken, vials, at);
                // A place that was never taken and had no living captives leaves the anchor and
                // history as they are.
                if (!taken && zeroed == 0)
                {
                    return;
                }

                Own43(anchor);
                anchor.Set("vg_l544_paid_night", long.MinValue);
                anchor.Set("vg_l544_vials", 0);
                anchor.Set("vg_l544_overseers", 0);
                if (zeroed > 0)
                {
                    // The freed count goes to village life under the anchor's own site, then into
                    // the place's history.
                    OnPlaceCaptivesFreed54_1(SiteId54_4(p, anchor), zeroed);
                    SettlementHistory53.Add(p.Id, -1L, "$vg_l534_hist_captives_freed",
                        zeroed.ToString(CultureInfo.InvariantCulture));
                }

                Plugin.Log.LogInfo(string.Format(
                    "Blood tribute: {0} at ({1:0},{2:0}) freed: {3} captives are settlers again.",
                    p.Kind, p.X, p.Z, zeroed));
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so the caller's freeing goes on.
                Plugin.Log.LogWarning("Blood tribute: freeing: " + e.Message);
            }
        }

        /// <summary>
        /// A player asks to take the vials waiting in a tribute chest. The
        /// server checks the request, empties the chest and answers the
        /// asker only: the vials or the refusal. The clan is read from the
        /// place that holds the chest.
        /// </summary>
        private static void OnTributeTake54_4(long sender, ZPackage pkg)
        {
            // The chest id is read before any check, so the package is always consumed.
            ZDOID chest = pkg.ReadZDOID();
            if (!SettlementsModule43.Active ||
                !Ready(sender, out OnlinePlayer en, out PlayerRecord er))
            {
                return;
            }

            // One drop may produce several calls: only the first attempts a take.
            bool first = Takes54_4.Allow(sender.ToString(CultureInfo.InvariantCulture),
                Time.realtimeSinceStartupAsDouble, 1d);

            // A missing id or ZDOMan leaves cz null, which CheckTake treats as no chest.
            ZDO cz = chest.IsNone() || ZDOMan.instance == null
                ? null : ZDOMan.instance.GetZDO(chest);
            PlaceRef43 place = null;
            ZDO anchor = null;
            if (cz != null && cz.GetPrefab() == ChestPrefabHash54_4 &&
                cz.GetBool(ChestKeyHash54_4, false))
            {
                Vector3 p = cz.GetPosition();
                // The chest has to lie within 8 units of a place with a valid anchor; otherwise it
                // counts as no chest, even if it is flagged.
                place = Logic.Settlements43.Takeover43b.PlaceAt(Places_b5(false), p.x, p.z, 8f);
                if (place == null || !Anchors_b5.TryGetValue(place.Id, out anchor) ||
                    anchor == null || !anchor.IsValid())
                {
                    cz = null;
                }
            }
            else
            {
                cz = null;
            }

            // The distance is NaN when there is no chest or the player has no ZDO. CheckTake
            // receives it as it is.
            float dist = cz != null && en.Zdo != null
                ? Vector3.Distance(en.Zdo.GetPosition(), cz.GetPosition()) : float.NaN;
            // The count comes from the anchor, which holds the real count, and not from the chest.
            int vials = anchor != null ? anchor.GetInt("vg_l544_vials", 0) : 0;
            string item = Village54.Module54_4.Item;
            // The configured item must be registered in ObjectDB; CheckTake gets this as
            // itemKnown.
            bool itemKnown = ObjectDB.instance != null && !string.IsNullOrEmpty(item) &&
                             ObjectDB.instance.GetItemPrefab(item) != null;
            TributeTakeVerdict v = Logic.Village54.Tribute54_4.CheckTake(
                Village54.Module54_4.On, cz != null, dist, first,
                place != null && place.State == PlaceState43.TakenOver,
                er != null && er.IsVampire, er?.Bloodline ?? "",
                place != null ? place.Clan ?? "" : "",
                vials, itemKnown);
            if (v != TributeTakeVerdict.Ok)
            {
                // An empty refusal token means the verdict is not answered at all. The clan
                // refusal is filled in with the clan's display token, and the others are sent as
                // plain tokens.
                string refusal = Logic.Village54.Tribute54_4.RefusalToken(v);
                if (refusal.Length > 0)
                {
                    VgNet.ToPeer(en.Uid, "VG_Message",
                        VgNet.Pkg(refusal == "$vg_l544_refused_clan"
                            ? VgLang.T(refusal,
                                Logic.VampireClans24.DisplayToken(place != null ? place.Clan ?? "" : ""))
                            : refusal));
                }

                return;
            }

            // Anchor and chest are both set to 0 before the give is sent, so a later request reads
            // zero vials.
            Own43(anchor);
            anchor.Set("vg_l544_vials", 0);
            Own43(cz);
            cz.Set("vg_l544_vials", 0);

            // The give carries the item name and the count, and the client handler turns them into
            // items.
            VgNet.ToPeer(en.Uid, "VG_L544TributeGive", VgNet.Pkg(item, vials));
            VgNet.ToPeer(en.Uid, "VG_Message",
                VgNet.Pkg(VgLang.T("$vg_l544_msg_taken", vials)));
            Plugin.Log.LogInfo(string.Format(
                "Blood tribute: {0} took {1} {2} at the {3} at ({4:0},{5:0}) held by the {6}.",
                en.Name, vials, item, place.Kind, place.X, place.Z, place.Clan));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\ttribute_taken\t{1}({2})\tcount={3}\tat={4:0},{5:0}\tclan={6}",
                DateTime.UtcNow, en.Name, en.PlayerId, vials, place.X, place.Z, place.Clan));
        }

        /// <summary>
        /// A client reports an overseer's death. The guard and the killer
        /// are checked here, and the place's tribute tick is brought forward
        /// so the slain overseer is counted within seconds.
        /// </summary>
        private static void OnOverseerDied54_4(long sender, ZPackage pkg)
        {
            // The package holds two ids in this order: the guard's ZDO, then the killer's
            // character.
            ZDOID guard = pkg.ReadZDOID();
            ZDOID killer = pkg.ReadZDOID();
            // Reports need a ready sender and pass a per-sender limit under the key
            // "l544-overseer".
            if (!SettlementsModule43.Active ||
                !Ready(sender, out OnlinePlayer reporter, out PlayerRecord _) ||
                !AllowReport(sender, "l544-overseer"))
            {
                return;
            }

            ZDO z = guard.IsNone() || ZDOMan.instance == null
                ? null : ZDOMan.instance.GetZDO(guard);
            // This is true only for an existing guard that still carries the overseer flag.
            bool ghost = z != null && z.GetPrefab() == GuardHash_b5 &&
                         z.GetBool(OverseerHash54_4, false);
            // The killer has to be an online player found by their character id. The distance is
            // NaN when there is no such player or the guard does not qualify.
            OnlinePlayer okil = OnlineByCharacter4(killer);
            float dist = ghost && okil != null && okil.Zdo != null
                ? Vector3.Distance(okil.Zdo.GetPosition(), z.GetPosition()) : float.NaN;
            // CheckOverseerReport compares the guard's owner with the sender and gets the killer's
            // distance, alongside the module switch.
            OverseerReportVerdict dv = Logic.Village54.Tribute54_4.CheckOverseerReport(
                Village54.Module54_4.On, ghost,
                z != null ? z.GetOwner() : 0L, sender, okil != null, dist);
            if (dv != OverseerReportVerdict.Ok)
            {
                Plugin.Log.LogInfo(string.Format("{0}: overseer death report ignored ({1}).",
                    reporter.Name, dv));
                return;
            }

            Vector3 p = z.GetPosition();
            // The report is only used when the guard stands within 40 units of a taken-over place.
            PlaceRef43 hit = Logic.Settlements43.Takeover43b.PlaceAt(
                Places_b5(false), p.x, p.z, 40f);
            if (hit == null || hit.State != PlaceState43.TakenOver)
            {
                return;
            }

            // Each accepted report overwrites the killer, so FreeByOverseers54_4 names the last
            // reported one.
            OverseerKiller54_4[hit.Id] = okil.PlayerId;
            // Soon asks the clock to tick this place within 3 seconds, instead of waiting for the
            // usual interval.
            Clock54_4.Soon(hit.Id, Time.realtimeSinceStartupAsDouble, 3d);
        }

        // ===== Line 54.5: village production chains =====
        /// <summary>
        /// Forgets every known village and restarts the heart scan.
        /// </summary>
        internal static void Reset54_5()
        {
            // Clearing Sites54_5 and forcing a new scan also clears every skip flag, so sites that
            // failed before are tried again.
            Sites54_5.Clear();
            Scan54_5.Clear();
            _scanIndex54_5 = 0;
            _scanning54_5 = false;
            _nextScan54_5 = 0d;
        }

        /// <summary>
        /// A house was built at a village heart: if it is a workshop of an
        /// active chain, its plot is added to the heart's built list once.
        /// </summary>
        internal static void NoteWorkshop54_5(ZDO anchor, BpHouse51R house, HouseBuild51R build,
            VillageBiome51 biome)
        {
            try
            {
                // A build whose source is "none" is never recorded as a workshop.
                if (anchor == null || house == null || build == null || build.Source == "none")
                {
                    return;
                }

                // ActiveChain gets null settings here, while Cycle54_5 passes the live settings.
                // The chain recorded now is checked again against the settings on every cycle.
                string chain = Logic.Village54.Workshops54_5.ActiveChain(house, biome, null);
                if (chain == null || anchor.GetPrefab() != HeartHash51R)
                {
                    return;
                }

                List<KeyValuePair<string, string>> built = Logic.Village54.Workshops54_5
                    .ParseBuilt(anchor.GetString("vg_l545_built", ""));
                // Each plot is recorded only once, so rebuilding a house on the same plot leaves
                // the list unchanged.
                if (built.Any(x => x.Key == house.Plot))
                {
                    return;
                }

                built.Add(new KeyValuePair<string, string>(house.Plot, chain));
                // The list is written back as text through BuiltText, which is the same format
                // ParseBuilt reads.
                SetKey51R(anchor, "vg_l545_built", Logic.Village54.Workshops54_5.BuiltText(built));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Village workshops: " + e.Message);
            }
        }

        /// <summary>
        /// One tick of the village production chains on the server. A
        /// village whose cycle fails is skipped for the rest of the run.
        /// </summary>
        internal static void TickChains54_5()
        {
            // Chains run only on the server while the chain settings are enabled.
            if (ZDOMan.instance == null || ZNet.instance == null ||
                !ZNet.instance.IsServer() ||
                !Config54_5.Settings.Enabled)
            {
                return;
            }

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            double now = Time.realtimeSinceStartupAsDouble;
            // The heart scan advances first, so a site finished by this call's scan slice is
            // ticked in the same call.
            AdvanceScan54_5(now);
            ChainSettings54_5 set = Config54_5.Settings;

            foreach (Site54_5 s in Sites54_5.Values)
            {
                if (s.Skip)
                {
                    continue;
                }

                // A heart that no longer resolves marks its site skipped for good; only Reset54_5
                // brings it back.
                ZDO heart = ZDOMan.instance.GetZDO(s.Heart);
                if (heart == null || !heart.IsValid())
                {
                    s.Skip = true;
                    continue;
                }

                // ChainClock54_5.Step updates s.Next by ref from the cycle length and the nearest
                // player's distance. A site also waits while ChainsRun says the heart's state
                // forbids chains.
                if (!ChainClock54_5.Step(ref s.Next, now, set.CycleSeconds,
                        NearestPlayer54_5(heart.GetPosition())) ||
                    !Logic.Village54.Glue54_6.ChainsRun(StateOf43b3(heart)))
                {
                    continue;
                }

                try
                {
                    Cycle54_5(heart, s, set);
                }
                catch (Exception e)
                {
                    // Every failure is final for this village and this run:
                    // the exception is not rethrown.
                    Plugin.Log.LogWarning("Village production chains at " + s.Location + ": " +
                                          e.Message);
                    s.Skip = true;
                }
            }

            // The whole tick, including the scan slice, is timed and kept in LastChainTickMs54_5.
            LastChainTickMs54_5 = sw.Elapsed.TotalMilliseconds;
        }

        private static float NearestPlayer54_5(Vector3 at)
        {
            // With no players it stays float.MaxValue, the farthest possible distance for the
            // callers' clocks.
            float d = float.MaxValue;
            foreach (OnlinePlayer p in _online)
            {
                if (p.Zdo != null)
                {
                    Vector3 w = p.Zdo.GetPosition();
                    d = Math.Min(d, Logic.Settlements43.Camps43b.Flat(w.x, w.z, at.x, at.z));
                }
            }

            return d;
        }

        /// <summary>
        /// The scan for village hearts, at most one millisecond per call and
        /// on the main thread. A new heart gets its site once; later ticks
        /// only look it up.
        /// </summary>
        private static void AdvanceScan54_5(double now)
        {
            // A new scan starts only when none is running and 60 seconds have passed since the
            // last one ended or failed.
            if (!_scanning54_5)
            {
                if (now < _nextScan54_5)
                {
                    return;
                }

                _scanning54_5 = true;
                _scanIndex54_5 = 0;
                Scan54_5.Clear();
            }

            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The iterative lookup fills Scan54_5 and moves _scanIndex54_5 on, returning false
                // until the whole world has been covered. When 1 ms runs out first, _scanning54_5
                // stays true and the next call carries on from the saved index.
                while (sw.Elapsed.TotalMilliseconds < 1d)
                {
                    if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                            "VS_VillageHeart",
                            Scan54_5, ref _scanIndex54_5))
                    {
                        continue;
                    }

                    foreach (ZDO z in Scan54_5)
                    {
                        // Hearts already known keep their Site54_5, along with its clock and skip
                        // flag; only new hearts get a fresh site.
                        if (z != null && z.IsValid() && !Sites54_5.ContainsKey(z.m_uid))
                        {
                            Sites54_5.Add(z.m_uid, SiteOf54_5(z));
                        }
                    }

                    // The scan is complete: the buffer is cleared and the next full scan is due in
                    // 60 seconds.
                    Scan54_5.Clear();
                    _scanning54_5 = false;
                    _nextScan54_5 = now + 60d;
                    break;
                }
            }
            catch (Exception e)
            {
                // A failed scan starts over in a minute.
                Plugin.Log.LogWarning("Village production chains: heart scan failed: " + e.Message);
                _scanning54_5 = false;
                Scan54_5.Clear();
                _nextScan54_5 = now + 60d;
            }
        }

        private static Site54_5 SiteOf54_5(ZDO heart)
        {
            Site54_5 s = new Site54_5 { Heart = heart.m_uid };
            // A town heart gets its chain site from TownChainSite55_4 and skips the village checks
            // below.
            if (TownChainSite55_4(heart, s))
            {
                return s;
            }

            string loc = PlannedLocationOf51R(heart, out Vector3 lp, out Logic.Layouts47.LayoutFile47 layout);
            Logic.Layouts47.LayoutMarker47 anchor = Settlements51R.Anchor(layout);
            SettlementDef51R def = loc != null ? Settlements51R.ByLocation(loc) : null;
            Vector3 at = heart.GetPosition();
            // Only a planned non-town, non-camp village whose layout anchor is a heart matching
            // the heart's real position gets chains. Other hearts stay in Sites54_5 marked
            // skipped, so later scans never rebuild them.
            if (def == null || layout == null || anchor == null || anchor.Type != "heart" ||
                def.Town || def.Kind == VillageKind51.Camp ||
                !Settlements51R.AnchorMatches(anchor.Pos[0], anchor.Pos[2],
                    Camps43b.Flat(at.x, at.z, lp.x, lp.z)))
            {
                s.Skip = true;
                return s;
            }

            s.Def = def;
            s.Layout = layout;
            s.LocPos = lp;
            s.Location = loc;
            s.Site = Houses53_2.SiteId(def.Layout, lp.x, lp.z);
            // Only chain plots are kept, one house per plot name (the first one found), keyed with
            // ordinal comparison.
            s.Plots = VillageRealise51R.Houses(layout, null)
                .Where(ZaltaVel.Logic.Village54.Workshops54_5.IsChainPlot)
                .GroupBy(h => h.Plot)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            return s;
        }

        private static void Cycle54_5(ZDO heart, Site54_5 s, ChainSettings54_5 settings)
        {
            // Chains wait until the village build is marked done on the heart.
            if (!heart.GetBool("vg_r51_done", false))
            {
                return;
            }

            List<KeyValuePair<string, string>> built = ZaltaVel.Logic.Village54.Workshops54_5
                .ParseBuilt(heart.GetString("vg_l545_built", ""));
            if (built.Count == 0)
            {
                return;
            }

            // One history line per finished workshop, once: the announced
            // list remembers which were told.
            List<KeyValuePair<string, string>> told = ZaltaVel.Logic.Village54.Workshops54_5
                .ParseBuilt(heart.GetString("vg_l545_announced", ""));
            // vg_l545_announced keeps its own copy of the plot/chain pairs, so a workshop is
            // announced once even across restarts.
            bool anyTold = false;
            foreach (KeyValuePair<string, string> f in built)
            {
                if (told.Any(a => a.Key == f.Key))
                {
                    continue;
                }

                SettlementHistory53.Add(heart, -1L, "$vg_l534_hist_l545_workshop",
                    ZaltaVel.Logic.Village54.ChainKinds54_5.Token(f.Value));
                told.Add(f);
                anyTold = true;
                Plugin.Log.LogInfo(string.Format(
                    "Village {0} at ({1:0},{2:0}): the {3} workshop on {4} is finished.",
                    s.Location, s.LocPos.x, s.LocPos.z, f.Value, f.Key));
            }

            if (anyTold)
            {
                SetKey51R(heart, "vg_l545_announced",
                    ZaltaVel.Logic.Village54.Workshops54_5.BuiltText(told));
            }

            // A workshop runs only when its plot still exists in the layout and the current
            // settings still give it the same chain it was recorded with.
            List<string> workshops = new List<string>();
            foreach (KeyValuePair<string, string> f in built)
            {
                if (s.Plots.TryGetValue(f.Key, out BpHouse51R house) &&
                    ZaltaVel.Logic.Village54.Workshops54_5.ActiveChain(
                        house, s.Def.Biome, settings) == f.Value)
                {
                    workshops.Add(f.Value);
                }
            }

            // No finished workshop of an active chain: nothing to run.
            if (workshops.Count == 0)
            {
                return;
            }

            // The chain sources come from the village's work spots.
            ChainSources54_5 sources = ChainSources54_5.From(
                ZaltaVel.Logic.Build.WorkSpots53_3.Parse(
                    heart.GetString("vg_p53_3_workspots", "")),
                s.Layout, s.Def.Biome);
            Logic.Village55.Work55_3.TakeOverChainSources(sources, Logic.Village55.Work55_3.On);
            string statebag = heart.GetString("vg_l545_state", "");
            ZaltaVel.Logic.Village54.ChainState54_5 state =
                ZaltaVel.Logic.Village54.ChainState54_5.Parse(statebag);
            // The idle reasons are copied before Run changes the state, so each chain's new reason
            // can be compared with its old one.
            Dictionary<string, string> was = new Dictionary<string, string>(
                state.Idle, StringComparer.Ordinal);
            List<ChainCycle54_5> cycles = ZaltaVel.Logic.Village54.Chains54_5.Run(s.Site, workshops,
                sources, state, settings);

            // One persist per cycle, and none at all while nothing
            // changed: the steady state stays read-only.
            string written = state.Text();
            // The serialized state is compared with what was read, so an unchanged cycle writes
            // nothing.
            if (written != statebag)
            {
                SetKey51R(heart, "vg_l545_state", written);
            }

            // One log line per change of a chain's idle reason, never one
            // per cycle.
            foreach (ChainCycle54_5 c in cycles)
            {
                // A chain with no earlier entry compares as "", so its first cycle is logged only
                // when it starts out idle.
                was.TryGetValue(c.Chain, out string old);
                if ((old ?? "") != c.IdleReason)
                {
                    Plugin.Log.LogInfo("Village " + s.Location + ": the " + c.Chain + " " +
                                       (c.Worked ? "works again" : "idles: " + c.IdleReason) + ".");
                    WriteLog(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_chain\tlocation={1}\tat={2:0},{3:0}\tchain={4}\tstate={5}",
                        DateTime.UtcNow, s.Location, s.LocPos.x, s.LocPos.z, c.Chain,
                        c.Worked ? "working" : "idle:" + c.IdleReason));
                }
            }
        }

        /// <summary>
        /// Records goods a chain delivered in the village's chain state.
        /// Returns true only when the delivery changed the stored state.
        /// </summary>
        internal static bool DeliverChainGoods54_5(ZDO heart, string what, int units)
        {
            // Deliveries are accepted only on the server and only for a valid village heart;
            // anything else returns false.
            if (heart == null || !heart.IsValid() || ZNet.instance == null ||
                !ZNet.instance.IsServer() || heart.GetPrefab() != HeartHash51R)
            {
                return false;
            }

            ZaltaVel.Logic.Village54.ChainState54_5 state =
                ZaltaVel.Logic.Village54.ChainState54_5.Parse(heart.GetString("vg_l545_state", ""));
            // A change is detected from the delivered count for that good. A delivery the state
            // does not take, for example one that leaves the count where it was, writes nothing
            // and returns false.
            int before = state.DeliveredOf(what);
            state.Deliver(what, units);
            if (state.DeliveredOf(what) == before)
            {
                return false;
            }

            SetKey51R(heart, "vg_l545_state", state.Text());
            return true;
        }

        internal static string SiteIdOfAnchor54_6(ZDO anchor, bool town)
        {
            Vector3 p = anchor.GetPosition();
            if (town)
            {
                // The town's recorded site id, or one made from its position.
                Site53_2 found = SiteOf53_2(anchor, true);
                // A town without a recorded id gets one built from "VG_VillageSite" and its
                // position, so the same spot always yields the same id.
                return found == null || string.IsNullOrEmpty(found.Id)
                    ? Houses53_2.SiteId("VG_VillageSite", p.x, p.z)
                    : found.Id;
            }

            // A village prefers the heart's stored site and falls back to one built from the
            // heart's x/z.
            return SiteOfHeart54_1(anchor) ?? VillageLife54.HeartSite(p.x, p.z);
        }

        // ---- village archers (L54.3) ------------------------------------------------------

        internal static void Reset54_3()
        {
            // The per-heart state, cached layouts and zone sets are dropped, and both timers are
            // reset so the next tick runs at once.
            Archers54_3State.Clear();
            ArcherLayouts54_3.Clear();
            Zone54_3.Clear();
            ZoneSeen54_3.Clear();
            _next54_3 = 0d;
            _nextScan54_3 = 0d;
        }

        /// <summary>
        /// At most once a second: every village or town whose layout has archer platforms keeps
        /// its posts manned (a slot left empty is filled again after the respawn time; the first
        /// fill comes at once), and a raid the archers shot at is written into the village's
        /// history once the last raider is gone.
        /// </summary>
        private static void TickArchers54_3()
        {
            if (!Config54_3.On || !SettlementsModule43.Active || ZDOMan.instance == null ||
                ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _next54_3)
            {
                return;
            }

            // The global pass runs at most once a second; each heart also has its own due time,
            // set from the nearest player's distance.
            _next54_3 = now + 1d;
            Places43b3();
            // Places43b3 is called before a copy of _hearts43b3 is walked.
            foreach (ZDO heart in new List<ZDO>(_hearts43b3))
            {
                if (heart == null || !heart.IsValid())
                {
                    continue;
                }

                if (!Archers54_3State.TryGetValue(heart.m_uid, out ArcherSiteState54_3 state))
                {
                    // Archer state is created the first time a heart is seen and is kept in memory
                    // until Reset54_3.
                    Archers54_3State[heart.m_uid] = state = new ArcherSiteState54_3();
                }

                if (now < state.Due)
                {
                    continue;
                }

                // The next due time is set before the site ticks, so a site that throws still
                // waits a full interval.
                state.Due = now + Archers54_3.SiteInterval(NearestPlayer54_5(heart.GetPosition()));
                try
                {
                    TickArcherSite54_3(heart, state, now);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Village archers: " + e.Message);
                }
            }
        }

        private static void TickArcherSite54_3(ZDO heart, ArcherSiteState54_3 state, double now)
        {
            bool town = IsTownHeart55_4(heart);
            Site53_2 site = SiteOf53_2(heart, town);
            if (site == null || site.File == null || site.Frame == null)
            {
                return;
            }

            // Archer layouts are read once per layout name (null is stored as ""), and every site
            // with that layout reuses the cached copy.
            if (!ArcherLayouts54_3.TryGetValue(site.Layout ?? "", out ArcherSite54_3 layout))
            {
                ArcherLayouts54_3[site.Layout ?? ""] = layout = Archers54_3.Read(site.File);
            }

            // Wanted combines the configured count for the layout with the number of posts. A
            // layout with no archer area or nothing wanted does no spawning.
            int wanted = Archers54_3.Wanted(Config54_3.CountFor(site.Layout ?? ""), layout.Posts.Count);
            if (!layout.HasArea || wanted <= 0)
            {
                return;
            }

            Vector3 origin = new Vector3(site.Frame.X, site.Frame.Y, site.Frame.Z);
            float yaw = site.Frame.Yaw;
            // The scan radius is the site radius, at least 20, plus 10: a radius of 15 gives 30
            // and a radius of 40 gives 50.
            float radius = Math.Max(20f, site.File.Radius) + 10f;
            var live = new Dictionary<int, ZDO>();
            int raiders = 0, newHits = 0;
            foreach (ZDO z in new List<ZDO>(ZdosNear_b5(origin, radius)))
            {
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    continue;
                }

                int hash = z.GetPrefab();
                if (z.GetBool(ArcherHash54_3, false) && z.GetString(SiteKeyHash54_3, "") == site.Id)
                {
                    // Live archers are keyed by slot; one without a slot var lands on -1, which no
                    // slot loop index ever matches.
                    live[z.GetInt(SlotHash54_3, -1)] = z;
                    int hits = z.GetInt(HitsHash54_3, 0);
                    state.Hits.TryGetValue(z.m_uid, out int seen);
                    // Only hits added since the last tick count, and they are clamped at zero:
                    // with 3 seen and 5 now, 2 new hits are added.
                    newHits += Math.Max(0, hits - seen);
                    state.Hits[z.m_uid] = hits;
                }
                else if ((hash == VsRaiderHash54_3 || hash == SabbatHash54_3) &&
                         Archers54_3.InsideArea(origin.x, origin.z, yaw, layout.Area, z.GetPosition().x, z.GetPosition().z))
                {
                    raiders++;
                }
            }

            long day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0L;
            // Watch.Step gets the raiders in the area, the new hits and the day. When it returns
            // true, the drove-off line is written with the hits the watch has collected.
            if (state.Watch.Step(raiders, newHits, day))
            {
                SettlementHistory53.Add(heart, -1L, Archers54_3.TokDroveOff,
                    state.Watch.Hits.ToString(CultureInfo.InvariantCulture));
            }

            // An unseeded heart fills its posts at once; after that, an empty slot waits for the
            // respawn time.
            bool seeded = heart.GetBool(Archers54_3.KeySeeded, false);
            double respawn = Config54_3.RespawnMinutes * 60d;
            List<int> order = Archers54_3.PostOrder(layout.Posts);
            int spawned = 0;
            // Slot i uses post order[i], and the number of slots is the smaller of wanted and the
            // number of posts.
            for (int slot = 0; slot < wanted && slot < order.Count; slot++)
            {
                if (live.ContainsKey(slot))
                {
                    state.EmptySince.Remove(slot);
                    continue;
                }

                // The wait starts when the slot is first seen empty.
                if (!state.EmptySince.TryGetValue(slot, out double since))
                {
                    state.EmptySince[slot] = since = now;
                }

                // ShouldSpawn gets how long the slot has been empty and the respawn time:
                // RespawnMinutes 5 gives 300 seconds.
                if (!Archers54_3.ShouldSpawn(seeded, now - since, respawn))
                {
                    continue;
                }

                ArcherPost54_3 post = layout.Posts[order[slot]];
                // The post's layout offset is moved into the world by the village origin and yaw,
                // and the archer is created 0.05 units above it.
                Vector3 at = Village51.VillageRuntime51R.World(origin, yaw, post.X, post.Y, post.Z);
                float facing = KitMath.NormYaw(post.Yaw + yaw);
                string prefab = Places43b.SettlerPrefabs[0];
                ZDO man = CreateSettler52_2(prefab, at + Vector3.up * 0.05f, Quaternion.Euler(0f, facing, 0f), at);
                if (man == null)
                {
                    continue;
                }

                // The archer is given a bow in the first equipment slot and tagged with its site
                // and slot, so later ticks find it as live.
                man.Set(Settlements.Npcs.SettlerEquipment.SlotKeys[0], Archers54_3.BowSlot);
                man.Set(ArcherHash54_3, true);
                man.Set(SiteKeyHash54_3, site.Id);
                man.Set(SlotHash54_3, slot);
                man.Set(Archers54_3.KeyPost, at);
                man.Set(Archers54_3.KeyFacing, facing);
                man.Set(Archers54_3.KeyTown, town);
                // The frame carries the village origin with its yaw in y, as the archer's sweep
                // reads it; the area is in the village's own frame.
                man.Set(Archers54_3.KeyFrame, new Vector3(origin.x, yaw, origin.z));
                // The area corners are stored in the village's own frame, to be read together with
                // KeyFrame.
                man.Set(Archers54_3.KeyAreaMin, new Vector3(layout.Area.X0, 0f, layout.Area.Z0));
                man.Set(Archers54_3.KeyAreaMax, new Vector3(layout.Area.X1, 0f, layout.Area.Z1));
                state.EmptySince.Remove(slot);
                spawned++;
            }

            if (spawned > 0)
            {
                // The seeded flag is set only once, on the first tick that actually spawned an
                // archer.
                if (!seeded)
                {
                    Own43(heart);
                    heart.Set(Archers54_3.KeySeeded, true);
                }

                Plugin.Log.LogInfo(string.Format("Village archers {0}: {1} archer(s) took their posts.", site.Id, spawned));
            }
        }
    }
}
