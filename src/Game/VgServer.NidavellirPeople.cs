/*
 * Keeps Nidavellir populated: People100Pass scans the network objects around the city, groups
 * living ones by their role string, and remakes any missing fixed thing, settler at a bed, or
 * guard or archer at a post, through Make100. The first successful pass marks the heart object as
 * seeded; later passes only repair. The pass also stores the heart in _people100Heart and counts
 * the watchmen in _people100Watchmen, and Watch100Tick reads both to decide whether a vampire in
 * the gate hall is revealed to the city. People100EmptySince records since when each post has been
 * empty, which sets when a replacement is due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Settlements43;
using ZaltaVel.Logic.Village54;
using ZaltaVel.Settlements.Npcs;

/* Nidavellir's people: the city's fixed things (heart, board, chest, lectern, beds), its settlers, and a
   guard or archer at every post, spawned as network objects and re-made when they are gone. */
namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        // ---- Nidavellir's people (P-VAMP-100) ----

        /// <summary>Make or renew Nidavellir's people and things; returns how many people were spawned.
        /// Nothing is done until the gate's zone is generated (and, before the first seeding, a player is
        /// near). The fixed things are re-made when missing; people come back for empty beds, and posts are
        /// refilled once they are due. The first seeding marks the heart as seeded.</summary>
        private static int People100Pass(Vector3 gate, Vector3 origin, double now, bool persons)
        {
            // A player counts as near within 160 m flat distance of the city origin; this only
            // matters for the first seeding, through People100.Seed.
            bool playerNear = false;
            foreach (var o in _online)
            {
                if (o?.Zdo == null) { continue; }
                var q = o.Zdo.GetPosition();
                if (SettlementServer43.Flat(q.x, q.z, origin.x, origin.z) <= 160f) { playerNear = true; break; }
            }
            bool genGate = false;
            // Any exception from the zone system leaves genGate false, and the pass then does
            // nothing this time.
            try { genGate = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(gate)); }
            catch { }
            var zdos = new List<ZDO>(ZdosNear_b5(new Vector3(origin.x, 0f, origin.z), 96f));      // the city's whole footprint
            var roles = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            ZDO heart = null;
            foreach (var z in zdos)
            {
                var p = z.GetPosition();
                // The first heart prefab found inside the city is taken as the heart, whether or
                // not it carries a role.
                if (z.GetPrefab() == HeartHash43 && City100.InCity(origin.x, origin.z, p.x, p.y, p.z) && heart == null) { heart = z; }
                string role = z.GetString(RoleHash100, "");
                if (role.Length == 0) { continue; }
                // Objects with health at or below zero do not fill their role, so destroyed ones
                // are replaced; objects without a health value read as 1 and count.
                if (z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                if (!roles.TryGetValue(role, out var list)) { roles[role] = list = new List<ZDO>(); }
                list.Add(z);
            }
            // The seeded flag lives on the heart object, so if the heart is lost the pass treats
            // the city as not yet seeded.
            bool liveSeeded = heart != null && heart.GetBool("vg_p100_seeded", false);
            _people100Heart = heart;
            _people100Watchmen = 0;
            foreach (var kv in roles)
            {
                // Existing watchmen are the living guards whose role starts with "guard:hall-";
                // guards spawned below for watchman posts are added to this count.
                if (kv.Key.StartsWith("guard:hall-", StringComparison.Ordinal)) { _people100Watchmen += kv.Value.Count; }
            }

            // Maps a layout offset to world space at the city's fixed height: origin (100, _, 200)
            // and offset (5, 2, -3) give (105, 4002, 197).
            Vector3 W(float dx, float dy, float dz) => new Vector3(origin.x + dx, 4000f + dy, origin.z + dz);
            // The heart is present when found by prefab, even if its role key is missing.
            bool Has(string role) => roles.ContainsKey(role) || (role == "heart" && heart != null);

            // The fixed ones, repaired wherever they are missing.
            if (!liveSeeded && !People100.Seed(false, genGate, playerNear))
            {
                // The waiting notice is logged only once, because this pass never clears
                // _people100Waiting.
                if (!_people100Waiting)
                {
                    _people100Waiting = true;
                    Plugin.Log.LogInfo("P-VAMP-100: Nidavellir's people wait until the Great Gate's zone was made and a player is near.");
                }
                return 0;
            }
            // Even once seeded, nothing is repaired while the gate's zone is not generated.
            if (!genGate) { return 0; }
            // People are made only when the caller asks for them or on the first seeding;
            // otherwise only missing things are repaired.
            bool peopleDue = persons || !liveSeeded;
            int people = 0, things = 0;
            var marketMarks = Layouts100.Marks(Layouts47Game.Get("nidavellir-market"));
            var livingMarks = Layouts100.Marks(Layouts47Game.Get("nidavellir-living"));
            var cityMarks = Layouts100.Marks(Layouts47Game.Get("nidavellir-city"));
            var gateMarks = Layouts100.Marks(Layouts47Game.Get("nidavellir-gate"));
            foreach (var thing in People100.Fixed(marketMarks))
            {
                if (Has(thing.Role)) { continue; }
                bool person = People100.IsPerson(thing.Role);
                if (person && !peopleDue) { continue; }
                // People are placed 0.3 m above their mark; things sit exactly on it.
                var zdo = Make100(thing.Prefab, W(thing.X, thing.Y + (person ? 0.3f : 0f), thing.Z), thing.Yaw, thing.Role, person);
                if (zdo == null) { continue; }
                // A newly made heart replaces the null one, so the first-seeding block below can
                // mark it.
                if (thing.Role == "heart") { heart = zdo; }
                if (person) { people++; } else { things++; }
            }
            // Every homestead bed has a settler who owns it.
            foreach (var kv in livingMarks)
            {
                // The bed's Data is its role, and the settler role swaps its "bed:" prefix, so
                // Data "bed:north" gives "settler:north".
                if (!kv.Key.StartsWith("bed:", StringComparison.Ordinal)) { continue; }
                var bed = kv.Value;
                // A missing bed is remade even when people are not due.
                if (!Has(bed.Data) && Make100("bed", W(bed.X, bed.Y, bed.Z), bed.Yaw, bed.Data, false) != null) { things++; }
                string settlerRole = "settler:" + bed.Data.Substring("bed:".Length);
                if (!peopleDue || Has(settlerRole)) { continue; }
                var facing = Quaternion.Euler(0f, bed.Yaw, 0f) * Vector3.forward;
                // The settler stands 2.5 m along the bed's facing: a yaw of 90 turns forward into
                // +x, so he stands 2.5 m east of the bed mark.
                var at = W(bed.X, bed.Y + 0.3f, bed.Z) + facing * 2.5f;   // in front of his own bed
                if (Make100("VG_SettlerDvergr", at, bed.Yaw, settlerRole, true) != null) { people++; }
            }
            // Walls and the road: one guard or archer at every post, refilled once an empty post is due.
            var areaMin = new Vector3(CityPlan100.GateHall.X0, 0f, CityPlan100.GateHall.Z0);
            var areaMax = new Vector3(CityPlan100.GateHall.X1, 0f, CityPlan100.GateHall.Z1);
            int archerN = 0;
            foreach (var post in People100.Posts(cityMarks, gateMarks))
            {
                var where = post.Surface ? gate + new Vector3(post.X, post.Y, post.Z) : W(post.X, post.Y, post.Z);
                // Archers are numbered in post order, counting posts that are already filled, so
                // each archer post keeps the same slot; guards get -1.
                int slot = post.Kind == PostKind100.Archer ? archerN++ : -1;
                // A post is filled when any living object with its role stands within 30 m flat of
                // it; a filled post loses its empty time.
                if (roles.TryGetValue(post.Id, out var list) && list.Any(z =>
                    { var p = z.GetPosition(); return SettlementServer43.Flat(p.x, p.z, where.x, where.z) <= 30f; }))
                {
                    People100EmptySince.Remove(post.Id); continue;
                }
                // The first pass that finds a post empty records the time; PostDue then compares
                // the seconds since then with the refill setting.
                if (!People100EmptySince.TryGetValue(post.Id, out var since)) { People100EmptySince[post.Id] = since = now; }
                if (!People100.PostDue(false, liveSeeded, now - since, Config100People.Refill)) { continue; }
                var man = Make100("VG_SettlerDvergr", where + Vector3.up * 0.05f, post.Yaw, post.Id, true);
                if (man == null) { continue; }
                // Guards get their standing point, facing, and a bronze spear and buckler in the
                // first two equipment slots.
                if (post.Kind == PostKind100.Guard)
                {
                    man.Set("vg_p100_post", where);                 // where the man stands
                    man.Set("vg_p100_facing", post.Yaw);             // which way the man faces
                    man.Set(SettlerEquipment.SlotKeys[0], "SpearBronze:1:100");
                    man.Set(SettlerEquipment.SlotKeys[1], "ShieldBronzeBuckler:1:100");
                    if (post.Watchman) { _people100Watchmen++; }
                }
                else
                {
                    // Archers get a bow and the archer keys: site, slot, post, facing, the city
                    // origin as their frame, and the gate hall area.
                    man.Set(SettlerEquipment.SlotKeys[0], Archers54_3.BowSlot);
                    man.Set("vg_l543_archer", true);
                    man.Set("vg_l543_site", "nidavellir-city");
                    man.Set("vg_l543_slot", slot);
                    man.Set("vg_l543_post", where);
                    man.Set("vg_l543_facing", post.Yaw);
                    man.Set("vg_l543_town", false);
                    man.Set("vg_l543_frame", new Vector3(origin.x, 0f, origin.z));
                    man.Set("vg_l543_area_min", areaMin);
                    man.Set("vg_l543_area_max", areaMax);
                }
                People100EmptySince.Remove(post.Id);
                people++;
                // Refills are logged only after seeding, so the first seeding does not log one
                // line per post.
                if (liveSeeded) { Plugin.Log.LogInfo("P-VAMP-100: a new " + (post.Kind == PostKind100.Archer ? "archer" : "guard") + " took the empty post " + post.Id + " of Nidavellir."); }
            }
            // Seeding is marked only when a heart exists; without one the next pass takes this
            // first-seeding path again.
            if (!liveSeeded && heart != null)
            {
                // The heart gets its owner set before the flag is written, so that later passes
                // read it as seeded.
                Own43(heart);
                heart.Set("vg_p100_seeded", true);
                _people100Heart = heart;
                Plugin.Log.LogInfo(string.Format(
                    "P-VAMP-100: Nidavellir's people came to the city at ({0:0},{1:0}): {2} people (settlers, seer, trader, guards, archers) and {3} things (heart, board, drop chest, lectern, beds).",
                    origin.x, origin.z, people, things));
                WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tnidavellir_peopled\tpeople={1}\tthings={2}", DateTime.UtcNow, people, things));
            }
            else if (things > 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "P-VAMP-100: {0} of Nidavellir's things (heart, board, chest, lectern, beds) were gone and are back.", things));
            }
            // Only people are returned; repaired things are logged but not counted in the result.
            return people;
        }

        /// <summary>Creates a Nidavellir network object at the given place with its role; a person gets
        /// state 0 and no owner.</summary>
        private static ZDO Make100(string prefab, Vector3 at, float yaw, string role, bool person)
        {
            // A prefab without a ZNetView yields a warning and null, and callers skip it without
            // counting.
            var def = ZNetScene.instance.GetPrefab(prefab);
            var nv = def != null ? def.GetComponent<ZNetView>() : null;
            if (nv == null) { Plugin.Log.LogWarning("P-VAMP-100: " + prefab + " is not a network prefab here; Nidavellir's " + role + " is missing."); return null; }
            int hash = prefab.GetStableHashCode();
            var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            // The new object takes the persistence, type and distance flags from the prefab's
            // ZNetView.
            zdo.Persistent = nv.m_persistent;
            zdo.Type = nv.m_type;
            zdo.Distant = nv.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            zdo.Set("vg_p100_role", role);
            // People start in state 0 with owner 0; things keep the owner the object manager gave
            // them.
            if (person) { zdo.Set("vs_state", 0); zdo.SetOwner(0L); }
            return zdo;
        }

        /// <summary>A vampire in the gate hall near the city's garlic wreaths may be revealed to Nidavellir
        /// by its watchmen.</summary>
        private static void Watch100Tick(Vector3 origin)
        {
            // The heart comes from the last People100Pass; before the first pass, or when the
            // heart is gone, nobody is watched.
            var heart = _people100Heart;
            if (_register == null || heart == null || !heart.IsValid()) { return; }
            // Wreath positions are read once from the city layout and cached; if the layout is
            // missing or has no wreaths, the empty list makes every later tick return here.
            if (_people100Garlic == null)
            {
                _people100Garlic = new List<Vector3>();
                if (Layouts47Game.Get("nidavellir-city") is LayoutFile47 cityWreaths)
                    foreach (var piece in cityWreaths.Pieces)
                        if (piece.Prefab == "VG_GarlicWreath") { _people100Garlic.Add(new Vector3(piece.Pos[0], piece.Pos[1], piece.Pos[2])); }
            }
            if (_people100Garlic.Count == 0) { return; }
            // The configured garlic wreath radius, or 10 m when that setting is missing.
            float radius = VgConfig5.GarlicWreathRadius?.Value ?? 10f;
            var heartPos = heart.GetPosition();
            // The heart's x/z give the key under which reveals to Nidavellir are stored.
            long hearth = SettlerRules43b.HeartKey(heartPos.x, heartPos.z);
            foreach (var o in _online)
            {
                if (o?.Zdo == null) { continue; }
                var record = _register.Get(o.PlayerId);
                if (record == null || !record.IsVampire) { continue; }
                var p = o.Zdo.GetPosition();
                var level = City100.LevelAt(origin.x, origin.z, p.x, p.y, p.z);
                // Only players standing in the gate hall level can be revealed.
                if (level != CityLevel100.GateHall) { continue; }
                float nearest = float.MaxValue;
                // Wreath offsets are mapped like the city's marks, origin x/z plus offset at
                // height 4000 plus y, and the distance to the nearest wreath is kept.
                foreach (var w in _people100Garlic) { nearest = Math.Min(nearest, Vector3.Distance(p, new Vector3(origin.x + w.x, 4000f + w.y, origin.z + w.z))); }
                bool vampire = VgState.VampirizmVampire(o.Zdo);
                if (!Watch100.Reveal(
                    vampire,
                    Gate100.IsDvergar(record.Race),
                    Config100People.TestDvergar,
                    level,
                    nearest,
                    radius,
                    _people100Watchmen,
                    _register.IsRevealedTo(o.PlayerId, hearth)))
                { continue; }
                // A false result from the register skips the rest, so the player is not saved,
                // messaged or pushed.
                if (!_register.RevealVillage(o.PlayerId, hearth)) { continue; }
                OnRevealed54_1(heart);
                Save();
                Plugin.Log.LogInfo(string.Format(
                    "REVEALED: {0} to Nidavellir ({1}) by the gate hall's watchmen (garlic {2:0.0} m, {3} watchmen).", o.Name, hearth, nearest, _people100Watchmen));
                WriteLog(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-ddTHH:mm:ssZ}\tvillage_reveal\t{1}({2})\tvillage=Nidavellir({3})\treason=watchmen\twitnesses={4}", DateTime.UtcNow, o.Name, o.PlayerId, hearth, _people100Watchmen));
                // The player is told of the reveal and then gets the revealed state pushed.
                VgNet.ToPeer(o.Uid, "VG_Message", VgNet.Pkg(VgLang.T("$vg_p100_watch_revealed")));
                PushRevealed(o, true);
            }
        }
    }
}
