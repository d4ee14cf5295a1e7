/*
 * Handles the server side of vampire Embrace sealing, per-player cure-window pushes, coffin tiers,
 * the hometown admin command, home-town repopulation and sign naming, hunter-tool RPC registration
 * and the per-player debug snapshot. Feed reports and module calls reach `_register.SealEmbrace`,
 * which queues `SealEvents`. `FlushEmbraceSeals` reports and clears that queue, then calls
 * `PushCureWindows`, which diffs each online peer's window against `CureWindowSent` and sends only
 * changes. Callers follow a seal or a timed close with `Save()`. The debug part gathers record,
 * ZDO, clan and raid data into one `DebugInfo`, and each optional mod is reached only through
 * guarded helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Game.Hud;
using ZaltaVel.Game.Raids;
using ZaltaVel.Game.Rov;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Handles a client's feed report. A report can seal the feeder's Embrace only after all of
        /// these hold: the sender is ready, the feeder is an unsealed vampire with a ZDO, the
        /// target exists and is not the feeder, the target is within the channel's range, and the
        /// target's source is one that seals.
        /// </summary>
        internal static void OnFed(long sender, ZPackage pkg)
        {
            OnlinePlayer who;
            PlayerRecord record;
            if (!Ready(sender, out who, out record)) return;

            // The target id and the channel are read in the order the sender wrote them, before
            // any check can return.
            ZDOID targetZdoId = pkg.ReadZDOID();
            int channelRaw = pkg.ReadInt();
            if (!record.IsVampire || record.EmbraceSealed || who.Zdo == null) return;

            // Any channel value other than Swarm counts as Drain.
            var channel = channelRaw == (int)Logic.FeedChannel.Swarm ? ZaltaVel.Logic.FeedChannel.Swarm : ZaltaVel.Logic.FeedChannel.Drain;
            // A "none" id becomes null here, so the next check rejects it along with a target that
            // is not loaded.
            ZDO target = targetZdoId.IsNone() ? null : ZDOMan.instance.GetZDO(targetZdoId);
            // A report naming the feeder's own ZDO is rejected, so a player cannot seal by feeding
            // on themselves.
            if (target == null || targetZdoId == who.Zdo.m_uid)
            {
                Plugin.Log.LogInfo(who.Name + ": feed report without a valid target ignored.");
                return;
            }

            float distance = Vector3.Distance(target.GetPosition(), who.Zdo.GetPosition());
            // The allowed distance depends on the channel. `FeedRules.MaxDistance` gives the limit
            // for Swarm and for Drain.
            if (distance > ZaltaVel.Logic.FeedRules.MaxDistance(channel))
            {
                Plugin.Log.LogInfo($"{who.Name}: feed report ignored (target {distance:0} m away).");
                return;
            }

            long boundLifeId = target.GetLong(ZDOVars.s_playerID);
            // A target whose stored player id equals the feeder's own id is ignored without a log
            // line.
            if (boundLifeId == who.PlayerId) return;

            // The NPC kind stored on the target is normalised before classification, and an empty
            // string stands for no kind.
            var source = ZaltaVel.Logic.FeedRules.ClassifyTarget(true, boundLifeId,
                ZaltaVel.Logic.RaidRules.NormalizeKind(target.GetString("vg_npc_kind", "")),
                false);
            // Only sources that `FeedRules.Seals` accepts go on. Any other feed leaves the window
            // open.
            if (!ZaltaVel.Logic.FeedRules.Seals(source)) return;
            // The log, the flush and the save run only when `SealEmbrace` returns true. Any other
            // result writes nothing.
            if (_register.SealEmbrace(who.PlayerId, source))
            {
                Plugin.Log.LogInfo($"{who.Name}: Embrace sealed by a feed ({source}, {channel}).");
                FlushEmbraceSeals();
                Save();
            }
        }

        /// <summary>
        /// Lets other modules seal a player's Embrace by source, with none of the distance or
        /// target checks in `OnFed`. Before the register exists it does nothing.
        /// </summary>
        internal static void SealForModules(long playerId, ZaltaVel.Logic.FeedSource source)
        {
            if (_register == null) return;
            if (_register.SealEmbrace(playerId, source))
            {
                // The name comes out empty in the log when the player has no record.
                Plugin.Log.LogInfo($"{_register.Get(playerId)?.Name}: Embrace sealed by a feed ({source}).");
                FlushEmbraceSeals();
                Save();
            }
        }

        /// <summary>
        /// Periodic tick. The register closes windows whose day-night cycle has passed and returns
        /// how many it closed. A flush and save follow when that count is above zero or when seals
        /// are still queued.
        /// </summary>
        static void TickEmbraceWindows()
        {
            if (_register == null) return;
            if (_register.TickEmbraceWindows(GameNow, DayLengthSec) > 0 || _register.SealEvents.Count > 0)
            {
                FlushEmbraceSeals();
                Save();
            }
            // This runs on every tick but sends only changed states, because `force` is false.
            PushCureWindows(false);
        }

        /// <summary>
        /// Reports every queued seal in the plugin log and the tab-separated event log, and sends a
        /// message to the player if they are online. It then empties the queue so no seal is
        /// reported twice.
        /// </summary>
        static void FlushEmbraceSeals()
        {
            if (_register == null || _register.SealEvents.Count == 0) return;
            foreach (var seal in _register.SealEvents)
            {
                PlayerRecord sealed50 = _register.Get(seal.PlayerId);
                // `ByTime` seals came from the window running out. All other seals name the feed
                // source that caused them.
                string how = seal.ByTime ? "one day-night cycle passed" : "fed (" + seal.Source + ")";
                // A player with no record, or no name, is shown by their id in invariant digits.
                string playerName50 = (sealed50 != null ? sealed50.Name : null) ?? seal.PlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Plugin.Log.LogInfo(playerName50 + ": Embrace sealed, " + how + "; the Fen cure no longer works.");
                // The event line holds four fields: a UTC timestamp, `embrace_sealed`, the name
                // followed by the id in brackets, and either "time" or the source.
                WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tembrace_sealed\t{1}({2})\t{3}",
                    DateTime.UtcNow, sealed50 != null ? sealed50.Name : null, seal.PlayerId,
                    seal.ByTime ? "time" : seal.Source.ToString()));
                // Offline players get no message. Their seal exists only in the logs and in the
                // register.
                OnlinePlayer who = FindOnlineByPlayerId(seal.PlayerId);
                if (who != null)
                {
                    VgNet.ToPeer(who.Uid, "VG_Message", VgNet.Pkg("$vg_msg_embrace_sealed"));
                }
            }
            // The queue is cleared after the loop, because clearing it while the loop enumerates
            // it would throw.
            _register.SealEvents.Clear();
            // Sends the closed window to any sealed player who is online.
            PushCureWindows(false);
        }

        /// <summary>
        /// Sends each online peer whether their cure window is open and the game time it closes. It
        /// keeps the last state sent per peer, so unchanged peers get nothing unless `force` is
        /// set.
        /// </summary>
        static void PushCureWindows(bool force)
        {
            var live = new HashSet<long>();
            double dayLength = DayLengthSec;
            foreach (OnlinePlayer who in _online)
            {
                live.Add(who.Uid);
                // This reads `_register` without a null check, so the callers check it first.
                PlayerRecord r = _register.Get(who.PlayerId);
                bool open = r != null && r.IsVampire && !r.EmbraceSealed;
                // The window closes one day after the Embrace. For example, an Embrace at game
                // time 1000 with a 1800-second day gives 2800, and the state string becomes
                // "1:2800".
                double atGameTime = open ? r.EmbraceGameTime + dayLength : 0.0;
                // The round-trip "R" format keeps the full double, so even a small shift in the
                // closing time counts as a change and is resent.
                string state = open
                    ? "1:" + atGameTime.ToString("R", CultureInfo.InvariantCulture)
                    : "0";
                // A peer is sent the state when `force` is set, when it has no prior entry, or
                // when its prior string differs.
                if (force || !CureWindowSent.TryGetValue(who.Uid, out string prior) || prior != state)
                {
                    CureWindowSent[who.Uid] = state;
                    VgNet.ToPeer(who.Uid, "VG_CureWindow", VgNet.Pkg(open, atGameTime, dayLength));
                }
            }
            // Uids that are no longer online are collected first and removed afterwards, because
            // changing a dictionary while enumerating its keys throws.
            var gone = new List<long>();
            foreach (long uid in CureWindowSent.Keys)
                if (!live.Contains(uid)) gone.Add(uid);
            foreach (long uid in gone) CureWindowSent.Remove(uid);
        }

        /// <summary>
        /// Registers the one server RPC through which clients report their coffin tier.
        /// </summary>
        internal static void RegisterRpcs37H(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_CoffinTier", OnCoffinTier37);
        }

        static void OnCoffinTier37(long sender, ZPackage pkg)
        {
            // The tier is read before the ready check. A report from a sender who is not ready is
            // discarded.
            int tier = pkg.ReadInt();
            OnlinePlayer who; PlayerRecord record;
            if (!Ready(sender, out who, out record)) return;
            // A vampire's tier is clamped to the range 0 to 3, so 5 becomes 3 and -2 becomes 0.
            // Any non-vampire is stored as tier 0.
            CoffinTier37[who.PlayerId] = record != null && record.IsVampire ? Math.Max(0, Math.Min(3, tier)) : 0;
        }

        /// <summary>The coffin bonus for the tier this player last reported (0 when none).</summary>
        internal static ZaltaVel.Logic.Havens37.Bonus CoffinBonus37(long playerId)
        {
            int tier;
            // A player with no stored tier falls back to tier 0 in the table lookup.
            return ZaltaVel.Logic.Havens37.Of(ZaltaVel.Game.Havens.VgConfig37H.Table,
                CoffinTier37.TryGetValue(playerId, out tier) ? tier : 0);
        }

        // -------------------------------------------------------------------
        // Commands
        // -------------------------------------------------------------------

        /// <summary>
        /// The hometown admin command: list the home towns, or teleport to one.
        /// </summary>
        static string RunCommand60Towns(OnlinePlayer self, string sub, string[] a)
        {
            // Returns null for every other subcommand, which marks the command as not handled
            // here.
            if (sub != "hometown") return null;
            ZaltaVel.Logic.HomeTowns60.HomeTowns60.Command60 verb;
            ZaltaVel.Logic.HomeTowns60.HomeTownDef60 target;
            string reason;
            // `Parse` returns the verb and fills the town and a reason for the teleport case.
            verb = ZaltaVel.Logic.HomeTowns60.HomeTowns60.Parse(a, out target, out reason);
            if (verb == ZaltaVel.Logic.HomeTowns60.HomeTowns60.Command60.Tp)
            {
                // `TpCity100` may answer the request itself. A non-null reply ends the command,
                // and a null reply lets the normal teleport below run.
                string fence = TpCity100(self, target, reason);
                if (fence != null) return fence;
            }
            switch (verb)
            {
                case ZaltaVel.Logic.HomeTowns60.HomeTowns60.Command60.List:
                {
                    var lines = new List<string>
                    {
                        VgLang.T("$vg_l60towns_head", ZaltaVel.Logic.HomeTowns60.HomeTowns60.Defs.Length)
                    };
                    // Towns that are not placed list only their distance band. Placed towns also
                    // list their position, distance from the centre, heart state and spawn point.
                    foreach (var row in Rows60Towns())
                        if (!row.Placed)
                            lines.Add(VgLang.T("$vg_l60towns_line_missing", row.Def.Clan, row.Def.Race, N60(row.MinDistance), N60(row.MaxDistance)));
                        else
                            lines.Add(VgLang.T("$vg_l60towns_line",
                                row.Def.Clan, row.Def.Race, N60(row.X), N60(row.Z), N60(row.CentreDistance), N60(row.MinDistance), N60(row.MaxDistance), row.State, N60(row.SpawnX), N60(row.SpawnZ)));
                    return LangParts.Concat(lines.ToArray());
                }
                case ZaltaVel.Logic.HomeTowns60.HomeTowns60.Command60.Tp:
                {
                    // The console has no character to move, so it gets the usage text.
                    if (self == null) return "$vg_l60towns_usage"; // a tp needs a person: console says how to ask
                    UnityEngine.Vector3 to;
                    // A town without a spawn point cannot be a teleport destination, so the
                    // command reports it as not placed.
                    if (!Game.HomeTowns60Game.HomeTowns60Game.TrySpawn(target, out to))
                        return VgLang.T("$vg_l60towns_not_placed", target.Clan);
                    // The destination is raised one unit above the spawn point.
                    UnityEngine.Vector3 step = to + UnityEngine.Vector3.up;
                    VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(step));
                    return VgLang.T("$vg_l60towns_tp", target.Clan, N60(step.x), N60(step.z));
                }
                default:
                    return "$vg_l60towns_usage";
            }
        }

        /// <summary>
        /// Rounds to a whole number with invariant formatting, so 12.6 becomes "13" and -3.4
        /// becomes "-3".
        /// </summary>
        static string N60(float v) => v.ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// One row per home town: its distance band, where it was placed, the state
        /// of the nearest village heart and its spawn point.
        /// </summary>
        internal static List<ZaltaVel.Logic.HomeTowns60.HomeTownRow60> Rows60Towns()
        {
            var rows = new List<ZaltaVel.Logic.HomeTowns60.HomeTownRow60>();
            // With no ZDO manager there are no hearts to search, and every placed town reports a
            // missing heart.
            List<ZDO> hearths = ZDOMan.instance != null ? AllWithPrefab43("VS_VillageHeart") : new List<ZDO>();
            foreach (var d in ZaltaVel.Logic.HomeTowns60.HomeTowns60.Defs)
            {
                float min, max;
                // The distance band is filled in for every town, placed or not.
                Game.HomeTowns60Game.Config60Towns.Band(d, out min, out max);
                var row = new ZaltaVel.Logic.HomeTowns60.HomeTownRow60 { Def = d, MinDistance = min, MaxDistance = max };
                UnityEngine.Vector3 at;
                if (Game.HomeTowns60Game.HomeTowns60Game.TryPlaced(d, out at))
                {
                    row.Placed = true;
                    row.X = at.x; row.Z = at.z;
                    // A failed biome lookup is ignored and leaves `Biome` at its default.
                    try { row.Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z).ToString() : ""; } catch { }
                    ZDO hearth = null;
                    // Only hearts within 64 of the town, by flat x/z distance, count, and the
                    // nearest one wins. Because the test is <=, the later heart wins a tie.
                    float best = 64f;
                    foreach (var h in hearths)
                    {
                        if (h == null || !h.IsValid()) continue;
                        var p = h.GetPosition();
                        float d2 = ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(p.x, p.z, at.x, at.z);
                        if (d2 <= best) { best = d2; hearth = h; }
                    }
                    // When no heart is found, `PlaceState` is given false and state 0.
                    row.State = WorldCheck44Text60(hearth);
                    UnityEngine.Vector3 spawn;
                    // The spawn fields are set only when a spawn point exists. Otherwise they stay
                    // at zero.
                    if (Game.HomeTowns60Game.HomeTowns60Game.TrySpawn(d, out spawn))
                    {
                        row.SpawnX = spawn.x; row.SpawnY = spawn.y; row.SpawnZ = spawn.z;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        static string WorldCheck44Text60(ZDO heart) =>
            ZaltaVel.Logic.WorldCheck44.PlaceState(heart != null, heart?.GetInt("vg_s43_place_state") ?? 0);

        /// <summary>Home towns repopulate instead of being taken over when everyone dies.</summary>
        static bool Repopulate60Towns(ZaltaVel.Logic.Settlements43.PlaceRef43 p, int living)
        {
            // Returns false and leaves the place to the normal takeover when `ShouldRepopulate`
            // refuses it. That check uses the place kind, whether it has an anchor and how many
            // are still living.
            if (p == null || !ZaltaVel.Logic.HomeTowns60.HomeTowns60.ShouldRepopulate(p.Kind, Anchors_b5.ContainsKey(p.Id), living)) return false;

            // Nidavellir under the mountain: everyone died, and the city
            // comes back to its beds, stalls and posts.
            if (ZaltaVel.Logic.Nidavellir100.CitySafe100.Inside(p.Y))
            {
                int back100 = Repopulate100City();
                Plugin.Log.LogInfo($"Nidavellir under the mountain: everyone died; {back100} people came back to their beds, stalls and posts.");
                WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\thometown_repopulated\tat={1:0},{2:0}\tsettlers={3}\ttrader=city",
                    DateTime.UtcNow, p.X, p.Z, back100));
                // Both successful branches set `_placesAt_b5` to the same value before returning
                // true.
                _placesAt_b5 = -1000.0;
                return true;
            }

            // When the repopulate target is not configured, 4 is used.
            int target = ZaltaVel.Settlements.Part43b5.Config43b5.RepopulateTarget?.Value ?? 4;
            // The upper bound passed to `Bring_b5` is the living count plus the number
            // `RepopulateCount` works out from the living count and the target.
            int brought = Bring_b5(p, living, living + ZaltaVel.Logic.HomeTowns60.HomeTowns60.RepopulateCount(living, target));
            bool trader = BringTrader60Towns(p);

            Plugin.Log.LogInfo($"Home town at ({p.X:0},{p.Z:0}): everyone died; it repopulates instead of being taken over ({brought} settlers{(trader ? " and its trader" : "")} came back).");
            WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\thometown_repopulated\tat={1:0},{2:0}\tsettlers={3}\ttrader={4}",
                DateTime.UtcNow, p.X, p.Z, brought, trader ? 1 : 0));
            _placesAt_b5 = -1000.0;
            return true;
        }

        /// <summary>
        /// Places the town's trader again unless a trader with health above zero is already within
        /// the place's radius. An unset health value reads as 1, so it counts as alive.
        /// </summary>
        static bool BringTrader60Towns(ZaltaVel.Logic.Settlements43.PlaceRef43 p)
        {
            int prefab = "VS_Trader".GetStableHashCode();
            foreach (ZDO zdo in ZdosNear_b5(new Vector3(p.X, p.Y, p.Z), p.Radius))
                if (zdo.GetPrefab() == prefab && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f) return false;

            // The layout is found through the home town placed within 64 of the place. If none is
            // found, both markers are null and the fallback position is used.
            var def = HomeTownAt60(p.X, p.Z);
            LayoutFile47 layout = def != null ? Game.Layouts47.Layouts47Game.Get(def.Layout) : null;
            LayoutMarker47 plot = LayoutRead47.First(layout, "heart"), trader = LayoutRead47.First(layout, "trader");
            // The fallback puts the trader 2.5 along +z from the place centre, facing yaw 0.
            float x = p.X, z = p.Z + 2.5f, ry = 0f;
            if (plot != null && trader != null)
            {
                // The trader keeps its offset from the heart marker in the layout. For example,
                // heart (10,4) and trader (13,4) with the place at (100,200) give (103,200).
                x = p.X - plot.Pos[0] + trader.Pos[0];
                z = p.Z - plot.Pos[2] + trader.Pos[2];
                // The second rotation component is used as yaw. It is 0 when the marker has fewer
                // than two components.
                ry = trader.Rot != null && trader.Rot.Length > 1 ? trader.Rot[1] : 0f;
            }
            // Returns true only when `Create_b5` produced an object at ground height for that x/z.
            return Create_b5("VS_Trader", new UnityEngine.Vector3(x, GroundY_b5(p, x, z), z), UnityEngine.Quaternion.Euler(0f, ry, 0f)) != null;
        }

        /// <summary>
        /// Returns the first placed home town within 64, by flat x/z distance, of the given point,
        /// or null if there is none.
        /// </summary>
        static ZaltaVel.Logic.HomeTowns60.HomeTownDef60 HomeTownAt60(float x, float z)
        {
            foreach (var d in ZaltaVel.Logic.HomeTowns60.HomeTowns60.Defs)
            {
                UnityEngine.Vector3 at;
                if (Game.HomeTowns60Game.HomeTowns60Game.TryPlaced(d, out at) && ZaltaVel.Logic.Settlements43.SettlementServer43.Flat(at.x, at.z, x, z) <= 64f) return d;
            }
            return null;
        }

        /// <summary>
        /// Maps a location name to its home town's clan, or to null when the location is not a home
        /// town.
        /// </summary>
        internal static string StoneName60Towns(string location)
        {
            var d = ZaltaVel.Logic.HomeTowns60.HomeTowns60.DefOfPlace(location);
            return d != null ? d.Clan : null;
        }

        /// <summary>
        /// One pass over the signs near where a home town was placed. A sign
        /// that already bears the clan's own name is left alone, so this can
        /// go on being called after every restart and at every placement.
        /// </summary>
        internal static void NameSigns60Towns()
        {
            // Signs are matched by the stable hash of the prefab name "sign".
            int sign = "sign".GetStableHashCode();
            foreach (ZaltaVel.Logic.HomeTowns60.HomeTownDef60 d in ZaltaVel.Logic.HomeTowns60.HomeTowns60.Defs)
            {
                UnityEngine.Vector3 at;
                if (!Game.HomeTowns60Game.HomeTowns60Game.TryPlaced(d, out at)) continue;
                LayoutFile47 file = Game.Layouts47.Layouts47Game.Get(d.Layout);
                // Only the first layout piece that is a sign on the "spawn-spot" part is used.
                // Towns whose layout has none are skipped.
                LayoutPiece47 piece = file?.Pieces.Find(delegate (LayoutPiece47 pc)
                {
                    return pc.Prefab == "sign" && pc.Part == "spawn-spot";
                });
                if (piece == null) continue;
                float x, z;
                // Turns the piece's layout x/z into world x/z, relative to where the town was
                // placed.
                ZaltaVel.Logic.HomeTowns60.HomeTowns60.ToWorld(at.x, at.z, piece.Pos[0], piece.Pos[2], out x, out z);
                // Signs are looked up within 1.5 of that point, at the height where the town was
                // placed.
                foreach (ZDO z0 in ZdosNear_b5(new UnityEngine.Vector3(x, at.y, z), 1.5f))
                {
                    if (z0.GetPrefab() != sign || z0.GetString("text", "") == d.Clan) continue;
                    // The ZDO is claimed through `Own43` before its text is changed.
                    Own43(z0);
                    z0.Set("text", d.Clan);
                }
            }
        }

        /// <summary>
        /// Registers four server RPCs for hunter tools and the client RPC that receives track
        /// replies.
        /// </summary>
        internal static void RegisterRpcs37T(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_GarlicBombHit", OnGarlicBomb37);
            VgNet.Server(rpc, "VG_HolyTrapRing", OnHolyTrap37);
            VgNet.Server(rpc, "VG_SunLanternBurn", OnSunLantern37);
            VgNet.Server(rpc, "VG_TracksAsk", OnTracksAsk37);
            VgNet.Client(rpc, "VG_Tracks", HunterTools37Game.OnTracks);
        }

        /// <summary>Whether the hunter tools work on this player: a mortal by record and not a Vampirizm vampire.</summary>
        static bool Mortal37(OnlinePlayer o, PlayerRecord r)
        {
            // A missing record always fails. Otherwise the record must pass `ToolWorks` and the
            // ZDO must not be a Vampirizm vampire.
            return r != null && ZaltaVel.Logic.HunterTools37.ToolWorks(r.IsVampire) && !VgState.VampirizmVampire(o.Zdo);
        }

        /// <summary>
        /// Builds a player's debug snapshot. Record fields are always filled. For an offline player
        /// it returns early with time since last online. For an online player it adds torpor,
        /// stakes, resist, gear, race, raid cooldowns and the ClanWars clan from the live ZDO.
        /// </summary>
        static ZaltaVel.Logic.DebugInfo Collect22(PlayerRecord r, OnlinePlayer o)
        {
            // Time left on each timer is the until-time minus now, clamped to zero, so a timer
            // that has expired shows 0 and never a negative value.
            long now = NowUtc;
            ZaltaVel.Logic.DebugInfo info = new ZaltaVel.Logic.DebugInfo
            {
                Name = r.Name ?? "",
                PlayerId = r.PlayerId,
                Online = o != null && o.Zdo != null,
                IsVampire = r.IsVampire,
                Generation = r.Generation,
                Bloodline = r.Bloodline ?? "",
                SeatId = r.SeatId,
                LifeId = r.LifeId,
                ClanRank = Game.SectClans.VampireClanAdmin.RankText(r),
                DemigodPath = r.DemigodPath ?? "",
                PathNote = ZaltaVel.Game.ClanPaths.PathsServer24.DebugNote(r),
                EmbraceSealed = r.EmbraceSealed,
                MistCooldownSecLeft = Math.Max(0L, r.MistCooldownUntilUtc - now),
                StainSecLeft = Math.Max(0L, r.StainUntilUtc - now),
                PendingTorporDeath = r.PendingTorporDeath,
                RevealedVillages = new System.Collections.Generic.List<long>(r.RevealedVillages ?? new System.Collections.Generic.List<long>()),
            };
            var seatRecord = r.SeatId != null ? _register.FindSeat(r.SeatId) : null;
            info.SeatFounder = seatRecord != null ? seatRecord.Founder : null;
            if (r.IsVampire)
            {
                // A sire id of 0 means the player was embraced by a non-player. An unknown sire id
                // is shown as its digits.
                info.Sire = r.SireId == 0 ? "a non-player sire"
                    : (_register.Get(r.SireId)?.Name ?? r.SireId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (r.IsVampire && !r.EmbraceSealed)
            {
                // Time left in the Embrace window is filled only while the window is open.
                info.EmbraceRemainingSec = ZaltaVel.Logic.EmbraceWindowRules.Remaining(
                    r.EmbraceGameTime, GameNow, DayLengthSec);
            }
            foreach (var bond in _register.BondsOf(r.PlayerId))
            {
                string bound = _register.Get(bond.BoundPlayerId)?.Name ?? bond.BoundPlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string to = _register.Get(bond.ToPlayerId)?.Name ?? bond.ToPlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                info.Bonds.Add(bound + " is bound to " + to);
            }
            // Revive counts are listed whether this player did the reviving or was revived, with
            // "?" for a name that cannot be found.
            foreach (var revives in _register.Data.ReviveCounts.Where(c => c.ReviverPlayerId == r.PlayerId || c.RevivedPlayerId == r.PlayerId))
            {
                info.Bonds.Add(string.Format("revives {0} -> {1}: {2}",
                    _register.Get(revives.ReviverPlayerId)?.Name ?? "?", _register.Get(revives.RevivedPlayerId)?.Name ?? "?", revives.Count));
            }
            // An error from the NPC embrace check leaves that flag at its default.
            try { info.NpcEmbraceChoosing = NpcEmbraceServer.IsChoosing(r.PlayerId); } catch { }
            // Race clan text comes from optional code, so an exception is caught and shown as
            // "unreadable" with its base message.
            if (Plugin.ClanWarsLoaded)
            {
                try { info.RaceClanLine = RaceClanLineOf22(r); }
                catch (Exception e) { info.RaceClanLine = "unreadable (" + e.GetBaseException().Message + ")"; }
            }
            else info.RaceClanLine = "race " + ZaltaVel.Logic.RaceClans24.ShowStored(r.Race) + "; no race clans (ClanWars not installed)";
            if (!info.Online)
            {
                // -1 means no last-online time was ever recorded.
                info.LastOnlineSecAgo = r.LastOnlineUtc > 0 ? Math.Max(0L, now - r.LastOnlineUtc) : -1L;
                return info;
            }
            ZDO zdo = o.Zdo;
            info.VampirizmVampire = VgState.VampirizmVampire(zdo);
            info.ZdoGeneration = zdo.GetInt("vg_gen");
            // A player counts as torpid if either the server's own state or the ZDO says so.
            info.Torpid = IsServerTorpid(r.PlayerId) || VgState.IsTorpid(zdo);
            // The server's own torpor end time is preferred over the one stored on the ZDO.
            long until = TorporUntil.TryGetValue(r.PlayerId, out long serverUntil) ? serverUntil : zdo.GetLong("vg_torpor_until");
            // Ticks convert to seconds, so 30,000,000 ticks left shows 3 seconds.
            if (info.Torpid) info.TorporSecLeft = Math.Max(0, (until - VgState.NowTicks()) / (double)TimeSpan.TicksPerSecond);
            info.Staked = IsServerStaked(r.PlayerId) || VgState.IsStaked(zdo);
            try { info.Downed = Game.Downed.DownedModule.IsDowned(zdo); } catch { /* game API */ }
            try { info.Fainted = Game.Feed.FeedFaint.IsFainted(zdo); } catch { /* game API */ }
            info.InMist = VgState.InMist(zdo);
            VgSettings5 settings = VgConfig5.S;
            info.ResistTotal = VgState.Resist(zdo);
            // The per-generation resist is looked up only for a vampire whose generation is valid.
            // In every other case it stays at its default.
            info.ResistGeneration = r.IsVampire && ZaltaVel.Logic.GenerationRules.IsValid(r.Generation)
                ? settings.ResistByGeneration[r.Generation] : default(ZaltaVel.Logic.Ratings);
            info.MaxReduction = settings.MaxReduction;
            info.Gear = new ZaltaVel.Logic.GearMirror
            {
                DrainReduction = zdo.GetFloat("vg_gear_drain_red"),
                VsVampireBonus = zdo.GetFloat("vg_gear_vs_vamp"),
                SilverStrike = zdo.GetFloat("vg_gear_silver_strike"),
                GarlicBoost = zdo.GetFloat("vg_gear_garlic_boost"),
                MistWard = zdo.GetBool("vg_gear_mist_ward"),
            };
            info.HasGear = ZaltaVel.Logic.DebugRules.AnyGear(info.Gear);
            info.Blood = BloodOf22(o);
            RaceOf22(o, info);
            // -1 marks a ZDO with no legends class, and then `LegendsClass` is left unset.
            int legendClass = zdo.GetInt("vg_legends_class", -1);
            if (legendClass >= 0)
            {
                info.LegendsClass = ZaltaVel.Logic.LegendsClassRules24.DebugText(
                    legendClass, ZaltaVel.Game.Holy.ClassModGate.ClassesOff(zdo));
            }
            info.RaidCooldowns = RaidCooldownsOf22(r.PlayerId, now);
            if (Plugin.ClanWarsLoaded)
            {
                try { info.ClanWarsClan = ClanWarsClanOf22(r); }
                catch (Exception e) { info.ClanWarsClan = "unreadable (" + e.GetBaseException().Message + ")"; }
            }
            else info.ClanWarsClan = "ClanWars not installed";
            return info;
        }

        /// <summary>The host's own Blood reading. null unless the asker is this
        /// client's own character; a dedicated server, or a client
        /// watching another player, has no way of knowing this player's tank
        /// and says nothing rather than guessing.</summary>
        static string BloodOf22(OnlinePlayer o)
        {
            try
            {
                Player local = Player.m_localPlayer;
                // Only the host's own character has a readable Blood tank here. Anyone else gets
                // null.
                if (local == null || local.GetPlayerID() != o.PlayerId) return null;
                object c = VzReader.Controller();
                if (c == null) return null;
                // "0.#" keeps at most one decimal, so 12.34 shows as "12.3".
                return VzReader.Blood(c).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " / " + VzReader.Capacity(c).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " (host's own character)";
            }
            catch { return null; }
        }

        /// <summary>
        /// The player's race, read from their character as loaded on this server.
        /// </summary>
        static void RaceOf22(OnlinePlayer o, ZaltaVel.Logic.DebugInfo info)
        {
            // Without Races of Valheim, the race is "-" and the note says the mod is not
            // installed.
            if (!RovInterop.Installed) { info.Race = "-"; info.RaceNote = "Races of Valheim not installed"; return; }
            Player character = null;
            // Finds the player's character among the players loaded on this machine. A lookup
            // failure counts the same as not found.
            try { foreach (Player p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == o.PlayerId) { character = p; break; } }
            catch { }
            if (character == null) { info.Race = "unknown"; info.RaceNote = "their character is not loaded on the server right now"; return; }
            bool viaGame;
            string race = RovInterop.RaceOf(character, out viaGame);
            // When no reader answered, the race is reported as unknown instead of none.
            if (!viaGame) { info.Race = "unknown"; info.RaceNote = "no Races of Valheim reader found"; return; }
            // A reader that answers with an empty race yields "none".
            info.Race = string.IsNullOrEmpty(race) ? "none" : race;
        }

        /// <summary>
        /// Every base of this player that raids can target, with how long until each counts again. The base is found in
        /// the world again rather than stored.
        /// </summary>
        static List<ZaltaVel.Logic.BaseCooldown> RaidCooldownsOf22(long playerId, long now)
        {
            var result = new List<ZaltaVel.Logic.BaseCooldown>();
            try
            {
                // Base keys are built with twice the configured base radius, so the same rounding
                // the raid code uses for its cooldown keys applies here too.
                float radius = VgConfig12.BaseRadius.Value * 2f;
                foreach (string id in ZaltaVel.Logic.RaidRules.KindIds)
                {
                    var kind = RaidScheduler.KindOf(id);
                    if (kind == null) continue;
                    var found = new List<RaidTarget>();
                    // A kind whose target search throws is skipped, and the other kinds are still
                    // listed.
                    try { kind.FindTargets(found); } catch { continue; }
                    foreach (var t in found)
                    {
                        if (t.PlayerId != playerId) continue;
                        string key = ZaltaVel.Logic.RaidRules.BaseKey(id, t.AnchorPos.x, t.AnchorPos.z, radius);
                        // A base with no stored cooldown reads as 0 and shows 0 seconds left.
                        long until = _register.Data.RaidCooldowns.TryGetValue(key, out long u) ? u : 0L;
                        // Two raid targets that map to the same base key are listed once.
                        if (result.Exists(existing => existing.BaseKey == key)) continue;
                        result.Add(new ZaltaVel.Logic.BaseCooldown { BaseKey = key, SecondsLeft = Math.Max(0L, until - now) });
                    }
                }
            }
            catch { /* reported with what was found */ }
            return result;
        }

        /// <summary>
        /// `NoInlining` keeps the race-clan call in its own method. The JIT then resolves those
        /// types only when this helper runs, and the caller's try/catch can handle a failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string RaceClanLineOf22(PlayerRecord r) => Game.RaceClans.RaceClansServer.DebugText(r);

        /// <summary>
        /// `NoInlining` keeps the ClanWars types out of `Collect22`, so they are resolved only when
        /// this helper runs inside the caller's guard.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string ClanWarsClanOf22(PlayerRecord r)
        {
            ClanWars.Model.ClanDatabase clans = ClanWars.Server.ClanServer.Instance?.Db;
            if (clans == null) return "ClanWars not started";
            var c = clans.ByPlayer(r.PlayerId);
            string theirVampireClanId = null;
            // The player's own vampire clan id is looked up only when their bloodline is a vampire
            // clan.
            if (r.IsVampire && ZaltaVel.Logic.VampireClans24.IsVampireClan(r.Bloodline))
            {
                _register.Data.VampireClanIds.TryGetValue(r.Bloodline, out theirVampireClanId);
            }
            // A player in no clan gets "none", plus their vampire clan's id when one is known.
            if (c == null) return "none" + (theirVampireClanId != null ? " (their clan's ClanWars clan is " + theirVampireClanId + ")" : "");
            bool isVampireClan = Game.SectClans.SectClansServer.IsVampireClanId(c.id);
            bool isRetiredSect = Game.SectClans.SectClansServer.IsRetiredSectClanId(c.id);
            // The label tests are in order: vampire clan first (marked as theirs or not by id),
            // then retired sect, then race clan, and anything else is a player clan.
            return "[" + c.tag + "] " + c.name + " " + c.id
                + (isVampireClan ? (c.id == theirVampireClanId ? " (their vampire clan, member)" : " (a vampire clan, NOT theirs)")
                    : isRetiredSect ? " (a retired sect clan)"
                    : Game.RaceClans.RaceClansServer.IsRaceClanId(c.id) ? " (a race clan)"
                    : " (a player clan)");
        }

        // -------------------------------------------------------------------
        // Time
        // -------------------------------------------------------------------

        /// <summary>Game time in seconds, from ZNet; 0 until ZNet exists.</summary>
        internal static double GameNow => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

        /// <summary>How long one in-game day lasts, from the server's own EnvMan.</summary>
        internal static double DayLengthSec => ZaltaVel.Logic.EmbraceWindowRules.DayLength(
            EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 0L);

        /// <summary>Forgets which cure window each peer was last sent.</summary>
        internal static void ResetEmbraceWindows() { CureWindowSent.Clear(); }
    }
}
