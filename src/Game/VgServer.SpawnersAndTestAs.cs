/*
 * Runs the server's periodic spawner and golem upkeep and handles the requests tied to it: spawner
 * admin commands, taming, golem raising, route editing and the admin "test as player" toggle.
 * TickSpawners31 runs at most once every ten seconds. It broadcasts builder, hunter and tamer
 * lists, calls TickSpawners32, and removes spawners and golems beyond their per-builder limits.
 * Writes to objects the server may not own go through WriteOwned, which queues them in Pending so
 * that TickWrites can resend them on later ticks. RoutesSent caches the route text last sent to
 * each online player, and OnRouteSet clears a player's entry so the next tick sends the new text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Admin78;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        private static void TickSpawners31()
        {
            // Nothing runs until the register exists, and the realtime gate limits a full pass to
            // one every ten seconds.
            if (_register == null || Time.realtimeSinceStartup < _nextSpawnerTick) return;
            _nextSpawnerTick = Time.realtimeSinceStartup + 10f;

            // One snapshot is taken here and used for the broadcast, for TickSpawners32 and for
            // the limit pass, so all three see the same set.
            var spawners = AllSpawners();

            // Broadcast the builder map on change, and resend every minute so a newly
            // logged-in client gets it without the server tracking joins on this path.
            var pairs = new List<string>();
            // Only nonzero builders are kept, each once, in ascending id order, so the same
            // builders always give the same tally string and a change compares reliably. Builders
            // who are not vampires are left out.
            foreach (var b in spawners.Select(BuilderOf).Where(b => b != 0).Distinct().OrderBy(b => b))
            {
                var rec = _register.Get(b);
                if (rec != null && rec.IsVampire) pairs.Add(b.ToString(CultureInfo.InvariantCulture) + ":" + rec.Bloodline);
            }
            var tally = string.Join(";", pairs);
            // Ticks are ten seconds apart, so the modulo test is true on about one tick in each
            // sixty-second window. That tick resends the tally even when it has not changed.
            if (tally != _lastBuilders || Time.realtimeSinceStartup % 60f < 10f)
                VgNet.ToEveryone("VG_SpawnerBuilders", VgNet.Pkg(tally));
            _lastBuilders = tally;

            // A failure in the golem and route pass is logged and does not stop the spawner limit
            // check below.
            try { TickSpawners32(spawners); }
            catch (Exception e) { Plugin.Log.LogError("P-VAMP-32 spawner tick failed: " + e.Message); }

            int limit = VgConfig31.LimitPerKind.Value;
            // A zero or negative limit turns off spawner removal completely.
            if (limit <= 0) return;
            // Spawners are grouped by builder and prefab, so each kind a builder has placed gets
            // its own limit. Spawners with builder 0 form one group of their own.
            foreach (var group in spawners.GroupBy(z => new { Builder = BuilderOf(z), Prefab = z.GetPrefab() }))
            {
                var order = group.ToList();
                // Spawners31.OverLimit takes the creation times in group order and returns indices
                // into that same list. This is why order is read by index below.
                foreach (var i in Spawners31.OverLimit(order.Select(z => (double)z.GetCreationTime()).ToList(), limit))
                {
                    var z = order[i];
                    var def = SpawnerByHash[z.GetPrefab()];
                    // The server takes ownership of the object first and only then destroys it.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    // The builder is only told when online; the log line is written in every case.
                    var o = FindOnlineByPlayerId(group.Key.Builder);
                    if (o != null)
                        VgNet.ToPeer(o.Uid, "VG_Message",
                            VgNet.Pkg(VgLang.T("$vg_msg_p31_removed_over_limit", def.NameToken, limit)));
                    WriteLog(string.Format(CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tremoved_over_limit\tbuilder={2}\tkind={3}",
                        DateTime.UtcNow, "spawner", group.Key.Builder, def.Prefab));
                }
            }
        }

        /// <summary>A player's spawners, counted by the player who placed them.</summary>
        internal static int SpawnerCount(long playerId)
            => playerId == 0 ? 0 : AllSpawners().Count(z => BuilderOf(z) == playerId);

        /// <summary>vg_cmd spawner ... - one record, the player.</summary>
        private static string RunCommand31(string sub, string[] a)
        {
            // Any other sub-command returns null.
            if (sub != "spawner") return null;
            // a[1] holds the verb, so anything shorter than two entries is answered with the usage
            // text.
            if (a.Length < 2) return VgLang.T("$vg_cmd_p31_usage", NameUsage);
            var verb = a[1].ToLowerInvariant();

            // The words after the verb are put behind "spawner" before Target resolves the player.
            // For example, a = ["spawner", "list", "Ana"] gives ["spawner", "Ana"], while a bare
            // "spawner list" gives ["spawner"] and no target.
            var words = new[] { "spawner" }.Concat(a.Skip(2)).ToArray();
            PlayerRecord target = null;
            if (words.Length > 1)
            {
                var refusal = Target(words, SpawnerSpec, VgLang.T("$vg_cmd_p31_usage", NameUsage),
                    out target, out _);
                if (refusal != null) return refusal;
            }

            var all = AllSpawners();

            if (verb == "list")
            {
                // With no target, every spawner is listed.
                var mine = target == null ? all : all.Where(z => BuilderOf(z) == target.PlayerId).ToList();
                if (mine.Count == 0) return "$vg_cmd_p31_list_none";
                var lines = new List<string> { "$vg_cmd_p31_list_head" };
                // Rows are ordered by builder id, so one builder's spawners appear together.
                foreach (var z in mine.OrderBy(BuilderOf))
                {
                    var def = SpawnerByHash[z.GetPrefab()];
                    var pos = z.GetPosition();
                    // If the builder has no register record, the row shows the numeric id instead
                    // of a name.
                    var builder = _register.Get(BuilderOf(z))?.Name ?? BuilderOf(z).ToString(CultureInfo.InvariantCulture);
                    lines.Add(VgLang.T("$vg_cmd_p31_list_line",
                        def.NameToken, builder, VampireClans24.Show(def.Clan),
                        pos.x.ToString("0", CultureInfo.InvariantCulture),
                        pos.z.ToString("0", CultureInfo.InvariantCulture)));
                }
                return LangParts.Concat(lines.ToArray());
            }

            // Clear needs a named player. "clear" with no target, and every unknown verb, falls
            // through to the usage text.
            if (verb == "clear" && target != null)
            {
                var removed = 0;
                foreach (var z in all.Where(z => BuilderOf(z) == target.PlayerId))
                {
                    // Each spawner is taken over by the server before it is destroyed, the same
                    // way as in the limit pass.
                    z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                    removed++;
                }
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tcleared\tbuilder={2}({3})\tcount={4}",
                    DateTime.UtcNow, "spawner", target.Name, target.PlayerId, removed));
                return VgLang.T("$vg_cmd_p31_cleared", target.Name, removed);
            }
            return VgLang.T("$vg_cmd_p31_usage", NameUsage);
        }

        internal static void RegisterRpcs32(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_HunterBuilders", Spawners32Game.Spawners32Client.OnHunterBuilders);
            VgNet.Client(rpc, "VG_TamerVampires", Spawners32Game.Spawners32Client.OnTamerVampires);
            VgNet.Client(rpc, "VG_OwnerSet", Spawners32Game.Spawners32Client.OnOwnerSet);
            VgNet.Server(rpc, "VG_Tamed", OnTamed);
            VgNet.Server(rpc, "VG_GolemRaise", OnGolemRaise);
            VgNet.Server(rpc, "VG_GolemRouteSet", OnRouteSet);
        }

        /// <summary>Whether the object already carries the written value.</summary>
        private static bool Applied(ZDO z, PendingWrite w)
        {
            // Values are compared as text. For kind "l", a missing key reads as 0, so a write of
            // "0" already counts as applied.
            if (w.Kind == "l")
                return z.GetLong(w.Key, 0L).ToString(CultureInfo.InvariantCulture) == w.Value;
            if (w.Kind == "b")
                return (z.GetBool(w.Key, false) ? "1" : "0") == w.Value;
            // Every kind other than "l" and "b" is treated as a string.
            return z.GetString(w.Key, "") == w.Value;
        }

        /// <summary>Writes a value on an object the server may not own; the write is retried
        /// on later ticks until the owner has applied it.</summary>
        private static void WriteOwned(ZDO z, string key, string kind, string value)
        {
            if (z == null) return;
            var w = new PendingWrite { Id = z.m_uid, Key = key, Kind = kind, Value = value };
            // A pending write for the same object and key is dropped, so only the newest value is
            // retried.
            Pending.RemoveAll(p => p.Id == w.Id && p.Key == key);
            Send(z, w);
            // The write is only queued if it cannot be seen on the object yet. This happens when
            // it went to a remote owner instead of being set here.
            if (!Applied(z, w)) Pending.Add(w);
        }

        private static void Send(ZDO z, PendingWrite w)
        {
            long owner = z.GetOwner();
            // An object with no owner, or one the server owns, is set directly. Any other object
            // gets the key, kind and value sent to its owner over VG_OwnerSet.
            if (owner == 0L || owner == ZDOMan.GetSessionID())
            {
                if (w.Kind == "l")
                {
                    // For kind "l", Value must parse as an invariant-culture long. WriteOwned
                    // callers pass long.ToString values.
                    z.Set(w.Key, long.Parse(w.Value, CultureInfo.InvariantCulture));
                    return;
                }
                if (w.Kind == "b")
                {
                    z.Set(w.Key, w.Value == "1");
                    return;
                }
                z.Set(w.Key, w.Value);
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(z.m_uid);
            pkg.Write(w.Key);
            pkg.Write(w.Kind);
            pkg.Write(w.Value);
            VgNet.ToPeer(owner, "VG_OwnerSet", pkg);
        }

        private static void TickWrites()
        {
            // The loop runs backwards, so RemoveAt does not shift any entry that has not been
            // visited yet.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var w = Pending[i];
                var z = ZDOMan.instance?.GetZDO(w.Id);
                // The entry stays and is resent only if the object still exists, the value is
                // still missing, and the pre-incremented Tries has not gone past SagaMax4. In
                // every other case it is removed.
                if (z != null && !Applied(z, w) && ++w.Tries <= SagaMax4)
                {
                    Send(z, w);
                    continue;
                }
                Pending.RemoveAt(i);
            }
        }

        private static bool IsGolem(ZDO z)
            => z.GetPrefab() == GolemHash && z.GetInt(KindHash, 0) == 20;

        private static void TickSpawners32(List<ZDO> spawners)
        {
            // Queued owner writes are retried at the start of each pass, before the objects are
            // read.
            TickWrites();

            var golems = new List<ZDO>();
            var tamers = new HashSet<long>();
            // One scan over all objects collects the golems and every nonzero tamer id.
            foreach (var z in ZDOMan.instance.m_objectsByID.Values)
            {
                if (z == null) continue;
                if (z.GetPrefab() == GolemHash && IsGolem(z)) golems.Add(z);
                var tamer = z.GetLong(TamerHash, 0L);
                if (tamer != 0L) tamers.Add(tamer);
            }

            // The hunter builders are the builders of spawners whose definition has Hunters set,
            // plus the recorded builder of each golem. They are made nonzero, distinct, sorted and
            // limited to ids with a register record.
            var hunters = spawners.Where(z => SpawnerByHash[z.GetPrefab()].Hunters)
                .Select(BuilderOf)
                .Concat(golems.Select(z => z.GetLong("vg_sp_rbuilder", 0L)))
                .Where(b => b != 0)
                .Distinct()
                .OrderBy(b => b)
                .Where(b => _register.Get(b) != null);
            var hunterList = string.Join(";", hunters.Select(b => b.ToString(CultureInfo.InvariantCulture)));
            // The same change-or-once-a-minute rule as the spawner builder tally applies here.
            if (hunterList != _lastHunters || Time.realtimeSinceStartup % 60f < 10f)
                VgNet.ToEveryone("VG_HunterBuilders", VgNet.Pkg(hunterList));
            _lastHunters = hunterList;

            var pairs = new List<string>();
            // Tamers are sorted before pairing, so an unchanged set gives the same string again.
            foreach (var t in tamers.OrderBy(t => t))
            {
                var rec = _register.Get(t);
                if (rec != null && rec.IsVampire) pairs.Add(t.ToString(CultureInfo.InvariantCulture) + ":" + rec.Bloodline);
            }
            var tamerList = string.Join(";", pairs);
            if (tamerList != _lastTamers || Time.realtimeSinceStartup % 60f < 10f)
                VgNet.ToEveryone("VG_TamerVampires", VgNet.Pkg(tamerList));
            _lastTamers = tamerList;

            int limit = VgConfig32S.GolemLimit.Value;
            if (limit > 0)
            {
                // Golems are limited per recorded builder and not per prefab. Golems with builder
                // 0 share one group.
                foreach (var group in golems.GroupBy(z => z.GetLong("vg_sp_rbuilder", 0L)))
                {
                    var order = group.ToList();
                    foreach (var i in Spawners31.OverLimit(order.Select(z => (double)z.GetCreationTime()).ToList(), limit))
                    {
                        WriteLog(string.Format(CultureInfo.InvariantCulture,
                            "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\tremoved_over_limit\tbuilder={2}",
                            DateTime.UtcNow, "golem", group.Key));
                        order[i].SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(order[i]);
                    }
                }
            }

            // For each online player, the route text from their own golems and spawners is sent
            // only when it differs from the last text sent. An empty text is still cached and
            // compared.
            foreach (var o in _online)
            {
                var routes = golems.Where(z => z.GetLong("vg_sp_rbuilder", 0L) == o.PlayerId)
                    .Concat(spawners.Where(z => BuilderOf(z) == o.PlayerId))
                    .Select(z => z.GetString("vg_g_route", ""))
                    .Where(r => r.Length > 0)
                    .ToList();
                var text = string.Join("\n", routes);
                if (!RoutesSent.TryGetValue(o.PlayerId, out var sent) || sent != text)
                {
                    RoutesSent[o.PlayerId] = text;
                    VgNet.ToPeer(o.Uid, "VG_GolemRoutes", VgNet.Pkg(text));
                }
            }
        }

        /// <summary>
        /// Golems are counted by a full scan of all objects. The ten-second snapshot is not used,
        /// so the count is current when a raise request arrives.
        /// </summary>
        private static int LivingGolems(long builder)
            => ZDOMan.instance.m_objectsByID.Values.Count(z =>
                z != null && z.GetPrefab() == GolemHash && IsGolem(z) && z.GetLong("vg_sp_rbuilder", 0L) == builder);

        private static void OnTamed(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out _, out _)) return;
            var z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            // The sender must own the object, the object must already be tamed, and no tamer may
            // be recorded yet. Because of the last check, a repeat request cannot change the
            // tamer.
            if (z == null || z.GetOwner() != sender || !z.GetBool(ZDOVars.s_tamed, false) || z.GetLong(TamerHash, 0L) != 0L)
                return;
            var pos = z.GetPosition();
            // Each online player that has a ZDO is paired with their distance to the animal. These
            // pairs go to Spawners32.Tamer with the argument 30f, and a result of 0 means no
            // tamer.
            var tamer = Spawners32.Tamer(_online
                .Where(p => p.Zdo != null)
                .Select(p => new KeyValuePair<long, float>(p.PlayerId, Vector3.Distance(p.Zdo.GetPosition(), pos)))
                .ToList(), 30f);
            if (tamer == 0L) return;
            // The tamer id goes through WriteOwned because the animal belongs to the client that
            // sent the request.
            WriteOwned(z, "vg_tamer", "l", tamer.ToString(CultureInfo.InvariantCulture));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\ttamed\ttamer={2}\tprefab={3}",
                DateTime.UtcNow, "tame", tamer, z.GetPrefab()));
        }

        private static void OnGolemRaise(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var o, out var rec)) return;
            var z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            // Only a spawner defined as a GolemCairn counts as a cairn. The ownership and
            // already-raised flags are false whenever it is not a cairn.
            var isCairn = z != null && SpawnerByHash.TryGetValue(z.GetPrefab(), out var def) && def.Kind == SpawnerKind.GolemCairn;
            var check = Spawners32.CanRaise(isCairn, isCairn && BuilderOf(z) == o.PlayerId, rec.IsVampire,
                isCairn && z.GetLong("vg_g_raise", 0L) != 0L, LivingGolems(o.PlayerId), VgConfig32S.GolemLimit.Value);
            if (check != Spawners32.RaiseCheck.Ok)
            {
                // Reaching the golem limit gets its own message with the limit. Every other
                // refusal gets one generic token.
                VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(check == Spawners32.RaiseCheck.GolemLimit
                    ? VgLang.T("$vg_msg_p32_golem_limit", VgConfig32S.GolemLimit.Value)
                    : "$vg_msg_p32_golem_refused"));
                return;
            }
            // The raise is marked by writing the current tick value into vg_g_raise. This also
            // makes later raise checks see it as already raised.
            WriteOwned(z, "vg_g_raise", "l", VgState.NowTicks().ToString(CultureInfo.InvariantCulture));
            VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg("$vg_msg_p32_golem_rising"));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\trise\tbuilder={2}({3})",
                DateTime.UtcNow, "golem", o.Name, o.PlayerId));
        }

        private static void OnRouteSet(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var o, out _)) return;
            var z = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
            var text = pkg.ReadString();
            if (z == null) return;

            var known = SpawnerByHash.TryGetValue(z.GetPrefab(), out var def);
            var onCairn = known && def.Kind == SpawnerKind.GolemCairn;
            var onDen = known && Patrol35.RouteOnDen(def.Kind);
            var onGolem = IsGolem(z);
            // Cairns and dens take their builder from BuilderOf, and golems take it from
            // vg_sp_rbuilder. A builder of 0 never lets anyone edit.
            var builder = onCairn || onDen ? BuilderOf(z) : onGolem ? z.GetLong("vg_sp_rbuilder", 0L) : 0L;
            if ((!onCairn && !onGolem && !onDen) || !Spawners32.MayEditRoute(builder != 0L && builder == o.PlayerId))
            {
                VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg("$vg_msg_p32_route_refused"));
                return;
            }

            var route = Route32.Decode(text);
            // A golem's route is measured from its stored home coordinates, falling back to its
            // current position. Cairns and dens use their own position.
            var startX = onGolem ? z.GetFloat("vg_g_hx", z.GetPosition().x) : z.GetPosition().x;
            var startZ = onGolem ? z.GetFloat("vg_g_hz", z.GetPosition().z) : z.GetPosition().z;
            // Text that does not decode is rejected as NotAPoint before the limits are checked.
            var check = route == null
                ? RouteCheck.NotAPoint
                : Route32.Validate(route, startX, startZ,
                    Route32Game.VgConfig32R.MaxPoints.Value,
                    Route32Game.VgConfig32R.MaxLength.Value,
                    Route32Game.VgConfig32R.MaxFromStart.Value);
            if (check != RouteCheck.Ok)
            {
                // A den route that is too far from its start gets a den-specific message. Every
                // other failure uses the token from Ids32R.Why.
                VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(onDen && check == RouteCheck.TooFarFromStart
                    ? "$vg_msg_p35_route_too_far_den"
                    : Ids32R.Why(check)));
                return;
            }

            // The decoded route is encoded again before it is stored, so the stored text is the
            // encoder's form and not the client's text.
            WriteOwned(z, "vg_g_route", "s", Route32.Encode(route));
            if (onCairn) WriteOwned(z, "vg_g_drawn", "b", "1");
            // Removing the cached text makes the next tick send this player's routes again.
            RoutesSent.Remove(o.PlayerId);
            VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg("$vg_msg_p32_route_saved"));
            WriteLog(string.Format(CultureInfo.InvariantCulture,
                "{0:yyyy-MM-ddTHH:mm:ssZ}\t{1}\troute\tbuilder={2}({3})\tpoints={4}\ton={5}",
                DateTime.UtcNow, "golem", o.Name, o.PlayerId, route.Count,
                onCairn ? "cairn" : onDen ? "den" : "golem"));
        }

        internal static void RegisterRpcs78(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_L78TestAsAsk", OnAsk78);
            VgNet.Server(rpc, "VG_L78TestAsSet", OnSet78);
            VgNet.Client(rpc, "VG_L78TestAsState", ZaltaVel.Game.TestAs78.TestAs78Client.OnState);
        }

        internal static bool TestingAsPlayer78(long sender)
        {
            if (_register == null) return false;
            OnlinePlayer o;
            // An exception from the lookup is treated the same as the sender not being found.
            try { o = FindOnlineBySender(sender); }
            catch { o = null; }
            if (o == null) return false;
            // The testing list is keyed by platform id and player id together.
            return AdminView78.IsTesting(_register.Data.TestAsPlayer78, AdminView78.KeyOf(o.PlatformId, o.PlayerId));
        }

        private static string Refusal78(long sender, string notAdminText)
        {
            bool admin = IsRealAdminSender(sender);
            // Testing is only checked for real admins; for anyone else false is passed.
            return AdminView78.RefusalToken(admin, admin && TestingAsPlayer78(sender), notAdminText);
        }

        private static string TestAs78(long sender, string[] words)
        {
            if (!Ready(sender, out var o, out _))
                return DedicatedRules.CommandRefusal(_register != null, false);
            var verdict = AdminView78.Decide(IsRealAdminSender(sender), words);
            return Apply78(o, verdict);
        }

        private static void OnSet78(long sender, ZPackage pkg)
        {
            bool asPlayer = pkg.ReadBool();
            bool admin = IsRealAdminSender(sender);
            var verdict = PanelTestAs82.Button(admin, admin && TestingAsPlayer78(sender), asPlayer);
            // The button press is audited before the verdict is applied. Success is recorded as
            // anything except NotAdmin, even when the sender turns out not to be Ready.
            Audit26(sender, null, AdminView78.PanelAuditText(asPlayer), verdict != TestAsVerdict78.NotAdmin);
            var reply = !Ready(sender, out var o, out _)
                ? DedicatedRules.CommandRefusal(_register != null, false)
                : Apply78(o, verdict);
            // The plain not-admin text is replaced with Refusal78's token, which takes into
            // account a real admin who is testing as a player.
            if (reply == NotAdminText) reply = Refusal78(sender, NotAdminText);
            VgNet.ToPeer(sender, "VG_AdminPanelResult", VgNet.Pkg(reply ?? "", ""));
        }

        private static bool PanelBackOnly82(long sender, string[] words)
        {
            // Only panel commands are considered; the decision for those depends on admin status
            // and testing state.
            if (!PanelTestAs82.IsPanelCommand(words)) return false;
            bool admin = IsRealAdminSender(sender);
            return PanelTestAs82.OpensBackOnly(words, admin, admin && TestingAsPlayer78(sender));
        }

        private static string OpenBackOnly82(long sender)
        {
            if (!Ready(sender, out var o, out _))
                return DedicatedRules.CommandRefusal(_register != null, false);
            // The panel opens with a snapshot that only offers going back to admin.
            VgNet.ToPeer(o.Uid, "VG_AdminPanelOpen",
                VgNet.Pkg(AdminPanel29.ToJson(PanelTestAs82.BackOnlySnapshot(o.PlayerId))));
            Plugin.Log.LogInfo("Test as player: " + o.Name + " (" + o.PlayerId.ToString() +
                ") opened the vg panel while testing as a player: only Back to admin.");
            return "$vg_cmd_p29_panel_opened";
        }

        private static void OnAsk78(long sender, ZPackage pkg)
        {
            if (!Ready(sender, out var o, out _)) return;
            SendState78(o);
        }

        private static string Apply78(OnlinePlayer o, TestAsVerdict78 v)
        {
            // A NotAdmin verdict returns at once and sends no state update.
            if (v == TestAsVerdict78.NotAdmin) return NotAdminText;
            var key = AdminView78.KeyOf(o.PlatformId, o.PlayerId);
            // The list in the register data is created when first needed, so the Set and IsTesting
            // calls below always get a list.
            var list = _register.Data.TestAsPlayer78 ?? (_register.Data.TestAsPlayer78 = new List<string>());
            if (v == TestAsVerdict78.SetPlayer || v == TestAsVerdict78.SetAdmin)
            {
                bool asPlayer = v == TestAsVerdict78.SetPlayer;
                // Set returns true only when the list changed, so the save and the log line are
                // skipped when nothing changed.
                if (AdminView78.Set(list, key, asPlayer))
                {
                    Save();
                    Plugin.Log.LogInfo("Test as player: " + o.Name + " (" + o.PlayerId.ToString() + ") is now " +
                        (asPlayer ? "testing as a player" : "an admin again") + ".");
                }
            }
            // State is sent again for every verdict except NotAdmin, including ones that made no
            // change, so the client stays in step.
            SendState78(o);
            return AdminView78.ReplyToken(v, AdminView78.IsTesting(list, key));
        }

        private static void SendState78(OnlinePlayer o)
        {
            if (o == null || _register == null) return;
            bool admin = IsRealAdminSender(o.Uid);
            // A player is reported as testing only while they are also a real admin.
            bool testing = admin && AdminView78.IsTesting(_register.Data.TestAsPlayer78, AdminView78.KeyOf(o.PlatformId, o.PlayerId));
            try
            {
                VgNet.ToPeer(o.Uid, "VG_L78TestAsState", VgNet.Pkg(testing, admin));
            }
            catch (Exception e)
            {
                // A failed send is logged as a warning and not passed on.
                Plugin.Log.LogWarning("Test as player: state not sent: " + e.Message);
            }
        }

        private static void ShutdownTorpor28()
        {
            // Clears the four torpor and frenzy collections used for tracking.
            TorporSourceOf.Clear();
            PausedTorpor.Clear();
            TorporSpot.Clear();
            FrenzyReported.Clear();
        }

        internal static bool HelplessForModules(long playerId) => Helpless(playerId);

        internal static float WakeSecondsFor(PlayerRecord r)
        {
            // Havens37.WakeSeconds gets the configured wake time for the record's generation and
            // seat status, plus the coffin bonus for that player.
            if (r != null)
                return Havens37.WakeSeconds(VgConfig28.WakeSeconds(r.Generation, r.SeatId != null), CoffinBonus37(r.PlayerId));
            // With no record, the wake time is 60 seconds.
            return 60f;
        }
    }
}
