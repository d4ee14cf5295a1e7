/*
 * Handles the server side of village reveals and the world check. A console command lists village
 * sites, orders the nearest unbuilt one, or teleports the player to one. Client reports are
 * checked against the ZDOs before `_register` records a reveal, is saved, and the player is told.
 * Feed events, and the vampire form changes that `TickVillages` tracks in `RevealFlags`, send
 * reveal checks to clients. `RevealedSent` caches the last reveal list sent to each peer, so the
 * list is only resent when it changes. The world check gathers and measures places, writes its
 * tables beside the world file, and then hands the map to a coroutine guarded by
 * `_worldCheckBusy44`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ZaltaVel.Logic;
using ZaltaVel.Game.Villages;
using ZaltaVel.Game.Vcb51;
using ZaltaVel.Settlements.Part43b4;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ZaltaVel.Game {

    internal static partial class VgServer {

        // ---- console: vg village [list|build|tp N] (on the dedicated server) ----

        static string RunCommand41(OnlinePlayer self, string sub, string[] a) {
            // Any other subcommand gets null rather than a reply key, which tells it apart from a
            // handled command.
            if (sub != "village") return null;
            if (!VvInterop.Installed) return "$vg_cmd_p41_village_no_vv";

            // A missing verb becomes an empty string, which falls through to the usage reply at
            // the end.
            string verb = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // The 1-based numbers that list prints are indexes into this same rows list, which tp
            // and the too-far reply also use.
            var rows = SiteRows41();
            // Without a player (for example the server console), distances are measured from the
            // world origin.
            Vector3 me = self?.Zdo != null ? self.Zdo.GetPosition() : Vector3.zero;

            if (verb == "list") {
                if (rows.Count == 0) return "$vg_cmd_p41_village_none";
                List<string> lines = new List<string>();
                lines.Add(VgLang.T("$vg_cmd_p41_village_head", rows.Count));
                for (int i = 0; i < rows.Count; i++) {
                    SiteRow41 r = rows[i];
                    lines.Add(VgLang.T("$vg_cmd_p41_village_line",
                        i + 1,
                        VillageSites41.KindToken(r.Def.Kind), r.Def.Biomes,
                        r.At.x.ToString("0", CultureInfo.InvariantCulture),
                        r.At.z.ToString("0", CultureInfo.InvariantCulture),
                        Vector3.Distance(me, r.At).ToString("0", CultureInfo.InvariantCulture),
                        SiteState41(r)));
                }
                return LangParts.Concat(lines.ToArray());
            }

            if (verb == "build") {
                // Unbuilt means a site state of 0. The nearest such site wins; OrderBy is stable,
                // so equal distances keep the rows order.
                SiteRow41 pick = rows.Where(x => x.Zdo != null && x.Zdo.GetInt("vg_site_state", 0) == 0)
                    .OrderBy(x => Vector3.Distance(me, x.At)).FirstOrDefault();
                if (pick == null) return "$vg_cmd_p41_village_none_unbuilt";
                if (self == null) return "$vg_cmd_p41_village_none_unbuilt";
                // The site's claim is reset to 0 before the order is tried, so TryOrder41 sees a
                // zero claim.
                SetSite41(pick.Zdo, "vg_site_claim", 0L);
                // Only the TooFar result is reworded, with the site's list number; every other
                // outcome returns TryOrder41's own key.
                if (TryOrder41(self, pick.Zdo.m_uid, true, out string resultKey) == SiteCheck.TooFar)
                    return VgLang.T("$vg_cmd_p41_village_too_far", (rows.IndexOf(pick) + 1).ToString(CultureInfo.InvariantCulture));
                return resultKey;
            }

            if (verb == "tp") {
                // N must be a whole number from 1 to rows.Count; with 3 rows, "tp 0", "tp 4" and
                // "tp x" all get the usage text.
                if (a.Length < 3 || !int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < 1 || n > rows.Count)
                    return VgLang.T("$vg_cmd_p41_village_usage");
                if (self == null) return VgLang.T("$vg_cmd_p41_village_usage");
                // The target is 2 m above the site, and the move is sent to that player's own
                // peer.
                Vector3 target = rows[n - 1].At + Vector3.up * 2f;
                VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(target));
                return VgLang.T("$vg_cmd_p41_village_tp", n,
                    target.x.ToString("0", CultureInfo.InvariantCulture),
                    target.z.ToString("0", CultureInfo.InvariantCulture));
            }

            return "$vg_cmd_p41_village_usage";
        }

        // Clears the reveal bookkeeping only. Keeps the
        // master copies (_register, _online).
        internal static void ResetVillages() {
            // Clearing RevealedSent means the next PushRevealed resends even an unchanged list.
            // The flags are rebuilt from scratch on the next tick.
            RevealFlags.Clear();
            RevealedSent.Clear();
            LastRevealReport.Clear();
        }

        // One client report about the village it is in. The server judges: the village is read
        // from the ZDO itself, and the stone must be within range of the reporting player.
        internal static void OnRevealReport(long sender, ZPackage pkg) {
            // Reports from senders that fail Ready are dropped without a reply.
            if (!Ready(sender, out OnlinePlayer o, out PlayerRecord pr)) return;

            // The read order must match the client: reason, village ZDOID, key, witness count,
            // then that many witness ZDOIDs.
            string reason = pkg.ReadString();
            ZDOID villageId = pkg.ReadZDOID();
            long reportedKey = pkg.ReadLong();
            // The witness count is clamped to 0..8; a claimed 20 reads only 8 ids, and a negative
            // count reads none.
            int wn = Math.Max(0, Math.Min(pkg.ReadInt(), 8));
            var ids = new List<ZDOID>();
            for (int i = 0; i < wn; i++) ids.Add(pkg.ReadZDOID());
            // At most one report per half second for the same village and player.

            string pace = o.PlayerId.ToString(CultureInfo.InvariantCulture) + ":" + reportedKey.ToString(CultureInfo.InvariantCulture);
            // The pace key uses the reported key, not the ZDOID, so two reports for the same key
            // within 0.5 s collapse into one.
            if (LastRevealReport.TryGetValue(pace, out float when) && Time.time - when < 0.5f) return;
            // The whole table is dropped once it passes 256 entries, which also resets pacing for
            // every player.
            if (LastRevealReport.Count > 256) LastRevealReport.Clear();
            // The time is stored before validation, so rejected reports count toward the pace too.
            LastRevealReport[pace] = Time.time;

            if (o.Zdo == null || ZDOMan.instance == null) return;

            // SenderIsVampire needs both the stored record and the live form on the player's ZDO.
            // ExtraMeters falls back to 30 when the config entry is absent.
            var facts = new VillageRules.RevealReportFacts {
                SenderIsVampire = pr.IsVampire && VgState.VampirizmVampire(o.Zdo),
                Reason = reason, ReportedKey = reportedKey,
                ExtraMeters = VgConfig15D.RevealExtraMeters != null ? VgConfig15D.RevealExtraMeters.Value : 30f,
            };
            // A None id leaves heart null, so none of the branches below fill in the stone, and
            // Validate judges the bare facts.
            ZDO heart = villageId.IsNone() ? null : ZDOMan.instance.GetZDO(villageId);
            string villageName = "";
            Vector3 heartPos = Vector3.zero;

            if (heart != null && Settlers43b4.IsHeartZdo(heart)) {
                // Forlorn Village heart: the facts are read from the heart ZDO.
                facts = Settlers43b4.HeartReportFacts(facts, heart, o.Zdo.GetPosition(), ids, o.PlayerId);
                villageName = Settlers43b4.HeartName(heart);
            } else if (heart != null && Vcb51Game.IsWarehouseZdo(heart)) {
                // A Viking Chieftain Town's own warehouse, read from the ZDO itself.
                facts = Vcb51Game.TownReportFacts(facts, heart, o.Zdo.GetPosition(), ids);
            } else {
                // This branch covers a stone read through VvInterop; if ReadStone fails, the facts
                // stay as they are.
                long key; float radius;
                if (heart != null && VvInterop.ReadStone(heart, out key, out radius, out villageName)) {
                    facts.StoneExists = true;
                    facts.StoneKey = key;
                    facts.StoneRadius = radius;
                    heartPos = heart.GetPosition();
                    Vector3 me = o.Zdo.GetPosition();
                    // The distance is flat (x and z), taken from the server's copy of the player's
                    // position, not from anything the client sent.
                    facts.VampireDistance = VillageRules.Distance2D(me.x, me.z, heartPos.x, heartPos.z);

                    // The stone is remembered as soon as it is read, even if the verdict below
                    // rejects the report.
                    VillageSense.Remember(villageId, key, heartPos, radius, villageName);

                    foreach (ZDOID id in ids) {
                        ZDO z = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
                        // A witness id with no ZDO is still added, with Exists false, so Validate
                        // sees every witness that was claimed.
                        var w = new VillageRules.WitnessFacts { Exists = z != null };
                        if (z != null) {
                            // A ZDO counts as a player when its player id is nonzero.
                            w.IsPlayer = z.GetLong(ZDOVars.s_playerID, 0L) != 0;
                            w.IsVillager = VvInterop.ReadVillager(z, out long wKey);
                            w.VillageKey = wKey;
                            Vector3 p = z.GetPosition();
                            w.DistanceToCentre = VillageRules.Distance2D(p.x, p.z, heartPos.x, heartPos.z);
                        }
                        facts.Witnesses.Add(w);
                    }
                }
            }

            // `confirmed` is the number of witnesses Validate accepted; it is only logged.
            VillageRules.RevealVerdict v = VillageRules.Validate(facts, out int confirmed);
            // Rejected reports are logged with their verdict, and the client gets no reply.
            if (v != VillageRules.RevealVerdict.Ok) {
                Plugin.Log.LogInfo(string.Format("{0}: reveal report ({1}, village {2}) ignored: {3}.", o.Name, reason, reportedKey, v));
                return;
            }

            // The reveal is keyed on facts.StoneKey as filled above, not on the client's
            // reportedKey. A false result (not recorded) stops here: nothing is saved or sent.
            if (!_register.RevealVillage(o.PlayerId, facts.StoneKey)) return;
            if (heart != null && Settlers43b4.IsHeartZdo(heart)) OnRevealed54_1(heart);
            // The record is saved before the player is told about the reveal.
            Save();
            Plugin.Log.LogInfo(string.Format("REVEALED: {0} to village '{1}' ({2}) by {3}, {4} witness(es), {5:0} m from the stone.",
                o.Name, villageName, facts.StoneKey, reason, confirmed, facts.VampireDistance));
            // Tab-separated log line with an invariant-culture UTC timestamp; the trailing Z is a
            // literal in the format.
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_reveal\t{1}({2})\tvillage={3}({4})\treason={5}\twitnesses={6}",
                DateTime.UtcNow, o.Name, o.PlayerId, villageName, facts.StoneKey, reason, confirmed));
            VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(VillageTexts.Revealed(villageName)));
            // Forced, so the reveal list is resent even if it matches the cached copy.
            PushRevealed(o, true);
        }

        // Client push: the village stones this client sees. Each one is checked against its ZDO
        // here and remembered when the key matches.
        internal static void OnVillageList(long sender, ZPackage pkg) {
            if (!Ready(sender, out OnlinePlayer o, out _)) return;

            // The entry count is clamped to 0..MaxPending43c2, and only that many entries are
            // read.
            int n = Math.Max(0, Math.Min(pkg.ReadInt(), MaxPending43c2));
            int remembered = 0;
            for (int i = 0; i < n; i++) {
                ZDOID id = pkg.ReadZDOID();
                long reportedKey = pkg.ReadLong();
                // Each entry is read in full even when it is skipped, which keeps the package
                // position aligned for the next one.
                ZDO h = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
                // A stone is remembered only if its ZDO reads as a stone and its key equals the
                // one the client sent; mismatches are skipped silently.
                if (h != null && VvInterop.ReadStone(h, out long key, out float radius, out string name) && key == reportedKey) {
                    VillageSense.Remember(id, key, h.GetPosition(), radius, name);
                    remembered++;
                }
            }
            if (remembered > 0) Plugin.Log.LogDebug(string.Format("{0}: village list received, {1}/{2} stone(s) verified.", o.Name, remembered, n));
        }

        // Tell one player's client to look again.
        internal static void RevealCheck(long uid, string reason) {
            // Nothing is sent to uid 0, or when none of the three settlement systems is installed
            // or active.
            if (uid == 0 || (!VvInterop.Installed && !Settlements.SettlementsModule43.Active && !Vcb51Game.On)) return;
            // A null reason is sent as an empty string.
            VgNet.ToPeer(uid, "VG_RevealCheck", VgNet.Pkg(reason ?? ""));
        }

        // ---- feed events: the vampire part of the reveal (43b.2) ----

        // Feed ledger callback: prompt the named online vampire to form the village report.
        internal static void OnFeedForReveal(Game.Feed.FeedEvent e) {
            if (e == null || _register == null) return;
            OnlinePlayer o = FindOnlineByPlayerId(e.VampirePlayerId);
            // Only a vampire who is online gets the prompt; otherwise the event is ignored.
            if (o != null) RevealCheck(o.Uid, "feed");
        }

        // Feed ledger callback for a victim's death: lower Vikings Village reputation when
        // configured. Forlorn Village settlers and Viking Chieftain Town townsfolk are ignored.
        internal static void OnVictimKilledForReputation(Game.Feed.FeedEvent e) {
            if (e == null || _register == null) return;
            if (e.VictimKind == Game.Feed.FeedVictimKind.Settler) return; // Forlorn Village.
            if (e.VictimKind == Game.Feed.FeedVictimKind.Townsfolk) return; // Viking Chieftain Town
            // When the config entry is missing, the configured amount is taken as 0.
            int loss = VillageRules.ReputationLoss(VillageRules.FeedEventKind.Killed,
                (int)e.VictimKind,
                VgConfig15D.ReputationLossOnVillagerDeath != null ? VgConfig15D.ReputationLossOnVillagerDeath.Value : 0);
            // A zero or negative loss changes nothing and logs nothing.
            if (loss <= 0) return;

            PlayerRecord record = _register.Get(e.VampirePlayerId);
            OnlinePlayer online = FindOnlineByPlayerId(e.VampirePlayerId);
            // The name comes from the stored record, then the online player, then an empty string.
            string name = record?.Name ?? online?.Name ?? "";
            // An offline vampire is passed uid 0. A failure is still logged, marked as not
            // applied.
            bool ok = VvInterop.LowerReputation(online != null ? online.Uid : 0L, e.VampirePlayerId, name, loss, out string reason);
            Plugin.Log.LogInfo(string.Format("Villager killed by {0}: Vikings Village reputation -{1} ({2}).",
                name, loss, ok ? reason : "NOT applied: " + reason));
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_rep\t{1}({2})\tloss={3}\t{4}",
                DateTime.UtcNow, name, e.VampirePlayerId, loss, ok ? reason : "failed: " + reason));
        }

        // ---- vampire-form change detection (on the dedicated server) ----

        // Checks every online
        // vampire's form.
        internal static void TickVillages() {
            if (_register == null) return;
            // `seen` holds the player ids online this tick; it is used below to drop flags for
            // players who are gone.
            var seen = new HashSet<long>();
            foreach (OnlinePlayer o in _online) {
                seen.Add(o.PlayerId);
                PlayerRecord rec = _register.Get(o.PlayerId);
                bool vampire = rec != null && rec.IsVampire && o.Zdo != null && VgState.VampirizmVampire(o.Zdo);
                // Flags are created on a player's first tick and are keyed by player id, not peer
                // uid.
                if (!RevealFlags.TryGetValue(o.PlayerId, out VampireFlags f)) { f = new VampireFlags(); RevealFlags[o.PlayerId] = f; }
                // Clearing Seen means the first tick back in vampire form only records the state.
                // A player who logs in already in bat form therefore triggers no check.
                if (!vampire) { f.Seen = false; continue; }          // while human nothing is checked

                bool bat = false, rage = false;
                try {
                    // A failed read is swallowed and leaves the value false.
                    bat = o.Zdo.GetBool("com.igentuman.vampirizm.batform", false);
                    rage = o.Zdo.GetBool("com.igentuman.vampirizm.bloodrage", false);
                } catch { }
                bool mist = VgState.InMist(o.Zdo);

                // Checks are made only once a previous vampire tick has been recorded, and only
                // while at least one settlement system runs.
                if (f.Seen && (VvInterop.Installed || Settlements.SettlementsModule43.Active || Vcb51Game.On)) {
                    // Changed to vampire form (not back, not at login): the settlement may be near.
                    if (bat && !f.Bat) RevealCheck(o.Uid, "bat_form");
                    if (rage && !f.Rage) RevealCheck(o.Uid, "blood_rage");
                    // Leaving mist form is the trigger, not entering it.
                    if (!mist && f.Mist) RevealCheck(o.Uid, "mist_reform");
                }
                // Both branches store the current value, so Bat and Rage follow bat and rage each
                // tick.
                if (bat) f.Bat = true; else f.Bat = bat;
                if (rage) f.Rage = true; else f.Rage = rage;
                f.Mist = mist;
                f.Seen = true;
            }
            // The keys are copied first so entries can be removed while iterating.
            foreach (long id in new List<long>(RevealFlags.Keys)) if (!seen.Contains(id)) RevealFlags.Remove(id);

            // Reveal status to every online player; entries of players gone offline are dropped.
            foreach (OnlinePlayer o in _online) PushRevealed(o, false);
            // RevealedSent is keyed by peer uid, so it is pruned against the online uids, not
            // player ids.
            foreach (long uid in new List<long>(RevealedSent.Keys))
                if (!_online.Exists(x => x.Uid == uid)) RevealedSent.Remove(uid);
        }

        /// <summary>
        /// Sends the player's revealed list as CSV to their peer. Unless force is set, nothing is
        /// sent when it equals the last list cached for that uid; the cache is updated before
        /// sending.
        /// </summary>
        static void PushRevealed(OnlinePlayer o, bool force) {
            if (o == null || _register == null) return;
            string csv = _register.RevealedCsv(o.PlayerId);
            if (!force && RevealedSent.TryGetValue(o.Uid, out string sent) && sent == csv) return;
            RevealedSent[o.Uid] = csv;
            VgNet.ToPeer(o.Uid, "VG_Revealed", VgNet.Pkg(csv));
        }

        // Console status: how many villages a vampire has revealed.

        internal static string StatusVillages(PlayerRecord me) {
            // Non-vampires and vampires with no reveals get an empty string.
            if (me == null || !me.IsVampire || me.RevealedVillages == null || me.RevealedVillages.Count == 0) return "";
            return VgLang.T("$vg_cmd_village_status", me.RevealedVillages.Count);
        }

        // vg world check - the dedicated server's world, measured from its ZDOs, from the
        // command line - and written next to the .db as a table, a summary and a map. The
        // tables are written at once; the map is drawn by a coroutine afterwards.

        static WorldCheckSettings44 Settings44World() {
            // Starts from the defaults and overrides only the values the config actually supplies.
            var s = new WorldCheckSettings44();
            // A null argument keeps the current value, and a kind with no rule is ignored. When
            // several sites map to one kind, the last non-null value wins.
            void Set(WorldKind44 k, int? count, float? minCentre, float? spacing) {
                KindRule44 r = s.Rule(k);
                if (r == null) return;
                if (count != null) r.Configured = count.Value;
                if (minCentre != null) r.MinCentre = minCentre.Value;
                if (spacing != null) r.Spacing = spacing.Value;
            }
            try {
                Set(WorldKind44.MeadowsVillage, ZaltaVel.Settlements.ModConfig.MeadowsVillages?.Value, ZaltaVel.Settlements.ModConfig.MeadowsVillageMinDistance?.Value, ZaltaVel.Settlements.ModConfig.MeadowsVillageSpacing?.Value);
                Set(WorldKind44.ForestOutpost, ZaltaVel.Settlements.ModConfig.ForestOutposts?.Value, ZaltaVel.Settlements.ModConfig.ForestOutpostMinDistance?.Value, ZaltaVel.Settlements.ModConfig.ForestOutpostSpacing?.Value);
                Set(WorldKind44.PlainsSteading, ZaltaVel.Settlements.ModConfig.PlainsSteadings?.Value, ZaltaVel.Settlements.ModConfig.PlainsSteadingMinDistance?.Value, ZaltaVel.Settlements.ModConfig.PlainsSteadingSpacing?.Value);
                Set(WorldKind44.Camp, ZaltaVel.Settlements.ModConfig.ClanlessCamps?.Value, ZaltaVel.Settlements.ModConfig.ClanlessCampMinDistance?.Value, ZaltaVel.Settlements.ModConfig.ClanlessCampSpacing?.Value);
                BepInEx.Configuration.ConfigFile conf = Plugin.Instance?.Config;
                // Per-biome entries are looked up by name in the SettlementBiomes section, as the
                // site key plus Settlements, MinDistance or Spacing; missing entries stay null.
                foreach (Logic.Settlements43.BiomeSite43b site in Logic.Settlements43.WorldGen43b.Sites) {
                    WorldKind44 k = WorldCheck44.KindOf(site.Location);
                    int? count = null; float? min = null, sp = null;
                    if (conf != null) {
                        BepInEx.Configuration.ConfigEntry<int> e;
                        if (conf.TryGetEntry<int>("SettlementBiomes", site.Key + "Settlements", out e)) count = e.Value;
                        BepInEx.Configuration.ConfigEntry<float> f;
                        if (conf.TryGetEntry<float>("SettlementBiomes", site.Key + "MinDistance", out f)) min = f.Value;
                        BepInEx.Configuration.ConfigEntry<float> g;
                        if (conf.TryGetEntry<float>("SettlementBiomes", site.Key + "Spacing", out g)) sp = g.Value;
                    }
                    Set(k, count, min, sp);
                }
                // Village sites: the configured count and both distances.
                foreach (VillageSiteDef site in VillageSites41.Sites)
                    Set(WorldCheck44.KindOf(site.Location), VgConfig41.CountFor(site), VgConfig41.CentreMin?.Value, VgConfig41.BetweenMin?.Value);
                if (ZaltaVel.Settlements.Part43b1.BiomeSettlements43b.GuardDistance != null)
                    s.GuardDistance = ZaltaVel.Settlements.Part43b1.BiomeSettlements43b.GuardDistance.Value;
                if (VgConfig41.BossLairMin != null) s.TownBossMin = VgConfig41.BossLairMin.Value;
                // With the towns switched off, world check counts none of them - it answers for
                // what this server runs, not for what is installed.
                if (!(VgConfig41.Enabled?.Value ?? true))
                    foreach (KindRule44 r in s.Rules) if (r.IsTown) r.Configured = 0;
                // Neither the peopled settlements nor the clanless camps, while that part is off.
                if (!(ZaltaVel.Settlements.ModConfig.Enabled?.Value ?? true))
                    foreach (KindRule44 r in s.Rules)
                        if (WorldCheck44.IsPeopled(r.Kind) || r.Kind == WorldKind44.Camp) r.Configured = 0;
                // Sky islands: the built ring's count, else none while the module is off,
                // else the configured count.
                KindRule44 sky = s.Rule(WorldKind44.SkyIsland);
                // The built ring wins over the config; the configured count is clamped through
                // SkyRing45.ClampCount.
                if (sky != null) {
                    var spec = Lairs45.Part45_1.SkyIslands45.Built();
                    if (spec != null) sky.Configured = spec.Count; // the real file
                    else if (!(Lairs45.Part45_1.Module45_1.Enabled?.Value ?? true)) sky.Configured = 0; // switched off
                    else if (Lairs45.Part45_1.Module45_1.Count != null)
                        sky.Configured = Logic.Lairs45.SkyRing45.ClampCount(Lairs45.Part45_1.Module45_1.Count.Value);
                }
            } catch (System.Exception e) {
                // After an exception, values already set are kept and the rest stay at their
                // defaults.
                Plugin.Log.LogWarning("World check: config not fully read (defaults used): " + e.Message);
            }
            return s;
        }

        static string RunCommand44World(OnlinePlayer self, string sub, string[] a) {
            if (sub != "world") return null;
            string verb = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            // Only the exact form "world check", with nothing after it, is accepted.
            if (verb != "check" || a.Length > 2) return "$vg_cmd_w44_usage";
            // The flag is set further down while the map is being drawn, so a second run is
            // refused in that time.
            if (_worldCheckBusy44) return "$vg_cmd_w44_busy";
            if (string.IsNullOrEmpty(_path) || ZoneSystem.instance == null || WorldGenerator.instance == null)
                return "$vg_cmd_w44_no_world";

            // The `gather` time covers reading the config and gathering the places.
            var clock = Stopwatch.StartNew();
            WorldCheckSettings44 cfg = Settings44World();
            List<WorldPlace44> places = Gather44World();
            var gather = clock.ElapsedMilliseconds;
            // The places are measured before Problems, Csv and Markdown use them.
            WorldCheck44.Measure(places);
            List<Problem44> problems = WorldCheck44.Problems(places, cfg);
            LairSpacingSettings50 spacing = LairSpacing50Game.Config50PL.Settings();
            List<LairSpacing50.Row> lairs = LairSpacing50.Rows(Gather50Spacing(), spacing);
            // Lair spacing problems join the same list, so the reported problem count includes
            // them.
            WorldCheck44.AddLairSpacingProblems(problems, lairs);

            // Every file sits in the folder of the world's .db path and is named after the world;
            // a world "w" gets "w.vg_worldcheck.csv", and so on.
            string dir = Path.GetDirectoryName(_path) ?? "";
            string world = _world ?? "world";
            string csv = Path.Combine(dir, world + ".vg_worldcheck.csv");
            string md = Path.Combine(dir, world + ".vg_worldcheck.md");
            string pngName = world + ".vg_worldcheck.png";
            string png = Path.Combine(dir, pngName);
            string lairCsv = Path.Combine(dir, world + ".vg_lairspacing.csv");
            var SettlementRows51 = Gather51RVillages(places);
            string VillageCsv = Path.Combine(dir, world + ".vg_villages.csv");
            var homes = Rows60Towns();
            string homesCsv = Path.Combine(dir, world + ".vg_hometowns.csv");
            // The map size defaults to 2048 before clamping, and the marker radius is derived from
            // the final size.
            int mapSize = WorldCheck44.ClampMapSize(World44.Config44World.MapSize?.Value ?? 2048);
            int markerRadius = WorldCheck44.MarkerRadius(mapSize, World44.Config44World.MarkerSize?.Value ?? 0);
            try {
                // Report and tables first, in full, so the server command prints the real counts;
                // the map is drawn afterwards by a coroutine.
                var utf8 = new UTF8Encoding(false);
                File.WriteAllText(csv, WorldCheck44.Csv(places, cfg), utf8);
                // The summary embeds the lair, village and home town sections, each followed by
                // the name of its CSV table.
                File.WriteAllText(md, WorldCheck44.Markdown(world,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture),
                    places, problems, cfg, Path.GetFileName(csv), pngName, mapSize,
                    LairSpacing50.Markdown(lairs, spacing) + "Table: `" + Path.GetFileName(lairCsv) + "`.\n\n" + Logic.Settlements43.VillageCheck51R.Markdown(SettlementRows51) + "Table: `" + Path.GetFileName(VillageCsv) + "`.\n\n" + Logic.HomeTowns60.HomeTowns60.Markdown(homes) + "Table: `" + Path.GetFileName(homesCsv) + "`.\n\n"), utf8);
                File.WriteAllText(homesCsv, Logic.HomeTowns60.HomeTowns60.Csv(homes), utf8);
                File.WriteAllText(lairCsv, LairSpacing50.Csv(lairs), utf8);
                File.WriteAllText(VillageCsv, Logic.Settlements43.VillageCheck51R.Csv(SettlementRows51), utf8);
            } catch (System.Exception e) {
                Plugin.Log.LogError("World check: could not write " + csv + " / " + md + ": " + e.Message);
                return VgLang.T("$vg_cmd_w44_failed", e.Message);
            }
            // `wrote` is measured from the same start, so it includes the gather time.
            var wrote = clock.ElapsedMilliseconds;
            Plugin.Log.LogInfo(string.Format("World check: {0} places, {1} problems; read in {2} ms, table and summary in {3} ms. {4}, {5}; map {6}x{6} next.",
                places.Count, problems.Count, gather, wrote, csv, md, mapSize));

            // The busy flag is set before the coroutine starts. If starting it throws, the flag is
            // cleared again so the command can be retried.
            _worldCheckBusy44 = true;
            // Console runs pass 0 as the asking uid.
            long asking = self != null ? self.Uid : 0L;
            try {
                Plugin.Instance.StartCoroutine(DrawMap44World(asking, mapSize, markerRadius, places, cfg, png, lairs, spacing));
            } catch (System.Exception e) {
                _worldCheckBusy44 = false;
                Plugin.Log.LogError("World check map not started: " + e.Message);
            }

            // The reply itself is settled before anything lands in the map.
            var msg = new List<string>();
            msg.Add(VgLang.T("$vg_cmd_w44_head", places.Count, problems.Count));
            foreach (KindRule44 r in cfg.Rules) {
                int seen = 0;
                foreach (WorldPlace44 p in places) if (p.Kind == r.Kind) seen++;
                // A kind is listed only if it was seen or configured above 0. A negative
                // configured count prints as "-", for example 2 seen against "-".
                if (seen == 0 && r.Configured <= 0) continue;
                msg.Add(VgLang.T("$vg_cmd_w44_kind", "$vg_w44_kind_" + r.Id, seen,
                    r.Configured >= 0 ? r.Configured.ToString(CultureInfo.InvariantCulture) : "-"));
            }
            msg.Add(VgLang.T("$vg_cmd_w44_files", csv, md, mapSize, png));
            return LangParts.Concat(msg.ToArray());
        }

        // The nearest valid ZDO of the set within the given horizontal distance of the point,
        // or null when there is none.
        static ZDO Nearest44World(List<ZDO> zdos, Vector3 at, float within) {
            // The best distance starts at `within`, so only ZDOs at or inside that distance
            // qualify. Because the test is <=, a later ZDO at an equal distance replaces an
            // earlier one.
            ZDO best = null; float bestd = within;
            foreach (ZDO z in zdos) {
                if (z == null || !z.IsValid()) continue;
                Vector3 p = z.GetPosition();
                float d = WorldCheck44.Flat(p.x, p.z, at.x, at.z);
                if (d <= bestd) { best = z; bestd = d; }
            }
            return best;
        }
    }
}
