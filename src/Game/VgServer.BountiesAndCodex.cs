/*
 * Keeps bounties on vampires and the codex on the server. Bounties live in Bounties40, keyed by
 * the vampire's player id. They are faded to the current game day before each use and on a
 * ten-second clock, paid out on a stake or a final death, and changed by the admin bounty command.
 * A payout messages the player, is logged, adds village standing and raises a feat. The codex
 * engine is built lazily for each world from a text store beside the world file, answers book,
 * lectern and page requests, ticks every two seconds, and once a minute places lecterns beside
 * blood altars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Vgl = ZaltaVel.Logic.VgLang;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Codex67;
using ZaltaVel.Logic.Feats67;
using ZaltaVel.Game.Codex67;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Spawn60;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b3;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Time.time at which TickBounty40 next looks at the game day; Reset40 sets it to zero, so
        /// the first tick after a reset checks at once.
        /// </summary>
        private static float _nextBounty40;

        /// <summary>
        /// Answers a client's request for the bounty board, but only if the sender passes Ready and
        /// AllowReport for "bounty-list". Fading first drops points to today and removes ended
        /// lives. Only bounties whose life still matches become notices, each area described by
        /// DescribeArea40, and the result goes back to the sender as JSON.
        /// </summary>
        private static void OnBountyList40(long sender, ZPackage pkg)
        {
            OnlinePlayer peer;
            PlayerRecord reporter;
            if (!Ready(sender, out peer, out reporter) || !AllowReport(sender, "bounty-list")) return;

            FadeBounties40();
            // Without the config entry the notice radius is 300.
            float radius = VgConfig40.AreaRadius?.Value ?? 300f;
            List<BountyNotice> notices = Bounty40.Notices(
                Bounties40.Values.Where(LifeMatches40).ToList(),
                VgConfig40.Bounty(), radius, DescribeArea40);
            VgNet.ToPeer(peer.Uid, "VG_BountyList", VgNet.Pkg(Bounty40.NoticesToJson(notices)));
        }

        /// <summary>
        /// A bounty counts only while its vampire's register record exists, is still a vampire and
        /// carries the bounty's LifeId. Once the record's LifeId changes, the bounty belongs to a
        /// life that is over and every caller treats it as dead.
        /// </summary>
        private static bool LifeMatches40(Bounty b)
        {
            PlayerRecord r = _register.Get(b.VampirePlayerId);
            return r != null && r.IsVampire && r.LifeId == b.LifeId;
        }

        /// <summary>Where a kill happened as the player speaks of it: the nearest village within _villageNear_ when there is one,
        /// else the biome word.</summary>
        private static string DescribeArea40(float x, float z)
        {
            // Stays null when no named village lies within range or the lookup throws; Describe
            // then works from the biome alone.
            string village = null;
            try
            {
                float near = VgConfig40.VillageNear?.Value ?? 1000f;
                float best = float.MaxValue;
                foreach (VillageGeometry v in ZaltaVel.Game.Villages.VillageSense.Villages())
                {
                    // Flat distance on X and Z, height ignored; a village at (300, 400) and a kill
                    // at (0, 0) are 500 apart, inside the default 1000.
                    float d = UnityEngine.Mathf.Sqrt((v.X - x) * (v.X - x) + (v.Z - z) * (v.Z - z));
                    // Using d >= best keeps the first of two equally near villages; unnamed
                    // villages are never chosen.
                    if (d > near || d >= best || string.IsNullOrEmpty(v.Name)) continue;
                    best = d;
                    village = v.Name;
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Bounty: village lookup failed: " + e.Message); }
            string biome = null;
            // The biome is sampled at the kill point. It stays null when there is no world
            // generator or the call throws, and BiomeToken is then given null.
            try { biome = (object)WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(x, z, 0.02f, false).ToString() : null; }
            catch { }
            return Bounty40.Describe(village, Bounty40.BiomeToken(biome));
        }

        /// <summary>Cooling: every bounty is faded to today's game day, and one that is worth nothing or belongs to a life
        /// that has ended goes. Run before every use.</summary>
        private static void FadeBounties40()
        {
            // Without the register, LifeMatches40 cannot check lives, so nothing is faded or
            // removed.
            if (_register == null) return;
            int day = GameDay40();
            float per = VgConfig40.FadePerDay?.Value ?? 1f;
            bool changed = false;
            // Iterates over a copy, so removing entries inside the loop is allowed.
            foreach (KeyValuePair<long, Bounty> kv in Bounties40.ToList())
            {
                float before = kv.Value.Points;
                // Fade is given today's game day and the per-day rate (default 1); any change in
                // Points marks the set for saving.
                ZaltaVel.Logic.Bounty40.Fade(kv.Value, day, per);
                if (kv.Value.Points != before) changed = true;
                // An inactive bounty, or one whose life no longer matches, is removed in the same
                // pass.
                if (!ZaltaVel.Logic.Bounty40.Active(kv.Value) || !LifeMatches40(kv.Value))
                { Bounties40.Remove(kv.Key); changed = true; }
            }
            // Saves only when something changed, so a pass that alters nothing writes nothing.
            if (changed) Save();
        }

        /// <summary>Doing: cooling, on a clock. Checked every ten seconds, and run once for each new game day.</summary>
        internal static void TickBounty40()
        {
            // The gate lets at most one check through every ten seconds of Time.time.
            if (_register == null || UnityEngine.Time.time < _nextBounty40) return;
            _nextBounty40 = UnityEngine.Time.time + 10f;
            int day = GameDay40();
            // Fades only when the game day has moved. _bountyDay40 starts at int.MinValue after
            // Reset40, so the first check always fades.
            if (day == _bountyDay40) return;
            _bountyDay40 = day;
            FadeBounties40();
        }

        /// <summary>Doing: a bounty pays when the vampire is staked while it stands (the staker is a person; a staker who
        /// is a vampire too pays nothing) and in full when the life ends (the credited killer is a person).</summary>
        private static void BountyOnStake40(long victimId, long stakerId)
        {
            // A staker id of 0 means nobody to pay.
            if (_register == null || stakerId == 0L) return;
            Bounty b;
            if (!Bounties40.TryGetValue(victimId, out b) || !LifeMatches40(b)) return;
            // Fades to today before pricing, so the pay reflects current points.
            ZaltaVel.Logic.Bounty40.Fade(b, GameDay40(), VgConfig40.FadePerDay?.Value ?? 1f);
            PlayerRecord staker = _register.Get(stakerId);
            // StakePay is told whether the staker is a person: true only when a record exists and
            // is not a vampire.
            int pay = ZaltaVel.Logic.Bounty40.StakePay(b, staker != null && !staker.IsVampire, VgConfig40.Bounty());
            if (pay <= 0) return;
            // The stake pay is stored on the bounty and saved before the coins are delivered.
            b.StakePaid = pay;
            Save();
            PayBounty40(stakerId, pay, "stake");
        }

        /// <summary>
        /// Pays the credited killer when the bounty still matches the life and a credit exists. The
        /// bounty is then removed and saved in every case, so even an unpaid bounty ends with the
        /// life.
        /// </summary>
        private static void BountyOnFinalDeath40(long victimId, long creditId)
        {
            if (_register == null) return;
            Bounty b;
            if (!Bounties40.TryGetValue(victimId, out b)) return;
            if (LifeMatches40(b) && creditId != 0L)
            {
                // Fades to today before FinalPay prices the bounty.
                ZaltaVel.Logic.Bounty40.Fade(b, GameDay40(), VgConfig40.FadePerDay?.Value ?? 1f);
                PlayerRecord killer = _register.Get(creditId);
                int pay = ZaltaVel.Logic.Bounty40.FinalPay(b, killer != null && !killer.IsVampire, VgConfig40.Bounty());
                if (pay > 0) PayBounty40(creditId, pay, "final");
            }
            Bounties40.Remove(victimId);
            Save();
        }

        /// <summary>Doing (43b part 3): a person paid out of a hunt gains standing with a village -- the Heart near where
        /// they stand, or the one near the board they read.</summary>
        private static void OnBountyPaid43b3(long playerId, int coins, string what)
        {
            // Any exception only logs a warning; the payout that called this has already been
            // messaged and logged.
            try
            {
                // Needs the settlements module active, reputation enabled and a positive coin
                // amount.
                if (!SettlementsModule43.Active || !ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value || coins <= 0) return;
                // Default gain is 10; zero or less turns the gain off.
                int amount = Config43b3.HunterStanding?.Value ?? 10;
                if (amount <= 0) return;
                int today = Today43b3();
                KeyValuePair<MissionPlace43, Vector3> board;
                bool had = HunterBoard43b3.TryGetValue(playerId, out board);
                // postedDay is 0 when the player has no remembered board or no day stored for it.
                int day; int postedDay = had && HunterBoardDay43b3.TryGetValue(playerId, out day) ? day : 0;
                OnlinePlayer peerPlayer = FindOnlineByPlayerId(playerId);
                // The nearby Heart is searched around the player's current position within
                // HunterRadius (default 300), and only when the player is online with a ZDO.
                ZDO nearby = peerPlayer?.Zdo != null ? HeartNear43b3(peerPlayer.Zdo.GetPosition(), Config43b3.HunterRadius?.Value ?? 300f) : null;
                // HunterPlace chooses the source from the remembered board, its posting day,
                // today, the board's day limit (default 3) and whether a Heart is nearby; the
                // switch maps that choice to a ZDO.
                BountyStandingPlace43 place = Missions43b.HunterPlace(had, had ? board.Key : MissionPlace43.None, postedDay, today,
                    Config43b3.HunterBoardDays?.Value ?? 3, nearby != null);
                ZDO heart;
                switch (place)
                {
                    case BountyStandingPlace43.NearestHeart: heart = nearby; break;
                    // For a board read, the Heart must lie within 48 m of the board's stored
                    // position.
                    case BountyStandingPlace43.BoardRead: heart = HeartNear43b3(board.Value, 48f); break;
                    default: heart = null; break;
                }
                if (heart == null) return;
                // HumanGain62 may change the amount; the changed amount is what is added and
                // logged.
                amount = HumanGain62(heart, amount, playerId, StandingSource62.HunterBounty);
                int now = AddStanding43(heart, amount);
                Plugin.Log.LogInfo($"Bounty: hunter {playerId} gains {amount} standing with the village at ({heart.GetPosition().x:0},{heart.GetPosition().z:0}) ({place}); now {now}.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Bounty standing (43b part 3) skipped: " + e.Message); }
        }

        /// <summary>
        /// Delivers a payout. An online player gets the coins and a localized stake or final
        /// message; an offline player gets no packet, but the payment is still logged, written to
        /// the log file, and passed on to standing and feats.
        /// </summary>
        private static void PayBounty40(long playerId, int coins, string what)
        {
            OnlinePlayer peer = FindOnlineByPlayerId(playerId);
            // Falls back to the id in invariant culture when there is no register record.
            string name = _register.Get(playerId)?.Name ?? playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (peer != null)
                VgNet.ToPeer(peer.Uid, "VG_BountyPay", VgNet.Pkg(coins,
                    Vgl.T(what == "stake" ? "$vg_msg_p40_bounty_paid_stake" : "$vg_msg_p40_bounty_paid_final", coins)));
            Plugin.Log.LogInfo($"Bounty: {coins} coins paid to {name} ({what}{(peer == null ? ", NOT delivered: offline" : "")}).");
            WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tbounty_paid\tto={1}({2})\tcoins={3}\tfor={4}",
                DateTime.UtcNow, name, playerId, coins, what));
            // Standing is granted before the feat is raised.
            OnBountyPaid43b3(playerId, coins, what);
            // the hand that brought a vampire in, or the final credit for one
            RaiseFeat67(playerId, what == "stake" ? FeatKind67.BountyStake : FeatKind67.BountyFinalDeath, 1, "", 0L);
        }

        /// <summary>
        /// Handles the bounty subcommands list, clear and set. Returns null for any other
        /// subcommand, otherwise a language token or localized text for the reply.
        /// </summary>
        private static string RunCommand40(string sub, string[] a)
        {
            if (sub != "bounty") return null;
            if (_register == null) return "$vg_cmd_server_not_ready";
            string usage = Vgl.T("$vg_cmd_p40_bounty_usage", NameUsage);
            string op = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // Rebuilds the arguments as "bounty" plus everything after the subcommand, so Target
            // sees the command name and then its own arguments: [bounty, set, X, 12] becomes
            // [bounty, X, 12]. Math.Min keeps Skip in range when fewer than two items arrive.
            string[] args = new[] { "bounty" }.Concat(a.Skip(Math.Min(2, a.Length))).ToArray();
            var s = VgConfig40.Bounty();
            switch (op)
            {
                case "list":
                {
                    FadeBounties40();
                    // Lists active bounties, highest points first. No life check is needed here
                    // because FadeBounties40 just removed mismatched ones.
                    List<Bounty> open = Bounties40.Values.Where(ZaltaVel.Logic.Bounty40.Active)
                        .OrderByDescending(b => b.Points).ToList();
                    if (open.Count == 0) return "$vg_cmd_p40_bounty_none";
                    List<string> lines = new List<string> { "$vg_cmd_p40_bounty_head" };
                    foreach (Bounty b in open)
                    {
                        PlayerRecord r = _register.Get(b.VampirePlayerId);
                        // Each line gives the name (or id when no record), points to one decimal,
                        // the coin price from CoinsPerPoint, the kill count and the stake already
                        // paid.
                        lines.Add(Vgl.T("$vg_cmd_p40_bounty_line", r?.Name ?? b.VampirePlayerId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            b.Points.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                            ZaltaVel.Logic.Bounty40.Price(b.Points, s.CoinsPerPoint),
                            b.Kills?.Count ?? 0, b.StakePaid));
                    }
                    return LangParts.Concat(lines.ToArray());
                }
                case "clear":
                {
                    // Target resolves the named player; any error text is returned as it is.
                    string err = Target(args, BountyClearSpec, usage, out PlayerRecord wiped, out _);
                    if (err != null) return err;
                    // Remove reports whether a bounty existed and picks the reply; the save and
                    // the log line happen either way.
                    bool had = Bounties40.Remove(wiped.PlayerId);
                    Save();
                    WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tbounty_clear\tvampire={1}({2})",
                        DateTime.UtcNow, wiped.Name, wiped.PlayerId));
                    return Vgl.T(had ? "$vg_cmd_p40_bounty_cleared" : "$vg_cmd_p40_bounty_had_none", wiped.Name);
                }
                case "set":
                {
                    string err = Target(args, BountySetSpec, usage, out PlayerRecord target, out string[] rest);
                    if (err != null) return err;
                    float pts;
                    // Points must parse in invariant culture, not be NaN and not be negative; zero
                    // is accepted and later clears the bounty.
                    if (rest.Length < 1 || !float.TryParse(rest[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out pts) || float.IsNaN(pts) || pts < 0f) return usage;
                    if (!target.IsVampire) return Vgl.T("$vg_cmd_p40_bounty_not_vampire", target.Name);
                    Bounty b;
                    // With no entry yet, a fresh bounty is created for the player.
                    if (!Bounties40.TryGetValue(target.PlayerId, out b)) Bounties40[target.PlayerId] = b = new Bounty { VampirePlayerId = target.PlayerId };
                    // A bounty left over from an earlier life is rebound to the current one, with
                    // its kills and stake pay wiped.
                    if (b.LifeId != target.LifeId) { b.LifeId = target.LifeId; b.Kills.Clear(); b.StakePaid = 0; }
                    // Counts as posting only when the bounty was inactive before and the new
                    // points are positive. That resets PostedUtc and the stake pay and tells the
                    // vampire.
                    bool posting = !ZaltaVel.Logic.Bounty40.Active(b) && pts > 0f;
                    // Clamped to MaxPoints, with a floor of 1 on the cap: if MaxPoints is 0,
                    // setting 5 stores 1.
                    b.Points = Math.Min(pts, Math.Max(1f, s.MaxPoints));
                    // Fading counts from today.
                    b.FadeDay = GameDay40();
                    if (posting) { b.PostedUtc = NowUtc; b.StakePaid = 0; }
                    OnlinePlayer online = FindOnlineByPlayerId(target.PlayerId);
                    // With no recorded kills and the vampire online, its current position is
                    // stored as a kill, so the board has an area to describe.
                    if ((b.Kills == null || b.Kills.Count == 0) && online?.Zdo != null)
                        (b.Kills ?? (b.Kills = new List<BountyKill>())).Add(new BountyKill { X = online.Zdo.GetPosition().x, Z = online.Zdo.GetPosition().z });
                    // A bounty that ends up inactive, such as one set to 0, is removed.
                    if (!ZaltaVel.Logic.Bounty40.Active(b)) Bounties40.Remove(target.PlayerId);
                    Save();
                    if (posting && online != null)
                        VgNet.ToPeer(online.Uid, "VG_Message", VgNet.Pkg("$vg_msg_p40_bounty_posted"));
                    WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tbounty_set\tvampire={1}({2})\tpoints={3:0.#}",
                        DateTime.UtcNow, target.Name, target.PlayerId, b.Points));
                    // Adds the no-area token when the bounty still has no kill positions.
                    return Vgl.T("$vg_cmd_p40_bounty_set", target.Name, b.Points.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                        ZaltaVel.Logic.Bounty40.Price(b.Points, s.CoinsPerPoint), b.Kills.Count == 0 ? "$vg_cmd_p40_bounty_no_area" : "");
                }
                default:
                    return usage;
            }
        }

        /// <summary>
        /// Clears recent kills and the tick state but leaves Bounties40 alone; the int.MinValue day
        /// makes the next tick fade.
        /// </summary>
        internal static void Reset40()
        {
            RecentKills40.Clear();
            _nextBounty40 = 0f;
            _bountyDay40 = int.MinValue;
        }

        #region The codex

        /// <summary>The codex's requests, answered on the server; the client's own answers are registered alongside.</summary>
        internal static void RegisterRpcs67Codex(ZRoutedRpc rpc)
        {
            // Server-side handlers for the three codex requests; the client side registers its
            // own.
            VgNet.Server(rpc, "VG_Codex67_OpenBook", OnOpenBook67);
            VgNet.Server(rpc, "VG_Codex67_OpenLectern", OnOpenLectern67);
            VgNet.Server(rpc, "VG_Codex67_PageRead", OnPageRead67);
            CodexClient67.RegisterRpcs(rpc);
        }

        /// <summary>
        /// Forgets the engine, its world, the totem cache and both timers, so the next use rebuilds
        /// the engine from disk. _codex67Listening is kept, so the feat listener is never added
        /// twice.
        /// </summary>
        internal static void Reset67Codex()
        {
            _codex67 = null;
            _codex67World = null;
            _codex67Totems = null;
            _codex67NextTick = _codex67NextAltars = 0d;
        }

        private static string Codex67Path()
        {
            // Null when there is no register path; the engine then starts from an empty store.
            if (string.IsNullOrEmpty(_path)) return null;
            // The file sits beside _path and is named after the world: path "saves/x.dat" with
            // world "Mid" gives "saves/Mid.vampgen.codex67.txt".
            return Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vampgen.codex67.txt");
        }

        private static Codex67Server Codex67Engine()
        {
            if (_register == null) return null;            // no register on this server yet
            // The engine is cached per world; a change of _world rebuilds it from that world's
            // file.
            if (_codex67 != null && _codex67World == _world) return _codex67;
            Codex67Store store = new Codex67Store();
            string file = Codex67Path();
            try
            { if (file != null && File.Exists(file)) store = Codex67Store.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8)); }
            catch (Exception e) { Plugin.Log.LogWarning("Codex store unreadable (every character starts with the start pages again): " + e.Message); }
            _codex67 = new Codex67Server(new Codex67Host(), store);
            _codex67World = _world;
            // The feat listener is added once per process, guarded by the flag.
            if (!_codex67Listening) { _codex67Listening = true; Feats67.Listen(OnFeat67Codex); }
            Plugin.Log.LogInfo("Codex: " + store.Count + " character(s) have a codex in this world.");
            return _codex67;
        }

        /// <summary>
        /// Passes each feat to the codex engine with a fresh online list; clients ignore feats.
        /// </summary>
        private static void OnFeat67Codex(Feat67 f)
        {
            // Only the server keeps the codex.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _online = CollectOnline();
            Codex67Engine()?.OnFeat(f);
        }

        private static void TickCodex67()
        {
            // Real time since startup, so the timer is unaffected by game time scale.
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (now < _codex67NextTick) return;
            _codex67NextTick = now + 2d;
            Codex67Server engine = Codex67Engine();
            if (engine == null) return;
            engine.Tick(now);
            // Altar lecterns are checked every 60 s; a failure is logged so the codex tick keeps
            // running.
            if (now >= _codex67NextAltars) { _codex67NextAltars = now + 60d; try { PlaceAltarLecterns67(); } catch (Exception e) { Plugin.Log.LogWarning("Codex: altar lecterns not placed: " + e.Message); } }
        }

        // --- The codex: the client asks, the server answers ---

        private static void OnOpenBook67(long sender, ZPackage pkg)
        {
            Codex67Server engine = Codex67Engine();
            // Answers "not ready" while there is no register, so the client is not left waiting.
            if (engine == null) { VgNet.ToPeer(sender, "VG_Codex67_Result", VgNet.Pkg("$vg_cmd_server_not_ready")); return; }
            _online = CollectOnline();
            engine.OnOpenBook(sender);
        }

        private static void OnOpenLectern67(long sender, ZPackage pkg)
        {
            // The lectern id is read from the package before anything else.
            ZDOID at = pkg.ReadZDOID();
            Codex67Server engine = Codex67Engine();
            if (engine == null) { VgNet.ToPeer(sender, "VG_Codex67_Result", VgNet.Pkg("$vg_cmd_server_not_ready")); return; }
            _online = CollectOnline();
            engine.OnOpenLectern(sender, LecternInfo67(at));
        }

        private static void OnPageRead67(long sender, ZPackage pkg)
        {
            string visit = pkg.ReadString();
            Codex67Server engine = Codex67Engine();
            if (engine == null) return;
            _online = CollectOnline();
            // The visit string is cut to 40 characters before reaching the engine; null passes
            // through unchanged.
            engine.OnPageRead(sender, visit != null && visit.Length > 40 ? visit.Substring(0, 40) : visit, UnityEngine.Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>What the ZDO says about the thing named, by its own prefab and nothing else.</summary>
        private static LecternInfo67 LecternInfo67(ZDOID id)
        {
            // Returned untouched, with IsLectern unset, when the id is none, there is no ZDOMan,
            // or the ZDO is invalid or another prefab.
            LecternInfo67 onAsk = new LecternInfo67();
            ZDO z = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (z == null || !z.IsValid() || z.GetPrefab() != LecternHash67) return onAsk;
            Vector3 at = z.GetPosition();
            onAsk.IsLectern = true;
            onAsk.X = at.x; onAsk.Y = at.y; onAsk.Z = at.z;
            // Altar is read from the flag PlaceAltarLecterns67 sets on the lecterns it creates.
            onAsk.Altar = z.GetBool(AltarKeyHash67, false);
            // The town is looked up from the lectern's X and Z against the current home-town index
            // within SiteRadius4.
            onAsk.Town = Codex67Server.TownAt(at.x, at.z, HomeTownIndex60.Current, SiteRadius4);
            return onAsk;
        }

        // --- Beside the blood altars: every altar gets its lectern -----------------------
        //
        // Once a minute, for each blood altar the world holds, a lectern is placed at CodexLectern67.AltarSpot unless
        // one already stands within four metres of it.

        private static void PlaceAltarLecterns67()
        {
            // Both switches default to on when their config entries are missing.
            if (!(Config67Codex.Enabled?.Value ?? true) || !(Config67Codex.AltarLecterns?.Value ?? true)) return;
            if (ZDOMan.instance == null || ZNetScene.instance == null || VgConfig19.BloodAltarPrefab == null) return;
            string altar = VgConfig19.BloodAltarPrefab.Value;
            // Needs an altar prefab name and a registered lectern prefab; the altar prefab must
            // exist too.
            if (string.IsNullOrEmpty(altar) || ZNetScene.instance.GetPrefab(LecternHash67) == null) return;
            GameObject altarPrefab = ZNetScene.instance.GetPrefab(altar);
            if (altarPrefab == null) return;
            List<ZDO> altars = AllWithPrefab67(altar);
            if (altars.Count == 0) return;
            // Lecterns already in the world. Each new one is appended, so a later altar in the
            // same pass within 4 m also counts as served.
            List<ZDO> have = AllWithPrefab67("VG_CodexLectern67");
            float half = AltarHalfWidth67(altarPrefab);
            float gap = Config67Codex.AltarLecternGap?.Value ?? 0.75f;
            int placed = 0;
            foreach (ZDO a in altars)
            {
                if (a == null || !a.IsValid()) continue;
                Vector3 p = a.GetPosition();
                // An altar counts as served when any valid lectern is within 4 m in full 3D
                // distance.
                if (have.Any(o => o != null && o.IsValid() && Vector3.Distance(o.GetPosition(), p) <= 4f)) continue;
                float x, y, z, yaw;
                // AltarSpot works out the lectern's position and yaw from the altar's position and
                // yaw, its half-width and the gap (default 0.75).
                CodexLectern67.AltarSpot(p.x, p.y, p.z, a.GetRotation().eulerAngles.y, half, gap,
                    out x, out y, out z, out yaw);
                ZNetView view = ZNetScene.instance.GetPrefab(LecternHash67).GetComponent<ZNetView>();
                ZDO z2 = ZDOMan.instance.CreateNewZDO(new Vector3(x, y, z), LecternHash67);
                // Persistence and object type come from the lectern prefab's ZNetView, with
                // persistent and Default used when it has none.
                z2.Persistent = view == null || view.m_persistent;
                z2.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
                z2.SetPrefab(LecternHash67);
                z2.SetRotation(Quaternion.Euler(0f, yaw, 0f));
                // Marks the lectern as an altar lectern, which LecternInfo67 reports back.
                z2.Set(AltarKeyHash67, true);
                have.Add(z2);
                placed++;
            }
            if (placed > 0)
                Plugin.Log.LogInfo("Codex: " + placed + " codex lectern(s) placed beside blood altars (" + altar + ").");
        }

        /// <summary>Every ZDO of that prefab in the host's world.</summary>
        private static List<ZDO> AllWithPrefab67(string prefab)
        {
            List<ZDO> list = new List<ZDO>();
            int index = 0;
            // Calls the iterative lookup until it returns true, carrying index between calls; an
            // exception ends the loop and returns whatever was gathered.
            try { do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index)); }
            catch { }
            return list;
        }

        /// <summary>The altar's half-width in its own frame: the farthest any mesh's corner reaches out in local X.
        /// Falls back to a metre when the geometry will not measure.</summary>
        private static float AltarHalfWidth67(GameObject prefab)
        {
            try
            {
                float m = 0f;
                // Maps each mesh into the prefab root's frame, so rotations and offsets of child
                // objects are counted.
                Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null) continue;
                    Bounds b = mf.sharedMesh.bounds;
                    Matrix4x4 m2 = toLocal * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // The bits of i pick min or max on each axis to give the eight box
                        // corners: i = 5 (binary 101) gives max x, min y, max z.
                        Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                        float x = Mathf.Abs(m2.MultiplyPoint3x4(corner).x);
                        if (x > m) m = x;
                    }
                }
                // A width of 0.05 or less, or 10 or more, is treated as unmeasurable and gives 1.
                return m > 0.05f && m < 10f ? m : 1f;
            }
            catch { return 1f; }
        }

        // --- /vg codex -----------------------------------

        private static string RunCommand67Codex(OnlinePlayer self, string sub, string[] a)
        {
            if (sub != "codex") return null;
            Codex67Server engine = Codex67Engine();
            if (engine == null) return "$vg_cmd_server_not_ready";
            // The usage text lists every codex page name.
            string usage = Vgl.T("$vg_l67codex_cmd_usage", NameUsage, string.Join(", ", CodexPages67.All));
            Codex67Server.Command67 op; string[] rest; string extra;
            // A non-null result from Split is an error and yields the usage text.
            if (Codex67Server.Split(a, out op, out rest, out extra) != null) return usage;
            string err = Target(rest, CodexSpec67, usage, out PlayerRecord who, out string[] _);
            if (err != null) return err;
            _online = CollectOnline();
            // The acting player's name is passed through, or "server" when there is no player.
            return engine.Command(op, who.PlayerId, who.Name, extra, who.IsVampire,
                self?.Name ?? "server");
        }

        /// <summary>The camp totems in the world, swept again at most every thirty seconds.</summary>
        private static List<ZDO> CampTotems67()
        {
            // The sweep is repeated only when no cache exists or it is over 30 s old in real time.
            if (_codex67Totems == null || UnityEngine.Time.realtimeSinceStartupAsDouble - _codex67TotemsAt > 30d)
            {
                _codex67Totems = AllWithPrefab67("VS_CampTotem");
                _codex67TotemsAt = UnityEngine.Time.realtimeSinceStartupAsDouble;
            }
            return _codex67Totems;
        }

        #endregion

        /// <summary>
        /// Resolves the named player, refreshes the online list, and formats the debug data
        /// gathered from the record and the online player, which is null when the player is
        /// offline.
        /// </summary>
        internal static string DebugCommand22(string[] a)
        {
            string err = Target(a, CommandNames.Debug, "$vg_cmd_debug_usage", out PlayerRecord target, out string[] _);
            if (err != null) return err;
            _online = CollectOnline();
            OnlinePlayer peerPlayer = FindOnlineByPlayerId(target.PlayerId);
            return DebugRules.Format(Collect22(target, peerPlayer));
        }
    }
}
