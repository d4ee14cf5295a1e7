/*
 * Moves the surviving settlers of a fallen settlement to other settlements or scatters them
 * nearby, then lands them there over later ticks. It also gathers where living people stand so new
 * settler spots can avoid them, runs the sire and fledgling calls and updates, hosts the per-world
 * spawn choice engine and its admin reset, and finds spawners and their builders. Refugee progress
 * lives on each ZDO under the "vg_l534_ref_*" keys. The in-memory id list is rebuilt from those
 * keys once per launch and then walked by a ten-second tick. The spawn engine and the temple
 * position are cached per world until Reset60Server clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // --- 53.4: the refugees ------------------------------------------------------------------
        // Houses are not vamp-only (any human being can be a settler), and the world loads what it
        // loads with nobody to scan; so the first tick takes stock of every prefab TYPE that can be
        // a settler in this world, once.
        private static void Flee53_4(ZaltaVel.Logic.Settlements43.PlaceRef43 fallen, bool adminTakeover)
        {
            // Without a ZDO manager there is no world to search, so a fall then sends nobody
            // anywhere.
            if (ZDOMan.instance == null)
            {
                return;
            }

            // The scan runs before this fall's settlers are added, so those already under way from
            // earlier falls are tracked as well.
            EnsureRefugeesScanned53_4();

            // The survivors of the fallen place are the ones who may run.
            var settlers = new List<ZDO>();
            // Walks a copy of the nearby ZDOs, so the loop does not enumerate the source while
            // other code touches it.
            foreach (ZDO z in new List<ZDO>(ZdosNear_b5(new Vector3(fallen.X, fallen.Y, fallen.Z), fallen.Radius)))
            {
                Vector3 p = z.GetPosition();
                // A ZDO lacking these keys reads as state 0, full health, not in a caravan and
                // never a refugee; IsSurvivor alone decides from these values who counts.
                var survivor = new ZaltaVel.Logic.Settlements43.Survivor53
                {
                    Prefab = PrefabOf53_4(z),
                    X = p.x,
                    Z = p.z,
                    State = z.GetInt("vs_state", 0),
                    Health = z.GetFloat(ZDOVars.s_health, 1f),
                    Caravan = z.GetBool("vg_s43_caravan", false),
                    RefugeeState = z.GetInt("vg_l534_ref_state", 0),
                };
                if (ZaltaVel.Logic.Settlements43.Refugees53_4.IsSurvivor(survivor)
                    && !ZaltaVel.Settlements.Part43b4.Settlers43b4.IsCaptiveZdo(z))
                {
                    // A captive waits for the player to set them free and does not run.
                    settlers.Add(z);
                }
            }

            // With no one to move, no history entry is written and nothing is logged.
            if (settlers.Count == 0)
            {
                return;
            }

            List<ZaltaVel.Logic.Settlements43.PlaceRef43> places = Places_b5(true);
            // Assign returns one entry per settler, in the order of the settlers list. An entry of
            // zero or more indexes into takers; a negative entry makes that settler a wanderer.
            List<ZaltaVel.Logic.Settlements43.RefugePlace53> takers = RefugePlaces53_4(places);
            ZaltaVel.Logic.Settlements43.SettlerCaps52_2 caps = ZaltaVel.Game.Village51.Config52_2.Caps();
            int[] assigned = ZaltaVel.Logic.Settlements43.Refugees53_4.Assign(
                settlers.Count, takers, fallen.Id, fallen.X, fallen.Z,
                Settlements.Part53_4.Config53_4.MaxDistance, caps);

            // Keyed by index into takers; counts the settlers of this fall already sent there, for
            // the home index and for the history lines.
            var byPlace = new Dictionary<int, int>();
            // wanderers is the running index handed to WanderSpot. wanderersTotal is counted in
            // full beforehand so each wander spot can be placed knowing how many share the ring.
            int wanderers = 0;
            int wanderersTotal = 0;
            for (int i = 0; i < assigned.Length; i++)
            {
                if (assigned[i] < 0)
                {
                    wanderersTotal++;
                }
            }

            long now = WorldNow53_4;
            // One salt per fall, shared by every wanderer of it, so their spots are drawn as one
            // set.
            int salt = Rng53_4.Next();
            var from = new Vector3(fallen.X, fallen.Y, fallen.Z);
            for (int i = 0; i < settlers.Count; i++)
            {
                ZDO z = settlers[i];
                Vector3 dest;
                int state;
                if (assigned[i] >= 0)
                {
                    // takers and places are matched by Id, because Assign works on the refuge list
                    // while beds and centre come from the place list.
                    ZaltaVel.Logic.Settlements43.RefugePlace53 taker = takers[assigned[i]];

                    // Beds first: the beds standing in the taking place now, and home is the spot
                    // the starting-home rule names for the newcomer.
                    ZaltaVel.Logic.Settlements43.PlaceRef43 target = places.Find(x => x.Id == taker.Id);
                    var bedsX = new List<float>();
                    var bedsZ = new List<float>();
                    foreach (ZDO bed in new List<ZDO>(ZdosNear_b5(new Vector3(target.X, target.Y, target.Z), target.Radius)))
                    {
                        if (ZaltaVel.Logic.Settlements43.SettlerBeds52_2.IsBed(PrefabOf53_4(bed)))
                        {
                            Vector3 bp = bed.GetPosition();
                            bedsX.Add(bp.x);
                            bedsZ.Add(bp.z);
                        }
                    }

                    // Assign already counts every settler of this fall sent to the same place in
                    // Incoming, so the index given is Living + Incoming minus those settlers plus
                    // the ones already sent: with 4 living and 2 incoming from this fall the first
                    // newcomer gets home index 4 and the next 5. The bed lists are gathered fresh
                    // for each settler from what stands in the taking place now.
                    int earlier = byPlace.TryGetValue(assigned[i], out int sent) ? sent : 0;
                    ZaltaVel.Logic.Settlements43.Takeover43b.HomeSpot(
                        taker.Living + taker.Incoming - assigned.Count(a => a == assigned[i]) + earlier, bedsX, bedsZ, target.X, target.Z, out float hx, out float hz);
                    dest = Ground53_4(new Vector3(hx, target.Y, hz));
                    // State 1 marks a settler bound for a settlement; only this state gets a home
                    // and an arrival history line when it lands.
                    state = 1;
                    byPlace[assigned[i]] = byPlace.TryGetValue(assigned[i], out int got) ? got + 1 : 1;
                }
                else
                {
                    ZaltaVel.Logic.Settlements43.Refugees53_4.WanderSpot(
                        wanderers++, wanderersTotal, fallen.X, fallen.Z,
                        Settlements.Part53_4.Config53_4.WanderMin, Settlements.Part53_4.Config53_4.WanderMax,
                        salt, out float wx, out float wz);
                    dest = Ground53_4(new Vector3(wx, fallen.Y, wz));
                    // State 2 marks a wanderer: on arrival it gets a patrol point but no home.
                    state = 2;
                }

                Vector3 p = z.GetPosition();
                // Own43 is called before any Set, so the writes are made on a ZDO this server
                // owns.
                Own43(z);
                z.Set("vg_l534_ref_state", state);
                z.Set("vg_l534_ref_dest", dest);
                z.Set("vg_l534_ref_from", from);
                z.Set("vg_l534_ref_from_kind", (int)fallen.Kind);
                // The arrival time is world time now plus the walk time over the flat distance.
                // For example, 120 units at a speed of 4 units a second gives 30 seconds. Tick53_4
                // later hands this timer to Refugees53_4.Next.
                z.Set("vg_l534_ref_arrive", now + ZaltaVel.Logic.Settlements43.Refugees53_4.WalkSeconds(
                    ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(p.x, p.z, dest.x, dest.z),
                    Settlements.Part53_4.Config53_4.WalkSpeed));
                // Walk there the way they return from patrol.
                z.Set(ZDOVars.s_patrolPoint, dest);
                z.Set(ZDOVars.s_patrol, true);
                // The old home is cleared while under way; Arrive53_4 sets the new one only for
                // state 1.
                z.Set("vs_homepos", Vector3.zero);
                // The Contains check keeps an id already found by the start-up scan from being
                // listed twice.
                if (!RefugeeIds53_4.Contains(z.m_uid))
                {
                    RefugeeIds53_4.Add(z.m_uid);
                }
            }
            // One history line per taking settlement, with how many came there and that
            // settlement's kind token; the wanderers get a single line of their own.
            foreach (KeyValuePair<int, int> got in byPlace)
            {
                HistoryAdd53_4(fallen.Id, -1L, "$vg_l534_hist_fled",
                    new[] { got.Value.ToString(CultureInfo.InvariantCulture), ZaltaVel.Logic.Settlements43.Takeover43b.KindToken(takers[got.Key].Kind) }, false);
            }
            if (wanderersTotal > 0)
            {
                HistoryAdd53_4(fallen.Id, -1L, "$vg_l534_hist_scattered",
                    new[] { wanderersTotal.ToString(CultureInfo.InvariantCulture) }, false);
            }

            Plugin.Log.LogInfo(string.Format(
                "Refugees: {0} settlers left the {1} at ({2:0},{3:0}) ({4}): {5} to {6} settlements, {7} wanderers.",
                settlers.Count, fallen.Kind, fallen.X, fallen.Z, adminTakeover ? "admin takeover" : "taken",
                settlers.Count - wanderersTotal, byPlace.Count, wanderersTotal));
            // Also writes a tab-separated line with a UTC time stamp and the same counts to the
            // plugin's own log.
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\trefugees\tkind={1}\tat={2:0},{3:0}\tleft={4}\tplaces={5}\twanderers={6}",
                DateTime.UtcNow, fallen.Kind, fallen.X, fallen.Z, settlers.Count, byPlace.Count, wanderersTotal));
        }

        // The list starts empty on every launch; settlers still under way are found again by their
        // own state in the world.
        private static void EnsureRefugeesScanned53_4()
        {
            // The flag is set before scanning, so a failed or partial scan is not repeated while
            // the flag stays set.
            if (_refugeesScanned53_4 || ZDOMan.instance == null)
            {
                return;
            }

            _refugeesScanned53_4 = true;
            foreach (string prefab in ZaltaVel.Logic.Settlements43.Places43b.SettlerPrefabs)
            {
                foreach (ZDO z in AllWithPrefab43(prefab))
                {
                    int state = z.GetInt("vg_l534_ref_state", 0);
                    // States 1 and 2 are the two under-way states written by Flee53_4; any other
                    // value means the settler is not travelling.
                    if (state == 1 || state == 2)
                    {
                        if (!RefugeeIds53_4.Contains(z.m_uid))
                        {
                            RefugeeIds53_4.Add(z.m_uid);
                        }
                    }
                }
            }
        }

        // Every ten seconds; the arrival itself follows the timer set when they left.
        internal static void Tick53_4()
        {
            // Runs only with the settlements module active and on the server; clients never move
            // refugees.
            if (!ZaltaVel.Settlements.SettlementsModule43.Active
                || ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextRefugeeTick53_4)
            {
                return;
            }

            // The interval runs on real time since start-up, while arrival is judged on world time
            // passed to Next.
            _nextRefugeeTick53_4 = now + 10.0;
            EnsureRefugeesScanned53_4();
            if (RefugeeIds53_4.Count == 0)
            {
                return;
            }

            long world = WorldNow53_4;
            // Walks a copy of the ids, because every branch below may remove the current id.
            foreach (ZDOID id in new List<ZDOID>(RefugeeIds53_4))
            {
                ZDO z = ZDOMan.instance.GetZDO(id);
                // Missing, invalid or dead refugees are dropped at once, without clearing their
                // state; a missing health value counts as alive.
                if (z == null || !z.IsValid() || z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    RefugeeIds53_4.Remove(id);
                    continue;
                }

                int state = z.GetInt("vg_l534_ref_state", 0);
                Vector3 dest = z.GetVec3("vg_l534_ref_dest", Vector3.zero);
                Vector3 p = z.GetPosition();
                // Next picks the step from the refugee state, the settler's vs_state, the flat
                // distance left to the destination, whether the ZDO is simulated, world time and
                // the arrival timer. A step not handled below leaves the id listed for the next
                // tick.
                ZaltaVel.Logic.Settlements43.Refugees53_4.Step step =
                    ZaltaVel.Logic.Settlements43.Refugees53_4.Next(
                        state, z.GetInt("vs_state", 0),
                        ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(p.x, p.z, dest.x, dest.z),
                        Simulated53_4(z), world, z.GetLong("vg_l534_ref_arrive", 0L));
                try
                {
                    switch (step)
                    {
                        case ZaltaVel.Logic.Settlements43.Refugees53_4.Step.Drop:
                            // The state is reset only when it still reads as under way, so Drop
                            // does not write to a settler that was never travelling.
                            if (state == 1 || state == 2)
                            {
                                Own43(z);
                                z.Set("vg_l534_ref_state", 0);
                            }
                            RefugeeIds53_4.Remove(id);
                            break;
                        case ZaltaVel.Logic.Settlements43.Refugees53_4.Step.PlaceThere:
                            Own43(z);
                            // PlaceThere puts the settler straight on its destination before the
                            // arrival is recorded.
                            z.SetPosition(dest);
                            Arrive53_4(z, state, dest);
                            RefugeeIds53_4.Remove(id);
                            break;
                        case ZaltaVel.Logic.Settlements43.Refugees53_4.Step.Arrive:
                            Arrive53_4(z, state, dest);
                            RefugeeIds53_4.Remove(id);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Refugees: " + e.Message);
                    RefugeeIds53_4.Remove(id);
                }
            }
        }

        /// <summary>
        /// Finishes a journey: writes the state after arrival and patrols the settler to the spot;
        /// a settler that was bound for a settlement (state 1) also gets this spot as its home and
        /// a history line naming it and the kind of place it fled.
        /// </summary>
        private static void Arrive53_4(ZDO z, int state, Vector3 spot)
        {
            Own43(z);
            z.Set("vg_l534_ref_state",
                ZaltaVel.Logic.Settlements43.Refugees53_4.StateAfterArrival(state));
            z.Set(ZDOVars.s_patrolPoint, spot);
            z.Set(ZDOVars.s_patrol, true);
            if (state != 1)
            {
                return;
            }

            z.Set("vs_homepos", spot);
            string name = z.GetString("vs_settlername", "");
            var fromKind = (ZaltaVel.Logic.Settlements43.PlaceKind43)z.GetInt("vg_l534_ref_from_kind", 0);
            if (string.IsNullOrEmpty(name))
            {
                // A settler without a stored name is written into history under this fallback
                // token.
                name = "$vg_l534_someone";
            }

            HistoryAddAt53_4(spot, -1L, "$vg_l534_hist_refugee_came",
                new[] { name, ZaltaVel.Logic.Settlements43.Takeover43b.KindToken(fromKind) }, false);
        }

        // --- 72: the people already standing around a spot -----------------------------------------
        internal static List<ZaltaVel.Logic.Settlements43.SpreadPoint72> People72(Vector3 at, float radius)
        {
            if (_peopleHashes72 == null)
            {
                _peopleHashes72 = ZaltaVel.Logic.Settlements43.Places43b.SettlerPrefabs
                    .Concat(new[] { "VS_Trader" })
                    .Select(s => s.GetStableHashCode())
                    .ToArray();
            }

            var people = new List<ZaltaVel.Logic.Settlements43.SpreadPoint72>();
            foreach (int hash in _peopleHashes72)
            {
                foreach (ZDO z in ScanNear4(at, radius, hash))
                {
                    // Dead ZDOs are skipped; a ZDO with no health value reads as 1 and counts as
                    // standing there.
                    if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                    {
                        continue;
                    }

                    Vector3 p = z.GetPosition();
                    people.Add(new ZaltaVel.Logic.Settlements43.SpreadPoint72(p.x, p.z));
                }
            }

            return people;
        }

        /// <summary>
        /// Same people, turned into coordinates local to origin and its yaw by
        /// SettlerSpread72.ToLocal, so they match layout-space spots.
        /// </summary>
        internal static List<ZaltaVel.Logic.Settlements43.SpreadPoint72> PeopleLocal72(Vector3 origin, float originYaw, float radius)
        {
            return People72(origin, radius)
                .Select(p => ZaltaVel.Logic.Settlements43.SettlerSpread72.ToLocal(origin.x, origin.z, originYaw, p.X, p.Z))
                .ToList();
        }

        /// <summary>
        /// Moves a place's settler spots away from people already standing there and from the
        /// layout's village spots; both sides are in local coordinates.
        /// </summary>
        internal static List<ZaltaVel.Logic.Settlements43.SettlerSpot52_2> SpreadSpots72(
            IList<ZaltaVel.Logic.Settlements43.SettlerSpot52_2> place,
            ZaltaVel.Logic.Layouts47.LayoutFile47 layout,
            Vector3 origin, float originYaw, float radius)
        {
            if (place == null || place.Count == 0)
            {
                // No spots in gives a new empty list, never null.
                return new List<ZaltaVel.Logic.Settlements43.SettlerSpot52_2>();
            }

            try
            {
                return ZaltaVel.Logic.Settlements43.SettlerSpread72.SpreadSpots(
                    place, PeopleLocal72(origin, originYaw, radius), ZaltaVel.Logic.Settlements43.SettlerSpread72.VillageSpots(layout), 0f, 0f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settler spots not spread: " + e.Message);
                return new List<ZaltaVel.Logic.Settlements43.SettlerSpot52_2>(place);
            }
        }

        /// <summary>
        /// Finds a spot near wanted that keeps clear of busy, around cx,cz, and adds it to busy.
        /// Calling this repeatedly with the same list spaces each new spot from the ones before.
        /// The height of wanted is kept.
        /// </summary>
        internal static Vector3 FreeSpot72(Vector3 wanted, List<ZaltaVel.Logic.Settlements43.SpreadPoint72> busy, float cx, float cz)
        {
            ZaltaVel.Logic.Settlements43.SpreadPoint72 spot =
                ZaltaVel.Logic.Settlements43.SettlerSpread72.Find(new ZaltaVel.Logic.Settlements43.SpreadPoint72(wanted.x, wanted.z), busy, null, cx, cz, 3f);
            busy.Add(spot);
            return new Vector3(spot.X, wanted.y, spot.Z);
        }

        // --- 37: fledglings ------------------------------------------------------------------
        // Every two seconds the server sends each sire their fledglings' spots, and each fledgling
        // how near its sire is and whether it is called. Distances are computed here alone.
        internal static void RegisterRpcs37S(ZRoutedRpc rpc)
        {
            // Registers one server handler, the call, and three client handlers for the periodic
            // updates.
            VgNet.Server(rpc, "VG_CallFledgling", OnCall37);
            VgNet.Client(rpc, "VG_Fledglings", Sire37Client.OnFledglings);
            VgNet.Client(rpc, "VG_SireState", Sire37Client.OnSireState);
            VgNet.Client(rpc, "VG_SireShare", Sire37Client.OnShare);
        }

        /// <summary>
        /// A missing record on either side is never linked; otherwise Sire37.Linked decides from
        /// both sides' vampire flags, ids and life ids.
        /// </summary>
        private static bool LinkedTo37(PlayerRecord form, PlayerRecord sire)
        {
            return form != null && sire != null && ZaltaVel.Logic.Sire37.Linked(
                form.IsVampire, form.SireId, form.SireLifeId,
                sire.IsVampire, sire.PlayerId, sire.LifeId);
        }

        /// <summary>
        /// Handles a sire calling fledglings by name. Only a ready vampire player gets through, and
        /// AllowReport limits how often "call" can be sent.
        /// </summary>
        private static void OnCall37(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            OnlinePlayer me; PlayerRecord rec;
            if (!Ready(sender, out me, out rec) || !rec.IsVampire || !AllowReport(sender, "call"))
            {
                return;
            }

            var called = new List<string>();
            foreach (OnlinePlayer o in _online)
            {
                PlayerRecord f = _register.Get(o.PlayerId);
                // A player is called when linked to the caller as sire and when the name matches;
                // the caller is never called.
                if (o.PlayerId != me.PlayerId && LinkedTo37(f, rec) && ZaltaVel.Logic.Sire37.NameMatches(name, o.Name))
                {
                    // The call lasts CallMinutes in real time; for example, 5 minutes sets a
                    // deadline 300 seconds from now. TickSire37 may end it sooner.
                    CallUntil37[o.PlayerId] = Time.realtimeSinceStartupAsDouble + VgConfig37S.CallMinutes.Value * 60f;
                    VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(ZaltaVel.Logic.VgLang.T("$vg_msg_p37_called", me.Name)));
                    called.Add(o.Name);
                }
            }

            // The caller always gets an answer: a "none" message, or the names called joined with
            // commas.
            VgNet.ToPeer(me.Uid, "VG_Message", VgNet.Pkg(called.Count == 0
                ? ZaltaVel.Logic.VgLang.T("$vg_msg_p37_call_none")
                : ZaltaVel.Logic.VgLang.T("$vg_msg_p37_call_sent", string.Join(", ", called.ToArray()))));
        }

        /// <summary>
        /// Every two seconds of game time, sends each linked fledgling its sire's state and each
        /// sire the list of its fledglings.
        /// </summary>
        internal static void TickSire37()
        {
            if (Time.time < _nextSire37 || _register == null)
            {
                return;
            }

            _nextSire37 = Time.time + 2f;
            double now = Time.realtimeSinceStartupAsDouble;

            // sire's player id → their linked fledglings online.
            var sireFlocks = new Dictionary<long, List<OnlinePlayer>>();
            foreach (OnlinePlayer f in _online)
            {
                PlayerRecord frec = _register.Get(f.PlayerId);
                // Only online vampires with a sire id and a live ZDO take part.
                if (frec == null || !frec.IsVampire || frec.SireId == 0 || f.Zdo == null)
                {
                    continue;
                }

                OnlinePlayer sire = FindOnlineByPlayerId(frec.SireId);
                PlayerRecord srec = sire == null ? null : _register.Get(sire.PlayerId);
                bool linked = sire != null && sire.Zdo != null && LinkedTo37(frec, srec);
                // When the sire is offline, has no ZDO or is no longer linked, any running call on
                // that fledgling is cancelled.
                if (!linked)
                {
                    CallUntil37.Remove(f.PlayerId);
                    continue;
                }

                List<OnlinePlayer> flock;
                if (!sireFlocks.TryGetValue(sire.PlayerId, out flock))
                {
                    sireFlocks[sire.PlayerId] = flock = new List<OnlinePlayer>();
                }
                flock.Add(f);

                float dist = Vector3.Distance(f.Zdo.GetPosition(), sire.Zdo.GetPosition());
                CallUntil37.TryGetValue(f.PlayerId, out double until);
                // CallGoesOn decides from the deadline, the distance and the Arrive setting
                // whether the call still runs. A fledgling with no entry reads a deadline of 0.
                bool called = ZaltaVel.Logic.Sire37.CallGoesOn(now, until, dist, VgConfig37S.Arrive.Value);
                if (!called)
                {
                    CallUntil37.Remove(f.PlayerId);
                }

                // The package holds the near flag, the called flag, the sire's position and the
                // sire's name, in that order.
                VgNet.ToPeer(f.Uid, "VG_SireState", VgNet.Pkg(
                    ZaltaVel.Logic.Sire37.Near(dist, VgConfig37S.Near.Value), called,
                    sire.Zdo.GetPosition(), sire.Name));
            }

            foreach (KeyValuePair<long, List<OnlinePlayer>> kv in sireFlocks)
            {
                OnlinePlayer sire = FindOnlineByPlayerId(kv.Key);
                if (sire == null)
                {
                    continue;
                }

                var pkg = new ZPackage();
                // The package holds a count followed by a name and position for each fledgling;
                // the reader depends on this order.
                pkg.Write(kv.Value.Count);
                foreach (OnlinePlayer f in kv.Value)
                {
                    pkg.Write(f.Name);
                    pkg.Write(f.Zdo.GetPosition());
                }

                VgNet.ToPeer(sire.Uid, "VG_Fledglings", pkg);
            }
        }

        /// <summary>Blood a fledgling gives: a share of it reaches the linked sire while online.</summary>
        internal static void SireShare37(long fledglingUid, float blood)
        {
            // Empty or negative blood, or no loaded register, gives the sire nothing.
            if (_register == null || blood <= 0f)
            {
                return;
            }

            OnlinePlayer fled = FindOnlineBySender(fledglingUid);
            PlayerRecord frec = fled == null ? null : _register.Get(fled.PlayerId);
            if (frec == null || frec.SireId == 0)
            {
                return;
            }

            OnlinePlayer sire = FindOnlineByPlayerId(frec.SireId);
            if (sire == null || !LinkedTo37(frec, _register.Get(sire.PlayerId)))
            {
                return; // the sire is not online or no longer linked
            }

            // Sire37.Share works out the sire's portion from the Share setting; a share of zero or
            // less is not sent.
            float back = ZaltaVel.Logic.Sire37.Share(blood, VgConfig37S.Share.Value);
            if (back > 0f)
            {
                VgNet.ToPeer(sire.Uid, "VG_SireShare", VgNet.Pkg(back, fled.Name));
            }
        }

        // --- 60: the Spawn choice -------------------------------------------------------------
        internal static void RegisterRpcs60(ZRoutedRpc rpc)
        {
            // Registers two server handlers, the choice and the admin reset, and two client
            // handlers.
            VgNet.Server(rpc, "VG_Spawn60_Choose", OnChoose60);
            VgNet.Server(rpc, "VG_Spawn60_Reset", OnAdminReset60);
            VgNet.Client(rpc, "VG_Spawn60_Held", ZaltaVel.Game.Spawn60.Spawn60Client.OnHeld);
            VgNet.Client(rpc, "VG_Spawn60_Teleport", ZaltaVel.Game.Spawn60.Spawn60Client.OnTeleport);
        }

        // Drop the cached engine — the settings come back when it is rebuilt on the next use, and
        // a stale one would hold the requirements of the world being left.
        internal static void Reset60Server()
        {
            // Also forgets the temple position, so the next world looks for its own.
            _spawn60?.Clear();
            _spawn60 = null;
            _spawn60World = null;
            _templeKnown = false;
        }

        // The store is a plain file beside the register — read when the world is, loss of it is
        // harmless (everyone is asked again), and nothing unreadable can stop the server.
        private static string Spawn60Path()
        {
            // Without a register path there is no store file. Otherwise the file sits in the same
            // folder, named after the world; a world named "Midgard" gives
            // "Midgard.vampgen.spawn60.txt".
            return string.IsNullOrEmpty(_path)
                ? null
                : Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vampgen.spawn60.txt");
        }

        /// <summary>
        /// Returns the spawn choice engine for the current world, building it on first use or after
        /// a world change. Returns null while no register is loaded.
        /// </summary>
        private static ZaltaVel.Logic.Spawn60.Spawn60Server Spawn60Engine()
        {
            if (_register == null)
            {
                return null;
            }

            if (_spawn60 != null && _spawn60World == _world)
            {
                return _spawn60;
            }

            var store = new ZaltaVel.Logic.Spawn60.Spawn60Store();
            string path = Spawn60Path();
            try
            {
                if (path != null && File.Exists(path))
                {
                    // An unreadable file leaves the empty store in place, so every character is
                    // asked again.
                    store = ZaltaVel.Logic.Spawn60.Spawn60Store.Parse(File.ReadAllText(path, Encoding.UTF8));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Spawn choice store unreadable (every character is asked again): " + e.Message);
            }

            // Links the engine to the unlocks engine and to the quest callbacks that run when a
            // choice is made or reset.
            _spawn60 = new ZaltaVel.Logic.Spawn60.Spawn60Server(new Spawn60Host(), store)
            {
                Unlocks = Unlocks61Engine(),
                OnChosen = Quests67Chosen,
                OnReset = Quests67SpawnReset,
            };
            _spawn60World = _world;
            Plugin.Log.LogInfo(string.Format(
                "Spawn choice: {0} character(s) have chosen their race and home town in this world.", store.Count));
            return _spawn60;
        }

        private static void TickSpawn60()
        {
            // Ticking is also what first builds the engine, once a register is loaded.
            Spawn60Engine()?.Tick(Time.realtimeSinceStartupAsDouble);
        }

        internal static bool Spawn60Pending(long playerId)
        {
            try
            {
                // Any failure, or no engine yet, counts as nothing pending.
                return Spawn60Engine()?.IsPending(playerId) ?? false;
            }
            catch
            {
                return false;
            }
        }

        internal static bool Spawn60IgnoreReport(long playerId, string reported)
        {
            try
            {
                // Any failure, or no engine yet, counts as not ignoring the report.
                return Spawn60Engine()?.IgnoreRaceReport(playerId, reported, Time.realtimeSinceStartupAsDouble) ?? false;
            }
            catch
            {
                return false;
            }
        }

        private static void OnChoose60(long sender, ZPackage pkg)
        {
            string choice = pkg.ReadString();
            ZaltaVel.Logic.Spawn60.Spawn60Server server = Spawn60Engine();
            if (server == null)
            {
                // A choice made before the engine exists is answered with a "not ready" result and
                // is not kept.
                VgNet.ToPeer(sender, "VG_Spawn60_Result", VgNet.Pkg("$vg_cmd_server_not_ready"));
                return;
            }

            // The shared online list is refreshed before the engine handles the choice.
            _online = CollectOnline();
            server.OnChoose(sender, choice, Time.realtimeSinceStartupAsDouble);
        }

        // An admin resets one character's spawn choice from the panel.
        private static void OnAdminReset60(long sender, ZPackage pkg)
        {
            long player = pkg.ReadLong();
            // The attempt is audited before any check, so refused resets are recorded too, with
            // the allowed flag.
            bool allowed = IsAdminSender(sender);
            Audit26(sender, null, "panel spawnchoice reset " + player.ToString(CultureInfo.InvariantCulture), allowed);
            string message;
            string json = "";
            OnlinePlayer me; PlayerRecord rec;
            if (!Ready(sender, out me, out rec))
            {
                message = ZaltaVel.Logic.DedicatedRules.CommandRefusal(_register != null, false);
            }
            else if (!allowed)
            {
                message = NotAdminText;
            }
            else
            {
                try
                {
                    message = Spawn60Engine()?.Reset(player, me.Name) ?? "$vg_cmd_server_not_ready";
                    // The panel snapshot is rebuilt after the reset, so the admin's panel shows
                    // the new state.
                    json = ZaltaVel.Logic.AdminPanel29.ToJson(Snapshot29(me.PlayerId));
                }
                catch (Exception e)
                {
                    message = ZaltaVel.Logic.VgLang.T("$vg_cmd_server_failed", e.Message);
                    Plugin.Log.LogError(e);
                }
            }

            // A result is always sent, even on refusal or error; a null message goes out as an
            // empty string.
            VgNet.ToPeer(sender, "VG_AdminPanelResult", VgNet.Pkg(message ?? "", json));
        }

        // The spawnchoice command: "spawnchoice reset <name>".
        private static string RunCommand60(OnlinePlayer self, string sub, string[] a)
        {
            if (sub != "spawnchoice")
            {
                return null;
            }
            ZaltaVel.Logic.Spawn60.Spawn60Server server = Spawn60Engine();
            if (server == null)
            {
                return "$vg_cmd_server_not_ready";
            }
            string usage = VgLang.T("$vg_l60server_reset_usage", NameUsage);
            if (a.Length < 3 || !string.Equals(a[1], "reset", StringComparison.OrdinalIgnoreCase))
            {
                return usage;
            }
            // Rebuilds the arguments without "reset" for Target: "spawnchoice reset <name>"
            // becomes "spawnchoice <name>".
            string err = Target(new[] { "spawnchoice" }.Concat(a.Skip(2)).ToArray(), SpawnChoiceResetSpec, usage,
                out PlayerRecord record, out _);
            if (err != null)
            {
                return err;
            }
            _online = CollectOnline();
            // With no calling player, the reset is made with a null actor name.
            return server.Reset(record.PlayerId, self == null ? null : self.Name);
        }

        // The start temple of this world — found once, then remembered.
        private static bool FindTemple60(out float x, out float z)
        {
            // Both outputs read 0 whenever no temple is found.
            x = z = 0f;
            if (_templeKnown)
            {
                x = _templeX;
                z = _templeZ;
                return true;
            }

            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null)
            {
                return false;
            }

            foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance li = inst;
                string prefab = null;
                // Any failure while reading the prefab name counts as no match for that instance.
                try { prefab = li.m_location?.m_prefab.name; } catch { }
                if (prefab == "StartTemple")
                {
                    _templeX = li.m_position.x;
                    _templeZ = li.m_position.z;
                    // Only a found temple is cached; a failed search runs again on the next call.
                    _templeKnown = true;
                    x = _templeX;
                    z = _templeZ;
                    return true;
                }
            }
            return false;
        }

        // --- 31: spawners --------------------------------------------------------------------
        internal static void RegisterRpcs31(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_SpawnerBuilders", ZaltaVel.Game.Spawners31Game.Spawners31Client.OnBuilders);
        }

        /// <summary>
        /// Walks every ZDO in the world and keeps those whose prefab hash is a key of
        /// SpawnerByHash; with no ZDO manager the list is empty.
        /// </summary>
        private static List<ZDO> AllSpawners()
        {
            var spawners = new List<ZDO>();
            ZDOMan man = ZDOMan.instance;
            if (man == null)
            {
                return spawners;
            }

            foreach (ZDO z in man.m_objectsByID.Values)
            {
                if (z != null && SpawnerByHash.ContainsKey(z.GetPrefab()))
                {
                    spawners.Add(z);
                }
            }
            return spawners;
        }

        /// <summary>
        /// The stored spawner builder wins; without one the ZDO's creator is used, and 0 means
        /// neither is known.
        /// </summary>
        private static long BuilderOf(ZDO z)
        {
            long builder = z.GetLong("vg_sp_builder", 0L);
            return builder == 0L ? z.GetLong(ZDOVars.s_creator, 0L) : builder;
        }
    }
}
