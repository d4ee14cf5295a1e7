using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaVel.Game.Village51;
using ZaltaVel.Game.Village54;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements;
using ZaltaVel.Settlements.Npcs;

namespace ZaltaVel.Game
{
    // L54.3 - the server half of the village archers: finds the finished villages and towns near the
    // players, mans the posts of their standing watch platforms (the first archers at once, a fallen
    // one's post again after the respawn time) and keeps the village's raid watch, which writes a
    // history line when the archers drove off a raid.
    internal static partial class VgServer
    {
        /// <summary>Runs once a second; the sites are looked for every SiteSeconds and each one steps on
        /// its own interval.</summary>
        internal static void TickArchers54_3()
        {
            if (!IsServer54_1 || !Config54_3.On || !SettlementsModule43.Active || ZDOMan.instance == null ||
                ZNetScene.instance == null || _online.Count == 0) { return; }
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _next54_3) { return; }
            _next54_3 = now + 1d;

            var players = new List<float[]>();
            foreach (OnlinePlayer p in _online) { if (p.Zdo != null) { players.Add(new[] { p.Zdo.GetPosition().x, p.Zdo.GetPosition().z }); } }

            if (now >= _nextScan54_3)
            {
                _nextScan54_3 = now + Archers54_3.SiteSeconds;
                foreach (OnlinePlayer p in _online.ToList())
                {
                    if (p.Zdo == null) { continue; }
                    Vector3 at = p.Zdo.GetPosition();
                    // A heart of a town resolves to the town's marker, so each site is kept once.
                    foreach (ZDO anchor in ScanNear4(at, 300f, HeartHash51R).Concat(ScanNear4(at, 300f, SiteHash51R)))
                    {
                        Site53_2 site = SiteOf53_2(anchor, anchor.GetPrefab() == SiteHash51R);
                        if (site != null && !Archers54_3State.ContainsKey(site.Anchor.m_uid))
                        {
                            Archers54_3State[site.Anchor.m_uid] = new ArcherSiteState54_3();
                        }
                    }
                }
            }

            foreach (KeyValuePair<ZDOID, ArcherSiteState54_3> kv in Archers54_3State.ToList())
            {
                ZDO anchor = ZDOMan.instance.GetZDO(kv.Key);
                Site53_2 site = anchor == null || !anchor.IsValid() ? null : SiteOf53_2(anchor, anchor.GetPrefab() == SiteHash51R);
                // A site that is gone is forgotten; it is found again if it comes back.
                if (site == null) { Archers54_3State.Remove(kv.Key); continue; }
                ArcherSiteState54_3 st = kv.Value;
                if (now < st.Due) { continue; }
                Vector3 pos = anchor.GetPosition();
                float near = float.MaxValue;
                foreach (float[] pl in players) { near = Math.Min(near, Camps43b.Flat(pos.x, pos.z, pl[0], pl[1])); }
                float every = Archers54_3.SiteInterval(near);
                // A non-positive interval pauses the site until the next base step.
                st.Due = now + (every > 0f ? every : Archers54_3.SiteSeconds);
                if (every <= 0f) { continue; }
                try { StepArchers54_3(site, st, now); }
                catch (Exception e) { Plugin.Log.LogWarning($"Village archers at {site.Id}: {e.Message}"); }
            }
        }

        private static void StepArchers54_3(Site53_2 site, ArcherSiteState54_3 st, double now)
        {
            if (!ArcherLayouts54_3.TryGetValue(site.Layout, out ArcherSite54_3 layout))
            {
                ArcherLayouts54_3[site.Layout] = layout = Archers54_3.Read(site.File);
            }
            if (!layout.HasArea || layout.Posts.Count == 0) { return; }

            var origin = new Vector3(site.Frame.X, site.Frame.Y, site.Frame.Z);
            var frame = new Vector3(site.Frame.X, site.Frame.Yaw, site.Frame.Z);
            float radius = Math.Max(48f, site.File.Radius);
            ScanZone54_3(origin, radius + 16f);

            if (_settlerHashes54_3 == null) { _settlerHashes54_3 = Places43b.SettlerPrefabs.Select(x => x.GetStableHashCode()).ToArray(); }
            if (_deckHashes54_3 == null)
            {
                string hardened = ZaltaVel.Settlements.World.LayoutBuilder.ResolveName(Archers54_3.DeckPiece);
                _deckHashes54_3 = new[] { Archers54_3.DeckPiece, hardened }.Where(n => !string.IsNullOrEmpty(n))
                    .Distinct().Select(n => n.GetStableHashCode()).ToArray();
            }

            // The site's live archers by slot, the decks still standing and the raiders inside the walls.
            var bySlot = new Dictionary<int, ZDO>();
            var decks = new List<Vector3>();
            int raiders = 0;
            int newHits = 0;
            foreach (ZDO z in Zone54_3)
            {
                int prefab = z.GetPrefab();
                if (_deckHashes54_3.Contains(prefab)) { decks.Add(z.GetPosition()); continue; }
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                if (z.GetBool(ArcherHash54_3, false) && z.GetInt(StateHash54_3, 0) == 0 &&
                    z.GetString(SiteKeyHash54_3, "") == site.Id && _settlerHashes54_3.Contains(prefab))
                {
                    bySlot[z.GetInt(SlotHash54_3, -1)] = z;
                    int hits = z.GetInt(HitsHash54_3, 0);
                    st.Hits.TryGetValue(z.m_uid, out int seen);
                    newHits += Math.Max(0, hits - seen);
                    st.Hits[z.m_uid] = hits;
                    continue;
                }
                bool raider = prefab == VsRaiderHash54_3 || prefab == SabbatHash54_3 ||
                    ZaltaVel.Logic.RaidRules.NormalizeKind(z.GetString(NpcKindHash54_3, "")) == "raiders";
                Vector3 r = z.GetPosition();
                if (raider && Archers54_3.InsideArea(frame.x, frame.z, frame.y, layout.Area, r.x, r.z)) { raiders++; }
            }

            HoldPosts54_3(site, st, layout, origin, frame, bySlot, decks, now);

            if (st.Watch.Step(raiders, newHits, Day54_1))
            {
                ZDO heart = site.Town ? TownHeartOf55_4(site.Anchor) : site.Anchor;
                HistoryAdd53_4(heart, -1L, Archers54_3.TokDroveOff, null);
                Plugin.Log.LogInfo($"Village archers {site.Id}: the raid is over, {st.Watch.Hits} hit(s) on the raiders.");
            }
        }

