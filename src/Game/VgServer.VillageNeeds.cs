/*
 * Runs the server side of settlement needs and caravans. A once-a-second tick finds unclaimed
 * settlement hearts and sets each one's step interval from the nearest online player's distance.
 * It gives VillageLife54.Step the elapsed time, live settlers, work spots, nearby camps and
 * service state, and the result drives history entries, daily morale, departures and one new
 * settler at a time. Event handlers move mood and take from stores after feeding, deaths, raids,
 * freed captives, reveals and repairs. Network handlers answer board reads, take deliveries and
 * lower trader stock. A separate once-a-second tick runs caravans and escort notices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using ZaltaVel.Game.Feed;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village54;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b4;
using UnityEngine;

namespace ZaltaVel.Game;

internal static partial class VgServer
{
    /// <summary>Runs once a second; every site steps on its own schedule with the time that passed.</summary>
    internal static void TickVillage54_1()
    {
        // Only the server steps villages, and only while the settlements module is active and the
        // ZDO manager exists.
        if (!IsServer54_1 || !SettlementsModule43.Active || ZDOMan.instance == null) { return; }
        double now = Time.realtimeSinceStartupAsDouble;
        // Real time since startup sets the pace, so the body runs at most once per real second
        // however often it is called.
        if (now < _next54_1) { return; }
        _next54_1 = now + 1d;

        // Settings are re-read only after 10 seconds or more have passed since the last read.
        if (now - _settingsAt54_1 >= 10d)
        {
            VillageLife54.Settings = Config54_1.Settings();
            _settingsAt54_1 = now;
        }
        if (VillageLife54.Loader == null) { VillageLife54.Loader = Load54_1; }
        var s = VillageLife54.Settings;
        // Today is set once per pass, so every heart stepped in this pass sees the same day.
        long day = Day54_1;
        VillageLife54.Today = day;

        // The player list is rebuilt every pass as x,z pairs, and players without a ZDO are left
        // out.
        Players54_1.Clear();
        foreach (OnlinePlayer p in _online) { if (p.Zdo != null) { Players54_1.Add(new[] { p.Zdo.GetPosition().x, p.Zdo.GetPosition().z }); } }

        Places43b3();
        foreach (ZDO heart in _hearts43b3)
        {
            // Hearts with a non-zero creator are player-placed and are skipped; only creator 0
            // counts as a settlement heart.
            if (heart == null || !heart.IsValid() || heart.GetLong(ZDOVars.s_creator, 0L) != 0L) { continue; }
            Vector3 at = heart.GetPosition();

            // Nearest player.
            float near = float.MaxValue;
            // Distance is measured on the ground plane. With nobody online, near stays
            // float.MaxValue and TickSeconds gets that value.
            foreach (float[] pl in Players54_1)
            {
                float d = ZaltaVel.Logic.Settlements43.Camps43b.Flat(at.x, at.z, pl[0], pl[1]);
                if (d < near) { near = d; }
            }
            float every = VillageLife54.TickSeconds(s.TickSeconds, near);
            Life54ByHeart.TryGetValue(heart.m_uid, out Life54 life);
            // A non-positive interval pauses the site. LastTick still moves to now, so the paused
            // time is not counted when stepping resumes.
            if (every <= 0f)
            {
                if (life != null) { life.LastTick = now; }
                continue;
            }
            if (life != null && now < life.Next) { continue; }
            // A null name means the heart has no site. The indexer below throws if no entry
            // exists, so a non-null name must come with a Life54ByHeart entry for this uid.
            string name = SiteOfHeart54_1(heart);
            if (name == null) { continue; }
            life = Life54ByHeart[heart.m_uid];
            // The first step counts zero seconds, and later steps are capped at one interval.
            // Example: every = 5 and the last tick was 12 s ago, so elapsed = min(5, 12) = 5.
            double elapsed = double.IsNegativeInfinity(life.LastTick) ? 0d : Math.Min(every, now - life.LastTick);
            life.LastTick = now;
            life.Next = now + every;
            // LastTick and Next are already advanced, so a heart that throws is retried after its
            // interval, and the other hearts still step.
            try { StepHeart54_1(life, elapsed, day, s); }
            catch (Exception e) { Plugin.Log.LogWarning($"Village needs tick at {name}: {e.Message}"); }
        }
        // One flush follows all hearts, not one per heart.
        Flush54_1();
    }

    private static void StepHeart54_1(Life54 life, double elapsed, long day, VillageNeedsSettings54 s)
    {
        ZDO heart = life.Heart;
        Vector3 at = heart.GetPosition();

        // Work spots are read once, but only after a spot list or the work-done flag exists. Until
        // then the read is retried each step. Hunt and fish can only be turned on here, never off.
        if (!life.SpotsRead)
        {
            string spots = heart.GetString("vg_p53_3_workspots", "");
            if (spots.Length > 0 || heart.GetBool("vg_p53_3_work_done", false))
            {
                foreach (WorkSpot53_3 z in WorkSpots53_3.Parse(spots))
                {
                    if (z.Kind == "hunt") { life.Hunt = true; }
                    if (z.Kind == "fish") { life.Fish = true; }
                }
                life.SpotsRead = true;
            }
        }

        var site = SiteOf53_2(heart, false);
        // The scan radius is at least 48. A larger site file radius replaces it.
        float radius = Math.Max(48f, site?.File != null ? site.File.Radius : 0f);
        var settlers = WildSettlers54_1(at, radius);
        int camps = 0;
        // Camps are counted only when CampRange is positive; otherwise the count stays 0.
        if (s.CampRange > 0f)
        {
            foreach (Vector3 c in Camps4()) { if (ZaltaVel.Logic.Settlements43.Camps43b.Flat(c.x, c.z, at.x, at.z) <= s.CampRange) { camps++; } }
        }
        // HuntSpot and FishSpot are false whenever Work55_3.On is set, whatever spots the site
        // has.
        var input = new NeedsInput54
        {
            Seconds = elapsed,
            Day = day,
            Settlers = settlers.Count,
            Target = heart.GetInt("vg_p52_2_target", 0),
            HuntSpot = life.Hunt && !ZaltaVel.Logic.Village55.Work55_3.On,
            FishSpot = life.Fish && !ZaltaVel.Logic.Village55.Work55_3.On,
            Camps = camps,
            Running = ZaltaVel.Logic.Settlements43.Places43b.ServicesRunning(StateOf43b3(heart))
        };
        NeedsResult54 res = VillageLife54.Step(life.Site, input);

        // Every history key the step produced is added to the heart with no player id.
        foreach (var h in res.History) { HistoryAdd53_4(heart, -1L, h.Key, h.Value, false); }
        if (res.JobPosted) { Plugin.Log.LogInfo($"Village needs {life.Site}: stores {res.Level}, a delivery mission is posted."); }
        if (res.NewDay) { DailySettlers54_1(life, settlers, res, day); }
        // GrowOne54_1 runs only when the result asks for growth and the site is known. The arrival
        // history is checked only after a settler was actually created, because && stops early.
        if (res.Grow && site != null && GrowOne54_1(heart, site, settlers.Count) &&
            VillageNeeds54.HistoryDue(VillageLife54.Record(life.Site), "$vg_l534_hist_l541_came", day)) { HistoryAdd53_4(heart, -1L, "$vg_l534_hist_l541_came", null, false); }

        // Tab-separated log line in invariant culture, with food and mead to one decimal and mood
        // as a whole number.
        WriteLog(string.Format(CultureInfo.InvariantCulture,
            "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_needs\tsite={1}\tfood={2:0.#}\tmead={3:0.#}\tmood={4:0}\tsettlers={5}\tlevel={6}",
            DateTime.UtcNow, life.Site, VillageLife54.Stored(life.Site, "food"), VillageLife54.Stored(life.Site, "mead"),
            VillageLife54.Mood(life.Site), settlers.Count, res.Level));
    }

    // Wild settlers at a site's own radius; captives and slaves are not citizens (52.4/31.5).
    private static List<ZDO> WildSettlers54_1(Vector3 at, float radius)
    {
        // The prefab hashes are built once on first use; later changes to SettlerPrefabs are not
        // picked up.
        if (_settlerHashes54_1 == null) { _settlerHashes54_1 = Places43b.SettlerPrefabs.Select(x => x.GetStableHashCode()).ToArray(); }
        var outp = new List<ZDO>();
        foreach (int hash in _settlerHashes54_1)
        {
            // Each settler prefab is scanned separately, and the hits from all scans are put in
            // one list.
            foreach (ZDO z in ScanNear4(at, radius, hash))
            {
                // A missing health value counts as 1, so only ZDOs whose health is explicitly zero
                // or less count as dead.
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                // Settlers whose state is not 0, and captives, are not counted as citizens.
                if (Settlers43b4.StateOf(z) != 0) { continue; }
                if (Settlers43b4.IsCaptiveZdo(z)) { continue; }
                outp.Add(z);
            }
        }
        return outp;
    }

    // The day's mood, then the leavers — worst mood first.
    private static void DailySettlers54_1(Life54 life, List<ZDO> settlers, NeedsResult54 res, long day)
    {
        // left counts departures, and res.MayLeave caps it.
        int left = 0;
        bool crowd = settlers.Count > 1;
        // Settlers are ordered by raw morale, lowest first (missing counts as 50), so the
        // unhappiest get the first chance to leave. ToList fixes the order before any ZDO is
        // destroyed.
        foreach (ZDO z in settlers.OrderBy(x => x.GetInt("vs_morale", 50)).ToList())
        {
            int mood = Morale43.Clamp(z.GetInt("vs_morale", 50));
            // A settler is bound when it has a non-zero home position.
            bool bound = z.GetVec3("vs_homepos", Vector3.zero) != Vector3.zero;
            int next = VillageNeeds54.DailyMorale(mood, bound, res.Hungry, crowd, VillageLife54.Settings);
            bool wasHungry = z.GetBool("vs_hungry", false);
            // Leaves tests the new morale against a random roll. Example: with MayLeave = 1 and
            // morale 10, 30 and 60, the 10 is tried first; if its roll fails, the 30 may still
            // leave, but no one leaves after the first departure.
            if (left < res.MayLeave && Morale43.Leaves(next, (float)Rng54_1.NextDouble()))
            {
                // The server takes ownership before destroying the settler, and continue skips the
                // morale write. If destroying throws, the settler falls through and gets its
                // morale update instead.
                try { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); left++; continue; }
                catch (Exception e) { Plugin.Log.LogDebug($"Village needs: a settler did not leave: {e.Message}"); }
            }
            // When neither morale nor hunger changed, the settler is not taken over and nothing is
            // written.
            if (next == mood && wasHungry == res.Hungry) { continue; }
            // Ownership is taken before the Set calls.
            Own43(z);
            if (next != mood) { z.Set("vs_morale", next); }
            if (wasHungry != res.Hungry) { z.Set("vs_hungry", res.Hungry); }
        }
        // Departures add a history entry once it is due and mark the site dirty.
        if (left > 0)
        {
            Plugin.Log.LogInfo($"Village needs {life.Site}: {left} hungry settler(s) left.");
            if (VillageNeeds54.HistoryDue(VillageLife54.Record(life.Site), "$vg_l534_hist_l541_left", day)) { HistoryAdd53_4(life.Heart, -1L, "$vg_l534_hist_l541_left", null, false); }
            VillageLife54.Dirty.Add(life.Site);
        }
    }

    // One bed more where a bed is open: the house exists, the settler came (52.2).
    private static bool GrowOne54_1(ZDO heart, Site53_2 site, int living)
    {
        // && binds before ||. A site with no file, or a town whose heart is not the town heart,
        // does not grow.
        if (site.File == null || site.Town && !IsTownHeart55_4(heart)) { return false; }
        string loc = site.Town ? null : PlannedLocationOf51R(heart, out _, out _);
        var def = site.Town ? TownLifeDef55_4(site.Layout, site.Biome) : loc != null ? Settlements51R.ByLocation(loc) : null;
        // No definition, a town definition at a non-town site, or a camp kind each stop growth.
        if (def == null || def.Town && !site.Town || def.Kind == VillageKind51.Camp) { return false; }
        IBlueprintSource51R designs = VillageRuntime51R.Designs();
        // The houses are realised from the site file with its biome, seed and the runtime designs,
        // so the bed spots follow the houses as built.
        var houses = VillageRealise51R.Houses(site.File, null).Select(h => VillageRealise51R.Realise(h, site.Biome, designs, site.Seed, null))
            .ToList();
        var spots = SettlerBeds52_2.Spots(site.File, houses);
        int target = site.Town ? TownSettlerTarget55_4(def.Kind, spots.Count)
            : SettlerBeds52_2.Target(def.Kind, spots.Count, Config52_2.Caps());
        // ToPlace compares the bed spots and target with the living count; an empty result means
        // every bed is taken.
        var free = SettlerBeds52_2.ToPlace(spots, target, living);
        if (free.Count == 0) { return false; }
        var at = new Vector3(site.Frame.X, site.Frame.Y, site.Frame.Z);
        // Only the first free spot is used, so each call places at most one settler, spread within
        // at least 20 units around the site.
        var spot = SpreadSpots72(new[] { free[0] }, site.File, at, site.Frame.Yaw, Math.Max(20f, site.File?.Radius ?? 48f))[0];
        var pos = VillageRuntime51R.World(at, site.Frame.Yaw, spot.X, spot.Y, spot.Z);
        var home = VillageRuntime51R.World(at, site.Frame.Yaw, spot.HomeX, spot.HomeY, spot.HomeZ);
        // The settler is raised to terrain height when the terrain is higher; any error here
        // leaves the layout height.
        try { if (WorldGenerator.instance != null) { pos.y = Mathf.Max(pos.y, WorldGenerator.instance.GetHeight(pos.x, pos.z)); } } catch { /* the toolkit ground is enough */ }
        // Half a unit of lift is added above the chosen ground height.
        pos.y += 0.5f;
        string prefab = def.Settler;
        // When the definition has no settler prefab, the prefab is not registered, or ZNetScene is
        // missing, the first settler prefab is used instead.
        if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefab) == null) { prefab = Places43b.SettlerPrefabs[0]; }
        // The settler faces the spot's yaw turned by the site frame's yaw, normalised by
        // KitMath.NormYaw.
        var z = CreateSettler52_2(prefab, pos, Quaternion.Euler(0f, ZaltaVel.Logic.Build.KitMath.NormYaw(spot.Yaw + site.Frame.Yaw), 0f), home);
        // A failed create returns false, so no arrival history is written.
        if (z == null) { return false; }
        Plugin.Log.LogInfo($"Village needs {site.Id}: the stores are full, a new settler came ({living + 1} of {target}).");
        return true;
    }

    // A house was mended (53.5): a little mood for the village, once a day.
    /// <summary>A house was mended (53.5): a little mood for the village, once a day.</summary>
    private static void OnHouseRepaired54_1(string site)
    {
        if (!IsServer54_1 || string.IsNullOrEmpty(site)) { return; }
        VillageRecord54 r = VillageLife54.Record(site);
        // RepairDay limits this to one mood gain per day, however many houses are mended.
        if (r.RepairDay >= Day54_1) { return; }
        r.RepairDay = Day54_1;
        VillageLife54.ChangeMood(site, VillageLife54.Settings.MoodRepaired, "repaired");
    }

    // A player fed on a settler (46.1): the village resents, and the food that goes is the food that fed the body.
    /// <summary>A player fed on a settler (46.1): the village resents, and the food that goes is the food that fed the body.</summary>
    private static void OnFeed54_1(FeedEvent e)
    {
        // Only feeds on settlers count, and only on the server.
        if (e == null || e.VictimKind != FeedVictimKind.Settler || !IsServer54_1) { return; }
        try
        {
            ZDO heart;
            // The site is looked up within 48 units of the victim.
            string site = SiteAt54_1(e.VictimPosition, 48f, out heart);
            if (site == null) { return; }
            VillageNeedsSettings54 s = VillageLife54.Settings;
            VillageLife54.ChangeMood(site, -s.MoodBite, "bite");
            VillageLife54.TakeStore(site, "food", s.BiteFood, "bite"); // mead stays
            // The mood message goes only to the online player whose id matches the feeder, and
            // only when mood is on.
            var asker = _online.FirstOrDefault(x => x.PlayerId == e.VampirePlayerId);
            if (asker != null && s.MoodOn)
            {
                VgNet.ToPeer(asker.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_l541_msg_bite_mood", VillageNeeds54.MoodToken(VillageLife54.Mood(site)))));
            }
        }
        catch (Exception e2) { Plugin.Log.LogWarning($"Village mood (bite): {e2.Message}"); }
    }

    // A person died at the village's gate: the carelessness reaches home (54.1).
    /// <summary>A person died at the village's gate: the mood falls, and after a raid a share of the stores is lost.</summary>
    internal static void OnPersonDied54_1(Vector3 place, long killerPlayerId, string killerClan)
    {
        if (!IsServer54_1) { return; }
        try
        {
            ZDO heart;
            string site = SiteAt54_1(place, 56f, out heart);
            if (site == null) { return; }
            VillageNeedsSettings54 s = VillageLife54.Settings;
            // A death counts as a raid when no player killed and a clan name is given.
            bool raid = killerPlayerId == 0L && !string.IsNullOrEmpty(killerClan);
            VillageLife54.ChangeMood(site, -(raid ? s.MoodRaid : s.MoodDeath), raid ? "raid" : "death");
            // A raid takes a share of the current stores. Example: 200 food stored with RaidShare
            // 0.25 takes 50 food, and mead is handled the same way.
            if (raid && s.RaidShare > 0f)
            {
                VillageLife54.TakeStore(site, "food", VillageLife54.Stored(site, "food") * s.RaidShare, "raid");
                VillageLife54.TakeStore(site, "mead", VillageLife54.Stored(site, "mead") * s.RaidShare, "raid");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Village mood (death): {e.Message}"); }
    }

    // Captives taken at the village's gate are gone from the place: its keepers rejoice (54.1).
    /// <summary>Captives freed at a totem set the mood up of the settlement at the totem's spot.</summary>
    internal static void OnCaptivesFreed54_1(Vector3 totem, int freed)
    {
        if (!IsServer54_1 || freed <= 0) { return; }
        try
        {
            VillageNeedsSettings54 s = VillageLife54.Settings;
            ZDO heart;
            // The search radius is the larger of 48 and CampRange.
            string site = SiteAt54_1(totem, Math.Max(48f, s.CampRange), out heart);
            if (site != null) { VillageLife54.ChangeMood(site, VillageNeeds54.FreedMood(freed, s), "freed"); }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Village mood (freed): {e.Message}"); }
    }

    // The captive keeper's own guests: the one settlement the caller knows (54.1f, 54.2.1).
    /// <summary>The captive keeper's own guests: the one settlement the caller knows (54.1f, 54.2.1).</summary>
    internal static void OnPlaceCaptivesFreed54_1(string site, int freed)
    {
        if (!IsServer54_1 || freed <= 0 || string.IsNullOrEmpty(site)) { return; }
        // The caller names the site, so no position lookup is needed.
        try { VillageLife54.ChangeMood(site, VillageNeeds54.FreedMood(freed, VillageLife54.Settings), "freed"); }
        catch (Exception e) { Plugin.Log.LogWarning($"Village mood (place freed): {e.Message}"); }
    }

    // A heart was raided open (52.3): the settlement is afraid, and not only the house that was raided.
    /// <summary>A heart was raided open (52.3): the settlement is afraid, and not only the house that was raided.</summary>
    internal static void OnRevealed54_1(ZDO heart)
    {
        // Claimed hearts and null hearts are ignored.
        if (!IsServer54_1 || heart == null || heart.GetLong(ZDOVars.s_creator, 0L) != 0L) { return; }
        try
        {
            string site = SiteOfHeart54_1(heart);
            if (site == null) { return; }
            VillageNeedsSettings54 s = VillageLife54.Settings;
            // A reveal lowers mood and removes fixed amounts of food and mead, not shares.
            VillageLife54.ChangeMood(site, -s.MoodFear, "fear");
            VillageLife54.TakeStore(site, "food", s.FearFood, "fear");
            VillageLife54.TakeStore(site, "mead", s.FearMead, "fear");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Village mood (reveal): {e.Message}"); }
    }

    // What the needs board tells who reads its book (54.3): the settlement's level and its posted job.
    /// <summary>What the needs board tells who reads its book (54.3): the settlement's level and its posted job.</summary>
    internal static void SendNeeds54_1(long uid, ZDOID board, ZDO heart)
    {
        try
        {
            // No site is reported when the heart is missing or claimed, or when needs are off.
            string site = heart != null && heart.GetLong(ZDOVars.s_creator, 0L) == 0L && VillageLife54.Settings.On ? SiteOfHeart54_1(heart) : null;
            // With no site the reply carries level -1 and zeros, in the same field order as a full
            // reply.
            if (site == null) { VgNet.ToPeer(uid, "VG_L541Needs", VgNet.Pkg(board, -1, 0f, false, 0f, 0f, 0f, 0f, 0f, 0f)); return; }
            VillageRecord54 r = VillageLife54.Record(site);
            var job = r.Job;
            // Standing per unit is sent as 0 when reputation is disabled.
            bool standing = Settlements.ModConfig.ReputationEnabled.Value;
            // Field order: board, level, mood, whether a job exists, food wanted and got, mead
            // wanted and got, coins per unit, standing per unit. Mood is 0 when mood is off.
            VgNet.ToPeer(uid, "VG_L541Needs", VgNet.Pkg(board, (int)VillageLife54.Level(site),
                VillageLife54.Settings.MoodOn ? r.Mood : 0f,
                job != null,
                job != null ? job.FoodWant : 0f, job != null ? job.FoodGot : 0f,
                job != null ? job.MeadWant : 0f, job != null ? job.MeadGot : 0f,
                job != null ? job.CoinsPerUnit : 0f, standing ? (job != null ? job.StandingPerUnit : 0f) : 0f));
        }
        catch (Exception e) { Plugin.Log.LogDebug($"Village needs not sent: {e.Message}"); }
    }

    // A player hands goods over at the needs board (54.3): the stores fill, the job pays coins and standing.
    /// <summary>Takes a delivery at a settlement's board, heart or chest; the settlement's job and the chain both count, and the player gets the result.</summary>
    private static void OnNeedsDeliver54_1(long sender, ZPackage pkg)
    {
        ZDOID board = pkg.ReadZDOID();
        // The item list is read before any checks. At most 16 entries are read even if n is
        // larger. Kept items need a known name and a positive quantity capped at 9999, and a
        // repeated name keeps its last quantity.
        int n = pkg.ReadInt();
        var taken = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (int i = 0; i < n && i < 16; i++)
        {
            string item = pkg.ReadString();
            int qty = pkg.ReadInt();
            if (Missions43b.IsName(item) && qty > 0) { taken[item] = Math.Min(qty, 9999); }
        }

        if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer p, out PlayerRecord rec)) { return; }
        // A rate-limited sender gets a Busy reply with nothing taken.
        if (!AllowReport(sender, "needs-deliver")) { NeedsReply54_1(p.Uid, NeedsVerdict54.Busy, null, 0, 0, 0f, 0f, 0); return; }

        ZDO obj = board.IsNone() ? null : ZDOMan.instance?.GetZDO(board);
        int prefab = obj?.GetPrefab() ?? 0;
        // A heart prefab is used as the heart itself. A board or chest uses the nearest heart
        // within 48 units, and any other object gives no heart.
        ZDO heart = obj != null && (prefab == HeartHash51R || prefab == BoardHash43b3 || prefab == ChestHash43b3)
            ? (prefab == HeartHash51R ? obj : HeartNear43b3(obj.GetPosition(), 48f)) : null;
        if (heart != null && heart.GetLong(ZDOVars.s_creator, 0L) != 0L) { heart = null; }
        string site = heart != null ? SiteOfHeart54_1(heart) : null;
        // NaN marks a distance that could not be measured and goes to CheckDeliver as-is.
        float dist = obj != null && p.Zdo != null ? Vector3.Distance(p.Zdo.GetPosition(), obj.GetPosition()) : float.NaN;
        
        bool shunned = heart != null && Answers44.Shunned(rec != null && rec.IsVampire, RevealedHere44(p.PlayerId, heart));
        var verdict = VillageNeeds54.CheckDeliver(VillageLife54.Settings.On, site != null, dist,
            (heart != null && Places43b.ServicesRunning(StateOf43b3(heart))), shunned);
        Dictionary<string, int> given = null;
        float food = 0f, mead = 0f;
        int coins = 0, standing = 0;
        // Whether the chain delivery runs depends on the verdict before Deliver, so it runs even
        // when the settlement's own delivery is refused.
        bool chain = verdict == NeedsVerdict54.Ok;
        if (verdict == NeedsVerdict54.Ok) { verdict = VillageLife54.Deliver(site, taken, out given, out food, out mead, out coins, out standing); }
        int chainUnits = 0;
        if (chain)
        {
            // The settlement's taken items are passed only when its delivery succeeded.
            var extra = ChainDeliver54_6(heart, taken, verdict == NeedsVerdict54.Ok ? given : null, out chainUnits);
            if (chainUnits > 0)
            {
                // If only the chain took units, the reply becomes Ok with the chain items alone
                // and zero food, mead, coins and standing.
                if (verdict != NeedsVerdict54.Ok) { verdict = NeedsVerdict54.Ok; given = new Dictionary<string, int>(StringComparer.Ordinal); food = 0; mead = 0; coins = 0; standing = 0; }
                // Chain counts are added to what the settlement took. Example: given X:3 and extra
                // X:2 gives X:5.
                foreach (var kv in extra) { given[kv.Key] = (given.TryGetValue(kv.Key, out int have) ? have : 0) + kv.Value; }
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_chain_delivery\tsite={1}\tplayer={2}\tunits={3}\titems={4}",
                    DateTime.UtcNow, site, p.PlayerId, chainUnits, string.Join(",", extra.Select(kv => kv.Key + ":" + kv.Value))));
            }
        }
        if (verdict != NeedsVerdict54.Ok) { NeedsReply54_1(p.Uid, verdict, null, 0, 0, 0f, 0f, 0); return; }

        // Standing is zeroed when reputation is off, may be changed by HumanGain62, and is added
        // to the heart only if it is still non-zero.
        if (!ModConfig.ReputationEnabled.Value) { standing = 0; }
        if (standing != 0) { standing = HumanGain62(heart, standing, p.PlayerId, StandingSource62.NeedsDelivery); }
        if (standing != 0) { AddStanding43(heart, standing); }
        NeedsReply54_1(p.Uid, verdict, given, coins, standing, food, mead, chainUnits);
        // A delivery with no food or mead value, such as a chain-only one, flushes and skips the
        // history and logs.
        if (food + mead <= 0f)
        {
            Flush54_1();
            return;
        }

        if (VillageNeeds54.HistoryDue(VillageLife54.Record(site), "$vg_l534_hist_l541_delivered", Day54_1))
        {
            // The history entry records the player's name and food plus mead rounded to a whole
            // number.
            HistoryAdd53_4(heart, -1L, "$vg_l534_hist_l541_delivered", new[] { p.Name, Mathf.RoundToInt(food + mead).ToString(CultureInfo.InvariantCulture) }, false);
        }
        Flush54_1();
        Plugin.Log.LogInfo($"Village needs {site}: {p.Name} delivered {food:0.#} food and {mead:0.#} mead ({string.Join(", ", given.Select(kv => kv.Value + " " + kv.Key))}): {coins} coins, standing {standing}.");
        WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_needs_delivery\tsite={1}\tplayer={2}\tfood={3:0.#}\tmead={4:0.#}\tcoins={5}\tstanding={6}",
            DateTime.UtcNow, site, p.PlayerId, food, mead, coins, standing));
    }

    private static void NeedsReply54_1(long uid, NeedsVerdict54 v, Dictionary<string, int> taken, int coins, int standing, float food, float mead, int chainUnits = 0)
    {
        // A failed verdict sends an empty item list and zeros for every amount.
        bool ok = v == NeedsVerdict54.Ok;
        var pkg = new ZPackage();
        // Package order: verdict, item count, name and quantity pairs, coins, standing, food,
        // mead, chain units.
        pkg.Write((int)v);
        var list = ok && taken != null ? taken.ToList() : new List<KeyValuePair<string, int>>();
        pkg.Write(list.Count);
        foreach (var kv in list)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(ok ? coins : 0);
        pkg.Write(ok ? standing : 0);
        pkg.Write(ok ? food : 0f);
        pkg.Write(ok ? mead : 0f);
        pkg.Write(ok ? chainUnits : 0);
        VgNet.ToPeer(uid, "VG_L541Result", pkg);
    }

    // A good was bought from the town's trader (54.5): the town's stock drops by what was handed over.
    /// <summary>A good was bought from the town's trader: the town's stock drops by what was handed over, if the buyer stands near the heart.</summary>
    private static void OnStockBought54_1(long sender, ZPackage pkg)
    {
        ZDOID board = pkg.ReadZDOID();
        string item = pkg.ReadString();
        int qty = pkg.ReadInt();
        if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer p, out _)) { return; }
        // Quantities must be from 1 to 999, and the report must pass the rate limit.
        if (!Missions43b.IsName(item) || qty <= 0 || qty > 999 || !AllowReport(sender, "needs-stock")) { return; }
        ZDO heart = board.IsNone() ? null : ZDOMan.instance?.GetZDO(board);
        // The ZDO must be an unclaimed heart itself, not a board, and the buyer needs a ZDO.
        if (heart == null || heart.GetPrefab() != HeartHash51R || heart.GetLong(ZDOVars.s_creator, 0L) != 0L || p.Zdo == null) { return; }
        Vector3 at = heart.GetPosition();
        // The buyer must stand within 60 units of the heart on the ground plane.
        if (ZaltaVel.Logic.Settlements43.Camps43b.Flat(at.x, at.z, p.Zdo.GetPosition().x, p.Zdo.GetPosition().z) > 60f) { return; }
        string site = SiteOfHeart54_1(heart);
        if (site == null) { return; }
        // A flush happens only when some stock was actually taken.
        if (VillageLife54.TakeTraderStock(site, item, qty) > 0) { Flush54_1(); }
    }

    /// <summary>Registers the caravan escort channel: the server's take, and the client's job, taken and paid answers.</summary>
    internal static void RegisterRpcs54_2(ZRoutedRpc rpc)
    {
        VgNet.Server(rpc, "VG_L542EscortTake", OnEscortTake54_2);
        VgNet.Client(rpc, "VG_L542EscortJob", ZaltaVel.Game.Village54.CaravanClient54_2.OnJob);
        VgNet.Client(rpc, "VG_L542EscortTaken", ZaltaVel.Game.Village54.CaravanClient54_2.OnTaken);
        VgNet.Client(rpc, "VG_L542EscortPaid", ZaltaVel.Game.Village54.CaravanClient54_2.OnPaid);
    }

    /// <summary>The server's caravan tick, at most once a second of real time: trips step, start and pay.</summary>
    internal static void TickCaravans54_2()
    {
        // This tick asks ZNet directly whether this is the server.
        if (!SettlementsModule43.Active || ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
        double now = Time.realtimeSinceStartupAsDouble;
        if (now < _nextCaravanTick54_2) { return; }
        _nextCaravanTick54_2 = now + 1d;
        // The world view is begun before the director ticks it.
        CaravanWorld54_2.Begin();
        Caravans54_2Director.Tick(CaravanWorld54_2, Config54_2.Settings());
    }

    /// <summary>
    /// Resetting clears the director and world and sets the next tick to 0, so the next
    /// TickCaravans54_2 call runs at once.
    /// </summary>
    internal static void Reset54_2()
    {
        Caravans54_2Director.Reset();
        CaravanWorld54_2.Clear();
        _nextCaravanTick54_2 = 0d;
    }

    /// <summary>The caravan place that holds a settlement heart, or null.</summary>
    private static CaravanPlace54 CaravanPlaceOf54_2(ZDO heart)
    {
        if (heart == null) { return null; }
        Vector3 at = heart.GetPosition();
        // The place is found from the heart's x and z; a heart outside every place gives null.
        PlaceRef43 p = Takeover43b.PlaceAt(Places_b5(false), at.x, at.z);
        if (p == null) { return null; }
        // The world view is begun before its places are listed; the match is by place id.
        CaravanWorld54_2.Begin();
        foreach (CaravanPlace54 c in CaravanWorld54_2.Places()) { if (c.Id == p.Id) { return c; } }
        return null;
    }

    /// <summary>The escort section of a heart's board: the notice of the caravan forming or on its way out, if any.</summary>
    private static void SendEscortJob54_2(OnlinePlayer o, ZDOID board, ZDO heart)
    {
        CaravanPlace54 home = CaravanPlaceOf54_2(heart);
        CaravanTrip54 t = home != null ? Caravans54_2Director.TripOf(home.Id) : null;
        // When the escort is not open, every field after the open flag is sent as 0 or false.
        bool open = Caravans54_2.EscortOpen(t);
        CaravanSettings54 s = Config54_2.Settings();
        // Order: board, open, destination kind, path length as an integer, escort coins, escort
        // standing, whether the asker is already an escort, escort count, trip phase.
        VgNet.ToPeer(o.Uid, Caravans54_2.RpcJob, VgNet.Pkg(board, open,
            open ? (int)t.DestKind : 0,
            open ? (int)Caravans54_2.Length(t.Path) : 0,
            open ? s.EscortCoins : 0,
            open ? s.EscortStanding : 0,
            open && t.Escorts.Contains(o.PlayerId),
            open ? t.Escorts.Count : 0,
            open ? (int)t.Phase : 0));
    }

    /// <summary>A player at a heart's board takes the escort notice; the answer goes to the asker only.</summary>
    private static void OnEscortTake54_2(long sender, ZPackage pkg)
    {
        ZDOID board = pkg.ReadZDOID();
        if (!SettlementsModule43.Active || !Ready(sender, out OnlinePlayer on, out PlayerRecord rec)) { return; }
        ZDO bz = board.IsNone() ? null : ZDOMan.instance?.GetZDO(board);
        // The heart is the nearest one within 48 units of the board. Without a heart, the place is
        // null and the director decides the verdict.
        ZDO heart = bz == null ? null : HeartNear43b3(bz.GetPosition(), 48f);
        CaravanPlace54 place = CaravanPlaceOf54_2(heart);
        // NaN stands for a distance that could not be measured.
        float dist = bz != null && on.Zdo != null ? Vector3.Distance(on.Zdo.GetPosition(), bz.GetPosition()) : float.NaN;
        bool shunned = heart != null && Answers44.Shunned(rec != null && rec.IsVampire, RevealedHere44(on.PlayerId, heart));
        EscortVerdict54 v = Caravans54_2Director.TakeEscort(CaravanWorld54_2, bz != null, place, dist, shunned,
            on.PlayerId, Config54_2.Settings());
        // The verdict is sent only to the player who asked.
        VgNet.ToPeer(on.Uid, Caravans54_2.RpcTaken, VgNet.Pkg(board, (int)v));
    }
}
