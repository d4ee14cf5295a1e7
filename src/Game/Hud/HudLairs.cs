using System;
using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Hud
{
    /// <summary>
    /// Discovered lairs: the server keeps each vampire's list, the client shows it with map
    /// pins, plus a pin for a spawn point that sits at a coffin.
    /// </summary>
    internal static class HudLairs
    {
        /// <summary>
        /// With an unchanged instance count, the cache is only looked at again after 30 s; a
        /// changed count triggers a rebuild on the next call.
        /// </summary>
        private const float CacheRecheckSeconds = 30f;
        /// <summary>
        /// Cap on entries read from one VG_LairList: a count of 25000 reads only the first 10000
        /// spots.
        /// </summary>
        private const int MaxSync = 10000;
        /// <summary>
        /// Horizontal metres within which a saved boss pin counts as already marking a lair.
        /// </summary>
        private const float OwnedLairPinRadius = 30f;
        /// <summary>
        /// The spawn may shift up to 0.5 m before the coffin pin is re-created, so small jitter
        /// does not churn pins.
        /// </summary>
        private const float CoffinDrift = 0.5f;
        /// <summary>
        /// Beds are searched within 2 m of the spawn point.
        /// </summary>
        private const float CoffinBedScanRadius = 2f;

        // ---------------------------------------------------------- server

        /// <summary>
        /// The lair locations ZoneSystem knows. They are only collected again when the
        /// number of location instances has changed since the last collection.
        /// </summary>
        private static readonly List<LairSpot> AllLairs = new List<LairSpot>();
        /// <summary>
        /// Keyed by LairSpot.Key, the same string stored in DiscoveredLairs, so a player's ids
        /// resolve here to full positions.
        /// </summary>
        private static readonly Dictionary<string, LairSpot> LairByKey = new Dictionary<string, LairSpot>(StringComparer.Ordinal);
        /// <summary>
        /// -1 can never equal a real count, so the first call always collects.
        /// </summary>
        private static int _cachedInstanceCount = -1;

        /// <summary>Next time the instance count is compared again.</summary>
        private static float _nextCacheCheck;
        /// <summary>
        /// Set by a new list or a new minimap; it lets ClientUpdatePins redraw before its 1 s
        /// throttle runs out.
        /// </summary>
        private static bool _knownChanged;

        /// <summary>
        /// Rebuilds only when the instance count differs from the cached one; with the count
        /// unchanged both collections stay as they are.
        /// </summary>
        private static void RefreshLairCache()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return;

            // Unchanged and checked recently: nothing to redo
            if (Time.realtimeSinceStartup < _nextCacheCheck
                && _cachedInstanceCount == zones.m_locationInstances.Count) return;

            // Reached once 30 s have passed or the count changed; it pushes the next comparison 30
            // s out.
            _nextCacheCheck = Time.realtimeSinceStartup + CacheRecheckSeconds;

            if (_cachedInstanceCount == zones.m_locationInstances.Count) return;   // same set, new instance
            _cachedInstanceCount = zones.m_locationInstances.Count;

            // Both are cleared and refilled together, so every spot in AllLairs is also reachable
            // by key.
            AllLairs.Clear();
            LairByKey.Clear();

            foreach (var kv in zones.m_locationInstances)
            {
                ZoneSystem.LocationInstance instance = kv.Value;

                string location = null;
                // A lookup that throws leaves location null, and the spot is judged by
                // IsLairLocation like any other.
                try { location = instance.m_location?.m_prefab.name; }
                catch { /* a location without a readable prefab name is not a lair */ }

                if (!LairRules.IsLairLocation(location)) continue;

                var spot = new LairSpot(location, instance.m_position.x, instance.m_position.y, instance.m_position.z);
                AllLairs.Add(spot);
                // The indexer keeps a duplicate key from throwing; the later spot wins the key
                // while AllLairs keeps both.
                LairByKey[spot.Key] = spot;
            }
        }

        /// <summary>Check each vampire's position once a second and record new discoveries.</summary>
        internal static void ServerTick()
        {
            if (VgServer.RegisterForModules == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            RefreshLairCache();

            // Falls back to 100 m when the config entry is not bound.
            float radius = VgConfig10.LairDiscoverRadius != null ? VgConfig10.LairDiscoverRadius.Value : 100f;
            bool changed = false;

            // SeenUids, GoneUids and Pushed are reused every tick instead of allocating new
            // collections.
            HashSet<long> seen = SeenUids;
            seen.Clear();

            // The online players that have a ZDO
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
            {
                if (o == null || o.Zdo == null) continue;
                seen.Add(o.Uid);

                PlayerRecord rec = VgServer.RegisterForModules.Get(o.PlayerId);
                if (rec == null) continue;

                Vector3 pos = o.Zdo.GetPosition();
                foreach (LairSpot spot in LairRules.NewlyDiscovered(pos.x, pos.z, AllLairs, radius, rec.DiscoveredLairs))
                {
                    // Only a true return logs and marks a change, so a lair that is already
                    // recorded never causes a save.
                    if (!VgServer.RegisterForModules.DiscoverLair(o.PlayerId, spot.Key)) continue;

                    changed = true;
                    VgServer.LogForModules($"{o.Name} discovered the lair {spot.Key} (within {radius:0} m).");
                }

                // Only push when the list has changed – most ticks cost a dictionary lookup
                PushIfChanged(o, rec);
            }

            // Drop push cache entries for players that are no longer online
            var gone = GoneUids;
            // Removal waits until the walk over Pushed.Keys ends, because changing a dictionary
            // during enumeration throws.
            gone.Clear();
            foreach (long uid in Pushed.Keys)
            {
                if (!seen.Contains(uid)) gone.Add(uid);
            }
            foreach (long uid in gone) Pushed.Remove(uid);

            // At most one save per tick, however many lairs were found.
            if (changed) VgServer.SaveForModules();
        }

        private static readonly Dictionary<long, string> Pushed = new Dictionary<long, string>();
        private static readonly HashSet<long> SeenUids = new HashSet<long>();
        private static readonly List<long> GoneUids = new List<long>();

        private static void PushIfChanged(VgServer.ModuleOnline o, PlayerRecord rec)
        {
            // A null list goes out as an empty list with count 0.
            List<string> ids = rec.DiscoveredLairs ?? new List<string>();

            // The player id plus the count identifies the last content sent
            string signature = o.PlayerId + ":" + ids.Count;

            // For example, a list that grows from 3 to 4 lairs changes the signature from "id:3"
            // to "id:4" and is sent again.
            if (Pushed.TryGetValue(o.Uid, out string last) && last == signature) return;

            // Recorded before the send, so the same signature is not rebuilt on the next tick.
            Pushed[o.Uid] = signature;

            // Full positions come from the cached spots; an id the world does not know any longer
            // is parsed for its name and x/z and ships with height 0.
            var pkg = new ZPackage();
            List<LairSpot> spots = new List<LairSpot>();
            foreach (string id in ids)
            {
                if (LairByKey.TryGetValue(id, out LairSpot known))
                {
                    spots.Add(known);
                    continue;
                }

                // An id that is neither cached nor parseable is dropped, so the count written can
                // be smaller than ids.Count.
                if (LairRules.TryParse(id, out string name, out float x, out float z))
                {
                    spots.Add(new LairSpot(name, x, 0f, z));
                }
            }

            // Wire format is the count, then name, x, y and z for each spot; OnLairList reads it
            // in exactly this order.
            pkg.Write(spots.Count);
            foreach (LairSpot s in spots)
            {
                // A null name goes out as an empty string, because the reader always expects a
                // string.
                pkg.Write(s.Name ?? "");
                pkg.Write(s.X);
                pkg.Write(s.Y);
                pkg.Write(s.Z);
            }

            VgNet.ToPeer(o.Uid, "VG_LairList", pkg);
        }

        /// <summary>VG_LairVegvisir: a vampire used a Vegvisir that names a lair.</summary>
        internal static void OnLairVegvisir(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            GenerationRegister reg = VgServer.RegisterForModules;
            // Names that are not lair locations stop here, before any lookup of the sender.
            if (reg == null || !LairRules.IsLairLocation(name)) return;

            VgServer.ModuleOnline sender2 = null;
            foreach (VgServer.ModuleOnline o in VgServer.OnlineForModules())
            {
                if (o.Uid == sender) { sender2 = o; break; }
            }
            // Vampire-only gate: not online, not a vampire, no authoritative position
            if (sender2 == null || sender2.Zdo == null || !VgState.IsVampire(sender2.Zdo)) return;
            if (!VgServer.AllowReport(sender, "lair-vegvisir")) return;

            RefreshLairCache();

            Vector3 pos = sender2.Zdo.GetPosition();
            // Only the name comes from the client; the position comes from the sender's
            // server-side ZDO, so the nearest lair of that name is the one recorded.
            LairSpot spot = LairRules.ClosestOfName(name, pos.x, pos.z, AllLairs);
            if (spot == null) return;
            // Saves only when the lair is new to this player.
            if (reg.DiscoverLair(sender2.PlayerId, spot.Key))
            {
                VgServer.LogForModules($"{sender2.Name} discovered the lair {spot.Key} (Vegvisir).");
                VgServer.SaveForModules();
            }

            // Tell them before the next tick picks it up
            PlayerRecord rec = reg.Get(sender2.PlayerId);
            // PushIfChanged still sends nothing when the list length is the same as last time.
            if (rec != null) PushIfChanged(sender2, rec);
        }

        /// <summary>VG_LairList: the full discovered list. Replaces, never appends.</summary>
        internal static void OnLairList(long sender, ZPackage pkg)
        {
            // A count of zero or less reads no entries and leaves Known empty.
            int count = pkg.ReadInt();
            Known.Clear();
            for (int i = 0; i < count && i < MaxSync; i++)
            {
                string name = pkg.ReadString();
                float x = pkg.ReadSingle();
                float y = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                Known.Add(new LairSpot(name, x, y, z));
            }

            // Makes the next ClientUpdatePins redraw straight away instead of waiting up to 1 s.
            _knownChanged = true;
        }

        // ---------------------------------------------------------- client

        private static readonly Dictionary<string, Minimap.PinData> LairPins = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);
        private static readonly HashSet<string> WantedKeys = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<string> StaleKeys = new List<string>();
        /// <summary>
        /// An x of NaN marks that no coffin scan result is held; it is tested with IsNaN, since NaN
        /// never compares equal.
        /// </summary>
        private static Vector3 _spawnChecked = new Vector3(float.NaN, 0f, 0f);

        /// <summary>
        /// Reused buffer for up to 128 colliders per scan.
        /// </summary>
        private static readonly Collider[] CoffinScan = new Collider[128];

        /// <summary>
        /// Whether the last bed scan around the spawn point found a coffin there.
        /// </summary>
        private static bool _spawnIsCoffin;
        private static float _nextCoffinCheck;

        // ---------------------------------------------------------- map pins

        internal static void ClientUpdatePins(Player p, bool vampire)
        {
            Minimap map = Minimap.instance;
            // A changed or destroyed minimap means the world changed, so all pin handles are
            // stale.
            if (map != _pinMap)
            {
                // A new minimap (another world): the old pins went with the old map,
                // so only the handles are forgotten here.
                LairPins.Clear();
                _coffinPin = null;
                _pinMap = map;
                _knownChanged = true;
            }

            if (map == null) return;
            // Pins are rebuilt at most once a second unless the list or the map changed.
            if (Time.time < _nextPins && !_knownChanged) return;
            _nextPins = Time.time + 1.0f;
            _knownChanged = false;

            if (!vampire)
            {
                // Anyone who is not a vampire loses every lair and coffin pin.
                ClearPins();
                return;
            }

            // --- lair pins; a saved boss pin already at the lair owns the map entry
            HashSet<string> wanted = WantedKeys;
            wanted.Clear();
            foreach (LairSpot spot in Known)
            {
                string key = spot.Key;
                wanted.Add(key);
                // A null entry means a saved boss pin owns the lair; RemovePin ignores null, so
                // the player's own pin is never removed.
                if (LairPins.ContainsKey(key)) continue;

                Vector3 at = new Vector3(spot.X, spot.Y, spot.Z);
                // A saved boss pin already sitting here marks the lair; a second pin would only double it.
                if (HasPinNear(map, at, OwnedLairPinRadius, Minimap.PinType.Boss)) { LairPins[key] = null; continue; }

                // Added unsaved, so these pins stay out of the player's map data and are rebuilt
                // from Known.
                LairPins[key] = map.AddPin(at, Minimap.PinType.Boss, VgText.Resolve(LairRules.DisplayName(spot.Name)), false, false);
            }

            // Stale keys are collected first and removed after the loop, so LairPins is not
            // changed while it is enumerated.
            StaleKeys.Clear();
            foreach (KeyValuePair<string, Minimap.PinData> kv in LairPins)
            {
                if (wanted.Contains(kv.Key)) continue;

                RemovePin(kv.Value);
                StaleKeys.Add(kv.Key);
            }
            foreach (string key in StaleKeys) LairPins.Remove(key);

            // --- spawn point; it moves when they sleep elsewhere
            if (!SpawnPoint(out Vector3 spawn, out bool coffin) || !coffin)
            {
                // No custom spawn, or a spawn that is not at a coffin, gets no coffin pin.
                RemovePin(_coffinPin);
                _coffinPin = null;
                return;
            }

            // For example, a spawn that shifts 0.3 m keeps its pin, while one that shifts 2 m gets
            // a new pin.
            if (_coffinPin == null || Vector3.Distance(_coffinPinPos, spawn) > CoffinDrift)
            {
                RemovePin(_coffinPin);
                _coffinPin = map.AddPin(spawn, Minimap.PinType.None, "$vg_hud_pin_coffin", false, false);

                // Shown with the game's bed icon, the usual spawn point marker
                _coffinPin.m_icon = HudUi.PinSprite(Minimap.PinType.Bed);
                _coffinPinPos = spawn;
            }
        }

        /// <summary>Does any saved pin of a type sit within <paramref name="r"/> horizontally of a point.</summary>
        private static bool HasPinNear(Minimap map, Vector3 pos, float r, Minimap.PinType type)
        {
            try
            {
                var pins = map.m_pins;
                // The lair pins added here are unsaved, so only the player's own saved pins can
                // claim a lair.
                for (int i = 0; i < pins.Count; i++)
                {
                    Minimap.PinData p = pins[i];
                    // Saved pins only
                    if (p.m_type == type && p.m_save && Utils.DistanceXZ(p.m_pos, pos) < r) return true;
                }
            }
            catch { /* a pin list we could not walk means no ownership claim */ }

            return false;
        }

        private static void RemovePin(Minimap.PinData pin)
        {
            // A null pin stands for a lair owned by a boss pin, and there is nothing to remove for
            // it.
            if (pin == null || Minimap.instance == null) return;

            try { Minimap.instance.RemovePin(pin); }
            catch { /* the map regenerated since the pin was added */ }
        }

        private static void ClearPins()
        {
            foreach (KeyValuePair<string, Minimap.PinData> kv in LairPins) RemovePin(kv.Value);
            LairPins.Clear();

            RemovePin(_coffinPin);
            _coffinPin = null;
        }

        internal static void Reset()
        {
            // Drops all server and client state; -1 makes the next RefreshLairCache collect again.
            AllLairs.Clear();
            LairByKey.Clear();
            _cachedInstanceCount = -1;
            _nextCacheCheck = 0f;
            Pushed.Clear();
            ClearPins();
            Known.Clear();
            _pinMap = null;
            _spawnChecked = new Vector3(float.NaN, 0f, 0f);
            _spawnIsCoffin = false;
        }

        /// <summary>
        /// The lairs this client has learned, with their world positions,
        /// replaced by each list the server sends.
        /// </summary>
        internal static readonly List<LairSpot> Known = new List<LairSpot>();
        private static Minimap _pinMap;

        // ---------------------------------------------------------- spawn point

        internal static bool SpawnPoint(out Vector3 pos, out bool coffin)
        {
            coffin = false;

            pos = Vector3.zero;
            PlayerProfile profile = global::Game.instance != null ? global::Game.instance.GetPlayerProfile() : null;
            if (profile == null || !profile.HaveCustomSpawnPoint()) return false;

            pos = profile.GetCustomSpawnPoint();
            // Once the spawn has moved more than 1 m from the scanned point, the old coffin result
            // no longer applies.
            if (!float.IsNaN(_spawnChecked.x) && Vector3.Distance(pos, _spawnChecked) > 1f)
            {
                _spawnIsCoffin = false;
                _spawnChecked = new Vector3(float.NaN, 0f, 0f);
            }

            Player p = Player.m_localPlayer;
            // Scans only within 64 m of the local player and at most every 2 s; farther away, the
            // last result stands.
            if (p != null && Time.time >= _nextCoffinCheck && Vector3.Distance(p.transform.position, pos) < 64f)
            {
                _nextCoffinCheck = Time.time + 2f;

                bool any = false;
                bool cayote = false;

                // Non-alloc – this recheck runs up to every 2 s; the allocating
                // overlap is only the fallback when the buffer is full.
                int found = Physics.OverlapSphereNonAlloc(pos, CoffinBedScanRadius, CoffinScan);
                Collider[] hits = ZaltaVel.Logic.PerfRules.BufferComplete(found, CoffinScan.Length)
                    ? CoffinScan : Physics.OverlapSphere(pos, CoffinBedScanRadius);
                // With the fallback array, the count has to be its length rather than the
                // non-alloc result.
                if (hits != CoffinScan) found = hits.Length;

                for (int i = 0; i < found; i++)
                {
                    Collider h = hits[i];
                    Bed b = h != null ? h.GetComponentInParent<Bed>() : null;
                    if (b == null) continue;

                    any = true;
                    if (b.GetComponent<Vampirizm.Building.CoffinBed>() != null) cayote = true;
                }

                // A scan that finds no bed at all changes nothing, so the earlier result stands.
                if (any)
                {
                    _spawnIsCoffin = cayote;
                    _spawnChecked = pos;
                }
            }

            // Needs both a coffin result and a recorded scan position.
            coffin = _spawnIsCoffin && !float.IsNaN(_spawnChecked.x);
            return true;
        }

        private static Vector3 _coffinPinPos;
        private static Minimap.PinData _coffinPin;
        private static float _nextPins;
    }
}