        /// <summary>Every wanted post on a standing platform gets an archer: at once while the site is not
        /// seeded yet, else once the post has stood empty for the respawn time.</summary>
        private static void HoldPosts54_3(Site53_2 site, ArcherSiteState54_3 st, ArcherSite54_3 layout, Vector3 origin,
            Vector3 frame, Dictionary<int, ZDO> bySlot, List<Vector3> decks, double now)
        {
            int wanted = Archers54_3.Wanted(Config54_3.CountFor(site.Layout), layout.Posts.Count);
            List<int> order = Archers54_3.PostOrder(layout.Posts);
            bool seeded = site.Anchor.GetBool(Archers54_3.KeySeeded, false);
            double respawn = Config54_3.RespawnMinutes * 60d;
            int spawned = 0;
            for (int slot = 0; slot < wanted && slot < order.Count; slot++)
            {
                if (bySlot.ContainsKey(slot)) { st.EmptySince.Remove(slot); continue; }
                ArcherPost54_3 post = layout.Posts[order[slot]];
                Vector3 at = VillageRuntime51R.World(origin, site.Frame.Yaw, post.X, post.Y, post.Z);
                // A post whose deck tile is gone is not manned.
                if (!decks.Any(d => Camps43b.Flat(d.x, d.z, at.x, at.z) <= 1f)) { continue; }
                if (!st.EmptySince.TryGetValue(slot, out double since)) { st.EmptySince[slot] = since = now; }
                if (!Archers54_3.ShouldSpawn(seeded, now - since, respawn)) { continue; }
                float yaw = KitMath.NormYaw(post.Yaw + site.Frame.Yaw);
                ZDO man = CreateSettler52_2(ArcherPrefab54_3(site), at + Vector3.up * 0.05f, Quaternion.Euler(0f, yaw, 0f), origin);
                if (man == null) { continue; }
                man.Set(SettlerEquipment.SlotKeys[0], Archers54_3.BowSlot);
                man.Set(Archers54_3.KeyArcher, true);
                man.Set(Archers54_3.KeySite, site.Id);
                man.Set(Archers54_3.KeySlot, slot);
                man.Set(Archers54_3.KeyPost, at);
                man.Set(Archers54_3.KeyFacing, yaw);
                man.Set(Archers54_3.KeyFrame, frame);
                man.Set(Archers54_3.KeyAreaMin, new Vector3(layout.Area.X0, 0f, layout.Area.Z0));
                man.Set(Archers54_3.KeyAreaMax, new Vector3(layout.Area.X1, 0f, layout.Area.Z1));
                man.Set(Archers54_3.KeyTown, site.Town);
                st.EmptySince.Remove(slot);
                spawned++;
            }
            if (spawned == 0) { return; }
            if (!seeded)
            {
                Own43(site.Anchor);
                site.Anchor.Set(Archers54_3.KeySeeded, true);
            }
            Plugin.Log.LogInfo($"Village archers {site.Id}: {spawned} archer(s) took their post(s) ({wanted} wanted).");
        }

        /// <summary>The site's own settler prefab, else the first settler prefab.</summary>
        private static string ArcherPrefab54_3(Site53_2 site)
        {
            string loc = site.Town ? null : PlannedLocationOf51R(site.Anchor, out _, out _);
            SettlementDef51R def = site.Town ? TownLifeDef55_4(site.Layout, site.Biome) : loc != null ? Settlements51R.ByLocation(loc) : null;
            string prefab = def?.Settler;
            return string.IsNullOrEmpty(prefab) || ZNetScene.instance.GetPrefab(prefab) == null ? Places43b.SettlerPrefabs[0] : prefab;
        }

        /// <summary>Fills Zone54_3 with every object within radius of the point.</summary>
        private static void ScanZone54_3(Vector3 at, float radius)
        {
            Zone54_3.Clear();
            ZoneSeen54_3.Clear();
            var found = new List<ZDO>();
            Vector2s centre = ZoneSystem.GetZone(at);
            int span = Mathf.CeilToInt(radius / 64f);
            for (int i = -span; i <= span; i++)
                for (int j = -span; j <= span; j++)
                    ZDOMan.instance.FindObjects(new Vector2s(centre.x + i, centre.y + j), found, ZoneSeen54_3);
            foreach (ZDO z in found)
            {
                if (z != null && z.IsValid() && Camps43b.Flat(z.GetPosition().x, z.GetPosition().z, at.x, at.z) <= radius) { Zone54_3.Add(z); }
            }
        }

        private static void Reset54_3()
        {
            Archers54_3State.Clear();
            ArcherLayouts54_3.Clear();
            Zone54_3.Clear();
            ZoneSeen54_3.Clear();
            _next54_3 = 0;
            _nextScan54_3 = 0;
        }
    }
}
