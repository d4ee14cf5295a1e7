/*
 * Serves settlement stones and mission boards on the server. It routes chat subcommands, and it
 * registers RPC handlers only while the settlements module is active. A stone's progress lives on
 * its heart ZDO. The state is 0 while the claim holds the uid of the peer whose game builds it, 1
 * once that peer reports a build, and 2 once the stone is skipped for good. A failed build clears
 * the claim so the stone can be ordered again. Mission boards rely on place lists refreshed at
 * most every 30 seconds. They roll shared and per-player jobs into a packed string stored on the
 * board, then send it to the reader with extra job offers. Standing gains are scaled by player
 * factors, with a fractional carry kept on the heart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Village56;
using ZaltaVel.Logic;
using Settlements43 = ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Handles only the "settlement" subcommand. When the subcommand differs or the parser
        /// finds no command, it returns without touching reply, so RunCommand43b moves on. Its
        /// checks run in this order: module off, then usage, then missing player.
        /// </summary>
        static void RunCommand43b5(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            if (sub != "settlement") return;
            int amount;
            string name;
            // ParseCommand also fills amount and name, which are passed on to Command_b5.
            Logic.Settlements43.SettlementCommand43b c = Logic.Settlements43.Takeover43b.ParseCommand(a, out amount, out name);
            if (c == Logic.Settlements43.SettlementCommand43b.None) return;
            if (!Settlements.SettlementsModule43.Active) { reply = "$vg_cmd_p43_settlement_off"; return; }
            if (c == Logic.Settlements43.SettlementCommand43b.Usage) { reply = "$vg_cmd_p43b5_usage"; return; }
            if (self == null || self.Zdo == null) { reply = "$vg_cmd_p43_settlement_no_player"; return; }
            reply = Command_b5(self, c, amount, name);
        }

        /// <summary>
        /// Handles the "thrall" subcommand. It needs the module active and the player register
        /// loaded, and it loads the thrall store before any command runs.
        /// </summary>
        static void RunCommand43c1(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            if (sub != "thrall") return;
            if (!Settlements.SettlementsModule43.Active) { reply = "$vg_cmd_p43_settlement_off"; return; }
            if (_register == null) { reply = "$vg_cmd_server_not_ready"; return; }
            EnsureStore_c1();
            string usage = VgLang.T("$vg_cmd_c1_thrall_usage", NameUsage);
            Logic.Settlements43.Thralls43c1.Command act = Logic.Settlements43.Thralls43c1.ParseCommand(a);
            // Builds a fresh argument list: "thrall" followed by everything after the first two
            // entries. For example, a three-entry array gives {"thrall", third entry}, which is
            // the shape Target reads.
            string[] rest = new[] { "thrall" }.Concat(a.Skip(Math.Min(2, a.Length))).ToArray();
            PlayerRecord who = null;
            // Free and Bond always need a target player. List needs one only when a third argument
            // names a player, so a plain list reaches List_c1 with who still null.
            if (act == Logic.Settlements43.Thralls43c1.Command.Free || act == Logic.Settlements43.Thralls43c1.Command.Bond
                || (act == Logic.Settlements43.Thralls43c1.Command.List && a.Length > 2))
            {
                string[] extra;
                string missing = Target(rest, ThrallSpec_c1, usage, out who, out extra);
                // Target returns a non-null message when it cannot resolve the player; that
                // message becomes the reply.
                if (missing != null) { reply = missing; return; }
            }
            switch (act)
            {
                case Logic.Settlements43.Thralls43c1.Command.List:
                    reply = List_c1(who);
                    break;
                case Logic.Settlements43.Thralls43c1.Command.Free:
                    {
                        // FreeAll_c1 returns how many thralls were released. The store is saved
                        // right after, so the change outlives a restart.
                        int n = FreeAll_c1(who.PlayerId, "admin", false);
                        SaveStore_c1();
                        reply = VgLang.T("$vg_cmd_c1_thrall_freed", who.Name, n);
                        break;
                    }
                case Logic.Settlements43.Thralls43c1.Command.Bond:
                    reply = AdminBond_c1(self, who);
                    break;
                default:
                    reply = usage;
                    break;
            }
        }

        /// <summary>
        /// Registers every later part's RPC handlers in one place. When the module is off at
        /// registration time, none of them exist, so clients get no answers for the whole feature.
        /// </summary>
        internal static void RegisterRpcs43b(ZRoutedRpc rpc)
        {
            if (!Settlements.SettlementsModule43.Active) return;
            RegisterRpcs43b2(rpc);
            RegisterRpcs43b3(rpc);
            RegisterRpcs43b4(rpc);
            RegisterRpcs43b5(rpc);
            RegisterRpcs43c1(rpc);
            RegisterRpcs43c2(rpc);
            RegisterRpcs44Search(rpc);
            RegisterRpcs53_4(rpc);
            RegisterRpcs54_4(rpc);
            RegisterRpcs54_2(rpc);
            RegisterRpcs55_3(rpc);
            RegisterRpcs57(rpc);
        }

        /// <summary>
        /// Offers the subcommand to each handler in turn. A handler sets r only when it owns the
        /// subcommand, so the first non-null reply wins and later handlers never see it.
        /// RunCommand53_4 returns its reply instead of filling a ref.
        /// </summary>
        static string RunCommand43b(OnlinePlayer self, string sub, string[] a)
        {
            string r = null;
            r = RunCommand53_4(self, sub, a); if (r != null) return r;
            RunCommand43b3(self, sub, a, ref r); if (r != null) return r;
            RunCommand43b4(self, sub, a, ref r); if (r != null) return r;
            RunCommand43b5(self, sub, a, ref r); if (r != null) return r;
            RunCommand43c1(self, sub, a, ref r);
            return r;
        }



        /// <summary>
        /// A zero id or an unknown record gives the neutral factor 1. Otherwise the factor comes
        /// from race, vampire flag, the races switch and the current configured standing factor.
        /// </summary>
        static float StandingFactor62(long playerId)
        {
            PlayerRecord rec = playerId != 0L ? _register?.Get(playerId) : null;
            if (rec == null) return 1f;
            return Settlements43.HumanStanding62.PlayerFactor(
                rec.Race, rec.IsVampire, Game.Rov.Races37Game.On,
                Game.Rov.VgConfig37R.StandingFactorNow);
        }

        /// <summary>
        /// Scales a standing change by the factor of the single player who earned it.
        /// </summary>
        static int HumanGain62(ZDO heart, int delta, long playerId, Settlements43.StandingSource62 source)
        {
            return ApplyFactor62(heart, delta, StandingFactor62(playerId), source);
        }

        /// <summary>
        /// Collects the factor of every online player with a ZDO and a non-zero id who stands
        /// within 40 units of the event point, then combines them through SharedFactor. When nobody
        /// is close, the reporter's factor alone is used, so the list handed on is never empty.
        /// </summary>
        static int HumanGainShared62(ZDO heart, int delta, Vector3 at, long reporterPlayerId,
            Settlements43.StandingSource62 source)
        {
            List<float> factors = new List<float>();
            foreach (OnlinePlayer p in _online)
            {
                if (p == null || p.Zdo == null || p.PlayerId == 0L) continue;
                // This is a full 3D distance, so height counts as well.
                if (Vector3.Distance(p.Zdo.GetPosition(), at) > 40f) continue;
                factors.Add(StandingFactor62(p.PlayerId));
            }
            if (factors.Count == 0) factors.Add(StandingFactor62(reporterPlayerId));
            return ApplyFactor62(heart, delta, Settlements43.HumanStanding62.SharedFactor(factors), source);
        }

        /// <summary>
        /// With no heart, the change passes through unscaled and no carry is kept. Otherwise Scale
        /// gets the carry stored on the heart and returns a new one. The heart is only taken over
        /// and written when the carry actually changed.
        /// </summary>
        static int ApplyFactor62(ZDO heart, int delta, float factor, Settlements43.StandingSource62 source)
        {
            if (heart == null) return delta;
            float carry = heart.GetFloat("vg_l62human_carry", 0f);
            float newCarry;
            int adjusted = Settlements43.HumanStanding62.Scale(source, delta, factor, carry, out newCarry);
            if (newCarry != carry)
            {
                Own43(heart);
                heart.Set("vg_l62human_carry", newCarry);
            }
            return adjusted;
        }

        /// <summary>
        /// Records when a build attempt on a heart started. It reads the heart id before checking
        /// the sender, so the package is always fully consumed.
        /// </summary>
        static void OnStoneStart43b2(long sender, ZPackage pkg)
        {
            ZDOID heart = pkg.ReadZDOID();
            OnlinePlayer p;
            ZDO zdo;
            PlayerRecord rec;
            if (!Ready(sender, out p, out rec)) return;
            if (!AllowReport(sender, "settlement-stone-start")) return;
            zdo = heart.IsNone() ? null : ZDOMan.instance?.GetZDO(heart);
            // A missing heart reads as state 0, no claim and no start time.
            int state = zdo?.GetInt("vg_s43_stone_state", 0) ?? 0;
            long claim = zdo?.GetLong("vg_s43_stone_claim", 0L) ?? 0L;
            long startedAt = zdo?.GetLong("vg_s43_stone_started", 0L) ?? 0L;

            // StartCounts decides whether this sender's start report is recorded. It gets whether
            // the ZDO is a heart, its state, its claim, the sender's uid and any earlier start.
            if (!Settlements43.Stones43b.StartCounts(zdo != null && zdo.GetPrefab() == HeartHash43b2, state, claim, p.Uid, startedAt))
                return;
            // The time is milliseconds since startup, raised to at least 1. A start of 0 means
            // "not started", which is what the reset paths write.
            Set43b2(zdo, "vg_s43_stone_started", Math.Max(1L, (long)(Time.realtimeSinceStartupAsDouble * 1000d)));
        }

        /// <summary>
        /// Every overload takes ownership for this session before writing, so the value is set by
        /// the owner. The ZDO must not be null.
        /// </summary>
        static void Set43b2(ZDO zdo, string key, int value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }

        static void Set43b2(ZDO zdo, string key, long value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }

        static void Set43b2(ZDO zdo, string key, string value)
        {
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(key, value);
        }

        /// <summary>
        /// Snapshots every placed location instance as a name, x/z position and exterior radius. A
        /// missing definition gives an empty name and radius 0.
        /// </summary>
        static List<PlacedLocation> Placed43b2()
        {
            List<PlacedLocation> list = new List<PlacedLocation>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances == null) return list;
            foreach (var kv in zs.m_locationInstances)
            {
                ZoneSystem.LocationInstance inst = kv.Value;
                ZoneSystem.ZoneLocation def = inst.m_location;
                string name = "";
                if (def != null)
                {
                    name = def.m_prefabName;
                    // When the definition has no prefab name, the prefab object's own name is
                    // used. Any exception there leaves the name empty.
                    if (string.IsNullOrEmpty(name))
                    {
                        try { name = def.m_prefab.name ?? ""; } catch { name = ""; }
                    }
                }
                list.Add(new PlacedLocation
                {
                    Name = name ?? "",
                    X = inst.m_position.x,
                    Z = inst.m_position.z,
                    Radius = def != null ? def.m_exteriorRadius : 0f,
                });
            }
            return list;
        }

        /// <summary>
        /// Uses the stone template's radius for the location, or 30 when no template matches.
        /// </summary>
        static float StoneRadius43b2(string location)
        {
            Settlements43.StoneTemplate43b tpl = Settlements.Part43b2.StonesClient43b2.TemplateOf(location, null);
            return tpl != null ? tpl.Radius : 30f;
        }

        /// <summary>
        /// A client reports that a heart is ready for a stone. The config flag counts as on when
        /// its entry is missing, and the interop must be installed. The check result and reply are
        /// thrown away.
        /// </summary>
        static void OnStoneReady43b2(long sender, ZPackage pkg)
        {
            ZDOID heart = pkg.ReadZDOID();
            OnlinePlayer p;
            PlayerRecord rec;
            if (!Ready(sender, out p, out rec)) return;
            if (!AllowReport(sender, "settlement-stone")) return;
            if (!(Settlements.Part43b2.Config43b2.Enabled?.Value ?? true)) return;
            if (!Villages.VvInterop.Installed) return;
            TryOrderStone43b2(p, heart, false, out _);
        }

        /// <summary>
        /// Decides whether a stone may be ordered at a heart and, on success, claims it for the
        /// peer of o. The result and a reply token are returned for both the admin and the client
        /// path.
        /// </summary>
        static Settlements43.StoneCheck43b TryOrderStone43b2(OnlinePlayer o, ZDOID id, bool admin, out string reply)
        {
            ZDO heart = ZDOMan.instance?.GetZDO(id);
            bool exists = heart != null && heart.GetPrefab() == HeartHash43b2;
            Vector3 pos = heart != null ? heart.GetPosition() : Vector3.zero;
            List<PlacedLocation> placed = Placed43b2();
            // The location name is only looked up for an existing heart; otherwise the kind is
            // derived from null.
            string location = exists ? Settlements43.Stones43b.LocationAt(pos.x, pos.z, placed) : null;
            Settlements43.PlaceKind43 kind = Settlements43.Places43b.KindOf(location);
            // NaN when either the player or the heart is missing, so CanOrder sees no usable
            // distance.
            float playerToHeart = o?.Zdo != null && heart != null ? Vector3.Distance(o.Zdo.GetPosition(), pos) : float.NaN;

            // The boss-lair minimum, overlap margin and build range fall back to 300, 0 and 200
            // when their config entries are absent.
            Settlements43.StoneCheck43b check = Settlements43.Stones43b.CanOrder(exists, kind,
                heart?.GetInt("vg_s43_stone_state", 0) ?? 0, heart?.GetLong("vg_s43_stone_claim", 0L) ?? 0L, heart?.GetInt("vg_s43_place_state", 0) ?? 0,
                playerToHeart, pos.x, pos.z, StoneRadius43b2(location), placed,
                Settlements.Part43b2.Config43b2.BossLairMin?.Value ?? 300f, Settlements.Part43b2.Config43b2.OverlapMargin?.Value ?? 0f,
                Settlements.Part43b2.Config43b2.BuildRange?.Value ?? 200f);
            // Gate may replace the check when the heart's position is in the area that
            // NoAshlands56Game.At marks.
            check = Logic.Village56.NoAshlands56_1.Gate(check,
                (heart != null) && NoAshlands56Game.At(pos));
            // A permanent refusal is only stored when the heart exists: state 2 plus the reason,
            // which StoneState43b later shows.
            if (Settlements43.Stones43b.SkipsForGood(check) && exists)
            {
                Set43b2(heart, "vg_s43_stone_state", 2);
                Set43b2(heart, "vg_s43_stone_reason", check.ToString());
                Plugin.Log.LogInfo(string.Format(
                    "Settlement stone: the place {0} at ({1:0},{2:0}) gets no stone, skipped for good: {3}.",
                    location, pos.x, pos.z, check));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_stone_skipped\tplace={1}\tat={2:0},{3:0}\treason={4}",
                    DateTime.UtcNow, location, pos.x, pos.z, check));
                reply = VgLang.T("$vg_cmd_p43b_stone_skipped", check.ToString());
                return check;
            }
            // Any other refusal leaves the heart unchanged, so a later report can try again.
            if (check != Settlements43.StoneCheck43b.Ok)
            {
                reply = VgLang.T("$vg_cmd_p43b_stone_refused", check.ToString());
                return check;
            }

            // A name from StoneName60Towns takes priority. Otherwise PickName chooses one that is
            // not yet among the used names.
            string townName = StoneName60Towns(location)
                              ?? Settlements43.Stones43b.PickName(kind, pos.x, pos.z, UsedNames43b2());
            // The claim holds the chosen peer's uid. OnStoneResult43b2 accepts a result only from
            // that same peer while the state is still 0.
            Set43b2(heart, "vg_s43_stone_claim", o.Uid);
            Set43b2(heart, "vg_s43_stone_claim_at", (long)(Time.realtimeSinceStartupAsDouble * 1000d));
            Set43b2(heart, "vg_s43_stone_name", townName);
            // Sends the build order only to the claiming peer, carrying the heart id, location and
            // chosen name.
            VgNet.ToPeer(o.Uid, "VG_StoneOrder43b", VgNet.Pkg(id, location, townName));
            Plugin.Log.LogInfo(string.Format(
                "Settlement stone: {0} at ({1:0},{2:0}): {3}'s game builds the Vikings Village stone '{4}'{5}.",
                location, pos.x, pos.z, o.Name, townName, admin ? " (admin)" : ""));
            reply = VgLang.T("$vg_cmd_p43b_stone_ordered", LangParts.Own(townName), o.Name);
            return check;
        }

        /// <summary>
        /// Gathers every taken town name: names from village geometry, names on site ZDOs, and
        /// stone names already on hearts. The comparison is ordinal, so names that differ only in
        /// case count as different. An exception while reading village geometry just skips that
        /// source.
        /// </summary>
        static HashSet<string> UsedNames43b2()
        {
            HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (VillageGeometry v in Villages.VillageSense.Villages())
                    if (!string.IsNullOrEmpty(v.Name)) used.Add(v.Name);
            }
            catch { }
            foreach (ZDO z in AllWithPrefab43b2("VG_VillageSite"))
            {
                string n = z.GetString("vg_site_name", "");
                if (!string.IsNullOrEmpty(n)) used.Add(n);
            }
            foreach (ZDO z in AllWithPrefab43b2("VS_VillageHeart"))
            {
                string n = z.GetString("vg_s43_stone_name", "");
                if (!string.IsNullOrEmpty(n)) used.Add(n);
            }
            return used;
        }

        /// <summary>
        /// Calls the iterative lookup until it reports completion, carrying its position in index.
        /// An exception ends the loop and keeps what was gathered so far.
        /// </summary>
        static List<ZDO> AllWithPrefab43b2(string prefab)
        {
            List<ZDO> list = new List<ZDO>();
            int index = 0;
            try
            {
                do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index));
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Handles the builder's report. The fields are read in a fixed order that must match how
        /// the client writes them.
        /// </summary>
        static void OnStoneResult43b2(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            bool ok = pkg.ReadBool();
            string reason = pkg.ReadString();
            ZDOID pieceId = pkg.ReadZDOID();
            int parts = pkg.ReadInt();
            int hits = pkg.ReadInt();
            int span = pkg.ReadInt();
            int huts = pkg.ReadInt();
            bool walled = pkg.ReadBool();
            int kind = pkg.ReadInt();
            OnlinePlayer o; PlayerRecord rec;
            if (!Ready(sender, out o, out rec)) return;
            if (!AllowReport(sender, "settlement-stone-result")) return;
            ZDO heart = ZDOMan.instance?.GetZDO(id);
            if (heart == null || heart.GetPrefab() != HeartHash43b2) return;
            // Only the claiming peer is heard, and only while the state is still 0. A late or
            // repeated report after the stone was built or skipped is ignored.
            if (heart.GetLong("vg_s43_stone_claim", 0L) != o.Uid) return;
            if (heart.GetInt("vg_s43_stone_state", 0) != 0) return;
            Vector3 pos = heart.GetPosition();

            if (ok)
            {
                string townName = heart.GetString("vg_s43_stone_name", "");
                bool admin = IsAdminSender(sender);
                // The summary of the accepted build is stored with a flag telling whether the
                // reporting sender was an admin.
                string accepted = Settlements43.Stones43b.Accepted(parts, hits, span, huts, walled, kind)
                                  + (admin ? " builder_admin=1" : " builder_admin=0");
                Set43b2(heart, "vg_s43_stone_state", 1);
                Set43b2(heart, "vg_s43_stone_accepted", accepted);
                ZDO piece = pieceId.IsNone() ? null : ZDOMan.instance.GetZDO(pieceId);
                if (piece != null)
                {
                    // The stone piece's id is packed into one long on the heart. If the interop
                    // can read the stone's index, radius and name, the village is also remembered.
                    Set43b2(heart, "vg_s43_stone", Settlements43.Stones43b.PackId(pieceId.UserID, pieceId.ID));
                    long index; float radius; string name;
                    if (Villages.VvInterop.ReadStone(piece, out index, out radius, out name))
                        Villages.VillageSense.Remember(pieceId, index, piece.GetPosition(), radius, name);
                }
                Plugin.Log.LogInfo(string.Format(
                    "Settlement stone '{0}' built at ({1:0},{2:0}) by {3}'s game: Vikings Village accepted {4}{5}.",
                    townName, pos.x, pos.z, o.Name, accepted, piece == null ? " (no stone reported)" : ""));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_stone_built\tname={1}\tat={2:0},{3:0}\tby={4}({5})\t{6}",
                    DateTime.UtcNow, townName, pos.x, pos.z, o.Name, o.PlayerId, accepted));
                return;
            }
            // Some builder reasons make the skip permanent, with state 2 and the reason stored
            // like a server-side skip.
            if (Settlements43.Stones43b.BuilderSkipsForGood(reason))
            {
                Set43b2(heart, "vg_s43_stone_state", 2);
                Set43b2(heart, "vg_s43_stone_reason", reason);
                Plugin.Log.LogInfo(string.Format(
                    "Settlement stone at ({0:0},{1:0}) is skipped for good: {2}.", pos.x, pos.z, reason));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_stone_skipped\tat={1:0},{2:0}\treason={3}",
                    DateTime.UtcNow, pos.x, pos.z, reason));
                return;
            }
            // Any other failure clears the claim and start time, so the heart can be ordered again
            // later.
            Set43b2(heart, "vg_s43_stone_claim", 0L);
            Set43b2(heart, "vg_s43_stone_started", 0L);
            Plugin.Log.LogInfo(string.Format(
                "Settlement stone at ({0:0},{1:0}) was not built by {2}'s game: {3}. It is tried again later.",
                pos.x, pos.z, o.Name, reason));
        }

        /// <summary>
        /// The admin path for building a stone. A pending claim at state 0 is cleared first, so a
        /// stuck claim does not block the new order; built or skipped hearts keep their state.
        /// </summary>
        static string BuildStone43b(OnlinePlayer self, ZDOID heart)
        {
            if (self == null) return "$vg_cmd_p43b_stone_none";
            ZDO z = ZDOMan.instance?.GetZDO(heart);
            if (z == null || z.GetPrefab() != HeartHash43b2) return "$vg_cmd_p43b_stone_none";
            if (z.GetInt("vg_s43_stone_state", 0) == 0 && z.GetLong("vg_s43_stone_claim", 0L) != 0L)
            {
                Set43b2(z, "vg_s43_stone_claim", 0L); Set43b2(z, "vg_s43_stone_started", 0L);
            }
            TryOrderStone43b2(self, heart, true, out string reply);
            return reply;
        }

        /// <summary>
        /// Turns the heart's state, claim and start into a list entry. Built entries show the stone
        /// name, skipped entries show the stored reason, and the rest return the bare token.
        /// </summary>
        static string StoneState43b(ZDO heart)
        {
            if (heart == null || heart.GetPrefab() != HeartHash43b2) return "$vg_cmd_p43b_stone_state_none";
            var state = Settlements43.Stones43b.ListState(
                heart.GetInt("vg_s43_stone_state", 0), heart.GetLong("vg_s43_stone_claim", 0L), heart.GetLong("vg_s43_stone_started", 0L));
            string token = Settlements43.Stones43b.ListStateToken(state);
            switch (state)
            {
                case Settlements43.StoneListState44.Built:
                    return VgLang.T(token, LangParts.Own(heart.GetString("vg_s43_stone_name", "")));
                case Settlements43.StoneListState44.Skipped:
                    return VgLang.T(token, heart.GetString("vg_s43_stone_reason", ""));
                default:
                    return token;
            }
        }

        /// <summary>
        /// Refreshes the cached place lists at most once every 30 seconds. AllWithPrefabs43 returns
        /// the lists in the order the prefab names are given, and the assignments below depend on
        /// that order.
        /// </summary>
        static void Places43b3()
        {
            if (ZDOMan.instance == null || Time.realtimeSinceStartupAsDouble - _placesAt43b3 < 30d) return;
            _placesAt43b3 = Time.realtimeSinceStartupAsDouble;
            var all = AllWithPrefabs43(new[] { "VS_BountyBoard", "VS_VillageHeart", "VG_VillageSite", "VG_CaravanDropChest", "VS_SettlementBanner" });
            _boards43b3 = all[0];
            _hearts43b3 = all[1];
            _sites43b3 = all[2];
            _chests43b3 = all[3];
            _banners43b3 = all[4];
            // The settler hashes are filled only once, when the set is still empty.
            if (SettlerHashes43b3.Count == 0)
                foreach (string prefab in Logic.Settlements43.Places43b.SettlerPrefabs)
                    SettlerHashes43b3.Add(prefab.GetStableHashCode());
        }

        /// <summary>
        /// Returns the closest valid ZDO with the given prefab hash, measured flat over x and z.
        /// The search starts at max, so nothing farther away is returned. At equal distance a later
        /// entry replaces an earlier one.
        /// </summary>
        static ZDO Nearest43b3(List<ZDO> list, int hash, Vector3 pos, float max)
        {
            ZDO best = null;
            float bestDist = max;
            foreach (ZDO z in list)
            {
                if (z == null || !z.IsValid() || z.GetPrefab() != hash) continue;
                float d = Settlements43.SettlementServer43.Flat(z.GetPosition().x, z.GetPosition().z, pos.x, pos.z);
                if (d > bestDist) continue;
                best = z; bestDist = d;
            }
            return best;
        }

        static ZDO HeartNear43b3(Vector3 pos, float max)
        {
            Places43b3();
            return Nearest43b3(_hearts43b3, HeartHash43, pos, max);
        }

        /// <summary>
        /// The configured town radius, or TorporAttackerMaxDistance when the entry is missing.
        /// </summary>
        static float TownRadius43b3 => Settlements.Part43b3.Config43b3.TownRadius?.Value ?? TorporAttackerMaxDistance;

        /// <summary>
        /// A heart within 48 units makes this a VsPlace. Otherwise the nearest site within the town
        /// radius is taken, and PlaceOf decides the kind from whether one was found.
        /// </summary>
        static Logic.Settlements43.MissionPlace43 PlaceOf43b3(Vector3 pos, out ZDO place)
        {
            Places43b3();
            place = Nearest43b3(_hearts43b3, HeartHash43, pos, 48f);
            if (place != null) return Logic.Settlements43.MissionPlace43.VsPlace;
            place = Nearest43b3(_sites43b3, SiteHash43b3, pos, TownRadius43b3);
            return Settlements43.Missions43b.PlaceOf(false, place != null);
        }

        /// <summary>
        /// With no place, the state counts as Peopled. Otherwise it is read from the anchor that
        /// StateAnchor55_4 gives for the place.
        /// </summary>
        static Logic.Settlements43.PlaceState43 StateOf43b3(ZDO place)
        {
            if (place == null) return Logic.Settlements43.PlaceState43.Peopled;
            ZDO anchor = StateAnchor55_4(place);
            return (Logic.Settlements43.PlaceState43)anchor.GetInt("vg_s43_place_state", 0);
        }

        /// <summary>
        /// Day 0 when the environment manager is not available.
        /// </summary>
        static int Today43b3()
        {
            return EnvMan.instance == null ? 0 : EnvMan.instance.GetCurrentDay();
        }

        static bool IsSettlerZdo43b3(ZDO z)
        {
            Places43b3();
            return z != null && SettlerHashes43b3.Contains(z.GetPrefab());
        }

        /// <summary>
        /// A board with no stored missions reads as an empty string, which Unpack receives as is.
        /// </summary>
        static Logic.Settlements43.MissionBoardState43 Load43b3(ZDO board)
        {
            return Logic.Settlements43.MissionBoardState43.Unpack(board.GetString("vg_s43_mission", ""));
        }

        static void Save43b3(ZDO board, Logic.Settlements43.MissionBoardState43 st)
        {
            Own43(board);
            board.Set("vg_s43_mission", st.Pack());
        }

        // an open camp close by, or none
        static bool OpenCamp43b3(Vector3 at, out Vector3 camp, out float distance)
        {
            // Distance stays NaN when there is no camp, or when the nearest camp has already been
            // cleared.
            distance = float.NaN;
            if (!Settlements.Raids.CampLocator.Nearest(at, out camp)) return false;
            if (Settlements.Raids.Abduction.CampClearedNear(camp)) return false;
            distance = Settlements43.SettlementServer43.Flat(at.x, at.z, camp.x, camp.z);
            return true;
        }

        /// <summary>
        /// Rolls the board's state to today, then fills whichever jobs are missing. Player 0 fills
        /// only the shared job. The camp lookup runs only when a job has to be made.
        /// </summary>
        static bool Post43b3(ZDO board, Logic.Settlements43.MissionBoardState43 st, int today, long player)
        {
            bool changed = st.Roll(today);
            Logic.Settlements43.MissionSettings43 tiers = Settlements.Part43b3.Config43b3.Missions();
            long id = IdKey43(board.m_uid);
            bool camp = false;
            Vector3 campPos = Vector3.zero;
            float campDist = float.NaN;
            if (st.Shared == null || (player != 0L && !st.Personal.ContainsKey(player)))
                camp = OpenCamp43b3(board.GetPosition(), out campPos, out campDist);
            if (st.Shared == null)
            {
                // The shared job is seeded from the board's id key, the day, the generation and
                // player 0. A null result leaves the slot empty and does not count as a change.
                st.Shared = Settlements43.Missions43b.Make(
                    Settlements43.Missions43b.Seed(id, today, st.Gen, 0L), tiers, camp, campDist, campPos.x, campPos.z, false);
                changed |= st.Shared != null;
            }
            if (player != 0L && !st.Personal.ContainsKey(player))
            {
                // The personal job is seeded the same way but with the reader's id, so each player
                // gets their own. A null result stores nothing.
                Logic.Settlements43.MissionJob43 ask = Settlements43.Missions43b.Make(
                    Settlements43.Missions43b.Seed(id, today, st.Gen, player), tiers, camp, campDist, campPos.x, campPos.z, true);
                if (ask != null) { st.Personal[player] = ask; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// Answers a player reading a mission board. The board is sent back with the verdict, the
        /// place kind, the shared job, its done flag, the winner, the player's own job and whether
        /// it is finished.
        /// </summary>
        static void OnMissionRead43b3(long sender, ZPackage pkg)
        {
            ZDOID boardId = pkg.ReadZDOID();
            OnlinePlayer o;
            PlayerRecord rec;
            if (!Settlements.SettlementsModule43.Active || !Ready(sender, out o, out rec)) return;
            if (!AllowReport(sender, "mission-read")) return;
            ZDO board = boardId.IsNone() ? null : ZDOMan.instance?.GetZDO(boardId);
            bool exists = board != null && board.GetPrefab() == BoardHash43b3;
            ZDO place = null;
            Logic.Settlements43.MissionPlace43 placeKind = exists ? PlaceOf43b3(board.GetPosition(), out place) : Logic.Settlements43.MissionPlace43.None;
            float dist = exists && o.Zdo != null ? Vector3.Distance(o.Zdo.GetPosition(), board.GetPosition()) : float.NaN;
            Logic.Settlements43.MissionVerdict43 verdict = Settlements43.Missions43b.CheckRead(exists, placeKind, dist, StateOf43b3(place));
            // The season board is sent for any existing board, even when the verdict is a refusal.
            if (exists) SendSeasonBoard67(o.Uid, boardId, board);
            bool rules = Settlements.ModConfig.ReputationEnabled.Value;
            if (verdict != Logic.Settlements43.MissionVerdict43.Ok)
            {
                // On a refusal, every job field is sent empty and every flag false, except the
                // rules flag.
                VgNet.ToPeer(o.Uid, "VG_MissionBoard", VgNet.Pkg(boardId, (int)verdict, (int)placeKind, "", false, "", "", false, rules));
                return;
            }
            int today = Today43b3();
            Logic.Settlements43.MissionBoardState43 st = Load43b3(board);
            // Shunned depends on the vampire flag of the record and on whether the player has been
            // revealed at this VsPlace.
            bool shunned = Logic.Settlements43.Answers44.Shunned(rec != null && rec.IsVampire,
                placeKind == Logic.Settlements43.MissionPlace43.VsPlace && RevealedHere44(o.PlayerId, place));
            if (shunned)
            {
                // A shunned reader still lets the shared job roll and post (player 0), but gets no
                // personal job and sees only empty fields.
                if (Post43b3(board, st, today, 0L)) Save43b3(board, st);
                VgNet.ToPeer(o.Uid, "VG_MissionBoard", VgNet.Pkg(boardId, (int)verdict, (int)placeKind, "", false, "", "", false, rules));
                return;
            }
            if (Post43b3(board, st, today, o.PlayerId)) Save43b3(board, st);

            if (rec != null && !rec.IsVampire)
            {
                // A reader without the vampire flag has the board's place kind, place position and
                // today's day recorded under their player id.
                HunterBoard43b3[o.PlayerId] = new KeyValuePair<Logic.Settlements43.MissionPlace43, Vector3>(placeKind, place.GetPosition());
                HunterBoardDay43b3[o.PlayerId] = today;
            }
            Logic.Settlements43.MissionJob43 mine = st.JobOf(Logic.Settlements43.MissionSlot43.Personal, o.PlayerId);
            // At a VsPlace, upgrade, escort and needs offers are sent as well; work offers need
            // only that a place was found.
            if (placeKind == Logic.Settlements43.MissionPlace43.VsPlace) SendUpgradeJob53_2(o.Uid, boardId, place);
            if (placeKind == Logic.Settlements43.MissionPlace43.VsPlace) SendEscortJob54_2(o, boardId, place);
            if (place != null) SendWorkJob55_3(o, boardId, place);
            if (placeKind == Logic.Settlements43.MissionPlace43.VsPlace) SendNeeds54_1(o.Uid, boardId, place);
            VgNet.ToPeer(o.Uid, "VG_MissionBoard", VgNet.Pkg(boardId, (int)verdict, (int)placeKind,
                st.Shared?.Pack() ?? "", st.SharedDone,
                st.WinnerName ?? "", mine?.Pack() ?? "", st.PersonalFinished(o.PlayerId), rules));
        }
    }
}
