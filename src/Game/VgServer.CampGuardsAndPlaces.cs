/*
 * Runs the server side of clan betrayals, guards at camps and the takeover of settlements.
 * Betrayal records live in _store4.Betrayals. Clearing one marks the store dirty and forces the
 * next PushBetrayals4 broadcast, and BetrayalFadeTick44 clears records once they are older than
 * the forgive-day setting. CampGuardTick44 stocks guards at camps that have an online player
 * within 300 units, and remembers when each camp was stocked in CampStocked44, keyed by CampKey44.
 * The _b5 half records deaths at places through OnPersonDied43b5. Tick43b5 later checks each
 * place, then either repopulates it or hands it to a bloodline, and on timers it repopulates and
 * tops up guards. Places_b5 builds a cached list of places and refills Anchors_b5, which maps
 * place ids to their ZDOs. ZdosNear_b5 returns one shared list that each call clears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;
using ZaltaVel.Settlements.Part43b4;
using ZaltaVel.Settlements.Part43b5;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Server only: returns 0 for player id 0, when no network exists, or when running as a
        /// client. A null clan clears all of the player's betrayals. A named clan clears only that
        /// one, and only if it is recorded. Returns how many were cleared.
        /// </summary>
        internal static int ClearBetrayal43b4(long playerId, BetrayalClear44 reason, string clan = null)
        {
            if (playerId == 0L || ZNet.instance == null || !ZNet.instance.IsServer()) return 0;
            EnsureStore4();
            // A named clan with no record gives an empty list, so nothing is cleared and nothing
            // is sent.
            List<string> cleared = clan == null
                ? _store4.Betrayals.ClansOf(playerId)
                : (_store4.Betrayals.Has(playerId, clan) ? new List<string> { clan } : new List<string>());
            if (cleared.Count == 0) return 0;

            OnlinePlayer online = FindOnlineByPlayerId(playerId);
            PlayerRecord record = _register?.Get(playerId);
            foreach (string bloodline in cleared)
            {
                // The begin day is read before Remove so the log lines can still report it.
                int began = _store4.Betrayals.BeganDay(playerId, bloodline);
                _store4.Betrayals.Remove(playerId, bloodline);
                // Only an online player gets the forgiven message; an offline player is not told.
                if (online != null)
                {
                    VgNet.ToPeer(online.Uid, "VG_Message", VgNet.Pkg(
                        VgLang.T("$vg_msg_p44_forgiven", VampireClans24.DisplayToken(bloodline))));
                }
                Plugin.Log.LogInfo(string.Format(
                    "BETRAYAL cleared ({0}): {1} and the {2} (began on day {3}).",
                    Answers44.ReasonWord(reason), record?.Name ?? playerId.ToString(CultureInfo.InvariantCulture),
                    bloodline, began));
                WriteLog(string.Format(CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\ts43_betrayal_cleared\t{1}({2})\tclan={3}\treason={4}\tbegan={5}",
                    DateTime.UtcNow, record != null ? record.Name : "", playerId, bloodline,
                    Answers44.ReasonWord(reason), began));
            }
            // Setting _betrayalsSent4 to null makes PushBetrayals4's text comparison fail, so the
            // next push goes out even if the text is unchanged. Betrayals43b4 gets the new set at
            // once rather than waiting for that push.
            _store4Dirty = true;
            _betrayalsSent4 = null;
            Betrayals43b4.Set(_store4.Betrayals);
            return cleared.Count;
        }

        private static void BetrayalFadeTick44()
        {
            // Nothing to fade without records, and the current day cannot be read without EnvMan.
            if (_store4.Betrayals.Count == 0 || EnvMan.instance == null) return;
            int today = Day4;
            // Records with no known begin day are given today. If any were filled in, the store is
            // saved and the list is resent.
            if (_store4.Betrayals.FillUnknownDays(today)) { _store4Dirty = true; _betrayalsSent4 = null; }
            // Falls back to 10 days when the config entry is not bound.
            int days = Module43b4.BetrayalForgiveDays?.Value ?? 10;
            // Each faded pair is a player id and a clan, cleared one clan at a time with the Fade
            // reason.
            foreach (var kv in _store4.Betrayals.Faded(today, days))
                ClearBetrayal43b4(kv.Key, BetrayalClear44.Fade, kv.Value);
        }

        /// <summary>
        /// Places a captive 3 units from the camp centre at a random angle. The ZDO is tagged with
        /// the banner, settler state 0, name, level, health, xp and equipment slots, and it is left
        /// with no owner. Any exception logs a warning and returns null.
        /// </summary>
        private static ZDO SpawnHeld4(int prefabHash, UnityEngine.Vector3 camp, string banner,
            string name, float hp, int level, int xp, string[] slots, float yaw)
        {
            try
            {
                // The angle lies in [0, 2π); for example, π/2 puts the captive at camp + (0, 0,
                // 3).
                double angle = Rng4.NextDouble() * Math.PI * 2.0;
                var pos = new UnityEngine.Vector3(
                    camp.x + (float)Math.Cos(angle) * 3f, camp.y,
                    camp.z + (float)Math.Sin(angle) * 3f);
                try
                {
                    // Height becomes max(camp height, terrain) + 0.5. If the terrain lookup
                    // throws, the whole assignment is skipped and pos.y stays at the camp height
                    // with no lift.
                    if (WorldGenerator.instance != null)
                        pos.y = Mathf.Max(pos.y, WorldGenerator.instance.GetHeight(pos.x, pos.z)) + 0.5f;
                }
                catch { }

                ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefabHash);
                zdo.Persistent = true;
                zdo.Type = ZDO.ObjectType.Default;
                zdo.SetPrefab(prefabHash);
                zdo.SetRotation(UnityEngine.Quaternion.Euler(0f, yaw, 0f));
                zdo.Set("vg_s43_captive", banner);
                zdo.Set("vs_state", 0);
                if (!string.IsNullOrEmpty(name)) zdo.Set("vs_settlername", name);
                // A level of 1 or less and a health of 0 or less are not written, so the prefab's
                // own values apply.
                if (level > 1) zdo.Set(ZDOVars.s_level, level);
                if (hp > 0f) zdo.Set(ZDOVars.s_health, hp);
                zdo.Set("vs_xp", xp);
                // Slots are copied in pairs up to the shorter of SlotKeys and slots; empty entries
                // are skipped.
                for (int i = 0; i < SettlerEquipment.SlotKeys.Length && i < slots.Length; i++)
                    if (!string.IsNullOrEmpty(slots[i]))
                        zdo.Set(SettlerEquipment.SlotKeys[i], slots[i]);

                zdo.SetOwner(0L);
                return zdo;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("P-VAMP-43b part 4: the captive could not be placed at the camp: "
                                      + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Skips the send when the text is unchanged and is either empty or was sent less than 30
        /// seconds ago. For example, with the last send at 80, unchanged text is held back at 100
        /// and resent at 110. Unchanged empty text is never resent.
        /// </summary>
        private static void PushBetrayals4(double now)
        {
            string json = _store4.Betrayals.ToText();
            if (json == _betrayalsSent4 && (json.Length == 0 || now - _betrayalsAt4 < 30.0)) return;
            _betrayalsSent4 = json;
            _betrayalsAt4 = now;
            Betrayals43b4.Set(_store4.Betrayals);
            VgNet.ToEveryone("VG_S43Betrayals", VgNet.Pkg(json));
        }

        /// <summary>
        /// Looks within 48 units of the heart for any seer that Answers44.IsPlaceSeer accepts, and
        /// returns true on the first one. A null heart gives false.
        /// </summary>
        private static bool HasPlaceSeer44(ZDO heart)
        {
            if (heart == null) return false;
            UnityEngine.Vector3 h = heart.GetPosition();
            // RaceLooks73.Seers and SettlerPrefabs.SeerHashes are read by the same index, so entry
            // i of one must match entry i of the other.
            for (int i = 0; i < RaceLooks73.Seers.Length; i++)
                foreach (ZDO z in ScanNear4(h, 48f, SettlerPrefabs.SeerHashes[i]))
                    if (Answers44.IsPlaceSeer(RaceLooks73.Seers[i], Settlers43b4.StateOf(z),
                        Settlers43b4.IsCaptiveZdo(z), Camps43b.Flat(z.GetPosition().x, z.GetPosition().z, h.x, h.z),
                        48f)) return true;
            return false;
        }

        private static long CampKey44(UnityEngine.Vector3 c)
        {
            // The rounded x goes in the high 32 bits. The rounded z, cast to uint, fills only the
            // low 32 bits, so different rounded pairs give different keys. Example: (10.4, -3)
            // gives (10 << 32) ^ 0xFFFFFFFD. Camps that round to the same pair share one key.
            return ((long)Mathf.RoundToInt(c.x) << 32) ^ (uint)Mathf.RoundToInt(c.z);
        }

        /// <summary>
        /// Returns only living camp guards. A ZDO with no stored health counts as alive, because
        /// the default is 1.
        /// </summary>
        private static List<ZDO> CampGuards44(UnityEngine.Vector3 at, float radius)
        {
            var guards = new List<ZDO>();
            foreach (ZDO z in ScanNear4(at, radius, SabbatHash4))
                if (z.GetBool("vg_s43_camp_guard", false) && z.GetFloat(ZDOVars.s_health, 1f) > 0f)
                    guards.Add(z);
            return guards;
        }

        private static void CampGuardTick44(double now)
        {
            // Defaults to 4 guards. Nothing is done while that is 0, while no one is online, or
            // before ZDOMan exists.
            int want = Module43b4.CampGuards?.Value ?? 4;
            if (want <= 0 || _online.Count == 0 || ZDOMan.instance == null) return;
            float respawnMinutes = Module43b4.CampGuardRespawnMinutes?.Value ?? 30f;
            int worldSeed = WorldSeed4();
            foreach (UnityEngine.Vector3 camp in Camps4())
            {
                bool playerNear = false;
                foreach (OnlinePlayer p in _online)
                    if (p.Zdo != null && Camps43b.Flat(p.Zdo.GetPosition().x, p.Zdo.GetPosition().z,
                        camp.x, camp.z) <= 300f)
                    {
                        playerNear = true;
                        break;
                    }
                // Camps with no online player within 300 flat units are left alone.
                if (!playerNear) continue;
                bool undrawn = !ZaltaVel.Settlements.Raids.Abduction.CampClearedNear(camp);
                long key = CampKey44(camp);
                bool stocked = CampStocked44.TryGetValue(key, out double stockedAt);
                // A stocked camp is restocked once the respawn time has passed. For example, 30
                // minutes is 1800 s, so stockedAt 1000 is due at now 2800. A respawn time of 0 or
                // less turns returns off.
                bool returns = stocked && respawnMinutes > 0f && now - stockedAt >= respawnMinutes * 60.0;
                if (!stocked || returns)
                {
                    // Living guards are counted only at a camp that is not cleared; a cleared camp
                    // counts as having none.
                    int alive = undrawn ? CampGuards44(camp, 30f).Count : 0;
                    int spawn = Answers44.CampGuardsToSpawn(undrawn, true, want, alive, stocked, returns);
                    // Only a camp that is not cleared gets a stock time, so a cleared camp is
                    // checked again on every tick.
                    if (undrawn) CampStocked44[key] = now;
                    if (spawn > 0)
                    {
                        string clan = Camps43b.ClanFor(worldSeed, camp.x, camp.z);
                        // The living count is the first layout index, so new guards take the spots
                        // after those the current guards are assumed to hold, out of `want` spots
                        // in all.
                        int made = SpawnCampGuards44(camp, clan, spawn, alive, want);
                        Plugin.Log.LogInfo(string.Format(
                            "Bloodreaver camp at ({0:0},{1:0}): {2} guard(s) of the {3} {4}.",
                            camp.x, camp.z, made, clan, stocked ? "came back" : "hold it"));
                    }
                }
            }
        }

        /// <summary>
        /// Each guard gets the next spot of the "camp-guards" layout, sits on the ground and faces
        /// the camp centre. Stops at the first failed creation and returns how many were made.
        /// </summary>
        private static int SpawnCampGuards44(UnityEngine.Vector3 camp, string clan, int count,
            int firstIndex, int total)
        {
            int made = 0;
            int genCap = RaiderRules.NpcGeneration(VgConfig12.NpcVampireGeneration.Value);
            for (int i = 0; i < count; i++)
            {
                float fx;
                float fgy;
                float fz;
                LayoutRead47.GuardSpot(Layouts47Game.Get("camp-guards"), firstIndex + i,
                    Math.Max(1, total), 6f, out fx, out fgy, out fz);
                float x = camp.x + fx;
                float z = camp.z + fz;
                float y = camp.y;
                // Ground is max(camp height, terrain); the layout's vertical offset and 0.5 are
                // added after. A failed terrain lookup keeps the camp height.
                try { if (WorldGenerator.instance != null) y = Mathf.Max(y, WorldGenerator.instance.GetHeight(x, z)); }
                catch { }
                var pos = new UnityEngine.Vector3(x, y + 0.5f + fgy, z);
                UnityEngine.Vector3 toward = camp - pos;
                toward.y = 0f;
                // A guard closer than 0.1 units to the centre on the flat plane would give
                // LookRotation a near-zero vector, so identity is used instead.
                var rot = toward.sqrMagnitude > 0.01f ? UnityEngine.Quaternion.LookRotation(toward)
                    : UnityEngine.Quaternion.identity;
                ZDO zdo = Create_b5("VG_SabbatVampire", pos, rot);
                if (zdo == null) break;

                // vg_s43_camp_guard is the flag CampGuards44 looks for. vg_s43_guard lets
                // Guards_b5 count a camp guard too when it stands near a place.
                zdo.Set("vg_npc_kind", "raiders");
                zdo.Set("vg_npc_raid", 0L);
                zdo.Set("SLS_MULT", true);
                zdo.Set("vg_npc_bloodline", clan ?? "");
                zdo.Set("vg_npc_generation", genCap);
                zdo.Set("vg_npc_base", camp);
                zdo.Set("vg_s43_guard", true);
                zdo.Set("vg_s43_camp_guard", true);
                made++;
            }
            return made;
        }

        /// <summary>
        /// Removes every living camp guard within 70 units of the totem, a wider ring than the 30
        /// units used for counting. Errors are logged, not thrown.
        /// </summary>
        private static void RemoveCampGuards4(UnityEngine.Vector3 totem)
        {
            try
            {
                foreach (ZDO z in CampGuards44(totem, 70f))
                    Destroy4(z);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("P-VAMP-44: the camp's guards were not removed: " + e.Message);
            }
        }

        private static bool RevealedHere44(long playerId, ZDO heart)
        {
            // Only a ZDO with the heart prefab can be revealed; the key comes from the heart's x
            // and z.
            if (heart == null || _register == null || heart.GetPrefab() != HeartHash43) return false;
            UnityEngine.Vector3 h = heart.GetPosition();
            return _register.IsRevealedTo(playerId, SettlerRules43b.HeartKey(h.x, h.z));
        }

        /// <summary>
        /// After this, every camp counts as never stocked on the next guard tick.
        /// </summary>
        internal static void Reset44a()
        {
            CampStocked44.Clear();
        }

        // P-VAMP-43b part 5 - the server half of settlements taken back.
        private static int GuardHash_b5
        {
            // Computed on each read.
            get { return StringExtensionMethods.GetStableHashCode("VG_SabbatVampire"); }
        }

        private static int TotemHash_b5
        {
            get { return StringExtensionMethods.GetStableHashCode("VS_CampTotem"); }
        }

        private static double Now_b5
        {
            // Real seconds since startup, not game time; every _b5 timer and the place cache use
            // it.
            get { return Time.realtimeSinceStartupAsDouble; }
        }

        private static long Day_b5
        {
            // 0 when no environment manager exists yet.
            get { return EnvMan.instance != null ? EnvMan.instance.GetCurrentDay() : 0; }
        }

        // ------------------------------------------------------------------ death + kill

        internal static void OnPersonDied43b5(UnityEngine.Vector3 place, long killerPlayerId,
            string killerClan)
        {
            if (!Config43b5.On || !SettlementsModule43.Active) return;
            // Uses the cached place list, which may be up to 30 seconds old, so a death at a very
            // new place can be missed.
            PlaceRef43 p = Takeover43b.PlaceAt(Places_b5(false), place.x, place.z, 8f);
            if (p == null) return;
            // A creature that died while killing names its bloodline; a player names theirs.
            string clan = killerClan ?? "";
            // A player killer replaces killerClan entirely. An unknown player, a player who is not
            // a vampire, or one whose bloodline is not a vampire clan gives an empty clan.
            if (killerPlayerId != 0L)
            {
                PlayerRecord r = _register?.Get(killerPlayerId);
                clan = r != null && r.IsVampire && VampireClans24.IsVampireClan(r.Bloodline)
                    ? r.Bloodline : "";
            }
            // The place is only judged later, in Tick43b5, once the check delay has passed.
            Deaths_b5.Died(p.Id, killerPlayerId, clan, Now_b5, Config43b5.CheckDelaySeconds.Value);
            // The creature's clan goes to the other death handlers only when no player did the
            // killing.
            OnPersonKilled53_4(p, killerPlayerId, killerPlayerId == 0L ? killerClan : null);
            OnPersonDied54_1(place, killerPlayerId, killerPlayerId == 0L ? killerClan : null);
        }

        internal static void OnTotemBroken43b5(long playerId, UnityEngine.Vector3 pos, string clan,
            bool takenPlace)
        {
            // Picks the nearest taken-over place whose radius plus 20 reaches the totem. For
            // example, a radius of 45 accepts a totem up to 65 units away.
            if (!takenPlace || !SettlementsModule43.Active) return;
            List<PlaceRef43> places = Places_b5(true);
            PlaceRef43 near = null;
            float bestD = float.MaxValue;
            foreach (PlaceRef43 p in places)
            {
                if (p.State != PlaceState43.TakenOver) continue;
                float d = SettlementServer43.Flat(p.X, p.Z, pos.x, pos.z);
                if (d <= p.Radius + 20f && d < bestD) { near = p; bestD = d; }
            }
            if (near == null)
            {
                Plugin.Log.LogInfo(string.Format(
                    "Settlement takeover: a taken place's totem broke at ({0:0},{1:0}), but no taken place is near it.",
                    pos.x, pos.z));
                return;
            }
            // Free_b5 frees the place and returns how many of its guards are left.
            int left = Free_b5(near, playerId, "totem");
            Plugin.Log.LogInfo(string.Format(
                "Settlement takeover: place at ({0:0},{1:0}) freed (totem broken by {2}); {3} guards left.",
                near.X, near.Z, playerId, left));
        }

        // ------------------------------------------------------------------ the tick

        internal static void Tick43b5()
        {
            if (!SettlementsModule43.Active || ZDOMan.instance == null || !Config43b5.On) return;
            double now = Now_b5;

            // Due places are looked up in a fresh list; ids that no longer match a place are
            // skipped.
            if (Deaths_b5.Pending)
            {
                List<long> due = Deaths_b5.Due(now);
                if (due.Count > 0)
                {
                    List<PlaceRef43> all = Places_b5(true);
                    foreach (long id in due)
                    {
                        PlaceRef43 pr = all.Find(x => x.Id == id);
                        if (pr == null) continue;
                        int living = CountPeople_b5(pr);
                        // The town fills its own houses back up first; only a place it will
                        // not, or cannot, repopulate falls to the bloodline.
                        if (Repopulate60Towns(pr, living)) Deaths_b5.Forget(id);
                        else if (Takeover43b.ShouldTakeOver(pr.Kind, pr.State, anchorExists: Anchors_b5.ContainsKey(pr.Id),
                            built: pr.Built, livingPeople: living))
                        {
                            // The clan is picked from the place's recent death memory, with a
                            // random roll passed in.
                            string clan = Deaths_b5.ClanFor(id, now,
                                Config43b5.RaidMemorySeconds.Value, Rng_b5.Next());
                            Takeover_b5(pr, clan, "all dead (last kill by "
                                + Deaths_b5.LastKiller(id).ToString(CultureInfo.InvariantCulture) + ")");
                            Deaths_b5.Forget(id);
                        }
                    }
                }
            }

            // Repopulation runs every 30 seconds and guard top-up every 60.
            if (now >= _nextRepop_b5) { _nextRepop_b5 = now + 30.0; Repopulate_b5(); }
            if (now >= _nextGuards_b5) { _nextGuards_b5 = now + 60.0; TopUpGuards_b5(now); }
        }

        // ------------------------------------------------------------------ ZDO access

        private static string PrefabName_b5(int hash)
        {
            // The name and the character and container flags are cached per hash together. A hash
            // looked up with no scene or prefab stays cached as "" and false.
            if (PrefabNames_b5.TryGetValue(hash, out string named)) return named;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            named = prefab != null ? prefab.name : "";
            PrefabNames_b5[hash] = named;
            CharacterPrefab_b5[hash] = prefab != null && prefab.GetComponent<Character>() != null;
            ContainerPrefab_b5[hash] = prefab != null && prefab.GetComponent<Container>() != null;
            return named;
        }

        private static bool IsCharacter_b5(int hash)
        {
            // Called only to make sure the flag caches are filled for this hash.
            PrefabName_b5(hash);
            return CharacterPrefab_b5.TryGetValue(hash, out bool c) && c;
        }
        private static bool IsContainer_b5(int hash)
        {
            PrefabName_b5(hash);
            return ContainerPrefab_b5.TryGetValue(hash, out bool c) && c;
        }

        /// <summary>
        /// Returns the name of the nearest location within `within` whose name passes `fits`, or ""
        /// if there is none. Because of the &lt;=, a tie goes to the one seen later.
        /// </summary>
        private static string LocNameAt_b5(UnityEngine.Vector3 pos, float within,
            Func<string, bool> fits)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances == null) return "";
            string best = "";
            float bestD = within;
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                ZoneSystem.LocationInstance loc = li;
                string name = LocName41(loc);
                if (!fits(name)) continue;
                float d = SettlementServer43.Flat(loc.m_position.x, loc.m_position.z, pos.x, pos.z);
                if (d <= bestD) { best = name; bestD = d; }
            }
            return best;
        }

        private static string Biome_b5(UnityEngine.Vector3 pos)
        {
            return WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(pos).ToString() : "";
        }

        /// <summary>
        /// Cached per heart for as long as the cache lives. A location within 64 units that names a
        /// settled kind other than a VV town decides the kind; otherwise the biome does.
        /// </summary>
        private static PlaceKind43 HeartKind_b5(ZDO heart)
        {
            long key = IdKey43(heart.m_uid);
            if (HeartKinds_b5.TryGetValue(key, out PlaceKind43 cached)) return cached;

            UnityEngine.Vector3 pos = heart.GetPosition();
            string name = LocNameAt_b5(pos, 64f, n =>
            {
                PlaceKind43 k = Places43b.KindOf(n);
                return k != PlaceKind43.None && k != PlaceKind43.VvTown;
            });
            PlaceKind43 kind = name.Length > 0
                ? Places43b.KindOf(name)
                : Takeover43b.KindFromBiome(Biome_b5(pos));
            HeartKinds_b5[key] = kind;
            return kind;
        }

        /// The settlements there are: every VS heart whose place has people, plus every VV
        /// town site.
        private static List<PlaceRef43> Places_b5(bool fresh)
        {
            // Unless fresh is asked for, the list is reused for 30 seconds. Anchors_b5 is only
            // rebuilt on a real rebuild, so it always matches the last list that was built.
            if (!fresh && _places_b5 != null && Now_b5 - _placesAt_b5 < 30.0) return _places_b5;
            var list = new List<PlaceRef43>();
            Anchors_b5.Clear();
            if (ZDOMan.instance == null) { _places_b5 = list; return list; }

            float r = Config43b5.PlaceRadius.Value;
            float margin = Config43b5.VvTownMargin.Value;

            // groups[0] holds hearts and groups[1] holds sites, in the order the names are given.
            List<ZDO>[] groups = AllWithPrefabs43(new[] { "VS_VillageHeart", "VG_VillageSite" });
            foreach (ZDO z in groups[0])
                if (z != null && z.IsValid() && !IsTownHeart55_4(z))
                {
                    PlaceKind43 k = HeartKind_b5(z);
                    if (!Places43b.HasPeople(k)) continue;
                    list.Add(Ref_b5(z, k, Takeover43b.RadiusOf(k, r, 0f, margin), built: true, name: ""));
                }
            foreach (ZDO z in groups[1])
                if (z != null && z.IsValid())
                {
                    // A site's radius comes from its definition, or 45 if it has none; it counts
                    // as built when vg_site_state is 1.
                    VillageSiteDef def = SiteAt41(z.GetPosition(), out _);
                    bool built = z.GetInt("vg_site_state", 0) == 1;
                    list.Add(Ref_b5(z, PlaceKind43.VvTown,
                        Takeover43b.RadiusOf(PlaceKind43.VvTown, r,
                            def != null ? def.DefaultRadius : 45f, margin), built,
                        z.GetString("vg_site_name", "")));
                }
            list.Sort(Takeover43b.Order);
            _places_b5 = list;
            _placesAt_b5 = Now_b5;
            return list;
        }

        /// <summary>
        /// Reads the takeover state, clan and freed day stored on the ZDO, and records the ZDO in
        /// Anchors_b5 under the place id.
        /// </summary>
        private static PlaceRef43 Ref_b5(ZDO z, PlaceKind43 kind, float radius, bool built, string name)
        {
            UnityEngine.Vector3 pos = z.GetPosition();
            var p = new PlaceRef43
            {
                Id = IdKey43(z.m_uid),
                Kind = kind, X = pos.x, Y = pos.y, Z = pos.z, Radius = radius,
                Built = built, Name = name ?? "",
                State = Takeover43b.StateOf(z.GetInt("vg_s43_place_state", 0)),
                Clan = z.GetString("vg_s43_clan", ""),
                FreedDay = z.GetLong("vg_s43_freed_day", 0L),
                Biome = Biome_b5(pos),
                HasAnchor = true,
            };
            Anchors_b5[p.Id] = z;
            return p;
        }

        /// Every place there is to speak of: the ones with an anchor, plus every location
        /// with people that has none.
        private static List<PlaceRef43> ListRows_b5()
        {
            // Adds locations with people that have no anchor, as rows with Id 0. A town is skipped
            // if an anchored town lies within 4 units. Any other kind is skipped if any anchored
            // row lies within 64 units. Rows added here are not anchored, so they never hide later
            // locations.
            var rows = new List<PlaceRef43>(Places_b5(true));
            ZoneSystem zs = ZoneSystem.instance;
            if (zs?.m_locationInstances != null)
                foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
                {
                    PlaceKind43 kind = Places43b.KindOf(LocName41(li));
                    if (!Places43b.HasPeople(kind)) continue;
                    UnityEngine.Vector3 at = li.m_position;
                    float within = kind == PlaceKind43.VvTown ? 4f : 64f;
                    if (rows.Exists(r => r.HasAnchor && r.Kind == kind
                                         && SettlementServer43.Flat(r.X, r.Z, at.x, at.z) <= within)) continue;
                    // A town is its own settlement; any other place near an anchored one is the same.
                    if (kind != PlaceKind43.VvTown
                        && rows.Exists(r => r.HasAnchor && SettlementServer43.Flat(r.X, r.Z, at.x, at.z) <= within)) continue;
                    rows.Add(new PlaceRef43
                    {
                        Id = 0L, Kind = kind, X = at.x, Y = at.y, Z = at.z,
                        HasAnchor = false, Built = false, Biome = Biome_b5(at),
                    });
                }
            rows.Sort(Takeover43b.Order);
            return rows;
        }

        /// Everything the world holds within a radius of a point.
        private static List<ZDO> ZdosNear_b5(UnityEngine.Vector3 c, float r)
        {
            // Near_b5 is shared, so callers must finish with the result before the next call. The
            // code treats each zone as 64 units wide. For example, r = 85 spans 2 zones each way,
            // a 5×5 block. Distance is measured on x and z only.
            Near_b5.Clear();
            ZDOMan zm = ZDOMan.instance;
            if (zm?.m_objectsBySector == null) return Near_b5;
            Vector2s zone = ZoneSystem.GetZone(c);
            int zoneSpan = Mathf.CeilToInt(r / 64f);
            float r2 = r * r;
            for (int dx = -zoneSpan; dx <= zoneSpan; dx++)
                for (int dz = -zoneSpan; dz <= zoneSpan; dz++)
                {
                    ZoneSystem.SectorIndex idx = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dz);
                    if ((long)idx.Sector >= zm.m_objectsBySector.Length) continue;
                    List<ZDO> sector = zm.m_objectsBySector[idx.Sector];
                    if (sector == null) continue;
                    foreach (ZDO z in sector)
                    {
                        if (z == null || !z.IsValid()) continue;
                        UnityEngine.Vector3 p = z.GetPosition();
                        float ex = p.x - c.x, ez = p.z - c.z;
                        if (ex * ex + ez * ez <= r2) Near_b5.Add(z);
                    }
                }
            return Near_b5;
        }

        /// A character ZDO as an <see cref="PersonRef43"/>, or none of our business.
        private static bool PersonRef_b5(ZDO z, out PersonRef43 person)
        {
            // Takes only character prefabs and never the guard prefab. A person prefab counts, and
            // so does any other character that reads as a VV villager. Missing health reads as 1.
            person = default(PersonRef43);
            int hash = z.GetPrefab();
            if (!IsCharacter_b5(hash)) return false;
            if (hash == GuardHash_b5) return false;
            string prefab = PrefabName_b5(hash);
            bool villager = !Takeover43b.IsPersonPrefab(prefab)
                            && Game.Villages.VvInterop.ReadVillager(z, out _);
            if (!villager && !Takeover43b.IsPersonPrefab(prefab)) return false;
            UnityEngine.Vector3 p = z.GetPosition();
            person = new PersonRef43
            {
                Prefab = prefab, X = p.x, Z = p.z,
                SettlerState = z.GetInt("vs_state", 0),
                Villager = villager,
                Health = z.GetFloat(ZDOVars.s_health, 1f),
            };
            return true;
        }

        private static int CountPeople_b5(PlaceRef43 p)
        {
            var persons = new List<PersonRef43>();
            foreach (ZDO z in ZdosNear_b5(new UnityEngine.Vector3(p.X, p.Y, p.Z), p.Radius))
                if (PersonRef_b5(z, out PersonRef43 person)) persons.Add(person);
            // Takeover43b decides who counts as living among the people found inside the radius.
            return Takeover43b.CountPeople(persons, p.X, p.Z, p.Radius);
        }

        private static List<ZDO> Guards_b5(PlaceRef43 p)
        {
            var guards = new List<ZDO>();
            int hash = GuardHash_b5;
            // Searches 40 units beyond the place radius for living ZDOs of the guard prefab that
            // carry the guard flag.
            foreach (ZDO z in ZdosNear_b5(new UnityEngine.Vector3(p.X, p.Y, p.Z), p.Radius + 40f))
                if (z.GetPrefab() == hash
                    && z.GetBool("vg_s43_guard", false)
                    && z.GetFloat(ZDOVars.s_health, 1f) > 0f)
                    guards.Add(z);
            return guards;
        }

        // ------------------------------------------------------------------ making things

        private static ZDO Create_b5(string prefabName, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot)
        {
            // Returns null with a warning when the prefab or ZDOMan is missing. Persistence, type
            // and the distant flag are copied from the prefab's ZNetView; with no ZNetView the ZDO
            // is persistent with the default type.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null || ZDOMan.instance == null)
            {
                Plugin.Log.LogWarning("Settlement takeover: prefab not found: " + prefabName);
                return null;
            }
            int hash = StringExtensionMethods.GetStableHashCode(prefabName);
            ZNetView nv = prefab.GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = nv == null || nv.m_persistent;
            zdo.Type = nv != null ? nv.m_type : ZDO.ObjectType.Default;
            zdo.Distant = nv != null && nv.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            return zdo;
        }

        /// Ground level for a new settler.
        private static float GroundY_b5(PlaceRef43 p, float x, float z)
        {
            float fallback = p.Y;
            // Inside the CitySafe100 height range the place's own height is used, without a
            // terrain check. Otherwise the higher of the place and the terrain is used. For
            // example, place 30 and terrain 32 give 32.5.
            if (ZaltaVel.Logic.Nidavellir100.CitySafe100.Inside(fallback)) return fallback + 0.5f;
            if (WorldGenerator.instance != null)
                fallback = Mathf.Max(fallback, WorldGenerator.instance.GetHeight(x, z));
            return fallback + 0.5f;
        }
    }
}
