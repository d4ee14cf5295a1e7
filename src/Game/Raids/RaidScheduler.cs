using System;
using System.Collections.Generic;
using ZaltaVel.Logic;
using ZaltaVel.Settlements.Part43b4;
using UnityEngine;

namespace ZaltaVel.Game.Raids
{
    /// <summary>Server side of the raids: rolls them, tracks their NPCs and ends them. The NPCs are spawned on the target's client.</summary>
    internal static class RaidScheduler
    {
        /// <summary>
        /// Kinds are keyed by their Kind name. A null kind or a second kind with a name already
        /// registered is ignored, so the first registration wins.
        /// </summary>
        internal static void Register(IRaidKind kind)
        {
            if (kind == null || Kinds.Exists(k => k.Kind == kind.Kind)) return;
            Kinds.Add(kind);
        }

        internal static IRaidKind KindOf(string kind)
        {
            return Kinds.Find(k => k.Kind == kind);
        }

        /// <summary>
        /// Replaces the generator behind raid rolls, sizes, seeds and clan seed draws, so a fixed
        /// seed repeats the same draws.
        /// </summary>
        internal static void Seed(int seed) { _rng = new System.Random(seed); }

        /// <summary>The RPCs a raid needs.</summary>
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_RaidAnnounce", (sender, pkg) => RaidClient.OnAnnounce(sender, pkg));
            VgNet.Client(rpc, RpcRaidSpawn, (sender, pkg) => OnSpawnRequest(sender, pkg));
            VgNet.Server(rpc, RpcRaidSpawned, (sender, pkg) => OnSpawned(sender, pkg));
        }

        /// <summary>Server tick.</summary>
        internal static void ServerTick()
        {
            // Only the server rolls and tracks raids. Clients reach this file only through the
            // spawn request and announce RPCs.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) return;
            var reg = VgServer.RegisterForModules;
            if (reg == null) return;

            float now = Time.time;
            long nowUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool night = EnvMan.IsNight();

            // -1 marks "not started". The first tick sets it to now, so the first regular check
            // comes one full interval later.
            if (_lastCheck < 0f) _lastCheck = now;

            // Raid NPCs can be left in the world by an earlier session (the server restarted
            // or the world was closed with raids still running). Those are not in this
            // session's list, so sweep the stale ones.
            if (!_leftoversDone) SweepLeftovers();

            // Blood Moon: once per night a raid check can be forced, if configured.
            bool moon = VgServer.BloodMoonActive37;
            // The flag clears only once the Blood Moon is over. A forced check therefore happens
            // once per Blood Moon night, not on every tick of it.
            if (!moon) _moonRolled38 = false;
            bool moonForced = moon && night && !_moonRolled38
                && (VgConfig38.BloodMoonForceRaid?.Value ?? true);
            if (moonForced) _moonRolled38 = true;

            // A forced check also resets the interval timer, as any check does.
            if (moonForced || RaidRules.CheckDue(now - _lastCheck, VgConfig12.CheckIntervalMinutes.Value))
            {
                _lastCheck = now;
                RollAll(reg, night, nowUtc);
            }

            // NPC presence is polled at most every 2 s. Ending flags and the spawn timeout are
            // still checked every tick.
            bool npcCheck = now - _lastNpcCheck >= 2f;
            if (npcCheck) _lastNpcCheck = now;

            // The loop runs backwards because Finish removes the entry at index i.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                RaidInstance raid = Active[i];

                // When it is time to go, the NPCs stop fighting and walk away — the raid ends
                // when they are gone (or after the grace period).
                if (!raid.Ending && (RaidRules.MustEnd(raid.Kind, RaiderRules.IndoorNight(night, raid.City))
                    || raid.City && ZaltaVel.Logic.Nidavellir100.BreakIn100.MustEnd(now - raid.StartedTime, Nidavellir100.Config100Forge.BreakInMinutesValue)))
                {
                    raid.Ending = true;
                    raid.EndingSince = now;
                }

                // Before the client reports, Npcs is empty and AliveCount would be 0. This guard
                // keeps the raid from ending as "defeated" before anything spawned.
                if (!raid.SpawnReported)
                {
                    // After 60 s with no report, the raid is dropped, for example when the target
                    // has logged out.
                    if (now - raid.StartedTime > SpawnReportTimeout)
                    {
                        Finish(i, "no spawn report");
                    }
                    continue;
                }

                if (!npcCheck) continue;

                int alive = AliveCount(raid);
                if (alive == 0)
                {
                    // Finish compares against these exact strings: "defeated" triggers the raiders
                    // reward report.
                    Finish(i, raid.Ending ? "fled" : "defeated");
                }
                else if (raid.Ending && now - raid.EndingSince > VgConfig12.FleeSeconds.Value + EndGrace)
                {
                    // Some clung to the terrain and never reached the edge: remove them.
                    DestroyLeftovers(raid);
                    Finish(i, "fled (leftovers removed)");
                }
            }

