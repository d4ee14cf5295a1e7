/*
 * Adapts the live world to the interfaces used by the trading-caravan, pack and raid-loot logic.
 * It reads positions and keyed values off ZDOs, online players and the world generator, and writes
 * state back onto ZDOs, calling Own43 before every write. Most setters compare the stored value
 * first and skip the write when nothing changed. A trip ties its spawned pack calf, visitor,
 * couriers and raiders together by storing the trip id under "vg_l542_member"; Release and
 * SetCarry set it back to zero. Streets are cached per place and camps for ten seconds, and the
 * raid-loot store is a text file kept beside the world save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements.Part43b4;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        private sealed partial class World54_2 : Logic.Village54.ICaravanWorld54, Logic.Village54.IGoodsCaravanWorld54,
            Logic.Village54.IRealClock54, Logic.Village55.IPackWorld55, Logic.Village57.ILootWorld57
        {
            /// <summary>
            /// Falls back to 30 when no ZoneSystem instance exists, so heights can still be
            /// compared against a water line.
            /// </summary>
            public float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            /// <summary>
            /// UnityEngine.Random.value lies in [0, 1] inclusive and is widened to double here.
            /// </summary>
            public double Random() { return UnityEngine.Random.value; }

            public IList<Logic.Village54.CaravanPlace54> Places()
            {
                // Returns the _places list itself, so any change a caller makes to it changes the
                // shared list.
                return _places;
            }

            // the flat distance to the nearest online player's character
            public float NearestPlayer(float x, float z)
            {
                // Stays float.MaxValue when no online player has a character ZDO, so an empty
                // server reads as everyone being infinitely far away.
                float best = float.MaxValue;
                foreach (OnlinePlayer h in _online)
                {
                    // Players who are connected but have no character object yet are skipped.
                    if (h.Zdo == null) continue;
                    Vector3 at = h.Zdo.GetPosition();
                    // Distance ignores height; a smaller distance replaces the current best.
                    float d = SettlementServer43.Flat(at.x, at.z, x, z);
                    if (d < best) best = d;
                }
                return best;
            }

            public float PlayerDistance(long player, float x, float z)
            {
                OnlinePlayer h = FindOnlineByPlayerId(player);
                // NaN for an offline player or one without a character; every comparison with NaN
                // is false, so range checks such as d < r fail for it.
                if (h == null || h.Zdo == null) return float.NaN;
                Vector3 at = h.Zdo.GetPosition();
                return SettlementServer43.Flat(at.x, at.z, x, z);
            }

            // heights off the world generator - no loaded terrain needed
            public float Height(float x, float z)
            {
                // Without a generator the point is treated as dry land 10 above the water line.
                if (WorldGenerator.instance == null) return WaterLevel + 10f;
                return WorldGenerator.instance.GetHeight(x, z);
            }

            public IList<Logic.Village54.Street54> Streets(Logic.Village54.CaravanPlace54 p)
            {
                IList<Logic.Village54.Street54> walk;
                // Both full and empty results are cached, so a place whose anchor or site was
                // missing on the first call stays without streets until its _streets entry is
                // removed.
                if (_streets.TryGetValue(p.Id, out walk)) return walk;
                // the streets off the settlement's layout file, cached per place
                walk = new List<Logic.Village54.Street54>();
                // The anchor ZDO is looked up by the place id; without it the street list stays
                // empty.
                ZDO anchor = Anchor(p.Id);
                if (anchor != null)
                {
                    // All three of site, layout file and frame are required, since the street
                    // positions are derived from the file and placed by the frame's X, Z and yaw.
                    Site53_2 site = SiteOf53_2(anchor, p.Town);
                    if (site != null && site.File != null && site.Frame != null)
                        walk = Logic.Village54.Caravans54_2.StreetsOf(site.File, site.Frame.X, site.Frame.Z,
                            site.Frame.Yaw);
                }
                // Stores the result, empty or not, under the place id.
                _streets[p.Id] = walk;
                return walk;
            }

            public double LastTrip(Logic.Village54.CaravanPlace54 p)
            {
                ZDO z = Anchor(p.Id);
                // A missing anchor yields 0; an anchor that never recorded a trip yields -1000000,
                // so any elapsed-time check against it reads as long ago.
                return z == null ? 0.0 : z.GetLong("vg_l542_last", -1000000L);
            }

            public void SetLastTrip(Logic.Village54.CaravanPlace54 p, double now)
            {
                ZDO z = Anchor(p.Id);
                if (z == null) return;
                Own43(z);
                // The long cast truncates the time, so 1234.9 is stored and later read back as
                // 1234.0.
                z.Set("vg_l542_last", (long)now);
            }

            // the trip's packed state on the home anchor, written only when it changes
            public void Save(long homeId, string packed)
            {
                ZDO z = Anchor(homeId);
                // A null packed value counts as empty, and identical state is not rewritten.
                if (z == null || z.GetString("vg_l542_trip", "") == (packed ?? "")) return;
                Own43(z);
                z.Set("vg_l542_trip", packed ?? "");
            }

            // the settlement's trader: the one recorded on its anchor, else the nearest resident
            // trader within reach
            private ZDO TraderOf(Logic.Village54.CaravanPlace54 p)
            {
                ZDO recorded = RecordedTrader99(p);
                if (recorded != null) return recorded;
                ZDO best = null;
                // Only traders within 48 of the place centre are candidates; the bound tightens to
                // each closer trader found.
                float bd = 48f;
                foreach (ZDO z in _traders)
                {
                    if (z == null || !z.IsValid() || z.GetPrefab() != TraderHash) continue;
                    if (z.GetLong("vg_l542_visit", 0L) != 0L) continue; // a visiting trader is no resident
                    Vector3 at = z.GetPosition();
                    float d = SettlementServer43.Flat(at.x, at.z, p.X, p.Z);
                    // Equal distance is not skipped, so of two traders at the same distance the
                    // later one in _traders wins.
                    if (d > bd) continue;
                    best = z;
                    bd = d;
                }
                return best;
            }

            public bool HasTrader(Logic.Village54.CaravanPlace54 p)
            {
                ZDO z = TraderOf(p);
                // A trader counts as present only while its away field is zero; SetAway writes a
                // trip id there.
                return z != null && z.GetLong("vg_l542_away", 0L) == 0L;
            }

            public void SetAway(Logic.Village54.CaravanPlace54 home, long tripId)
            {
                ZDO z = TraderOf(home);
                if (z == null) return;
                // Writing the same trip id again is skipped; passing 0 marks the trader home,
                // since HasTrader treats zero as present.
                if (z.GetLong("vg_l542_away", 0L) == tripId) return;
                Own43(z);
                z.Set("vg_l542_away", tripId);
            }

            // a settlement's free settlers near its anchor: idle, not travelling, not in a trip,
            // alive and not captive
            public List<string> FreePeople(Logic.Village54.CaravanPlace54 p, int max)
            {
                List<string> found = new List<string>();
                if (p.Town) return found; // a town sends no caravan
                Vector3 at = new Vector3(p.X, p.Y, p.Z);
                // The max limit applies across all settler prefabs together, not per prefab.
                foreach (string prefab in Places43b.SettlerPrefabs)
                {
                    // seers stay behind
                    if (RaceLooks73.IsSeerPrefab(prefab)) continue;
                    // Scans within 48 of the anchor point for ZDOs of this prefab's stable hash.
                    foreach (ZDO z in ScanNear4(at, 48f, StringExtensionMethods.GetStableHashCode(prefab)))
                    {
                        // Checked before adding, so the result never exceeds max, and a max of 0
                        // returns empty as soon as any ZDO is seen.
                        if (found.Count >= max) return found;
                        if (z == null || !z.IsValid()) continue;
                        // Each of these state fields must be zero: idle, not couriering, not in a
                        // caravan, not in a trip and with no other reference state.
                        if (z.GetInt("vs_state", 0) != 0) continue;
                        if (z.GetInt("vs_cstate", 0) != 0) continue;
                        if (z.GetBool("vg_s43_caravan", false)) continue;
                        if (z.GetLong("vg_l542_member", 0L) != 0L) continue;
                        if (z.GetInt("vg_l534_ref_state", 0) != 0) continue;
                        // Health defaults to 1, so a settler with no stored health counts as
                        // alive.
                        if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) continue;
                        if (Settlers43b4.IsCaptiveZdo(z)) continue;
                        // The returned ids come from the ZDO uids and can be passed back into
                        // SetTravel, Release and MoveTo.
                        found.Add(Sid55_3(z.m_uid));
                    }
                }
                return found;
            }

            public bool HasSeer(Logic.Village54.CaravanPlace54 p)
            {
                ZDO a = Anchor(p.Id);
                // A town never reports a seer here, even when its anchor has one.
                return a != null && !p.Town && HasPlaceSeer44(a);
            }

            public int BiomeOf(Logic.Village54.CaravanPlace54 p)
            {
                // Samples the biome at the place centre and returns the mapped value as an int.
                return (int)Traders43b.BiomeOf(Biome_b5(new Vector3(p.X, p.Y, p.Z)));
            }

            public TradeStock43 StockOf(Logic.Village54.CaravanPlace54 p)
            {
                // The stock comes from the config for the biome mapped at the place centre, the
                // same mapping BiomeOf uses.
                return ZaltaVel.Settlements.Part43b3.Config43b3.StockFor(
                    Traders43b.BiomeOf(Biome_b5(new Vector3(p.X, p.Y, p.Z))));
            }

            // a ground point for a party - off the generator, so it stands on the road whether or not
            // anyone is close (and never in the sea)
            private static Vector3 Ground(float x, float y, float z)
            {
                // The given y stands whenever the generator is absent or its height call throws.
                float gy = y;
                try
                {
                    // Taking the larger of terrain height and water level keeps points above the
                    // sea; without a ZoneSystem, 0 is used as the floor.
                    if (WorldGenerator.instance != null)
                        gy = Mathf.Max(WorldGenerator.instance.GetHeight(x, z),
                            ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 0f);
                }
                catch
                {
                }
                // Raised half a unit so the spawned object starts above the surface.
                return new Vector3(x, gy + 0.5f, z);
            }

            public string SpawnPack(Logic.Village54.CaravanPlace54 home, long tripId)
            {
                // the pack calf, tagged with the trip
                ZDO z = Create_b5("VG_PackCalf", Ground(home.X + 3f, home.Y, home.Z + 3f), Quaternion.identity);
                // Null when the object could not be created; no trip tag is written then.
                if (z == null) return null;
                // The trip tag is what links the calf to its trip for later lookups.
                z.Set("vg_l542_member", tripId);
                return Sid55_3(z.m_uid);
            }

            public string SpawnVisitor(Logic.Village54.CaravanPlace54 dest, int homeBiome, long tripId)
            {
                // the guest stands beside the destination's trader, else near its centre
                ZDO trader = TraderOf(dest);
                // 3 along x from the trader, or 5 along x and 3 along z from the destination
                // centre when it has no trader.
                Vector3 at = trader != null ? trader.GetPosition() + new Vector3(3f, 0f, 0f)
                    : new Vector3(dest.X + 5f, dest.Y, dest.Z + 3f);
                Vector3 g = Ground(at.x, at.y, at.z);
                // The facing direction is flattened to the horizontal plane so the guest stands
                // upright.
                Vector3 face = new Vector3(dest.X, g.y, dest.Z) - g;
                face.y = 0f;
                // Within 0.1 of the centre (squared length 0.01) the direction is too short to
                // use, so identity rotation is used instead.
                ZDO z = Create_b5("VS_Trader", g, face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity);
                if (z == null) return null;
                // A non-zero visit field is what keeps TraderOf and RecordedTrader99 from taking
                // this guest as the destination's own trader.
                z.Set("vg_l542_visit", tripId);
                // The guest carries its home biome, separate from the biome of the place it stands
                // in.
                z.Set("vg_l542_vbiome", homeBiome);
                _tradersAt = -1000.0; // refresh the trader cache at once
                return Sid55_3(z.m_uid);
            }

            // raiders in a ring around the point, each on the ground, facing its centre
            public List<string> SpawnRaiders(float x, float z, int count, long tripId)
            {
                List<string> ids = new List<string>();
                // The 64-bit trip id is folded into an int seed, e.g. 4294967298 (2^32 + 2)
                // becomes (2^32 + 2) ^ 1 = 2^32 + 3, which casts to 3.
                List<string> lines = Logic.RaiderRules.PlanBloodlines((int)(tripId ^ (tripId >> 32)), count);
                // raiders of a camp take the camp's clan and keep the camp as home
                bool clan57 = RaidCamp57(x, z, out Vector3 camp57, out string cClan);
                // The same generation value applies to every raider spawned in this call.
                int gen57 = Logic.RaiderRules.NpcGeneration(VgConfig12.NpcVampireGeneration.Value);
                // The ring centre sits on the ground, with 0 as the height fallback.
                Vector3 anchor = Ground(x, 0f, z);
                for (int i = 0; i < count; i++)
                {
                    // Evenly spaced angles: with count 4 they are 0, 90, 180 and 270 degrees;
                    // Math.Max keeps the divisor at least 1.
                    float a = (float)(i * 2.0 * Math.PI / Math.Max(1, count));
                    // Each raider stands 14 from the centre, using the centre's height as its
                    // fallback.
                    Vector3 g = Ground(x + Mathf.Cos(a) * 14f, anchor.y, z + Mathf.Sin(a) * 14f);
                    Vector3 face = anchor - g;
                    face.y = 0f;
                    ZDO z57 = Create_b5("VG_SabbatVampire", g, face.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(face) : Quaternion.identity);
                    // The first failed spawn ends the loop, so the returned list holds only the
                    // raiders actually created.
                    if (z57 == null) break;
                    z57.Set("vg_npc_kind", "raiders");
                    z57.Set("vg_npc_raid", 0L);
                    z57.Set("SLS_MULT", true);
                    // A camp whose clan is a vampire clan gives that clan to every raider;
                    // otherwise raider i takes planned line i, or empty when the plan is shorter
                    // than count.
                    z57.Set("vg_npc_bloodline", clan57 && Logic.VampireClans24.IsVampireClan(cClan) ? cClan : (i < lines.Count ? lines[i] : ""));
                    // The camp position is stored only for camp raiders; OriginOf reads a zero
                    // vector as no camp.
                    if (clan57) z57.Set("vg_l57_camp", camp57);
                    z57.Set("vg_npc_generation", gen57);
                    // Every raider's base is the ring centre, until ClearCarry moves it to a camp.
                    z57.Set("vg_npc_base", anchor);
                    // Tags the raider with the trip id, like the pack calf.
                    z57.Set("vg_l542_member", tripId);
                    ids.Add(Sid55_3(z57.m_uid));
                }
                return ids;
            }

            public int RaidersAlive(IList<string> ids)
            {
                int n = 0;
                // Ids whose ZDO is gone count as dead, through Alive.
                foreach (string id in ids)
                    if (Alive(id)) n++;
                return n;
            }

            public void Despawn(string id)
            {
                // Nothing happens for an id that no longer resolves to a ZDO.
                ZDO z = Zdo55_3(id);
                if (z == null) return;
                Own43(z);
                ZDOMan.instance.DestroyZDO(z);
            }

            public bool Alive(string id)
            {
                ZDO z = Zdo55_3(id);
                // Missing health defaults to 1, so only a stored value of 0 or less counts as
                // dead.
                return z != null && z.GetFloat(ZDOVars.s_health, 1f) > 0f;
            }

            public bool Simulated(string id)
            {
                ZDO z = Zdo55_3(id);
                // An id whose ZDO is gone counts as not simulated.
                return z != null && Simulated53_4(z);
            }

            public float DistanceTo(string id, float x, float z)
            {
                ZDO z2 = Zdo55_3(id);
                // NaN for a missing object, so distance checks against it are false.
                if (z2 == null) return float.NaN;
                Vector3 at = z2.GetPosition();
                return SettlementServer43.Flat(at.x, at.z, x, z);
            }

            public void MoveTo(string id, float x, float z, bool simulated)
            {
                ZDO zdo = Zdo55_3(id);
                if (zdo == null) return;
                // An object that is not simulated is moved directly, but only when it is at least
                // 0.5 away, which avoids a write on every tick.
                if (!simulated)
                {
                    Vector3 at = zdo.GetPosition();
                    if (SettlementServer43.Flat(at.x, at.z, x, z) < 0.5f) return;
                    Own43(zdo);
                    zdo.SetPosition(Ground(x, at.y, z));
                    return;
                }
                // a simulated one gets a walk target, renewed only when the target moves by a metre
                Vector3 w = zdo.GetVec3("vg_l542_walk", Vector3.zero);
                // A zero vector means no walk target yet, so the first call always writes one.
                if (w != Vector3.zero && SettlementServer43.Flat(w.x, w.z, x, z) < 1f) return;
                Own43(zdo);
                // The current height is passed only as a fallback for Ground.
                zdo.Set("vg_l542_walk", Ground(x, zdo.GetPosition().y, z));
            }

            // sets the courier walk, remembering the home point once
            public void SetTravel(string id, long tripId, int courierState, float fromX, float fromZ, float toX, float toZ)
            {
                ZDO z = Zdo55_3(id);
                if (z == null) return;
                Own43(z);
                // Home is recorded only when unset; Release sets it back to zero, so the next trip
                // records a fresh home.
                if (z.GetVec3("vg_l542_home", Vector3.zero) == Vector3.zero) z.Set("vg_l542_home", z.GetPosition());
                z.Set("vg_l542_member", tripId);
                z.Set("vs_cstate", courierState);
                // Both endpoints take the object's current height, since only x and z are given.
                z.Set("vg_s43_cfrom", new Vector3(fromX, z.GetPosition().y, fromZ));
                z.Set("vs_cdest", new Vector3(toX, z.GetPosition().y, toZ));
            }

            // back home: the trip, the home point and the courier state clear, and it patrols at home
            public void Release(string id)
            {
                ZDO z = Zdo55_3(id);
                if (z == null) return;
                Own43(z);
                // The current position is used when no home key is present.
                Vector3 home = z.GetVec3("vg_l542_home", z.GetPosition());
                z.Set("vg_l542_member", 0L);
                z.Set("vg_l542_walk", home);
                // Clearing home lets a later SetTravel record it again.
                z.Set("vg_l542_home", Vector3.zero);
                z.Set("vs_cstate", 0);
                z.Set(ZDOVars.s_patrolPoint, home);
                z.Set(ZDOVars.s_patrol, true);
                if (!Simulated53_4(z)) z.SetPosition(home); // a simulated one walks back on its own
            }

            public void Warn(Logic.Village54.CaravanPlace54 p, string token)
            {
                ZDO z = Anchor(p.Id);
                // Places without an anchor get no warning.
                if (z != null) WarnSettlement4(z, token);
            }

            public void MessageNear(float x, float z, float radius, string token)
            {
                foreach (OnlinePlayer h in _online)
                {
                    if (h.Zdo == null) continue;
                    Vector3 at = h.Zdo.GetPosition();
                    // Players exactly at the radius still receive the message; only those beyond
                    // it are skipped.
                    if (SettlementServer43.Flat(at.x, at.z, x, z) > radius) continue;
                    // Sends the token itself as the message payload.
                    VgNet.ToPeer(h.Uid, "VG_Message", VgNet.Pkg(token));
                }
            }

            public void History(long placeId, string token, params string[] args)
            {
                SettlementHistory53.Add(placeId, -1L, token, args);
            }

            public void PayEscort(long player, int coins, int standing, long homeId,
                Logic.Settlements43.PlaceKind43 destKind)
            {
                // The feat is raised before the online check, so an escort who has logged off
                // still gets it.
                VgServer.RaiseFeat67(player, Logic.Feats67.FeatKind67.CaravanEscorted, 1, "", 0L);
                OnlinePlayer h = FindOnlineByPlayerId(player);
                if (h == null) return;
                // Coins are clamped at zero; the true flag marks success, and EscortFailed sends
                // the same message with 0 and false.
                VgNet.ToPeer(h.Uid, "VG_L542EscortPaid", VgNet.Pkg(Math.Max(0, coins), true, (int)destKind));
                ZDO home = Anchor(homeId);
                // Standing is added only when it is positive, reputation is enabled and the home
                // anchor is a heart prefab.
                if (standing > 0 && ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value
                    && home != null && home.GetPrefab() == HeartHash43)
                    AddStanding43(home, HumanGain62(home, standing, player, Logic.Settlements43.StandingSource62.Escort));
                Plugin.Log.LogInfo($"Trading caravan: escort {h.Name} paid {coins} coins.");
            }

            public void EscortFailed(long player, Logic.Settlements43.PlaceKind43 destKind)
            {
                OnlinePlayer h = FindOnlineByPlayerId(player);
                // An offline player is simply not told.
                if (h != null) VgNet.ToPeer(h.Uid, "VG_L542EscortPaid", VgNet.Pkg(0, false, (int)destKind));
            }

            public void Log(string line)
            {
                Plugin.Log.LogInfo($"Trading {line}");
                // Each line has three tab-separated fields: a UTC timestamp, the tag and the text;
                // tabs in the text become spaces so the column count stays fixed.
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\ttrade_caravan\t{1}",
                    DateTime.UtcNow, (line ?? "").Replace('\t', ' ')));
            }

            // hands the goods trip to the goods caravan
            public bool SendGoods(Logic.Village54.CaravanPlace54 home, Logic.Village54.CaravanPlace54 dest,
                Logic.Village54.CaravanSettings54 s)
            {
                // A missing destination is allowed: it is passed as a false flag with zero
                // coordinates.
                if (home == null || s == null) return false;
                return SendGoods43b3(home.Id, new Vector3(home.X, home.Y, home.Z), dest != null,
                    dest != null ? dest.X : 0f, dest != null ? dest.Z : 0f, s.Range, s.CargoMin, s.CargoMax);
            }

            public int GoodsOnRoad()
            {
                return GoodsOnRoad43b3();
            }

            public bool PackAt(string id, out float x, out float z)
            {
                // The outputs are zeroed first, so callers see (0, 0) when this returns false.
                x = z = 0f;
                ZDO zdo = Zdo55_3(id);
                if (zdo == null) return false;
                Vector3 at = zdo.GetPosition();
                x = at.x;
                z = at.z;
                return true;
            }

            // the pack follows its caravan's leader (vg_l556_lead), written only when it changes;
            // empty when there is none
            public void SetLead(string packId, string leaderId)
            {
                ZDO z = Zdo55_3(packId);
                // A null leader is stored as empty; an unchanged value is not rewritten.
                if (z == null || z.GetString("vg_l556_lead", "") == (leaderId ?? "")) return;
                Own43(z);
                z.Set("vg_l556_lead", leaderId ?? "");
            }

            public void DropGoods(float x, float z, string item, int count)
            {
                // The logged count is the one the drop call returns, which is not necessarily the
                // count asked for.
                int dropped = DropItems55_6(item, count, Ground(x, 0f, z));
                Plugin.Log.LogInfo(
                    $"Trading caravan: the pack calf died; {dropped} {item} dropped on the road at ({x:0},{z:0}).");
            }

            // ---- the raid's loot
            public Logic.Village57.CarryDirector57 Carry {
                get { return Carry57; }
            }

            public Logic.Village57.LootSettings57 LootSettings {
                // Settings are fetched again on every access.
                get { return Village57.Config57.Settings(); }
            }

            // the camps, cached for ten seconds
            public IList<Logic.Village57.Camp57> Camps()
            {
                // Real time since startup, so the ten-second window does not depend on game time
                // scale.
                double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
                // Within ten seconds the previous list is returned as it is.
                if (now - _camps57At < 10.0) return _camps57;
                // The timestamp is set before the rebuild starts, so the next ten seconds reuse
                // this result.
                _camps57At = now;
                List<Logic.Village57.Camp57> found = new List<Logic.Village57.Camp57>();
                int world57 = WorldSeed4();
                foreach (Vector3 c in Camps4())
                {
                    bool taken = false;
                    // Any exception leaves the camp counted as not freed.
                    try { taken = ZaltaVel.Settlements.Raids.Abduction.CampClearedNear(c); } catch { }
                    found.Add(new Logic.Village57.Camp57
                    {
                        Key = Logic.Village57.RaidLoot57.CampKey(c.x, c.z),
                        X = c.x, Z = c.z,
                        Clan = Camps43b.ClanFor(world57, c.x, c.z), // deterministic off the world seed
                        Freed = taken
                    });
                }
                _camps57 = found;
                return found;
            }

            public string OriginOf(string raider, out string clan)
            {
                // Both outputs are empty when the raider is gone.
                clan = "";
                ZDO z = Zdo55_3(raider);
                if (z == null) return "";
                clan = z.GetString("vg_npc_bloodline", ""); // the raider's own line
                Vector3 camp = z.GetVec3("vg_l57_camp", Vector3.zero);
                // A zero camp vector, written for non-camp raiders, gives an empty key.
                return camp == Vector3.zero ? ""
                    : Logic.Village57.RaidLoot57.CampKey(camp.x, camp.z);
            }

            public bool PositionOf(string id, out float x, out float z)
            {
                // Zeroed outputs on failure, as in PackAt.
                x = z = 0f;
                ZDO zdo = Zdo55_3(id);
                if (zdo == null) return false;
                Vector3 at = zdo.GetPosition();
                x = at.x;
                z = at.z;
                return true;
            }

            public void SetCarry(string raider, string share, float speed)
            {
                ZDO z = Zdo55_3(raider);
                if (z == null) return;
                Own43(z);
                z.Set("vg_l57_carry", share ?? "");
                // The speed never falls below 0.5.
                z.Set("vg_l57_speed", Math.Max(0.5f, speed));
                // Resetting the walk target makes the next WalkTo write a new one.
                z.Set("vg_l57_walk", Vector3.zero);
                // The carrying raider is untied from its trip.
                z.Set("vg_l542_member", 0L);
            }

            public void ClearCarry(string raider, float campX, float campZ)
            {
                ZDO z = Zdo55_3(raider);
                if (z == null) return;
                Own43(z);
                z.Set("vg_l57_carry", "");
                // Zero speed, an empty share and a cleared walk target undo SetCarry.
                z.Set("vg_l57_speed", 0f);
                z.Set("vg_l57_walk", Vector3.zero);
                // The raider's base moves from the raid point to the camp, on the ground there.
                z.Set("vg_npc_base", Ground(campX, z.GetPosition().y, campZ));
            }

            public void WalkTo(string raider, float x, float z)
            {
                ZDO zdo = Zdo55_3(raider);
                if (zdo == null) return;
                Vector3 w = zdo.GetVec3("vg_l57_walk", Vector3.zero);
                // A new target is written only when it moves 5 or more from the stored one, a
                // looser threshold than the 1 in MoveTo.
                if (w != Vector3.zero && SettlementServer43.Flat(w.x, w.z, x, z) < 5f) return;
                Own43(zdo);
                zdo.Set("vg_l57_walk", Ground(x, zdo.GetPosition().y, z));
            }

            public void PutAt(string raider, float x, float z)
            {
                ZDO zdo = Zdo55_3(raider);
                if (zdo == null) return;
                Vector3 at = zdo.GetPosition();
                // Skips moves of under 0.5 so standing objects cause no writes.
                if (SettlementServer43.Flat(at.x, at.z, x, z) < 0.5f) return;
                Own43(zdo);
                zdo.SetPosition(Ground(x, at.y, z));
            }

            public void Drop(float x, float z, string item, int count)
            {
                // Logs the count the drop call reports.
                int dropped = DropItems55_6(item, count, Ground(x, 0f, z));
                Plugin.Log.LogInfo($"Raid loot: {dropped} {item} dropped at ({x:0},{z:0}).");
            }

            // the totem and loot chest markers of the camp layout, read once
            private static void ReadMarkers57()
            {
                // The flag is set before reading, so a missing layout is not looked up again.
                if (_markers57Read) return;
                _markers57Read = true;
                Logic.Layouts47.LayoutFile47 file = Layouts47.Layouts47Game.Get("vs-camp");
                if (file == null) return;
                foreach (Logic.Layouts47.LayoutMarker47 m in file.Markers)
                {
                    // Only the first totem marker and the first loot-chest marker are kept.
                    if (m.Type == "totem" && _totemMarker57 == null) _totemMarker57 = m;
                    if (Logic.Build.KitExt57.IsLootChest(file, m) && _chestMarker57 == null) _chestMarker57 = m;
                }
            }

            // the radius around the camp a standing totem is sought within
            private const float ChestFind57 = 40f;

            // the chest's spot beside the nearest standing totem, offset as in the camp layout (a
            // fixed offset when the layout lacks the markers); no totem, no spot
            public bool ChestSpotOf(Logic.Village57.Camp57 camp, out Logic.Village57.ChestSpot57 spot)
            {
                spot = null;
                if (camp == null) return false;
                ZDO node = null;
                // Only totems within 40 qualify, and the bound shrinks to each nearer valid totem.
                float best = ChestFind57;
                foreach (TotemInfo4 info in Totems4.Values)
                {
                    // Totems marked taken are skipped.
                    if (info == null || info.Taken) continue;
                    float d = SettlementServer43.Flat(info.Pos.x, info.Pos.z, camp.X, camp.Z);
                    if (d > best) continue;
                    ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(info.Id) : null;
                    // A totem whose ZDO is missing or invalid does not tighten the bound.
                    if (z != null && z.IsValid()) { best = d; node = z; }
                }
                if (node == null) return false;
                ReadMarkers57();
                // Fallback offsets apply when either marker is missing: chest on the totem's spot,
                // 2.04 lower, turned 90.
                float dx = 0f, dz = 0f, dy = -2.04f, dyaw = 90f;
                if (_totemMarker57 != null && _chestMarker57 != null)
                {
                    // As read here, Pos[0] is x, Pos[1] is z and Pos[2] is the height difference.
                    dx = _chestMarker57.Pos[0] - _totemMarker57.Pos[0];
                    dz = _chestMarker57.Pos[1] - _totemMarker57.Pos[1];
                    dy = _chestMarker57.Pos[2] - _totemMarker57.Pos[2];
                    // Rot[1] is taken as yaw, and a missing or short Rot counts as 0.
                    dyaw = (_chestMarker57.Rot != null && _chestMarker57.Rot.Length > 1 ? _chestMarker57.Rot[1] : 0f)
                         - (_totemMarker57.Rot != null && _totemMarker57.Rot.Length > 1 ? _totemMarker57.Rot[1] : 0f);
                }
                Vector3 totemPos = node.GetPosition();
                // The totem's position and yaw are combined with the layout offsets to give the
                // chest's spot.
                spot = Logic.Village57.RaidLoot57.ChestSpot(totemPos.x, totemPos.y, totemPos.z,
                    node.GetRotation().eulerAngles.y, dx, dz, dy, dyaw);
                return true;
            }

            // the camp's loot chest: an existing one at the spot is reused, else one is built there
            public string EnsureChest(Logic.Village57.Camp57 camp, Logic.Village57.ChestSpot57 spot)
            {
                if (camp == null || spot == null) return null;
                Vector3 at = new Vector3(spot.X, spot.Y, spot.Z);
                // An existing flagged chest within 4 of the spot is reused, so repeated calls do
                // not stack chests.
                foreach (ZDO z in ScanNear4(at, 4f, ChestHash57))
                {
                    if (z.GetBool(ChestKeyHash57, false)) return Sid55_3(z.m_uid);
                }
                // The chest faces the spot's yaw.
                ZDO chest = Create_b5("VG_LootChest58", at, Quaternion.Euler(0f, spot.Yaw, 0f));
                if (chest == null) return null;
                chest.Set("vg_l57_chest", true);
                chest.Set("vg_s43_clan", camp.Clan ?? "");
                // The chest starts with empty loot, and ShowLoot fills it later.
                chest.Set("vg_l57_loot", "");
                chest.Set("vg_l57_freed", camp.Freed);
                Plugin.Log.LogInfo(
                    $"Raid loot: the loot chest of the {camp.Clan} camp at ({camp.X:0},{camp.Z:0}) placed beside its war totem.");
                return Sid55_3(chest.m_uid);
            }

            public bool ChestExists(string chest)
            {
                // Only tests that the id still resolves to a ZDO.
                return Zdo55_3(chest) != null;
            }

            // the chest shows the packed loot, the clan and the freed flag; written only on change
            public void ShowLoot(string chest, string packed, string clan, bool freed)
            {
                ZDO z = Zdo55_3(chest);
                if (z == null) return;
                // All three fields must match to skip the write; null packed and null clan count
                // as empty.
                if (z.GetString("vg_l57_loot", "") == (packed ?? "")
                    && z.GetBool("vg_l57_freed", false) == freed && z.GetString("vg_s43_clan", "") == (clan ?? ""))
                    return;
                Own43(z);
                z.Set("vg_l57_loot", packed ?? "");
                z.Set("vg_l57_freed", freed);
                z.Set("vg_s43_clan", clan ?? "");
            }

            // the loot store's file beside the world's save
            private static string StorePath57()
            {
                // Returns null when the world path is unknown; LoadStore then returns empty and
                // SaveStore writes nothing.
                if (string.IsNullOrEmpty(_path)) return null;
                // The file sits in the save's folder and is named after the world, with "world"
                // used when the name is null.
                return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vg_l57.txt");
            }

            public string LoadStore()
            {
                string path = StorePath57();
                try
                {
                    // A missing file reads as empty, the same as a fresh store.
                    return path != null && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Raid loot store unreadable (starting empty): {e.Message}");
                    return "";
                }
            }

            public void SaveStore(string text)
            {
                string path = StorePath57();
                if (path == null) return;
                try
                {
                    string tmp = path + ".tmp";
                    // Written as UTF-8 without a byte-order mark into a temporary file first.
                    File.WriteAllText(tmp, text ?? "", new UTF8Encoding(false));
                    // The old file is deleted before the move, because File.Move does not replace
                    // an existing target.
                    if (File.Exists(path)) File.Delete(path);
                    // Between the delete and the move, the data exists only in the .tmp file.
                    File.Move(tmp, path);
                }
                catch (Exception e)
                {
                    // A failed save is only logged, and the in-memory state is left as it is.
                    Plugin.Log.LogWarning($"Raid loot store not saved: {e.Message}");
                }
            }

            // the trader recorded on the settlement's anchor, if it still stands and is no visitor
            private ZDO RecordedTrader99(Logic.Village54.CaravanPlace54 p)
            {
                ZDO anchor = p != null ? Anchor(p.Id) : null;
                // The stall field holds a string id; an empty or stale id resolves to null.
                ZDO stall = anchor != null ? Zdo55_3(anchor.GetString("vg_l542_stall", "")) : null;
                // Rejected when it is not a trader prefab or carries a visit tag, so a guest from
                // SpawnVisitor is never taken as the recorded trader.
                if (stall == null || stall.GetPrefab() != TraderHash || stall.GetLong("vg_l542_visit", 0L) != 0L)
                    return null;
                return stall;
            }
        }
    }
}
