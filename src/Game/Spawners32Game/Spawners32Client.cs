/*
 * Client side of the hunter and golem spawner rules. It takes lists and owner-write requests from
 * the network and answers what spawners and raised creatures ask: whether a spawner is active, and
 * whether a creature is an enemy. It also builds hover text, animates a golem cairn's rise and
 * steers golems and bears along drawn patrol routes. Its state is the static collections at the
 * end of the class: the two received lists, risings in progress, each marcher's route progress and
 * decoded routes. Route edits and raise requests go to the server, and cairn state is read back
 * from ZDO values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Route32Game;
using ZaltaVel.Game.SectAccess;
using ZaltaVel.Game.Spawners31Game;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Spawners32Game
{
    // ================== CLIENT ==================
    internal static class Spawners32Client
    {
        /// <summary>
        /// Set only by OnHunterBuilders and cleared by Reset. Until the first list arrives, Active
        /// passes false as its list-known argument, so an empty HunterBuilders set is not read as a
        /// real answer.
        /// </summary>
        internal static bool HaveLists { get; private set; }

        /// <summary>
        /// The two Harmony patch classes below. A new array is built on each read.
        /// </summary>
        internal static Type[] Patches => new[] { typeof(TamePatch32), typeof(GolemHoverPatch32) };

        internal static void Reset()
        {
            // HaveLists drops first, so Active stops relying on the sets while they are empty.
            HaveLists = false;
            HunterBuilders.Clear();
            TamerVampires.Clear();
            Progress.Clear();
            RouteCache.Clear();
        }

        internal static void OnHunterBuilders(long sender, ZPackage pkg)
        {
            // The list is replaced, not merged. The payload is one ';'-separated string:
            // "12;34;;x" yields {12, 34}, because empty pieces are dropped and non-numbers are
            // skipped. A null string counts as empty.
            HunterBuilders.Clear();
            foreach (var part in (pkg.ReadString() ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, out long id)) HunterBuilders.Add(id);
            HaveLists = true;
        }

        internal static void OnTamerVampires(long sender, ZPackage pkg)
        {
            // Entries are "id:clan" separated by ';'. "5:red;6:" gives 5→"red" and 6→"". An entry
            // with no colon, or one starting with a colon, is skipped. A repeated id keeps its
            // last clan. Only the first colon splits, so the clan text may contain more colons.
            TamerVampires.Clear();
            foreach (var entry in (pkg.ReadString() ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = entry.IndexOf(':');
                if (colon > 0 && long.TryParse(entry.Substring(0, colon), out long id))
                    TamerVampires[id] = entry.Substring(colon + 1);
            }
        }

        // Another client asks us (the owner) to write a golem ZDO — see OwnerKeys.
        internal static void OnOwnerSet(long sender, ZPackage pkg)
        {
            // The reads follow the sender's order: target, key, type tag, value.
            ZDOID id = pkg.ReadZDOID();
            string key = pkg.ReadString();
            string t = pkg.ReadString();
            string v = pkg.ReadString();
            if (Array.IndexOf(OwnerKeys, key) < 0) return;         // only the keys we declared
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null || !zdo.IsOwner()) return;             // we may have let go since
            // The tag picks the type. "l" needs a parsable long. "b" is true only for "1". "s"
            // writes the text, with null written as "". An unknown tag or an unparsable long
            // writes nothing.
            if (t == "l" && long.TryParse(v, out long l)) zdo.Set(key, l);
            else if (t == "b") zdo.Set(key, v == "1");
            else if (t == "s") zdo.Set(key, v ?? "");
        }

        internal static string SourceFor(SpawnerDef d)
        {
            // The def's BaseCandidates come first, or just BasePrefab when there are none. The two
            // fixed names follow as fallbacks, and the first name the prefab manager knows wins.
            // The result is null when none is loaded.
            foreach (string b in (d.BaseCandidates ?? new[] { d.BasePrefab })
                     .Concat(new[] { "Spawner_DraugrPile", "BonePileSpawner" }))
            {
                if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(b) != null) return b;
            }
            return null;
        }

        // The shared predicate plus the Hunters rule's own question.
        internal static bool Active(SpawnerDef d, long builder, out string clan)
        {
            // clan is filled only on the non-Hunters path. Hunters spawners always report "".
            clan = "";
            if (d != null && d.Hunters)
                return Spawners32.BuilderActive(d, HaveLists && builder != 0, !HunterBuilders.Contains(builder));
            return Spawners31Client.BuilderActive(builder, out clan);
        }

        // Whether the spot is held by the player's own clan.
        internal static bool OnOwnClanLand(long me, Vector3 spot)
        {
            try
            {
                // A failed lookup counts as not own land. An empty holder never matches, so
                // unclaimed land never counts even for a clanless player.
                string holder = SectAccessGame.HolderAt(spot);
                string own = SectAccessGame.ClanOfPlayer(me);
                return !string.IsNullOrEmpty(holder) && holder == own;
            }
            catch (Exception e) { Plugin.Log.LogDebug("Hunters' land check failed: " + e.Message); return false; }
        }

        // Without a zone system, nothing counts as in the water.
        internal static bool InWater(Vector3 spot)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            // Depth is measured from the lower of the spot and the ground beneath it. A point
            // above the seabed still counts down to the bed.
            return Spawners32.InWater(Math.Min(spot.y, zs.GetGroundHeight(spot)), zs.m_waterLevel, VgConfig32S.MinWaterDepth.Value);
        }

        // Golems owned by a builder: standing cairns of theirs plus golems they
        // raised from one. Seen here is enough — the server enforces.
        internal static int GolemsAndCairns(long me)
        {
            // Two counts are summed. The first is standing GolemCairn spawners whose piece creator
            // is this builder. The second is living raised golems recorded with this builder.
            int n = VgSpawner31.Live.Count(s => s != null && s.Kind == SpawnerKind.GolemCairn && s.GetComponent<Piece>()?.GetCreator() == me);
            n += Spawners31Client.Raised.Count(kv => kv.Key != null && !kv.Key.IsDead() && kv.Value.Kind == (int)SpawnerKind.GolemCairn && kv.Value.Builder == me);
            return n;
        }

        private static ClanRelation Rel(long a, long b)
        {
            // Maps the ClanWars relation onto ClanRelation. A missing client, an unlisted relation
            // or any exception gives Neutral.
            try
            {
                var cw = ClanWars.Client.ClanClient.Instance;
                if (cw == null) return ClanRelation.Neutral;
                switch (cw.RelationBetween(a, b))
                {
                    case ClanWars.Model.Relation.Self: return ClanRelation.Self;
                    case ClanWars.Model.Relation.SameClan: return ClanRelation.SameClan;
                    case ClanWars.Model.Relation.Ally: return ClanRelation.Ally;
                    case ClanWars.Model.Relation.Rival: return ClanRelation.Rival;
                    default: return ClanRelation.Neutral;
                }
            }
            catch { return ClanRelation.Neutral; }
        }

        private static bool Warbound(long player)
        {
            // True only when the player has a clan id and that clan is warbound. A missing client
            // or an exception gives false.
            try
            {
                var cw = ClanWars.Client.ClanClient.Instance;
                string clan = cw?.ClanIdOf(player);
                return !string.IsNullOrEmpty(clan) && cw.IsClanWarbound(clan);
            }
            catch { return false; }
        }

        internal static long TamerOf(Character c)
        {
            // Reads vg_tamer from the creature's ZDO. The result is 0 when there is no valid view
            // or no tamer.
            ZDO z = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            long tamer = z?.GetLong("vg_tamer", 0) ?? 0;
            if (tamer != 0) return tamer;
            return 0;
        }

        // Live player first, then the clan's list: a trusted vampire may be
        // offline, and a hostile creature tamed by one still belongs to them.
        private static bool IsVampirePlayerId(long id, out string clan)
        {
            // Id 0 is never a vampire. If the player is online, that answer is final even when
            // they are not a vampire, and the list is not consulted. Their clan comes from
            // vg_bloodline on their ZDO.
            clan = "";
            if (id == 0) return false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.GetPlayerID() != id) continue;
                clan = VgState.Zdo(p)?.GetString("vg_bloodline", "") ?? "";
                return VgState.IsVampire(p);
            }
            return TamerVampires.TryGetValue(id, out clan);
        }

        // null = unknown, as on every sibling: echo the spawner's targeting.
        internal static bool? IsEnemy(Spawners31Client.RaisedInfo raised, Character other)
        {
            string theirClan;
            bool theirVamp;
            // Non-Hunters spawners defer to the Spawners31 rule with the raised creature's own
            // clan. A tame is judged by its tamer's vampirism and clan, not its own.
            TargetKind kind = Spawners31Client.KindOf(other, out theirVamp, out theirClan);
            bool dead = other.IsDead();
            if (raised.Side != (int)GuardSide.Hunters)
            {
                if (kind == TargetKind.Tame)
                    return Spawners31.IsEnemy(raised.Clan, true, TargetKind.Tame, IsVampirePlayerId(TamerOf(other), out var tc), tc, dead);
                return Spawners31.IsEnemy(raised.Clan, true, kind, theirVamp, theirClan, dead);
            }
            // Hunters decide by the relation between the golem's builder and the target's owner,
            // and by whether either side is warbound.
            long builder = raised.Builder;
            switch (kind)
            {
                case TargetKind.Player:
                {
                    // For a player, the owner is the player. Builder 7 meeting player 9 passes
                    // Rel(7, 9) and the warbound state of both.
                    long id = ((Player)other).GetPlayerID();
                    ClanRelation r = Rel(builder, id);
                    return Spawners32.HunterIsEnemy(kind, theirVamp, false, true, r,
                        Spawners32.AtWar(r, Warbound(builder), Warbound(id)), dead);
                }
                case TargetKind.Raised:
                {
                    var info = Spawners31Client.Info(other);
                    if (info == null) return null;                  // loading: don't park it
                    // The owner of another raised creature is its builder. It counts as from the
                    // other side unless it was also raised by Hunters.
                    ClanRelation r = Rel(builder, info.Builder);
                    return Spawners32.HunterIsEnemy(kind, false, info.Side != (int)GuardSide.Hunters,
                        true, r, Spawners32.AtWar(r, Warbound(builder), Warbound(info.Builder)), dead);
                }
                case TargetKind.Tame:
                {
                    // A tame with no tamer passes false for having an owner. Rel and Warbound then
                    // see id 0 and fall back to their defaults.
                    long you = TamerOf(other);
                    bool isVamp = IsVampirePlayerId(you, out var clan);
                    ClanRelation r = Rel(builder, you);
                    return Spawners32.HunterIsEnemy(kind, isVamp, false, you != 0, r,
                        Spawners32.AtWar(r, Warbound(builder), Warbound(you)), dead);
                }
                default:
                    return null;                                    // mobs, structures, NPCs: untouched
            }
        }

        // ---------------------------------------------------------------- hover

        internal static string HoverText(VgSpawner31 s, ZDO zdo, SpawnerDef d, long builder)
        {
            // One-time cairns show only their name to everyone but the builder. The builder sees
            // the next step, taken from two ZDO values: route drawn and raise requested.
            string name = s.GetHoverName();
            Player mine = Player.m_localPlayer;

            if (d.OneTime)
            {
                if (mine == null || mine.GetPlayerID() != builder) return name;
                switch (Spawners32.Step(zdo.GetBool("vg_g_drawn", false),
                                        zdo.GetLong("vg_g_raise", 0) != 0))
                {
                    case Spawners32.CairnStep.Raise: return name + VgText.L("$vg_hover_p32_cairn_raise");
                    case Spawners32.CairnStep.DrawRoute: return name + VgText.L("$vg_hover_p32_cairn_draw");
                    default: return name + VgText.L("$vg_hover_p32_cairn_rising");
                }
            }

            // cap comes from the Spawners31 own-clan rule for the active clan. Only the
            // non-Hunters line names that clan.
            bool active = Active(d, builder, out string clan);
            int cap = VgConfig31.Cap(Spawners31.OwnClan(clan, d));
            string line = !active ? VgText.L("$vg_hover_p31_spawner_off") :
                d.Hunters ? VgText.L("$vg_hover_p32_hunter_spawner", d.Creature,
                                     Spawners31Client.AliveFrom(zdo.m_uid), cap) :
                            VgText.L("$vg_hover_p31_spawner", d.Creature,
                                     Spawners31Client.AliveFrom(zdo.m_uid), cap,
                                     VampireClans24.Show(clan));
            string night = d.NightOnly ? VgText.L("$vg_hover_p32_night_only") : "";
            // The route hint is added only for kinds whose dens carry a route.
            string route = Patrol35.RouteOnDen(d.Kind) ? DenHover(zdo, builder) : "";
            return name + line + night + route;
        }

        // ------------------------------------------------------- cairn's client

        internal static bool CairnInteract(Player p, ZDO zdo, Vector3 at)
        {
            // Returns false for anyone but the builder stored on the cairn.
            if (zdo == null || p.GetPlayerID() != zdo.GetLong("vg_sp_builder", 0)) return false;
            var step = Spawners32.Step(zdo.GetBool("vg_g_drawn", false),
                                       zdo.GetLong("vg_g_raise", 0) != 0);
            if (step == Spawners32.CairnStep.Raising) return true;      // no golem waiting; don't open anything
            if (step == Spawners32.CairnStep.DrawRoute || p.IsCrouching())  // no route yet, or crouching: draw it
            {
                // The stored route text is passed in for editing. The cairn and golem maps pass
                // false where the den passes true.
                RouteMap32.Open(zdo.m_uid, at, zdo.GetString("vg_g_route", ""), SendRoute, false);
                return true;
            }
            // Sends a raise request for this cairn. CairnUpdate does nothing until vg_g_raise on
            // the ZDO is nonzero.
            VgNet.ToServer("VG_GolemRaise", VgNet.Pkg(zdo.m_uid));
            return true;
        }

        internal static void SendRoute(ZDOID target, PatrolRoute r)
        {
            // The route travels as Route32's encoded text, keyed by the ZDOID of the cairn, den or
            // golem.
            VgNet.ToServer("VG_GolemRouteSet", VgNet.Pkg(target, Route32.Encode(r)));
        }

        // Everyone rises together: the progress is computed from the shared
        // place-tick, so no broadcast is needed.
        internal static void CairnUpdate(VgSpawner31 s, ZNetView view, SpawnerDef d)
        {
            ZDO zdo = view.GetZDO();
            // No raise is recorded on the cairn ZDO yet, so there is nothing to animate.
            if (zdo.GetLong("vg_g_raise", 0) == 0) return;
            double now = VgState.NowTicks() / 1e7;
            // The first frame that sees the raise creates the Rising record and spawns the golem.
            // Later frames reuse the record, so each cairn spawns only one golem here.
            if (!RisingNow.TryGetValue(zdo.m_uid, out var rising))
            {
                rising = new Rising { Start = now, From = s.transform.position };
                long builder = zdo.GetLong("vg_sp_builder", 0);
                // The golem is spawned 3 m below the cairn and brought up as the cairn sinks.
                rising.Golem = Spawners31Client.Raise(d, rising.From + Vector3.down * 3f,
                    zdo.m_uid, builder, "hunters", 0);                  // sunk; revealed rising
                if (rising.Golem != null)
                {
                    ZDO gz = rising.Golem.m_nview.GetZDO();
                    gz.Set("vg_g_hx", rising.From.x);                   // where it rose: its leash heart
                    gz.Set("vg_g_hz", rising.From.z);
                    gz.Set("vg_g_route", zdo.GetString("vg_g_route", ""));  // its march, fixed
                    gz.Set("vg_sp_placed", VgState.NowTicks());
                    rising.Golem.transform.position = rising.From + Vector3.down * 3f;   // Raise places it on the ground; sink it again
                    // A kinematic body ignores gravity and collisions pushing it, so it stays
                    // where the code puts it while buried.
                    var rb = rising.Golem.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = true;
                }
                RisingNow[zdo.m_uid] = rising;
                Plugin.Log.LogInfo($"Golem rising at {rising.From} (builder {builder}).");
            }

            // t runs from 0 to 1. At t = 0.5 the cairn sits 1.25 m down and the golem 1.5 m down.
            // At t = 1 the cairn is 2.5 m down and the golem stands at the cairn's old spot.
            float t = Spawners32.RiseFraction(rising.Start, now, VgConfig32S.RiseSeconds.Value);
            s.transform.position = rising.From + Vector3.down * (2.5f * t);
            if (rising.Golem != null)
                rising.Golem.transform.position = rising.From + Vector3.down * (3f * (1f - t));
            if (t < 1f) return;

            // Risen: the golem is already in the world and guarding from here.
            if (rising.Golem != null)
            {
                var rb = rising.Golem.GetComponent<Rigidbody>();
                // Physics returns only at full height.
                if (rb != null) rb.isKinematic = false;
            }
            // The record is dropped so a later raise on the same id starts fresh.
            RisingNow.Remove(zdo.m_uid);
            // Only the ZDO owner destroys the cairn through ZNetScene. Other clients lose it when
            // the destruction reaches them.
            if (view.IsOwner()) ZNetScene.instance.Destroy(s.gameObject);
        }

        // ------------------------------------------------------------ the march

        internal static PatrolRoute RouteOf(ZDO zdo)
        {
            string key = zdo.GetString("vg_g_route", "");
            // Decoded routes are keyed by their text. Text that fails to decode, including "",
            // gives an empty route.
            if (!RouteCache.TryGetValue(key, out PatrolRoute r))
            {
                r = Route32.Decode(key) ?? new PatrolRoute();
                // Past 64 entries the whole cache is dropped before the new one is added, so it
                // never holds more than 65.
                if (RouteCache.Count > 64) RouteCache.Clear();   // bounded for a long campaign
                RouteCache[key] = r;
            }
            return r;
        }

        private static Vector3 Ground(float x, float z)
        {
            // Without a zone system the point stays at height 0.
            Vector3 t = new Vector3(x, 0, z);
            return ZoneSystem.instance != null ? new Vector3(x, ZoneSystem.instance.GetGroundHeight(t), z) : t;
        }

        // A golem's visit, by its own home and route.
        internal static void GolemUpdate(MonsterAI ai, Character c)
        {
            ZDO z = c.m_nview.GetZDO();
            // When the ZDO has no stored home, the current position is used. Such a golem is
            // leashed to wherever it stands.
            float hx = z.GetFloat("vg_g_hx", c.transform.position.x);
            float hz = z.GetFloat("vg_g_hz", c.transform.position.z);
            Patrol(ai, c, RouteOf(z), hx, hz, VgConfig32S.GolemLeash.Value);
        }

        // A bear's visit, by its den's.
        internal static bool BearUpdate(MonsterAI ai, Character c, ZDO den)
        {
            if (den == null) return false;
            PatrolRoute route = RouteOf(den);
            // Dropping the progress means a later route starts from its beginning. Returning false
            // hands the bear back to its normal AI.
            if (route.IsEmpty) { Progress.Remove(c); return false; }        // back to normal AI
            Vector3 home = den.GetPosition();
            Patrol(ai, c, route, home.x, home.z, VgConfig31.LeashMeters.Value);
            return true;
        }

        // One creature's visit. The destination is set on every call.
        private static void Patrol(MonsterAI ai, Character c, PatrolRoute route,
                                   float hx, float hz, float leash)
        {
            Vector3 p = c.transform.position;
            // A missing entry gives default progress. ContainsKey lets Decide tell that apart from
            // stored progress.
            Progress.TryGetValue(c, out Route32.Progress prog);
            Patrol35.Decision dec = Patrol35.Decide(route,
                ai.m_targetCreature != null || ai.m_targetStatic != null,
                p.x, p.z, hx, hz, leash, prog, Progress.ContainsKey(c));
            // While a fight goes on, the AI keeps its target and destination.
            if (dec.Action == Patrol35.Action.KeepFighting) return;
            if (dec.DropTarget) { ai.m_targetCreature = null; ai.m_targetStatic = null; }
            // Guarding sets the home point on the ground and leaves progress untouched.
            if (dec.Action == Patrol35.Action.GuardHome) { ai.SetPatrolPoint(Ground(hx, hz)); return; }
            Progress[c] = dec.Next;
            // Past 64 entries, keys that Unity compares equal to null, meaning destroyed
            // characters, are removed. Live marchers stay, so the count may remain above 64.
            if (Progress.Count > 64)                      // bounded for any world
                foreach (var dead in Progress.Keys.Where(k => k == null).ToList()) Progress.Remove(dead);
            Vector3 at = Ground(dec.X, dec.Z);
            ai.SetPatrolPoint(at);
            // Setting the patrol point alone would not move the creature this frame. MoveTo starts
            // the walk at once.
            ai.MoveTo(Time.fixedDeltaTime, at, 1f, false);  // a real move: patrol speed, like home
        }

        // The den's builder opens its route map.
        internal static bool DenInteract(Player p, ZDO zdo, Vector3 at)
        {
            if (zdo == null || p.GetPlayerID() != zdo.GetLong("vg_sp_builder", 0)) return false;
            // Dens open the map with the true flag, unlike cairns and golems.
            RouteMap32.Open(zdo.m_uid, at, zdo.GetString("vg_g_route", ""), SendRoute, true);
            return true;
        }

        internal static string DenHover(ZDO zdo, long builder)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.GetPlayerID() != builder) return "";
            // A route counts as drawn only when its text is non-empty and decodes to a non-empty
            // route.
            bool route = zdo.GetString("vg_g_route", "").Length > 0 && !RouteOf(zdo).IsEmpty;
            return VgText.L(Patrol35.DenShowsDraw(route) ? "$vg_hover_p35_den_draw" : "$vg_hover_p32_golem_route");
        }

        // The golem's builder opens its route map, centred on the golem's home.
        internal static bool GolemInteract(Player p, Character golem)
        {
            // The map centres on the stored home at the golem's current height. The golem's own
            // position stands in when no home is stored.
            ZDO z = golem != null && golem.m_nview != null && golem.m_nview.IsValid() ? golem.m_nview.GetZDO() : null;
            var info = Spawners31Client.Info(golem);
            if (z == null || info == null || info.Kind != (int)SpawnerKind.GolemCairn || p.GetPlayerID() != info.Builder) return false;
            var home = new Vector3(z.GetFloat("vg_g_hx", golem.transform.position.x), golem.transform.position.y, z.GetFloat("vg_g_hz", golem.transform.position.z));
            RouteMap32.Open(z.m_uid, home, z.GetString("vg_g_route", ""), SendRoute, false);
            return true;
        }

        internal static void NoteGolem(Character c, Spawners31Client.RaisedInfo i)
        {
            // Adds the interaction component once, only to golems raised from a cairn.
            if (i != null && i.Kind == (int)SpawnerKind.GolemCairn && c.GetComponent<VgGolem32>() == null)
                c.gameObject.AddComponent<VgGolem32>();
        }

        // -------------------------------------------------- state held here too

        private static readonly HashSet<long> HunterBuilders = new HashSet<long>();
        /// <summary>
        /// Tamer ids mapped to their clans, as received by OnTamerVampires. IsVampirePlayerId uses
        /// it for players who are offline.
        /// </summary>
        private static readonly Dictionary<long, string> TamerVampires = new Dictionary<long, string>();
        /// <summary>
        /// OnOwnerSet writes only these keys and ignores requests for any other.
        /// </summary>
        internal static readonly string[] OwnerKeys = { "vg_g_route", "vg_g_drawn", "vg_g_raise", "vg_tamer" };

        /// <summary>
        /// One cairn's rise: the time it was first seen, the spot it rose from, and the spawned
        /// golem, which is null if Raise failed.
        /// </summary>
        private sealed class Rising { public double Start; public Vector3 From; public Character Golem; }
        /// <summary>
        /// Keyed by the cairn's ZDOID. Entries are removed when the rise completes.
        /// </summary>
        private static readonly Dictionary<ZDOID, Rising> RisingNow = new Dictionary<ZDOID, Rising>();

        // Each marcher's place on its route, and decoded routes by their text.
        // Both caches are bounded.
        private static readonly Dictionary<Character, Route32.Progress> Progress = new Dictionary<Character, Route32.Progress>();
        /// <summary>
        /// Decoded routes by their encoded text. Reset and the size check in RouteOf empty it.
        /// </summary>
        private static readonly Dictionary<string, PatrolRoute> RouteCache = new Dictionary<string, PatrolRoute>();
    }

    // ------------------------------------------------------------------ keyboard

    // Lets a golem's builder open its route map by interacting with it.
    internal sealed class VgGolem32 : MonoBehaviour, Interactable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player counts. Holding the key, or any other user, does
            // nothing.
            if (!hold && user is Player p && p == Player.m_localPlayer)
                return Spawners32Client.GolemInteract(p, GetComponent<Character>());
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    // ------------------------------------------------------------------- hovers

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class GolemHoverPatch32
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // Exits early when no raised creatures are known or there is no local player.
            if (Spawners31Client.Raised.Count == 0 || Player.m_localPlayer == null) return;
            var info = Spawners31Client.Info(__instance);
            if (info == null || info.Kind != (int)SpawnerKind.GolemCairn
                || info.Builder != Player.m_localPlayer.GetPlayerID()) return;
            // Only the golem's builder sees the route hint.
            __result += VgText.L("$vg_hover_p32_golem_route");
        }
    }

    // ------------------------------------------------------------------- taming

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TamePatch32
    {
        private static void Postfix(Tameable __instance)
        {
            try
            {
                ZNetView v = __instance != null ? __instance.GetComponent<ZNetView>() : null;
                // Only the ZDO owner sends the report, so one tame yields one message.
                if (v == null || !v.IsValid() || !v.IsOwner()) return;      // only the owner reports it
                VgNet.ToServer("VG_Tamed", VgNet.Pkg(v.GetZDO().m_uid));
            }
            catch (Exception e) { Plugin.Log.LogDebug("Tame report failed: " + e.Message); }
        }
    }
}
