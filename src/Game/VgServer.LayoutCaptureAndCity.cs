/*
 * Server-side handling of the layout commands (place, capture, PlanBuild blueprint import and
 * export), the overseer greeting and the periodic Nidavellir city checks. A typed layout command
 * goes through RunCommand47, which tries the list/reload handler first and then the parsed
 * capture, place, import or export paths, each returning a localized reply key. Placement turns a
 * layout into world objects tagged with the layout name, and capture reads tagged and untagged
 * objects back through the same per-object keys (layout, flags, part, floor). The lore and city
 * ticks are throttled by static timestamps and use shared static collections, which are cleared
 * again for each player or trimmed to the players still online.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Layouts47;
using ZaltaVel.Game.Layouts47.Part47_3;
using ZaltaVel.Game.Nidavellir100;
using ZaltaVel.Logic;
using ZaltaVel.Logic.HomeTowns60;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Lore68;
using ZaltaVel.Logic.Nidavellir100;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game
{
    internal static partial class VgServer
    {
        /// <summary>
        /// Returns the error text from FindLayout_473 when the name is unknown, or a failure
        /// message when the scene or object manager is not up; otherwise it returns the placed
        /// message built from the counts below.
        /// </summary>
        private static string PlaceNow_473(OnlinePlayer o, string name, Vector3 point, float yaw)
        {
            LayoutFile47 l = FindLayout_473(name, out string sad);
            if (l == null) { return sad; }
            if (ZNetScene.instance == null || ZDOMan.instance == null) { return VgLang.T("$vg_cmd_server_failed", "ZNetScene"); }

            System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();
            // Placement computes every object's world position relative to the given point and
            // yaw, and reports the frame it used (yaw and lift) through fr for the log.
            List<PlaceOp47> ops = RoundTrip47.Placement(l, point.x, point.y, point.z, yaw, out Frame47 fr);

            int pieces = 0, signs = 0, skipped = 0;
            foreach (PlaceOp47 op in ops)
            {
                // A null result means the prefab is not known to this game; the op is counted as
                // skipped rather than stopping the placement, so the other pieces are still
                // created.
                if (CreatePlaced_473(op, o.PlayerId, name) == null) { skipped++; continue; }
                if (op.IsStandIn) { signs++; } else { pieces++; }
            }

            Plugin.Log.LogInfo($"P-VAMP-47: {o.Name} placed layout {name} at ({point.x:0.0},{point.y:0.0},{point.z:0.0}), yaw {fr.Yaw:0.#}, lift {fr.Lift:0.###}: {pieces} pieces, {signs} signs, {skipped} skipped, {t.Elapsed.TotalMilliseconds:0.0} ms.");
            WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tl47_place\t{1}({2})\tlayout={3}\tpieces={4}\tsigns={5}\tskipped={6}", DateTime.UtcNow, o.Name, o.PlayerId, name, pieces, signs, skipped));
            return VgLang.T("$vg_msg_l47_placed", name, pieces, signs - 1, Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y), Mathf.RoundToInt(point.z), Mathf.RoundToInt(fr.Yaw), skipped);
        }

        /// <summary>
        /// Creates one networked object for a placement op and tags it with the layout name, which
        /// Capture_473 later reads back as the object's tagged flag; returns null only when the
        /// prefab is missing.
        /// </summary>
        private static ZDO CreatePlaced_473(PlaceOp47 op, long creator, string layoutName)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(op.Prefab);
            if (prefab == null)
            {
                // The warning is written only when Add reports the prefab name as new, so a layout
                // with many copies of one missing prefab logs it once.
                if (Missing473.Add(op.Prefab)) { Plugin.Log.LogWarning($"P-VAMP-47: prefab {op.Prefab} is not in this game; skipped."); }
                return null;
            }

            ZNetView view = prefab.GetComponent<ZNetView>();
            int hash = op.Prefab.GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(op.X, op.Y, op.Z), hash);
            // Without a ZNetView the object is treated as persistent, with the default type and
            // not distant.
            z.Persistent = view == null || view.m_persistent;
            z.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            z.Distant = view != null && view.m_distant;
            z.SetPrefab(hash);
            z.SetRotation(new Quaternion(op.Rot.X, op.Rot.Y, op.Rot.Z, op.Rot.W));
            // Scale is stored only when it differs from 1 by more than 0.0001, so unscaled pieces
            // carry no scale key and Capture_473 falls back to the vector scale.
            if (Mathf.Abs(op.Scale - 1f) > 0.0001f) { z.Set(ZDOVars.s_scaleScalarHash, op.Scale); }
            z.Set(KeyLayout473, layoutName);

            if (op.IsStandIn)
            {
                z.Set(ZDOVars.s_text, op.Text ?? "");
                z.Set(StandIn473, true);
            }
            else
            {
                // Only prefabs with a Piece component get a creator, set to the placing player's
                // id.
                if (prefab.GetComponent<Piece>() != null) { z.Set(ZDOVars.s_creator, creator); }
                if (op.Flags != 0) { z.Set(KeyFlags473, op.Flags, false); }
                if (!string.IsNullOrEmpty(op.Part)) { z.Set(KeyPart473, op.Part); }
                // The floor is stored one higher so that a stored 0 means unset; Capture_473
                // subtracts 1 again, e.g. floor 0 is saved as 1 and read back as 0, while an
                // object without the key reads back as -1.
                if (op.Floor >= 0) { z.Set(KeyFloor473, op.Floor + 1, false); }
            }

            z.SetOwner(0L);
            return z;
        }

        /// <summary>
        /// Captures the objects around the calling player's position into a layout of the given
        /// name, with the player's heading as the frame yaw, then validates it and writes it.
        /// </summary>
        private static string Capture_473(OnlinePlayer self, LayoutArgs47 args)
        {
            // Without a player object there is no centre to capture around, so the usage text is
            // returned.
            if (self?.Zdo == null) { return "$vg_cmd_l47r_usage"; }
            System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();
            Vector3 c = self.Zdo.GetPosition();
            float yaw = self.Zdo.GetRotation().eulerAngles.y;

            List<CapturedObject47> found = new List<CapturedObject47>();
            foreach (ZDO z in ZdosAround_473(c, args.Radius))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab == null) { continue; }
                string p = prefab.name;
                bool tagged = !string.IsNullOrEmpty(z.GetString(KeyLayout473, ""));
                // The prefab's component set (character, item, piece, wear-and-tear) and whether
                // it carries a layout tag decide through RoundTrip47.Captures whether it belongs
                // in the layout.
                if (!RoundTrip47.Captures(p, prefab.GetComponent<Character>() != null, prefab.GetComponent<ItemDrop>() != null, prefab.GetComponent<Piece>() != null, prefab.GetComponent<WearNTear>() != null, tagged)) { continue; }

                Vector3 pos = z.GetPosition();
                Quaternion rot = z.GetRotation();
                float s = z.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                // A missing or non-positive scalar scale falls back to the x part of the vector
                // scale, which itself defaults to one.
                if (s <= 0f) { s = z.GetVec3(ZDOVars.s_scaleHash, Vector3.one).x; }

                found.Add(new CapturedObject47
                {
                    Prefab = p,
                    X = pos.x, Y = pos.y, Z = pos.z,
                    Rot = new Q47(rot.x, rot.y, rot.z, rot.w),
                    Scale = s,
                    Text = prefab.GetComponent<Sign>() != null ? z.GetString(ZDOVars.s_text, "") : "",
                    Tagged = tagged,
                    Flags = z.GetInt(KeyFlags473, 0),
                    Part = z.GetString(KeyPart473, ""),
                    Floor = z.GetInt(KeyFloor473, 0) - 1,
                });
            }

            // Any existing layout of the same name is handed to Capture, which reports how many
            // tags it inherited (logged below) and whether the frame came from an origin sign.
            LayoutFile47 existing = FindLayout_473(args.Name, out _);
            CaptureResult47 r = RoundTrip47.Capture(args.Name, found, c.x, c.y, c.z, yaw, args.Radius, existing, args.Kind);
            LayoutFile47 l = r.Layout;

            // An empty result and one over the piece cap are both refused before anything is
            // validated or written.
            if (l.Pieces.Count == 0 && l.Markers.Count == 0) { return VgLang.T("$vg_cmd_l47_nothing", RoundTrip47.Num(args.Radius)); }
            if (l.Pieces.Count > RoundTrip47.Cap) { return VgLang.T("$vg_cmd_l47_too_many", args.Name, l.Pieces.Count, RoundTrip47.Cap); }

            string warn = Validate_473(l);
            string write = WriteOverride_473(l, out string where);

            Plugin.Log.LogInfo($"P-VAMP-47: {self.Name} captured layout {args.Name}: {l.Pieces.Count} pieces, {l.Markers.Count} markers within {args.Radius:0.#} m (frame {(r.FromOriginSign ? "origin sign" : "admin")}, {r.Inherited} inherited tags), {t.Elapsed.TotalMilliseconds:0.0} ms.");
            // A non-null write result replaces the captured message, and the validation warning is
            // appended in both cases.
            return write != null ? LangParts.Concat(write, "\n", warn) : LangParts.Concat(
                VgLang.T("$vg_cmd_l47_captured", args.Name, l.Pieces.Count, l.Markers.Count, RoundTrip47.Num(args.Radius), r.FromOriginSign ? "$vg_cmd_l47_frame_sign" : "$vg_cmd_l47_frame_you", where),
                "\n", warn);
        }

        /// <summary>
        /// Lazily yields every valid object whose horizontal distance from c is at most r; height
        /// is ignored, so objects above or below the circle are included.
        /// </summary>
        private static IEnumerable<ZDO> ZdosAround_473(Vector3 c, float r)
        {
            ZDOMan zm = ZDOMan.instance;
            if (zm?.m_objectsBySector == null) { yield break; }
            if (ZNetScene.instance == null) { yield break; }
            Vector2s zone = ZoneSystem.GetZone(c);
            // k is how many 64 m zones the radius can reach on each side; e.g. r = 100 gives k =
            // 2, so a 5 by 5 block of 25 zones around the centre zone is scanned.
            int k = Mathf.CeilToInt(r / 64f);
            float r2 = r * r;
            for (int dx = -k; dx <= k; dx++)
            {
                for (int dz = -k; dz <= k; dz++)
                {
                    ZoneSystem.SectorIndex si = ZoneSystem.SectorToIndex(zone.x + dx, zone.y + dz);
                    // Zone indices past the end of the sector table are skipped instead of read.
                    if (si.Sector >= zm.m_objectsBySector.Length) { continue; }
                    List<ZDO> list = zm.m_objectsBySector[(int)si.Sector];
                    if (list == null) { continue; }
                    // Each sector list is copied before walking it, so the yields below go over a
                    // fixed snapshot rather than the live list.
                    foreach (ZDO z in list.ToList())
                    {
                        if (z == null || !z.IsValid()) { continue; }
                        Vector3 d = z.GetPosition() - c;
                        if (d.x * d.x + d.z * d.z <= r2) { yield return z; }
                    }
                }
            }
        }

        // --- File round trip: PlanBuild .blueprint ---

        private static string Import_473(LayoutArgs47 args)
        {
            // Each candidate file name is joined to the PlanBuild folder in turn and the first one
            // that exists is used; a join that SafeCombine rejects with null is skipped.
            string root = RoundTrip47.PlanBuildRoot(ConfigRoot473);
            string path = null;
            foreach (string cand in RoundTrip47.BlueprintCandidates(args.Blueprint))
            {
                string full = RoundTrip47.SafeCombine(root, cand);
                if (full != null && File.Exists(full)) { path = full; break; }
            }
            if (path == null) { return VgLang.T("$vg_cmd_l47_bp_not_found", args.Blueprint, root); }

            // A file whose format cannot be recognised is reported the same way as a file that was
            // not found.
            BlueprintFormat47? fmt = Blueprint47.FormatOf(path);
            if (fmt == null) { return VgLang.T("$vg_cmd_l47_bp_not_found", args.Blueprint, root); }
            long size = new FileInfo(path).Length;
            // Files above 8 MiB are refused; the message gives both the file size and the limit in
            // KiB.
            if (size > 8 * 1024 * 1024) { return VgLang.T("$vg_cmd_l47_bp_too_big", args.Blueprint, size / 1024, 8L * 1024); }

            System.Diagnostics.Stopwatch t = System.Diagnostics.Stopwatch.StartNew();
            List<string> bad = new List<string>();
            BlueprintFile47 b = Blueprint47.Read(File.ReadAllText(path, System.Text.Encoding.UTF8), fmt.Value, bad);
            // Only the first ten unreadable lines are logged, while the log line below reports the
            // full count.
            foreach (string line in bad.Take(10)) { Plugin.Log.LogWarning($"P-VAMP-47 blueprint {Path.GetFileName(path)}: {line}"); }
            if (b.Pieces.Count == 0) { return VgLang.T("$vg_cmd_l47_bp_empty", args.Blueprint); }

            var stats = new ImportStats47();
            // The conversion fills stats with the terrain and snap point counts that appear in the
            // imported message.
            LayoutFile47 l = Blueprint47.ToLayout(b, args.Name, args.Kind, stats);
            if (l.Pieces.Count > RoundTrip47.Cap) { return VgLang.T("$vg_cmd_l47_too_many", args.Name, l.Pieces.Count, RoundTrip47.Cap); }

            string warn = Validate_473(l);
            string write = WriteOverride_473(l, out string where);
            Plugin.Log.LogInfo($"P-VAMP-47: blueprint {Path.GetFileName(path)} imported as layout {args.Name}: {l.Pieces.Count} pieces, {l.Markers.Count} markers, {bad.Count} unreadable lines, {t.Elapsed.TotalMilliseconds:0.0} ms.");
            return write != null ? LangParts.Concat(write, "\n", warn) : LangParts.Concat(VgLang.T("$vg_cmd_l47_imported", Path.GetFileName(path), args.Name, l.Pieces.Count, l.Markers.Count, stats.Terrain, stats.SnapPoints, where), "\n", warn);
        }

        /// <summary>
        /// Writes a layout as a PlanBuild blueprint named after the layout in the PlanBuild folder,
        /// refusing to overwrite a file that Blueprint47 does not recognise as written by this
        /// code.
        /// </summary>
        private static string Export_473(string name)
        {
            LayoutFile47 l = FindLayout_473(name, out string sad);
            if (l == null) { return sad; }

            string root = RoundTrip47.PlanBuildRoot(ConfigRoot473);
            string file = name + ".blueprint";
            string dest = RoundTrip47.SafeCombine(root, file);
            if (dest == null) { return VgLang.T("$vg_cmd_l47_bad_name", name); }

            // Another mod's file of the same name is theirs; ours of the same name are ours.
            try
            {
                // A failure while reading an existing file is reported as a write failure, and
                // nothing is written.
                if (File.Exists(dest) && !Blueprint47.WrittenByUs(File.ReadAllText(dest, System.Text.Encoding.UTF8))) { return VgLang.T("$vg_cmd_l47_export_foreign", file); }
            }
            catch (Exception e) { return VgLang.T("$vg_cmd_l47_write_failed", e.Message); }

            BlueprintFile47 b = Blueprint47.FromLayout(l);
            // WriteFileSafely returns null on success and an error text otherwise; ts is only used
            // in the log line.
            string err = RoundTrip47.WriteFileSafely(root, file, Blueprint47.Write(b), DateTime.UtcNow, out string ts);
            if (err != null) { return VgLang.T("$vg_cmd_l47_write_failed", err); }

            Plugin.Log.LogInfo($"P-VAMP-47: layout {name} exported as PlanBuild blueprint {ts}");
            return VgLang.T("$vg_cmd_l47_exported", name, file, l.Pieces.Count, l.Markers.Count);
        }

        private static void RegisterRpcs47_1(ZRoutedRpc rpc) { LayoutSync47Game.Register(rpc); }
        /// <summary>
        /// Registers the aim request handled on the server and the aim question answered on the
        /// client.
        /// </summary>
        private static void RegisterRpcs47_3(ZRoutedRpc rpc)
        {
            VgNet.Server(rpc, "VG_L47_Aim", OnAim_473);
            VgNet.Client(rpc, "VG_L47_AimAsk", ZaltaVel.Game.Layouts47.Part47_3.AimClient47_3.OnAimAsk);
        }
        /// <summary>
        /// Handles the bare, list and reload forms of the layout command; any other form leaves
        /// reply null so RunCommand47 passes it on to RunCommand47_3.
        /// </summary>
        private static void RunCommand47_1(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            if (sub != "layout") { return; }
            string kind = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            if (kind == "") { reply = VgLang.T("$vg_cmd_l47_usage"); return; }
            if (kind == "list") { reply = LayoutList_471(); return; }
            if (kind == "reload") { reply = LayoutReload_471(); return; }
        }
        private static void RunCommand47_3(OnlinePlayer self, string sub, string[] a, ref string reply)
        {
            if (sub != "layout") { return; }
            // Parse classifies the arguments and fills args; NotMine and the default case leave
            // reply untouched.
            LayoutCommand47 k = RoundTrip47.Parse(a, out LayoutArgs47 args);
            switch (k)
            {
                case LayoutCommand47.NotMine: return;
                case LayoutCommand47.Usage: reply = "$vg_cmd_l47r_usage"; return;
                case LayoutCommand47.BadName: reply = VgLang.T("$vg_cmd_l47_bad_name", args.RawName ?? ""); return;
                // The radius message is given the accepted range of 1 to 100.
                case LayoutCommand47.BadRadius: reply = VgLang.T("$vg_cmd_l47_bad_radius", RoundTrip47.Num(1f), RoundTrip47.Num(100f)); return;
                case LayoutCommand47.BadKind: reply = VgLang.T("$vg_cmd_l47_bad_kind", args.RawKind ?? "", string.Join(", ", LayoutKinds47.All)); return;
                case LayoutCommand47.Place: reply = Place_473(self, args.Name); return;
                case LayoutCommand47.Capture: reply = Capture_473(self, args); return;
                case LayoutCommand47.Import: reply = Import_473(args); return;
                case LayoutCommand47.Export: reply = Export_473(args.Name); return;
                default: return;
            }
        }

        internal static void RegisterRpcs47(ZRoutedRpc rpc)
        {
            RegisterRpcs47_1(rpc);
            RegisterRpcs47_3(rpc);
        }

        // --- Lore68: the overseer greets a player who comes near. ---

        internal static void RegisterRpcs68Lore(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_L68_OverseerSay", OnOverseerSay68);
        }

        /// <summary>
        /// Clearing the next-tick time lets the first tick after a reset run at once.
        /// </summary>
        internal static void Reset68Lore() { Greet68.Clear(); _lore68Next = 0d; }

        /// <summary>
        /// Server only, at most once every two seconds of real time: each living player who is
        /// ready to be greeted and stands within 10 m of an overseer object with health above zero
        /// is sent that object's id.
        /// </summary>
        private static void TickLore68()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) { return; }
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _lore68Next) { return; }
            _lore68Next = now + 2d;
            Greet68.Prune(now);

            // Overseer objects are recognised by a bool set under the hash of this key.
            int pin = StringExtensionMethods.GetStableHashCode("vg_l544_overseer");
            foreach (OnlinePlayer o in CollectOnline())
            {
                if (o.Zdo == null || o.Zdo.GetBool(ZDOVars.s_dead, false) || !Greet68.Ready(o.PlayerId, now)) { continue; }
                Vector3 p = o.Zdo.GetPosition();
                // The spot lists are shared statics, so they are emptied for each player before
                // that player's scan.
                Spots68.Clear();
                SpotIds68.Clear();
                foreach (ZDO z in ZdosNear_b5(p, 10f))
                {
                    if (!z.GetBool(pin, false) || z.GetFloat(ZDOVars.s_health, 1f) <= 0f) { continue; }
                    // Spots get small ids counting from 1 for this scan only, and SpotIds68 maps
                    // each back to the object id sent to the client.
                    long id = Spots68.Count + 1;
                    Vector3 sp = z.GetPosition();
                    Spots68.Add(new OverseerSpot68(id, sp.x, sp.z));
                    SpotIds68[id] = z.m_uid;
                }
                OverseerSpot68? hit = ZaltaVel.Logic.Lore68.OverseerGreet68.Nearest(p.x, p.z, Spots68, 10f);
                // TryGreet is asked only after a spot is found, so a player who is not near an
                // overseer does not use up a greeting.
                if (hit == null || !Greet68.TryGreet(o.PlayerId, now)) { continue; }
                VgNet.ToPeer(o.Uid, "VG_L68_OverseerSay", VgNet.Pkg(SpotIds68[hit.Value.Id]));
            }
        }

        /// <summary>
        /// Client side: shows the greeting as a speech bubble 2.2 m above the overseer if that
        /// object is loaded here, otherwise as a top-left message with the overseer's name.
        /// </summary>
        private static void OnOverseerSay68(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            string line = VgText.L("$vg_l68lore_overseer_greet");
            GameObject npc = id.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            if (npc != null && Chat.instance != null) { Chat.instance.SetNpcText(npc, Vector3.up * 2.2f, 20f, 6f, "", line, false); return; }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, VgText.L("$vg_l556_overseer") + ": " + line);
        }

        /// <summary>
        /// Tries the list/reload handler first and returns its reply if it set one; otherwise the
        /// parsed layout commands get a turn, and null means no handler claimed the command.
        /// </summary>
        private static string RunCommand47(OnlinePlayer self, string sub, string[] a)
        {
            string done = null;
            RunCommand47_1(self, sub, a, ref done);
            if (done != null) { return done; }
            RunCommand47_3(self, sub, a, ref done);
            return done;
        }

        // --- Nidavellir: standing, the gate, the return, the lake ---

        internal static void RegisterRpcs100City(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_P100_City", ZaltaVel.Game.Nidavellir100.CityClient100.OnCity);
            VgNet.Client(rpc, "VG_P100_Leave", ZaltaVel.Game.Nidavellir100.CityClient100.OnLeave);
            VgNet.Client(rpc, "VG_P100_Out", ZaltaVel.Game.Nidavellir100.CityClient100.OnOut);
        }

        /// <summary>
        /// Runs every Config100.Check seconds, at least one; does nothing until the gate and the
        /// city points can be found.
        /// </summary>
        private static void TickCity100()
        {
            if (Time.time < _city100Next) { return; }
            float dt = Mathf.Max(1f, Config100.Check);
            _city100Next = Time.time + dt;
            if (!ZaltaVel.Game.Nidavellir100.CityGame100.TryGate(out Vector3 t)
                || !ZaltaVel.Game.Nidavellir100.CityGame100.TryPoints(t, out Vector3 origin, out Vector3 gate, out Vector3 ret, out Vector3 lake)) { return; }

            // Village hearts are looked up only every ten seconds, the same period City100Standing
            // caches its result for.
            bool hearts = Time.time - _city100HeartsAt >= 10f;
            // With hearts due, the lists are hearts, Karve and Fish4_cave; otherwise only Karve
            // and Fish4_cave, so indexing from the end always gives the Karve and Fish4_cave lists
            // to TickLake100.
            List<ZDO>[] lists = ZDOMan.instance == null ? null : hearts ? AllWithPrefabs43(new[] { "VS_VillageHeart", "Karve", "Fish4_cave" }) : AllWithPrefabs43(new[] { "Karve", "Fish4_cave" });
            int standing = City100Standing(origin, hearts && lists != null ? lists[0] : null);
            HashSet<long> online = new HashSet<long>();
            foreach (OnlinePlayer o in _online)
            {
                if (o?.Zdo == null) { continue; }
                online.Add(o.Uid);
                // Each online peer is sent the city points once; the set is trimmed at the end so
                // a peer who reconnects is told again.
                if (City100Told.Add(o.Uid)) { VgNet.ToPeer(o.Uid, "VG_P100_City", VgNet.Pkg(true, origin, gate, ret, lake)); }
                Vector3 pos = o.Zdo.GetPosition();
                string race = _register?.Get(o.PlayerId)?.Race;
                bool ok = Gate100.HasLeave(race, standing, IsAdminSender(o.Uid), Config100.Standing);
                // The leave state is sent only to players within 160 m of the city origin and only
                // when it differs from the last value sent to that peer.
                if (SettlementServer43.Flat(pos.x, pos.z, origin.x, origin.z) <= 160f && (!City100Leave.TryGetValue(o.Uid, out bool sent) || sent != ok)) { City100Leave[o.Uid] = ok; VgNet.ToPeer(o.Uid, "VG_P100_Leave", VgNet.Pkg(ok)); }
                if (!ZaltaVel.Logic.Nidavellir100.City100.InCity(origin.x, origin.z, pos.x, pos.y, pos.z) || ok)
                {
                    City100Inside.Remove(o.PlayerId);
                    continue;
                }
                // Inside without leave: once the grace is up, the guards walk them out to the gate.
                City100Inside.TryGetValue(o.PlayerId, out float sec); sec += dt;
                if (!Gate100.SendOut(true, false, sec, Config100.Grace)) { City100Inside[o.PlayerId] = sec; continue; }
                // After a send-out the counter restarts at minus two check intervals, so the
                // following ticks climb back through zero before counting toward the grace again.
                City100Inside[o.PlayerId] = -2f * dt;
                VgNet.ToPeer(o.Uid, "VG_P100_Out", VgNet.Pkg(gate));
                Plugin.Log.LogInfo($"P-VAMP-100: {o.Name} ({o.PlayerId}) was in Nidavellir without leave (race {race ?? "unknown"}, standing {standing}); the guards walked them out.");
                WriteLog(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ssZ}\tnidavellir_walked_out\tplayer={1}\tstanding={2}", DateTime.UtcNow, o.PlayerId, standing));
            }
            TickLake100(origin, dt, lists == null ? null : lists[lists.Length - 2], lists == null ? null : lists[lists.Length - 1]);
            TickPeople100(t, origin);
            TickForge100(origin, dt);
            // Per-peer state is dropped for peers no longer online.
            City100Told.RemoveWhere(u => !online.Contains(u));
            foreach (long u in new List<long>(City100Leave.Keys)) { if (!online.Contains(u)) { City100Leave.Remove(u); } }
        }

        /// <summary>
        /// Returns the reputation of the village heart nearest the city origin within 96 m, or 0
        /// when there is none; the value is cached for ten seconds and recomputed from the given
        /// list or, when none is given, from every heart.
        /// </summary>
        private static int City100Standing(Vector3 origin, List<ZDO> hearts = null)
        {
            if (Time.time - _city100HeartsAt < 10f) { return _city100Standing; }
            _city100HeartsAt = Time.time;
            _city100Standing = 0;
            if (ZDOMan.instance == null) { return 0; }
            float best = 96f;
            foreach (ZDO z in hearts ?? AllWithPrefab43("VS_VillageHeart"))
            {
                if (z == null || !z.IsValid()) { continue; }
                Vector3 p = z.GetPosition();
                float d = SettlementServer43.Flat(p.x, p.z, origin.x, origin.z);
                // best starts at 96, so hearts farther than that are ignored and each closer heart
                // replaces the result.
                if (d > best) { continue; }
                best = d;
                _city100Standing = z.GetInt("vs_rep", 0);
            }
            return _city100Standing;
        }

        /// <summary>
        /// Returns null for any town other than Nidavellir so the caller can handle it; otherwise
        /// teleports the admin to the lake, gate or return point picked by where.
        /// </summary>
        private static string TpCity100(OnlinePlayer self, HomeTownDef60 town, string where)
        {
            if (town == null || town.Location != "VG_HomeTown_Nidavellir") { return null; }
            // When no city is placed, a plain lookup with no where text returns null, while a
            // request naming a place gets the no-city message.
            if (!ZaltaVel.Game.Nidavellir100.CityGame100.TryGate(out Vector3 t) || ZaltaVel.Game.HomeTowns60Game.HomeTowns60Game.TryPlacedOld(town, out _)) { return where == null ? null : VgLang.T("$vg_p100_tp_no_city"); }
            CityTp100 w = ZaltaVel.Logic.Nidavellir100.CityTp100Words.Parse(where);
            if (w == CityTp100.Bad || self == null) { return VgLang.T("$vg_p100_tp_where"); }
            ZaltaVel.Game.Nidavellir100.CityGame100.TryPoints(t, out _, out Vector3 gate, out Vector3 ret, out Vector3 lake);
            // City maps to the lake point, Gate to the gate, and any other accepted word to the
            // return point.
            Vector3 p = w == CityTp100.City ? lake : w == CityTp100.Gate ? gate : ret;
            VgNet.ToPeer(self.Uid, "VG_AdminTeleport", VgNet.Pkg(p));
            return VgLang.T(w == CityTp100.City ? "$vg_p100_tp_city" : w == CityTp100.Gate ? "$vg_p100_tp_gate" : "$vg_p100_tp_spawn", N60(p.x), N60(p.z));
        }

        /// <summary>
        /// Puts every forge field and the per-day record back to its starting value.
        /// </summary>
        internal static void Reset100Forge() { _forge100Pass = 0d; _forge100Last = -1d; _forge100Saved = 0d; _forge100State = null; Forge100Today.Clear(); _forge100Day = -1L; }
    }
}
