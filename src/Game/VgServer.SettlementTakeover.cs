/*
 * Runs the server side of settlements that raiders take over and players free again. Takeover_b5
 * marks a place's anchor, raises a camp totem and spawns a ring of guards. Free_b5 tears the
 * guards and totem down and resets the anchor. Repopulate_b5 and TopUpGuards_b5 are repeated
 * passes: a freed place gains at most one settler per pass until it counts as repopulated, and a
 * taken place gets lost guards respawned once per configured interval. Client raid reports are
 * checked and may cost the raider reputation or standing, and admin commands act on places picked
 * by their list number. The last part keeps a per-world thrall store in a text file, loaded when
 * the world changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Game.Villages;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Part43b5;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
    /// <summary>
    /// Spawns up to count guards and returns how many were actually created. firstIndex offsets the
    /// ring slot, so a top-up with two guards alive and count 3 fills slots 2, 3 and 4 rather than
    /// reusing slots 0 to 2.
    /// </summary>
    private static int SpawnGuards_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p, string clan, int count, int firstIndex)
    {
        int made = 0;
        // The generation is worked out once and shared by every guard of this call.
        int gen = ZaltaVel.Logic.RaiderRules.NpcGeneration(VgConfig12.NpcVampireGeneration.Value);
        Vector3 centre = new Vector3(p.X, p.Y, p.Z);

        // The guards stand in a ring round the centre of the taken-town layout, each facing it; the ring is sized by the guard count.
        int ring = Mathf.Max(1, Config43b5.GuardCount.Value);
        for (int i = 0; i < count; i++)
        {
            // GuardSpot returns an offset from the place's position for slot firstIndex + i. The
            // ring size comes from the guard count option, not from count, so the slots stay the
            // same between the first spawn and later top-ups.
            LayoutRead47.GuardSpot(Game.Layouts47.Layouts47Game.Get("taken-town"), firstIndex + i, ring, 10f, out float rx, out float ry, out float rz);
            float x = p.X + rx, z = p.Z + rz;
            // The height is the ground at the guard's own x and z plus the layout's vertical
            // offset, so each guard stands on local terrain rather than at the place's y.
            Vector3 at = new Vector3(x, GroundY_b5(p, x, z) + ry, z);

            Vector3 towards = centre - at;
            // Flattening the direction keeps guards upright when the centre lies above or below
            // them.
            towards.y = 0f;
            // A guard within 0.1 units of the centre (squared length 0.01) has no usable facing,
            // so it gets the identity rotation instead of a degenerate LookRotation.
            ZDO guard = Create_b5("VG_SabbatVampire", at, towards.sqrMagnitude > 0.01f ? Quaternion.LookRotation(towards) : Quaternion.identity);
                    // A refused creation ends the loop, so made counts only guards that exist.
                    if (guard == null) { break; }
                    guard.Set("vg_npc_kind", "raiders");
                    guard.Set("vg_npc_raid", 0L);
                    guard.Set("SLS_MULT", true);
                    guard.Set("vg_npc_bloodline", clan ?? "");
                guard.Set("vg_npc_generation", gen);
                guard.Set("vg_npc_base", centre);
                // This flag marks the ZDO as one of the place's guards.
                guard.Set("vg_s43_guard", true);

                made++;
            }
            return made;
        }

    /// <summary>
    /// Takes a place over for the given clan and returns the number of guards spawned, or 0 when
    /// the place kind cannot be taken or its anchor is not loaded. why is logged, and a value
    /// starting with "admin" marks the takeover as forced.
    /// </summary>
    private static int Takeover_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p, string clan, string why)
    {

        // Only a kind of place that can be taken over is, and only while its anchor is loaded.
        if (!ZaltaVel.Logic.HomeTowns60.HomeTowns60.CanBeTakenOver(p.Kind)) { return 0; }
        if (!Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null || !anchor.IsValid()) { return 0; }
        // Ownership is claimed before the anchor is written.
        Own43(anchor);
        // The new state is derived from the place's old state, so this must run before p.State is
        // set to TakenOver further down.
        anchor.Set("vg_s43_place_state", (int)Takeover43b.Next(p.State, PlaceEvent43.AllDead));
        anchor.Set("vg_s43_clan", clan ?? "");
        anchor.Set("vg_s43_taken_day", Day_b5);
        // The raiders' camp totem stands at the layout's totem marker, or beside the centre when the layout has none.
        ZaltaVel.Logic.Layouts47.LayoutMarker47 totemAt = ZaltaVel.Logic.Layouts47.LayoutRead47.First(Game.Layouts47.Layouts47Game.Get("taken-town"), "totem");
        // Without a totem marker the totem goes 5 units east of the centre at 0.5 below ground
        // height, with no turn.
        float tx = p.X + (totemAt != null ? totemAt.Pos[0] : 5f);
        float tz = p.Z + (totemAt != null ? totemAt.Pos[2] : 0f);
        ZDO totem = Create_b5("VS_CampTotem",
            new Vector3(tx, GroundY_b5(p, tx, tz) + (totemAt != null ? totemAt.Pos[1] : -0.5f), tz),
            Quaternion.Euler(0f, totemAt != null ? totemAt.Rot[1] : 0f, 0f));
        // Tagging the totem with the Empty state is what lets Free_b5 pick it out by prefab and
        // state later.
        if (totem != null) { totem.Set("vg_s43_place_state", (int)PlaceState43.Empty); totem.Set("vg_s43_clan", clan ?? ""); }

        // The starting guards, as many as the guard count option says.
        int spawned = SpawnGuards_b5(p, clan, Mathf.Max(0, Config43b5.GuardCount.Value), 0);

        // Starting the timer now makes TopUpGuards_b5 wait a full respawn interval before its
        // first top-up here.
        GuardTopAt_b5[p.Id] = Now_b5;
        p.State = PlaceState43.TakenOver;
        p.Clan = clan ?? "";
        // The place-list timestamp is pushed far into the past after every state change; Free_b5
        // does the same.
        _placesAt_b5 = -1000d;
        Plugin.Log.LogInfo(string.Format("Settlement takeover: {0} at ({1:0},{2:0}) taken by Bloodreavers of {3} ({4}); {5} guards, totem {6}.", p.Kind, p.X, p.Z, clan, why, spawned, totem != null ? "placed" : "missing"));
        // The log line uses the invariant culture and a UTC time stamp, so its fields are the same
        // on any server locale.
        WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_taken\tkind={1}\tat={2:0},{3:0}\tclan={4}\tguards={5}\twhy={6}", System.DateTime.UtcNow, p.Kind, p.X, p.Z, clan, spawned, why));
        OnPlaceTaken54_4(p, clan);
        // An admin takeover is passed on as a forced one.
        OnPlaceTaken53_4(p, clan, why != null && why.StartsWith("admin", StringComparison.Ordinal));
        return spawned;
    }

    /// <summary>
    /// Frees a taken place and returns the number of guards removed; freer is the player id written
    /// to the log. It returns 0 without any change when the anchor is not loaded.
    /// </summary>
    private static int Free_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p, long freer, string why)
    {
        if (!Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null || !anchor.IsValid()) { return 0; }
        int despawned = 0;
        // Every marked guard is torn down and counted.
        foreach (ZDO g in Guards_b5(p))
        {
            // Each guard is owned before it is destroyed. A failure is logged and the loop goes
            // on, so the count covers only guards actually removed.
            try { g.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(g); despawned++; }
            catch (Exception e) { Plugin.Log.LogWarning("Settlement takeover: a guard was not removed: " + e.Message); }
        }
        // The camp totem the raiders raised comes down with the camp.
        int totemHash = TotemHash_b5;
        // The nearby ZDOs are copied into a new list before any are destroyed. The radius gets 20
        // units of margin, and only totems still carrying the Empty state set at takeover are
        // removed.
        foreach (ZDO z in new List<ZDO>(ZdosNear_b5(new Vector3(p.X, p.Y, p.Z), p.Radius + 20f)))
            if (z.GetPrefab() == totemHash && z.GetInt("vg_s43_place_state", 0) == (int)PlaceState43.Empty)
                try { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                catch (Exception e) { Plugin.Log.LogWarning("Settlement takeover: the totem was not removed: " + e.Message); }
        Own43(anchor);
        // As in Takeover_b5, the anchor's new state comes from the old p.State, which is
        // overwritten only below.
        anchor.Set("vg_s43_place_state", (int)Takeover43b.Next(p.State, PlaceEvent43.TotemBroken));
        anchor.Set("vg_s43_freed_day", Day_b5);
        anchor.Set("vg_s43_clan", "");
        // A freed hearth starts its reputation over.
        if (anchor.GetPrefab() == HeartHash43) anchor.Set("vs_rep", 0);
        // Dropping the timer keeps TopUpGuards_b5 from treating this place as due.
        GuardTopAt_b5.Remove(p.Id);
        p.State = PlaceState43.Freed;
        // FreedDay is the starting point Repopulate_b5 passes to SettlersDue.
        p.FreedDay = Day_b5;
        _placesAt_b5 = -1000d;
        WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tsettlement_freed\tkind={1}\tat={2:0},{3:0}\tby={4}\tguards_left={5}\twhy={6}", System.DateTime.UtcNow, p.Kind, p.X, p.Z, freer, despawned, why));
        OnPlaceFreed54_4(p, anchor);
        OnPlaceFreed53_4(p, freer);
        return despawned;
    }

    // Whether Vikings Village is installed and has its newcomers, looked up by type name.
    private static bool NewcomerFound_b5()
    {
        // Both the interop flag and the type lookup must succeed.
        return VvInterop.Installed && VgReflect.TypeByName("VikingsVillage.Newcomer") != null;
    }

    // Spawn settlers at a freed place's beds, from `living` up to `upTo`; a Vikings Village town is never given any.
    // Stops at the first settler the game refuses to create.
    private static int Bring_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p, int living, int upTo)
    {
        if (p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown) { return 0; }
        // The bed positions are kept as two parallel lists of x and z, filled in the same order.
        var beds = new List<float>(); var beddz = new List<float>();
        int bedHash = "bed".GetStableHashCode();
        foreach (ZDO z in ZdosNear_b5(new Vector3(p.X, p.Y, p.Z), p.Radius))
            if (z.GetPrefab() == bedHash) { Vector3 bp = z.GetPosition(); beds.Add(bp.x); beddz.Add(bp.z); }
        string prefab = SettlerPrefab72_b5(p);
        // When the scene is not up or does not know the chosen prefab, the first entry of
        // SettlerPrefabs is used instead.
        if (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(prefab) == null) prefab = ZaltaVel.Logic.Settlements43.Places43b.SettlerPrefabs[0];
        int made = 0;
        // The people standing nearby are gathered once, within 8 units beyond the radius, and each
        // new spot is moved clear of them.
        var standing72 = People72(new Vector3(p.X, p.Y, p.Z), p.Radius + 8f);
        // Slot indices continue after those already living: living 2 and upTo 5 gives slots 2, 3
        // and 4, which is three settlers.
        for (int i = living; i < upTo; i++)
        {
            Takeover43b.HomeSpot(i, beds, beddz, p.X, p.Z, out float x, out float z);
            Vector3 free = FreeSpot72(new Vector3(x, 0f, z), standing72, p.X, p.Z);
            x = free.x;
            z = free.z;
            // Each settler gets a random whole-degree yaw from 0 to 359, and a refused creation
            // stops the loop.
            if (Create_b5(prefab, new Vector3(x, GroundY_b5(p, x, z), z), Quaternion.Euler(0f, (float)Rng_b5.Next(360), 0f)) == null) { break; }
            made++;
        }
        return made;
    }

    // Who comes back to a freed place: a home town's own settlers where the location says so, otherwise the settler of its kind.
    private static string SettlerPrefab72_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p)
    {
        // The home-town lookup searches location names within 64 units that HomeTowns60 accepts as
        // home-town places. An empty answer falls back to the settler of the kind.
        if (p != null && p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.HomeTown)
        {
            string here = ZaltaVel.Logic.Settlements43.SettlerLooks72.SettlerOfHomeTown(LocNameAt_b5(new UnityEngine.Vector3(p.X, p.Y, p.Z), 64f, (n) => ZaltaVel.Logic.HomeTowns60.HomeTowns60.IsHomeTownPlace(n)));
            if (!string.IsNullOrEmpty(here)) return here;
        }
        // A null place falls back to the settler for the default kind.
        return Takeover43b.SettlerPrefabFor(p != null ? p.Kind : default(ZaltaVel.Logic.Settlements43.PlaceKind43));
    }

    /// <summary>
    /// Writes a state to both the anchor and the place. When the anchor is not loaded, neither is
    /// changed.
    /// </summary>
    private static void SetState_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 p, PlaceState43 s)
    {
        if (!Anchors_b5.TryGetValue(p.Id, out ZDO anchor) || anchor == null || !anchor.IsValid()) { return; }
        Own43(anchor);
        anchor.Set("vg_s43_place_state", (int)s);
        p.State = s;
    }

    /// <summary>
    /// Works through each freed place once per call. A place is either marked repopulated, skipped
    /// as a Vikings Village town, or given at most one settler when it is behind the number due so
    /// far.
    /// </summary>
    private static void Repopulate_b5()
    {
        int target = Config43b5.RepopulateTarget.Value;
        int vvPeopled = Config43b5.VvPeopledAt.Value;
        foreach (var p in Places_b5(false))
        {
            if (p.State != PlaceState43.Freed) { continue; }
            int living = CountPeople_b5(p);
            if (Takeover43b.Repopulated(p.Kind, living, target, vvPeopled))
            {
                // Repopulated places leave the Freed state, so later passes skip them.
                SetState_b5(p, Takeover43b.Next(p.State, PlaceEvent43.Repopulated));
                OnPlacePeopled53_4(p);
                continue;
            }
            // A Vikings Village town fills only through its own newcomers, never by a spawn.
            if (p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown)
            {
                // Without the newcomers, say once why a freed town stays empty and stay quiet after.
                if (!_newcomerLogged_b5 && !NewcomerFound_b5())
                {
                    // The flag is set before the message and is cleared by nothing shown here, so
                    // the message appears once.
                    _newcomerLogged_b5 = true;
                    Plugin.Log.LogInfo("Settlement takeover: Vikings Village's newcomers were not found; a freed town fills only with vg settlement repopulate.");
                }
                continue;
            }
            // For example, with living 1 and want 3, a single settler is brought in slot 1, and
            // the next pass looks again.
            int want = Takeover43b.SettlersDue(p.FreedDay, Day_b5, Config43b5.SettlersPerDay.Value, target);
            if (living < want) { Bring_b5(p, living, living + 1); }
        }
    }

    /// <summary>
    /// Respawns missing guards at taken places, checked per place at most once per
    /// GuardRespawnMinutes; a value of 0 or less turns this off.
    /// </summary>
    private static void TopUpGuards_b5(double now)
    {
        float minutes = Config43b5.GuardRespawnMinutes.Value;
        if (minutes <= 0f) { return; }
        foreach (var p in Places_b5(false))
        {
            if (p.State != PlaceState43.TakenOver) { continue; }
            // A taken place with no timer yet only starts one here; it gets no guards on this
            // pass.
            if (!GuardTopAt_b5.TryGetValue(p.Id, out double last)) { GuardTopAt_b5[p.Id] = now; continue; }
            // With 5 minutes, 300 seconds of real time must pass since the last top-up.
            if (now - last < minutes * 60.0) { continue; }
            // The timer is reset before counting, so spawns that fail wait for the next interval.
            GuardTopAt_b5[p.Id] = now;
            int alive = Guards_b5(p).Count;
            int missing = Takeover43b.GuardsMissing(Config43b5.GuardCount.Value, alive);
            // Passing alive as firstIndex puts the new guards in the ring slots after the number
            // still alive.
            if (missing > 0) { SpawnGuards_b5(p, p.Clan, missing, alive); }
        }
    }

        /// <summary>
        /// Handles a client's report of an attack on a villager or the looting of a chest. The
        /// fields are read in a fixed order before any check, so the package layout must stay in
        /// step with the sender.
        /// </summary>
        private static void OnRaidReport_b5(long sender, ZPackage pkg)
        {
            RaidReportKind kind = (RaidReportKind)pkg.ReadInt();
            ZDOID victim = pkg.ReadZDOID(), by = pkg.ReadZDOID();
            Vector3 at = pkg.ReadVector3();
            // The report is dropped when the module is inactive, the sender is not ready, or the
            // report limit for settlement raids refuses it.
            if (!SettlementsModule43.Active || !Ready(sender, out var who, out _) || !AllowReport(sender, "settlement-raid")) { return; }
            ZDO victimZdo = victim.IsNone() ? null : ZDOMan.instance?.GetZDO(victim);
            ZDO chestZdo = by.IsNone() ? null : ZDOMan.instance?.GetZDO(by);
            // The victim's server-side position is preferred over the reported one when its ZDO is
            // known.
            Vector3 spot = victimZdo != null ? victimZdo.GetPosition() : at;
            // The raider is the player id stored on the "by" ZDO, and it counts only while that
            // player is online.
            long chestCreator = chestZdo != null ? chestZdo.GetLong(ZDOVars.s_playerID) : 0L;
            var raider = chestCreator != 0L ? FindOnlineByPlayerId(chestCreator) : null;
        // For a loot report, the chest must also belong to the reporting player.
        bool raiderOwn = raider != null && (kind != RaidReportKind.Loot || chestCreator == who.PlayerId);
        bool victimValid = false;
        if (victimZdo != null)
        {
            // An attack victim must be a character that is a known person prefab or a village
            // villager; a loot victim must be a container that counts as a village chest for this
            // chest creator.
            int pre = victimZdo.GetPrefab();
            if (kind == RaidReportKind.Attack)
                victimValid = IsCharacter_b5(pre) && (Takeover43b.IsPersonPrefab(PrefabName_b5(pre)) || ZaltaVel.Game.Villages.VvInterop.ReadVillager(victimZdo, out _));
            else if (kind == RaidReportKind.Loot)
                victimValid = IsContainer_b5(pre) && Takeover43b.IsVillageChest(victimZdo.GetLong(ZDOVars.s_creator), chestCreator, true);
        }
        // Either distance is NaN when its object is unknown, leaving CheckRaidReport to judge the
        // missing value.
        float dVictim = who.Zdo != null ? Vector3.Distance(who.Zdo.GetPosition(), spot) : float.NaN;
        float dChest = chestZdo != null ? Vector3.Distance(chestZdo.GetPosition(), spot) : float.NaN;
        PlaceRef43 chestPlace = Takeover43b.PlaceAt(Places_b5(false), spot.x, spot.z, 0f);
        // Any verdict other than Ok drops the report silently.
        if (Takeover43b.CheckRaidReport(kind, Config43b5.On, dVictim, raiderOwn, dChest, victimValid, chestPlace) != RaidVerdict.Ok) { return; }
        // The cooldown is keyed by report kind, chest creator and place, so one raider is limited
        // per place and kind.
        if (!RaidCooldowns_b5.Allow(Takeover43b.CooldownKey(kind, chestCreator, chestPlace.Id), Now_b5, Config43b5.ReportCooldownSeconds.Value)) { return; }
        // A Vikings Village town costs reputation through Vikings Village and never touches the
        // hearth standing below.
        if (chestPlace.Kind == PlaceKind43.VvTown)
        {
            int amount = Takeover43b.VvReputationLoss(kind, Config43b5.AttackVvReputation.Value, Config43b5.LootVvReputation.Value);
            if (amount <= 0) { return; }
            bool cut = VvInterop.LowerReputation(raider.Uid, chestCreator, raider.Name, amount, out string vvWhy);
            Plugin.Log.LogInfo(string.Format("Town raid ({0}) by {1} in '{2}': Vikings Village reputation -{3}: {4}.", kind, raider.Name, chestPlace.Name, amount, cut ? vvWhy : "not changed (" + vvWhy + ")"));
            return;
        }
        // Standing changes only with reputation enabled and when the place's loaded anchor is a
        // hearth.
        if (!ZaltaVel.Settlements.ModConfig.ReputationEnabled.Value || !Anchors_b5.TryGetValue(chestPlace.Id, out ZDO anchor) || anchor.GetPrefab() != HeartHash43) { return; }
        int d = Takeover43b.StandingDelta(kind, Config43b5.AttackStanding.Value, Config43b5.LootStanding.Value);
        if (d != 0) { AddStanding43(anchor, d); }
    }

    // ----- log commands: list, go, take over, free, repopulate ---------------------------------
    private static string Num_b5(float v) { return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
        // The stone's state for the list: none, built for a Vikings Village town, otherwise the anchor's own reading.
        private static string StoneText_b5(ZaltaVel.Logic.Settlements43.PlaceRef43 r)
        {
            // Null, anchorless and unloaded rows all read as none.
            if (r == null || !r.HasAnchor) return "$vg_cmd_p43b_stone_state_none";
            if (r.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown)
                return r.Built ? VgLang.T("$vg_cmd_p43b_stone_state_built", LangParts.Own(r.Name)) : "$vg_cmd_p43b_stone_state_none";
            if (!Anchors_b5.TryGetValue(r.Id, out ZDO az) || az == null || !az.IsValid()) return "$vg_cmd_p43b_stone_state_none";
                return StoneState43b(az);
        }

        /// <summary>
        /// Runs one admin settlement command at the admin's position and returns a language token
        /// or translated text. n is the 1-based row number shown by the list.
        /// </summary>
        private static string Command_b5(OnlinePlayer self, SettlementCommand43b cmd, int n, string clan)
        {
            Vector3 at = self.Zdo.GetPosition();
            List<PlaceRef43> places = ListRows_b5();
            switch (cmd)
            {
                case SettlementCommand43b.List:
                    if (places.Count == 0) { return "$vg_cmd_p43b5_none"; }
                    var rows = new List<string> { VgLang.T("$vg_cmd_p43b5_head", places.Count) };
                    for (int i = 0; i < places.Count; i++)
                    {
                        var p = places[i];
                        rows.Add(VgLang.T("$vg_cmd_p43b5_line",
                            i + 1, Takeover43b.KindToken(p.Kind), p.Biome, Num_b5(p.X), Num_b5(p.Z),
                            Num_b5(SettlementServer43.Flat(at.x, at.z, p.X, p.Z)),
                            Takeover43b.StateText(p), StoneText_b5(p)));
                    }
                    return VgLang.Concat(rows.ToArray());
                case SettlementCommand43b.Tp:
                    {
                        // A number beyond the list gets the usage text.
                        if (n > places.Count) { return "$vg_cmd_p43b5_usage"; }
                        var p = places[n - 1];
                        // The teleport target is 2 units above the place.
                        Vector3 top = new Vector3(p.X, p.Y + 2f, p.Z);
                        VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(top));
                        return VgLang.T("$vg_cmd_p43b5_tp", n, Num_b5(top.x), Num_b5(top.z));
                    }
                case SettlementCommand43b.Build:
                    {
                        // PickIndex returns -1 when no row can be chosen. The same rules are
                        // checked again on the picked row before the anchor is used.
                        int bi = Takeover43b.PickIndex(places, n, at.x, at.z, p => p.HasAnchor && Places43b.HasPeople(p.Kind) && p.Kind != ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown);
                        if (bi < 0) { return "$vg_cmd_p43b5_no_place"; }
                        var p = places[bi];
                        if (!p.HasAnchor || !Places43b.HasPeople(p.Kind) || p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown || !Anchors_b5.TryGetValue(p.Id, out ZDO ba) || ba == null) { return "$vg_cmd_p43b5_no_place"; }
                        return BuildStone43b(self, ba.m_uid);
                    }
                case SettlementCommand43b.Takeover:
                    {
                        // An unknown clan name is refused with the list of valid ones.
                        if (clan != null && clan.StartsWith("?", StringComparison.Ordinal)) { return VgLang.T("$vg_cmd_p43b5_bad_clan", clan.Substring(1), VampireClans24.ValidList()); }
                        int ti = Takeover43b.PickIndex(places, n, at.x, at.z, p => p.HasAnchor && p.Built && p.State != PlaceState43.TakenOver && ZaltaVel.Logic.HomeTowns60.HomeTowns60.CanBeTakenOver(p.Kind));
                        if (ti < 0) { return "$vg_cmd_p43b5_no_place"; }
                        var p = places[ti];
                        if (!ZaltaVel.Logic.HomeTowns60.HomeTowns60.CanBeTakenOver(p.Kind))
                        {
                            // Each refusal names the row by its 1-based number.
                            return VgLang.T("$vg_l60towns_no_takeover", ti + 1);
                        }
                        if (!p.HasAnchor || !p.Built) { return VgLang.T("$vg_cmd_p43b5_not_visited", ti + 1); }
                        if (p.State == PlaceState43.TakenOver) { return VgLang.T("$vg_cmd_p43b5_already_taken", ti + 1); }
                        // Without a clan name a random clan is chosen.
                        string used = clan ?? Takeover43b.RandomClan(Rng_b5.Next());
                        // The "admin " prefix makes Takeover_b5 pass the takeover on as forced.
                        int took = Takeover_b5(p, used, "admin " + self.Name);
                        return VgLang.T("$vg_cmd_p43b5_taken", ti + 1, VampireClans24.Show(used), took);
                    }
                case SettlementCommand43b.Free:
                    {
                        int fi = Takeover43b.PickIndex(places, n, at.x, at.z, p => p.HasAnchor && p.State == PlaceState43.TakenOver);
                        if (fi < 0) { return "$vg_cmd_p43b5_no_place"; }
                        var p = places[fi];
                        if (p.State != PlaceState43.TakenOver) { return VgLang.T("$vg_cmd_p43b5_not_taken", fi + 1); }
                        // The admin's player id is logged as the freer.
                        int went = Free_b5(p, self.PlayerId, "admin " + self.Name);
                        return VgLang.T("$vg_cmd_p43b5_freed", fi + 1, went);
                    }
                case SettlementCommand43b.Repopulate:
                    {
                        int ri = Takeover43b.PickIndex(places, n, at.x, at.z, p => p.HasAnchor && p.Built && p.State != PlaceState43.TakenOver);
                        if (ri < 0) { return "$vg_cmd_p43b5_no_place"; }
                        var p = places[ri];
                        if (!p.HasAnchor || !p.Built) { return VgLang.T("$vg_cmd_p43b5_not_visited", ri + 1); }
                        if (p.State == PlaceState43.TakenOver) { return VgLang.T("$vg_cmd_p43b5_still_taken", ri + 1); }
                        // The state is set and the peopled hook called before the town check, so a
                        // Vikings Village town is marked even though it gets no settlers here.
                        SetState_b5(p, Takeover43b.Next(p.State, PlaceEvent43.AdminRepopulate));
                        OnPlacePeopled53_4(p);
                        if (p.Kind == ZaltaVel.Logic.Settlements43.PlaceKind43.VvTown)
                        {
                            return VgLang.T(NewcomerFound_b5() ? "$vg_cmd_p43b5_repop_vv" : "$vg_cmd_p43b5_repop_vv_none", ri + 1);
                        }
                        int people = CountPeople_b5(p);
                        // Fill up to the repopulate target; a place already above it keeps its own count.
                        int made = Bring_b5(p, people, Math.Max(people, Config43b5.RepopulateTarget.Value));
                        return VgLang.T("$vg_cmd_p43b5_repopulated", ri + 1, made);
                    }
                default:
                    return "$vg_cmd_p43b5_usage";
            }
        }

        /// <summary>
        /// Real time since startup, which keeps running while the game is paused.
        /// </summary>
        private static double Now_c1 { get { return Time.realtimeSinceStartupAsDouble; } }

        // Forgets the thrall store and everything tracked for it.
        internal static void Reset43c1()
        {
            // A fresh empty store, plus a null world, makes the next EnsureStore_c1 reload from
            // disk.
            _store_c1 = new ZaltaVel.Logic.Settlements43.Thralls43c1.Store();
            _storeWorld_c1 = null;
            _storeDirty_c1 = false;
            _hookedMan_c1 = null;
            _pollAt_c1 = 0d;
            WasVampire_c1.Clear();
            Aims_c1.Clear();
        }

        private static string StorePath_c1()
        {
            // The file sits in the folder of _path and is named after the world, or after "world"
            // when none is set. The result is null when _path is empty.
            return string.IsNullOrEmpty(_path) ? null : Path.Combine(Path.GetDirectoryName(_path) ?? "", (_world ?? "world") + ".vg_s43c1.txt");
        }

        private static void EnsureStore_c1()
        {
            // Loading happens only when the world changes; while no world is set nothing is done.
            if (_world == null || _storeWorld_c1 == _world) { return; }
            // The world is recorded before reading, so an unreadable file leaves this world with
            // an empty store and no retry.
            _storeWorld_c1 = _world;
            _store_c1 = new ZaltaVel.Logic.Settlements43.Thralls43c1.Store();
            string path = StorePath_c1();
            try
            {
                // A missing file also leaves the store empty.
                if (path != null && File.Exists(path)) { _store_c1 = ZaltaVel.Logic.Settlements43.Thralls43c1.Store.Parse(File.ReadAllText(path, Encoding.UTF8)); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-43c part 1 store unreadable (starting empty): " + e.Message); }
        }

        private static void SaveStore_c1()
        {
            // The dirty flag is cleared before writing, so a failed save is not retried until the
            // store is marked dirty again.
            _storeDirty_c1 = false;
            string path = StorePath_c1();
            if (path == null) { return; }
            try
            {
                // The text is written to a temporary file first. The old file is deleted before
                // the move because File.Move does not overwrite.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, _store_c1.ToText(), new UTF8Encoding(false));
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(tmp, path);
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-43c part 1 store not saved: " + e.Message); }
        }

        /// <summary>
        /// These helpers give 0 for a null ZDO.
        /// </summary>
        private static int OwnerKind_c1(ZDO z) { return z == null ? 0 : z.GetInt("vg_s43_owner_kind", 0); }
        private static long Recruiter_c1(ZDO z) { return z == null ? 0L : z.GetLong("vs_recruiter", 0L); }
        private static bool IsThrallZdo_c1(ZDO z) { return z != null && ZaltaVel.Logic.Settlements43.Thralls43c1.IsThrall(OwnerKind_c1(z), Recruiter_c1(z)); }

        /// <summary>
        /// Returns the settler's stored id. When none is stored and create is false, it returns 0;
        /// with create true it draws a new one and stores it.
        /// </summary>
        private static long SettlerId_c1(ZDO z, bool create)
        {
            if (z == null) { return 0L; }
            long id = z.GetLong("vg_s43_settler_id", 0L);
            if (id != 0L || !create) { return id; }
            // The id combines one random int shifted left 31 bits with a second one by XOR. Draws
            // that are not positive, or that the store already holds, are repeated.
            do { id = ((long)Rng_c1.Next(1, int.MaxValue) << 31) ^ Rng_c1.Next(); } while (id <= 0L || _store_c1.Find(id) != null);
            // The ZDO is owned before its id is written.
            Own43(z);
            z.Set("vg_s43_settler_id", id);
            return id;
        }

        // The index of the current night; 0 while the world clock is not up.
        private static int Night_c1()
        {
            try
            {
                // Any missing instance or exception gives night 0.
                if (ZNet.instance == null || EnvMan.instance == null) { return 0; }
                return ZaltaVel.Logic.Settlements43.Thralls43c1.NightIndex(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec);
            }
            catch { return 0; }
        }

        // One line in the player's own log, when that player is online.
        private static void Tell_c1(long playerId, string text)
        {
            var pl = FindOnlineByPlayerId(playerId);
            // An offline player or an empty text means nothing is sent.
            if (pl != null && !string.IsNullOrEmpty(text)) { VgNet.ToPeer(pl.Uid, "VG_Message", VgNet.Pkg(text)); }
        }

        // The name the player gave the settler.
        private static string NameOf_c1(ZDO z) { return z == null ? "" : z.GetString("vs_settlername", ""); }
    }
}