            // Re-announce the running ones for players who logged in mid-raid.
            if (now - _lastResend >= 10f)
            {
                _lastResend = now;
                foreach (RaidInstance raid in Active) Announce(raid, true, false);
            }
        }

        private static void RollAll(GenerationRegister reg, bool night, long nowUtc)
        {
            // Expired cooldowns are pruned before any eligibility check reads them.
            RaidRules.Prune(reg.Data.RaidCooldowns, nowUtc);
            bool moonActive = VgServer.BloodMoonActive37;
            // Cleared only outside the Blood Moon, so a night gets at most one forced raiders
            // raid.
            if (!moonActive) _moonRaidStarted38 = false;
            float searchRadius = VgConfig12.BaseRadius.Value;

            foreach (IRaidKind kind in Kinds)
            {
                if (!RaidRules.TimeAllows(kind.Kind, night)) continue;

                // Targets is a shared static list, refilled for each kind.
                Targets.Clear();
                // A kind whose search throws is skipped for this roll. The other kinds still roll.
                try { kind.FindTargets(Targets); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Raids: " + kind.Kind + " target search failed: " + ex.Message);
                    continue;
                }

                foreach (RaidTarget target in Targets)
                {
                    // StartBreakIn builds the key with the same formula. Keep both in step, or
                    // break-ins and rolled raids stop sharing a base's cooldown.
                    string baseKey = RaidRules.BaseKey(kind.Kind, target.AnchorPos.x, target.AnchorPos.z, searchRadius * 2f);
                    float dist = Vector3.Distance(target.PlayerPos, target.AnchorPos);
                    // Rebuilt for each target because Start, further down this loop, adds to
                    // Active. A second target at the same base then sees the raid just started.
                    ActiveBases.Clear();
                    foreach (RaidInstance r in Active) ActiveBases.Add(r.BaseKey);
                    if (!ZaltaVel.Game.Villages.VillageSense.RaidAllowed(target.AnchorPos, target.PlayerPos)) continue; // village ground is never targeted
                    if (!RaidRules.Eligible(kind.Kind, night, target.IsVampire, dist, searchRadius,
                        reg.Data.RaidCooldowns, baseKey, nowUtc, ActiveBases)) continue;

                    // Blood Moon: the raiders' chance is scaled up, and one raiders raid
                    // a night can be forced past the roll.
                    bool bloodReaver = moonActive && kind.Kind == "raiders";
                    float chance = BloodMoonRaid38.Chance(kind.Chance, bloodReaver, VgConfig38.BloodMoonRaidChanceFactor?.Value ?? 4f);
                    bool forcedBloodMoon = BloodMoonRaid38.Force(bloodReaver, VgConfig38.BloodMoonForceRaid?.Value ?? true, _moonRaidStarted38);
                    // A forced Blood Moon raid skips the chance roll but not the eligibility
                    // checks above.
                    if (!forcedBloodMoon && !RaidRules.Roll(_rng, chance)) continue;

                    // Other features may claim this roll instead of a raid.
                    if (Raids43b4.SeerHolds(kind.Kind, target, baseKey)) continue;
                    if (ZaltaVel.Game.Vcb51.Vcb51Game.WatchHolds(kind.Kind, target, baseKey)) continue;
                    {
                        var _r = Start(reg, kind, target, baseKey, nowUtc);
                        // The forced raid counts as used only when Start actually returned a raid.
                        // A refused start leaves it for a later target.
                        if (bloodReaver && _r != null)
                        {
                            if (forcedBloodMoon)
                                Plugin.Log.LogInfo("Blood Moon: the night's Bloodreaver raid goes to " + target.Name + "'s base (no roll).");
                            _moonRaidStarted38 = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts a raid. SERVER ONLY.
        /// <para>seed defaults to the camp's clan seed when a camp is picked, else to one drawn
        /// from the server's generator. A raid staged at a breach picks no camp and comes
        /// out of the breach.</para>
        /// </summary>
        internal static RaidInstance Start(GenerationRegister reg, IRaidKind kind, RaidTarget t,
            string baseKey, long nowUtc, int? seed = null, Vector3? breach = null)
        {
            // Nidavellir is raided only through a break-in.
            if (breach == null
                && (Nidavellir100.ForgeGame100.InCity(t.AnchorPos) || Nidavellir100.ForgeGame100.InCity(t.PlayerPos)))
            {
                Plugin.Log.LogInfo("Raid (" + kind.Kind + ") at " + t.Name
                    + "'s base refused: inside Nidavellir (break-ins come only through the mines).");
                return null;
            }
            // A village is never a raid's target; raids staged at a breach skip this check.
            if (breach == null && !ZaltaVel.Game.Villages.VillageSense.RaidAllowed(t.AnchorPos, t.PlayerPos))
            {
                Plugin.Log.LogInfo("Raid (" + kind.Kind + ") at " + t.Name + "'s base refused: inside a village.");
                return null;
            }
            // A breach raid gets a default pick, which has Found false, so no clan seed and no
            // abduction follow-up apply.
            var shell = breach == null
                ? Raids43b4.CampFor(kind.Kind, t.AnchorPos)
                : default(CampPick43b4);
            // This draws from _rng only when a camp was found, which shifts the later draws of the
            // same generator.
            if (seed == null && shell.Found) seed = AdminTools26.SeedForClan(shell.Clan, _rng.Next());
            int from; int to;
            kind.SizeRange(out from, out to);

            // Size partly follows how much of the game the player has beaten.
            int keyCount = RaidRules.CountKeys(VgConfig12.ProgressionKeys.Value,
                k => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(k));

            // Id is the session counter plus nowUtc * 1000. For example, nowUtc 2000 with counter
            // 3 gives 2,000,003. It is never 0, which the leftover sweep relies on to treat
            // untagged NPCs as belonging to no raid.
            var raid = new RaidInstance
            {
                Id = _nextRaidId++ + nowUtc * 1000L,
                Kind = kind.Kind,
                BaseKey = baseKey,
                BasePos = t.AnchorPos,
                TargetUid = t.Uid,
                TargetPlayerId = t.PlayerId,
                TargetName = t.Name ?? "",
                Seed = seed ?? _rng.Next(),
                StartedUtc = nowUtc,
                StartedTime = Time.time,
                Size = RaidRules.GroupSize(_rng, from, to, keyCount, VgConfig12.PackScalePerBoss.Value),
                HasOrigin = breach != null || shell.Found,
                Origin = breach != null ? breach.Value : shell.Position,
                City = breach != null // a raid staged at a breach spot is the defence of a hall
            };
            // The raid is added before the spawn RPC goes out, since OnSpawned looks the reply up
            // by Id in Active.
            Active.Add(raid);

            // The cooldown starts when the raid starts, not when it ends, and is saved straight
            // away.
            RaidRules.StartCooldown(reg.Data.RaidCooldowns, baseKey, nowUtc, VgConfig12.CooldownMinutes.Value);
            VgServer.SaveForModules();

            // The spawn happens on the target's client once that terrain is loaded.
            VgNet.ToPeer(t.Uid, RpcRaidSpawn, VgNet.Pkg(raid.Id, raid.Kind, raid.BasePos,
                raid.Size, raid.Seed, raid.HasOrigin, raid.Origin));
            Announce(raid, true, true);

            VgServer.LogForModules(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\traid_start\t" + raid.Kind + "\t" + raid.TargetName + "(" + raid.TargetPlayerId + ")\t" +
                "base " + raid.BaseKey + "\tsize " + raid.Size + "\tboss keys " + keyCount);
            Plugin.Log.LogInfo("Raid " + raid.Id + " (" + raid.Kind + ") started at " + raid.TargetName + "'s base, " + raid.Size + " raiders.");
            if (breach == null)
            {
                // A failure here is only logged. The raid is already running and stays so.
                try { Raids43b4.AfterStart(raid, shell); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("P-VAMP-43b raid start (abduction) failed: " + ex.Message);
                }
            }
            return raid;
        }

        /// <summary>Server's answer: NPCs spawned on the target's client. The raid ends
        /// as "defeated" once these are gone.</summary>
        private static void OnSpawned(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int count = pkg.ReadInt();
            var found = Active.Find(r => r.Id == id);
            // Only the target's peer may report, and only once per raid.
            if (found == null || sender != found.TargetUid || found.SpawnReported) return;

            int rejected = 0;
            // At most 200 ids are read. A negative count reads none.
            for (int i = 0; i < count && i < 200; i++)
            {
                ZDOID zid = pkg.ReadZDOID();
                // The sender alone is no proof: the ZDO's prefab and raid tag must agree too.
                var obj = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(zid) : null;
                bool raidNpcPrefab = obj != null && IsRaidNpcPrefab(obj.GetPrefab());
                if (obj == null || Sender22.RaidNpcReportOk(true, raidNpcPrefab, obj.GetLong("vg_npc_raid", 0L), found.Id))
                    found.Npcs.Add(zid);
                else rejected++;
            }
            if (rejected > 0)
                Plugin.Log.LogWarning("Raid " + found.Id + ": " + rejected + " reported NPC(s) are not this raid's NPCs (missing, wrong prefab or raid id); ignored.");
            // This is set even when every id was rejected. Such a raid has no NPCs and ends as
            // "defeated" at the next NPC check.
            found.SpawnReported = true;
            if (found.Npcs.Count == 0) Plugin.Log.LogWarning("Raid " + found.Id + ": the client spawned nobody.");
        }

        /// <summary>How many of the raid's NPCs still exist in the world.</summary>
        internal static int AliveCount(RaidInstance raid)
        {
            // Without a ZDOMan, every raid counts as empty.
            if (ZDOMan.instance == null) return 0;
            int alive = 0;
            foreach (ZDOID zid in raid.Npcs)
            {
                if (ZDOMan.instance.GetZDO(zid) != null) alive++;
            }
            return alive;
        }

        private static bool IsRaidNpcPrefab(int prefabHash)
        {
            return Array.Exists(RaidNpcPrefabs, p => p.GetStableHashCode() == prefabHash);
        }

        private static readonly List<ZDO> SweepList = new List<ZDO>();
        private static readonly string[] RaidNpcPrefabs = { "VG_SabbatVampire", "VG_Hunter" };
        private static int _sweepIndex;
        private static int _sweepPrefab;
        /// <summary>
        /// Set only around ClientSpawn in OnSpawnRequest, and read by EdgePoint while the NPCs are
        /// being placed.
        /// </summary>
        internal static Vector3? SpawnOrigin; // where the raid being spawned comes from, while its NPCs are spawned

        /// <summary>
        /// Removes raid NPCs that belong to no raid of this session — left behind by a crash
        /// or by a world that was closed mid-raid. Works through the prefab query over
        /// several ticks.
        /// </summary>
        private static void SweepLeftovers()
        {
            if (ZDOMan.instance == null) return;
            // Prefabs are swept one at a time. After the last one, the sweep is done for the
            // session until Reset.
            if (_sweepPrefab >= RaidNpcPrefabs.Length) { _leftoversDone = true; return; }

            SweepList.Clear();
            // _sweepIndex carries the query position across ticks. done is true once this prefab
            // has been fully walked.
            bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(RaidNpcPrefabs[_sweepPrefab], SweepList, ref _sweepIndex);

            int removed = 0;
            foreach (ZDO zdo in SweepList)
            {
                if (zdo == null || !zdo.IsValid()) continue;
                long raid = zdo.GetLong("vg_npc_raid", 0L);
                // Untagged NPCs read raid 0, which no raid Id takes, so they are removed unless
                // one of the keep rules below applies.
                if (Active.Exists(r => r.Id == raid)) continue;
                // Guards, raiders walking a route and roost members belong to no raid and stay.
                if (zdo.GetBool("vg_s43_guard", false)) continue;
                if (zdo.GetFloat("vg_l57_speed", 0f) > 0f) continue;
                if (RaidRules.KeepAtStartSweep(false, false, 0f, zdo.GetLong("vg_l542_member", 0L))) continue;

                try
                {
                    // Ownership is taken first so this peer is allowed to destroy the ZDO.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Raids: stale raid NPC not removed: " + ex.Message);
                }
            }
            SweepList.Clear();

            if (removed > 0) Plugin.Log.LogInfo("Raids: removed " + removed + " raid NPC(s) left over from an earlier session (" + RaidNpcPrefabs[_sweepPrefab] + ").");

            // The index resets only when moving to the next prefab.
            if (done) { _sweepPrefab++; _sweepIndex = 0; }
        }

        private static void DestroyLeftovers(RaidInstance raid)
        {
            if (ZDOMan.instance == null) return;
            foreach (ZDOID zid in raid.Npcs)
            {
                var zdo = ZDOMan.instance.GetZDO(zid);
                if (zdo != null)
                {
                    // Same provenance check as the spawn report: a listed object that has
                    // lost its raid tag is not this raid's to remove (it may not be ours at all).
                    if (!Sender22.RaidNpcReportOk(true, IsRaidNpcPrefab(zdo.GetPrefab()), zdo.GetLong("vg_npc_raid", 0L), raid.Id))
                    {
                        Plugin.Log.LogWarning("Raid " + raid.Id + ": listed object " + zid + " is not this raid's NPC; not removed.");
                        continue;
                    }
                    try
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Raids: leftover not removed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The raid is removed before announcing, so a re-announce can never resend it as running.
        /// </summary>
        private static void Finish(int index, string why)
        {
            RaidInstance raid = Active[index];
            Active.RemoveAt(index);

            Announce(raid, false, true);
            VgServer.LogForModules(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\traid_end\t" + raid.Kind + "\t" + raid.TargetName + "(" + raid.TargetPlayerId + ")\t" + "base " + raid.BaseKey + "\t" + why);
            Plugin.Log.LogInfo("Raid " + raid.Id + " (" + raid.Kind + ") ended: " + why + ".");

            // A defeated raiders party is reported to the server.
            if (why == "defeated" && raid.Kind == "raiders") VgServer.RaidBeaten67(raid.BasePos, raid.TargetPlayerId);
        }

        private static void Announce(RaidInstance raid, bool running, bool showText)
        {
            // The alert radius is 1.5 × the spawn radius. For example, a spawn radius of 20 alerts
            // players within 30.
            VgNet.ToEveryone("VG_RaidAnnounce", VgNet.Pkg(raid.Id, raid.Kind, running, showText, raid.BasePos, VgConfig12.SpawnRadius.Value * 1.5f));
        }

        /// <summary>Client: spawn the NPCs around the asked base, then report the UIDs.</summary>
        private static void OnSpawnRequest(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            string kindName = pkg.ReadString();
            Vector3 basePos = pkg.ReadVector3();
            int size = pkg.ReadInt();
            int seed = pkg.ReadInt();
            // A package that ends after the seed is read as having no origin.
            bool hasOrigin = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            Vector3 origin = hasOrigin ? pkg.ReadVector3() : Vector3.zero;
            var kind = KindOf(kindName);
            List<ZDOID> spawned = null;
            SpawnOrigin = hasOrigin ? new Vector3?(origin) : null;
            if (kind != null)
            {
                try
                {
                    spawned = kind.ClientSpawn(id, basePos, size, seed);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Raids: " + kindName + " spawn failed: " + ex);
                }
            }
            // Cleared even after a failed spawn — the field is a static, and the next raid
            // spawn would otherwise come from the previous raid's origin.
            SpawnOrigin = null;
            // A reply is always sent, even for an unknown kind or a failed spawn, so the server
            // stops waiting. An empty list then ends the raid as "defeated".
            spawned = spawned ?? new List<ZDOID>();

            var reply = new ZPackage();
            reply.Write(id);
            reply.Write(spawned.Count);
            foreach (ZDOID z in spawned) reply.Write(z);
            VgNet.ToServer(RpcRaidSpawned, reply);
        }

        // --- shared helpers -----------------------------------------------------------

        /// <summary>A random point around the base, on the shell — and out of the water.</summary>
        internal static Vector3 EdgePoint(System.Random rng, Vector3 basePos)
        {
            float radius = VgConfig12.SpawnRadius.Value;
            // Up to eight tries for a point above the water; if none is dry, the last one is used.
            Vector3 keep = basePos;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // An origin inside Nidavellir returns the breach point directly, with no water
                // check.
                if (SpawnOrigin != null && Nidavellir100.ForgeGame100.InCity(SpawnOrigin.Value))
                    return Nidavellir100.ForgeGame100.BreachPoint(rng, SpawnOrigin.Value);
                float dx, dz;
                if (SpawnOrigin != null)
                    // A raid with an origin comes in from that side.
                    ZaltaVel.Logic.Settlements43.Camps43b.EdgeTowards(basePos.x, basePos.z, SpawnOrigin.Value.x,
                        SpawnOrigin.Value.z, radius, 45f + attempt * 15f, rng.NextDouble(), out dx, out dz);
                else RaidRules.EdgeOffset(rng, radius, out dx, out dz);
                Vector3 p = new Vector3(basePos.x + dx, basePos.y, basePos.z + dz);
                float h;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out h, 1000)) p.y = h + 0.5f;
                keep = p;
                // Without a ZoneSystem, the first point is taken. Otherwise a point must be more
                // than 0.3 above the water level.
                if (ZoneSystem.instance == null || p.y > ZoneSystem.instance.m_waterLevel + 0.3f) return p;
            }
            return keep;
        }

        /// <summary>Nearest object with one of these prefabs within `radius` (owned check optional).</summary>
        internal static bool FindAnchor(Vector3 pos, float radius, ICollection<int> prefabHashes,
            Func<ZDO, bool> owned, out Vector3 anchor)
        {
            anchor = Vector3.zero;
            if (ZDOMan.instance == null) return false;

            Scan.Clear();
            Visited.Clear();
            Vector2s center = ZoneSystem.GetZone(pos);
            // For example, a radius of 1.5 zone sizes gives 2 rings, a 5×5 block of zones.
            int rings = Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize);
            for (int dx = -rings; dx <= rings; dx++)
            {
                for (int dz = -rings; dz <= rings; dz++)
                {
                    ZDOMan.instance.FindObjects(new Vector2s(center.x + dx, center.y + dz), Scan, Visited);
                }
            }

            float best = float.MaxValue;
            bool found = false;
            foreach (ZDO z in Scan)
            {
                if (z == null || !z.IsValid() || !prefabHashes.Contains(z.GetPrefab())) continue;
                float d = Vector3.Distance(z.GetPosition(), pos);
                // On equal distance the first object found is kept. owned runs only for objects
                // that would improve the result.
                if (d > radius || d >= best) continue;
                if (owned != null && !owned(z)) continue;
                best = d;
                anchor = z.GetPosition();
                found = true;
            }
            Scan.Clear();
            return found;
        }

        /// <summary>The peer that placed a game object, or 0 when unknown.</summary>
        internal static long CreatorOf(ZDO z)
        {
            return z == null ? 0L : z.GetLong(ZDOVars.s_creator, 0L);
        }

        /// <summary>
        /// Kinds, the raid id counter and the generator are kept across Reset.
        /// </summary>
        internal static void Reset()
        {
            Active.Clear();
            _moonRaidStarted38 = false;
            _moonRolled38 = false;
            _lastCheck = -1f;
            _lastResend = 0f;
            _lastNpcCheck = 0f;
            _leftoversDone = false;
            _sweepIndex = 0;
            _sweepPrefab = 0;
            RaidClient.Reset();
        }

        private static readonly List<IRaidKind> Kinds = new List<IRaidKind>();
        internal static readonly List<RaidInstance> Active = new List<RaidInstance>();
        private static float _lastCheck = -1f;
        private static float _lastResend;
        private static float _lastNpcCheck;
        private static long _nextRaidId = 1L;
        private static System.Random _rng = new System.Random();
        private static readonly List<RaidTarget> Targets = new List<RaidTarget>();
        private static readonly HashSet<string> ActiveBases = new HashSet<string>();
        private const float SpawnReportTimeout = 60f;
        private const float EndGrace = 30f;
        private const string RpcRaidSpawn = "VG_RaidSpawn";
        private const string RpcRaidSpawned = "VG_RaidSpawned";
        private static bool _moonRaidStarted38;
        private static bool _moonRolled38;

        /// <summary>
        /// The break-in raid (Nidavellir): a raiders raid staged at the breach, whose NPCs
        /// come out where the gap opened.
        /// </summary>
        public static RaidInstance StartBreakIn(GenerationRegister reg, RaidTarget t, Vector3 breach, long nowUtc)
        {
            IRaidKind rk = KindOf("raiders");
            // Breach raids skip all eligibility checks, yet Start still begins the base's
            // cooldown.
            if (rk == null || reg == null || t == null) return null;
            string baseKey = RaidRules.BaseKey(rk.Kind, t.AnchorPos.x, t.AnchorPos.z, VgConfig12.BaseRadius.Value * 2f);
            return Start(reg, rk, t, baseKey, nowUtc, breach: breach);
        }
        private static bool _leftoversDone;
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly List<ZDO> Scan = new List<ZDO>();
    }
}
