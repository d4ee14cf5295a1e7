using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using ZaltaVel.Game.Catalogue92;
using ZaltaVel.Game.Terrain52;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Catalogue92;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Game.Catalogue92ui
{
    /// <summary>The placing authority: performs the one "place this build" request. Every check runs on the
    /// server -- the sender must be an admin, PlanBuild must be installed, the key must name a design the
    /// server has, the sender must stand near the spot, and blockers refuse the attempt unless it is
    /// confirmed anyway. The build is then laid down piece by piece as ownerless plans.
    /// </summary>
    internal static class PlaceServer92
    {
        /// <summary>Finds a design by its key: the catalogue entry and the file, or null when the key is not
        /// known.</summary>
        internal static Func<string, KeyValuePair<CatalogueEntry92, BlueprintFile47>?> Lookup;

        /// <summary>The suffix of a piece's plan prefab: each piece of the copy is placed as that prefab.</summary>
        internal const string PlannedSuffix = "_planned";

        /// <summary>The design for a key from the server's catalogue, or null when it has none.</summary>
        internal static KeyValuePair<CatalogueEntry92, BlueprintFile47>? FromCatalogue(string key)
        {
            CatalogueDesign92 d = Catalogue92Server.Find(key);
            return d == null || d.Entry == null || d.File == null ? (KeyValuePair<CatalogueEntry92, BlueprintFile47>?)null
                : new KeyValuePair<CatalogueEntry92, BlueprintFile47>(d.Entry, d.File);
        }

        /// <summary>Place key's build aiming at pos with yaw: validate, place every piece as an ownerless
        /// plan, and answer the sender. One answer per attempt.</summary>
        internal static void OnPlace(long sender, ZPackage pkg)
        {
            string key = pkg.ReadString();
            Vector3 pos = pkg.ReadVector3();
            float yaw = pkg.ReadSingle();
            bool anyway = pkg.ReadBool();
            string message;
            string blockers = "";
            // Any exception still produces a reply, so every attempt gets exactly one answer. The
            // null checks keep the package writes from failing.
            try { message = Place(sender, key, pos, yaw, anyway, out blockers); }
            catch (Exception e)
            { Plugin.Log.LogError("P-VAMP-92 catalogue placing failed: " + e); message = "$vg_l92_failed"; }
            VgNet.ToPeer(sender, "VG_L92Placed", VgNet.Pkg(key ?? "", message ?? "", blockers ?? ""));
        }

        private static string Place(long sender, string key, Vector3 pos, float yaw, bool anyway, out string blockersText)
        {
            blockersText = "";
            // A yaw that is not a finite number falls back to 0 rather than spreading NaN into
            // every piece position.
            if (float.IsNaN(yaw) || float.IsInfinity(yaw)) { yaw = 0f; }
            bool admin = VgServer.IsAdminSender(sender);
            bool planned = admin && TerrainLock52Game.PlanBuildInstalled;
            KeyValuePair<CatalogueEntry92, BlueprintFile47>? found = null;
            // The catalogue is only consulted for an admin with PlanBuild. A failing lookup counts
            // as an unknown key.
            if (admin && planned && !string.IsNullOrEmpty(key))
            {
                try { found = Lookup != null ? Lookup(key) : null; }
                catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-92 catalogue lookup failed: " + e.Message); }
            }
            bool exists = found.HasValue && found.Value.Value != null && found.Value.Value.Pieces.Count > 0;
            float distance = exists ? DistanceFromSender(sender, pos) : 0f;
            Box92 box = exists ? Footprint92.Of(found.Value.Value) : new Box92 { Empty = true };
            // Obstacles are only scanned within 100 m of a sender whose position is known.
            // Otherwise the scan is skipped, and Decide gets the NaN or far distance.
            List<Vector3> found2 = exists && !float.IsNaN(distance) && distance <= 100f
                ? Obstacles92Game.Find(box, pos, yaw) : new List<Vector3>();
            PlaceVerdict92 v = PlaceRules92.Decide(admin, planned, exists, distance, exists ? found.Value.Value.Pieces.Count : 0, found2.Count, anyway, Config92ui.AnywayOn);
            // Filled even when the attempt is refused, so a blocked refusal can point at its
            // blockers.
            blockersText = Obstacles92Game.Text(found2);   // the attempt's blocker spots: the client marks them, flashing, so they are obvious
            string refusal = PlaceRules92.RefusalToken(v);
            if (refusal != null)
            {
                Plugin.Log.LogInfo("P-VAMP-92 catalogue: " + key + " not placed for peer " + sender + ": " + v + ".");
                return v == PlaceVerdict92.Blocked ? VgLang.T(refusal, found2.Count) : refusal;
            }

            // The sender is asked to flatten the ground under the footprint, the blockers are cleared when
            // placing anyway, then every piece is created as its plan, stamped with the sender's player id.
            BlueprintFile47 bp = found.Value.Value;
            string name = found.Value.Key != null && !string.IsNullOrEmpty(found.Value.Key.Name) ? found.Value.Key.Name : bp.Name;
            if (Config92ui.FlattenOn && !box.Empty)
            {
                // The flatten request goes to the sender's client, with the footprint bounds and
                // the aim height as the target level.
                VgNet.ToPeer(sender, "VG_L92Flatten", VgNet.Pkg(key, pos, yaw, box.MinX, box.MaxX, box.MinZ, box.MaxZ, pos.y, Config92ui.Threshold));
            }
            Stopwatch sw = Stopwatch.StartNew();
            int cleared = 0;
            if (v == PlaceVerdict92.PlaceAnyway)
            {
                cleared = Obstacles92Game.Clear(box, pos, yaw);
                // Rescanned after clearing, so the spots sent back are the ones still standing.
                blockersText = Obstacles92Game.Text(Obstacles92Game.Find(box, pos, yaw));
            }
            long creator = PlayerIdOf(sender);
            Quaternion unturn = Quaternion.Euler(0f, yaw, 0f);
            int made = 0, skipped = 0;
            foreach (BlueprintPiece47 piece in bp.Pieces)
            {
                float x, z;
                Footprint92.ToWorld(pos.x, pos.z, yaw, piece.PosX, piece.PosZ, out x, out z);
                // The piece's own rotation is applied first, then the build's turn about the
                // vertical axis.
                Quaternion rot = unturn * new Quaternion(piece.Rot.X, piece.Rot.Y, piece.Rot.Z, piece.Rot.W);
                // Heights are relative to the aim point: a piece at PosY 2 lands 2 m above pos.y.
                if (CreatePlan(piece, new Vector3(x, pos.y + piece.PosY, z), rot, creator)) { made++; }
                else { skipped++; }
            }
            Plugin.Log.LogInfo("P-VAMP-92 catalogue: " + key + " placed as a plan at (" + pos.x.ToString("0.0") + "," + pos.y.ToString("0.0") + ","
                + pos.z.ToString("0.0") + "), yaw " + yaw.ToString("0.#") + ", by peer " + sender + ": " + made + " plan pieces, " + skipped + " skipped, "
                + found2.Count + " blockers" + (v == PlaceVerdict92.PlaceAnyway ? " (placed anyway, " + cleared + " trees, stumps and rocks removed)" : "") + ", "
                + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms.");
            string placed = skipped > 0 ? VgLang.T("$vg_l92_placed_skipped", name, made, skipped) : VgLang.T("$vg_l92_placed", name, made);
            return cleared > 0 ? VgLang.T("$vg_l92_placed_cleared", placed, cleared) : placed;
        }

        /// <summary>One piece of the design as a plan: a new ZDO of the piece's plan prefab with its
        /// rotation, scale when not 1, the creator's id, and no owner. False when the piece cannot be
        /// placed (no plan prefab for it).</summary>
        private static bool CreatePlan(BlueprintPiece47 p, Vector3 at, Quaternion rot, long creator)
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null || p == null) { return false; }
            string prefabName = Blueprint47.CleanName(p.Name);
            if (string.IsNullOrEmpty(prefabName)) { return false; }
            string originalName = prefabName + PlannedSuffix;
            GameObject prefab = ZNetScene.instance.GetPrefab(originalName);
            if (prefab == null)
            {
                // Each missing plan prefab is logged once per session, however many pieces or
                // attempts hit it.
                if (MissingLogged.Add(originalName))
                { Plugin.Log.LogInfo("P-VAMP-92 catalogue: no plan prefab " + originalName + " (the piece's mod is missing, or PlanBuild has no plan for it); skipped."); }
                return false;
            }
            ZNetView view = prefab.GetComponent<ZNetView>();
            int hash = originalName.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            // Without a ZNetView the object is persistent, default-typed and not distant.
            zdo.Persistent = view == null || view.m_persistent;
            zdo.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            zdo.Distant = view != null && view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // Scale is only stored when an axis differs from 1 by more than 0.0001, so ordinary
            // pieces carry no scale entry.
            if (Mathf.Abs(p.ScaleX - 1f) > 0.0001f || Mathf.Abs(p.ScaleY - 1f) > 0.0001f || Mathf.Abs(p.ScaleZ - 1f) > 0.0001f)
            { zdo.Set(ZDOVars.s_scaleHash, new Vector3(p.ScaleX, p.ScaleY, p.ScaleZ)); }
            // A creator id of 0 means the sender could not be resolved, and the piece then gets no
            // creator stamp.
            if (creator != 0L) { zdo.Set(ZDOVars.s_creator, creator); }
            zdo.SetOwner(0L);   // ownerless
            return true;
        }

        /// <summary>Where the asking peer stands: their character's position when the sender is a known
        /// peer (the peer's reference position when the character is not found), the local player's for the
        /// host's own session id, NaN when neither -- so an unseen sender never passes the distance gate by
        /// accident.</summary>
        private static Vector3 SenderPosition(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) { return new Vector3(float.NaN, 0f, 0f); }
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null)
            {
                Player local = Player.m_localPlayer;
                return local != null && sender == ZDOMan.GetSessionID() ? local.transform.position : new Vector3(float.NaN, 0f, 0f);
            }
            ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return z != null ? z.GetPosition() : peer.GetRefPos();
        }

        /// <summary>Horizontal distance from the sender to the point; NaN when the sender is unknown (the
        /// placement then fails its distance gate).</summary>
        private static float DistanceFromSender(long sender, Vector3 pos)
        {
            Vector3 at = SenderPosition(sender);
            // A NaN x is the marker for an unknown position, and it passes through to the
            // distance.
            if (float.IsNaN(at.x) || float.IsNaN(pos.x)) { return float.NaN; }
            return Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(pos.x, 0f, pos.z));
        }

        /// <summary>The sender's stable player id (the ZDOVars.s_creator stamp): from the peer's character
        /// ZDO for a remote sender, the local player's own id for the host's session id, 0 otherwise.</summary>
        private static long PlayerIdOf(long sender)
        {
            try
            {
                ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                if (peer == null)
                {
                    return Player.m_localPlayer != null && sender == ZDOMan.GetSessionID() ? Player.m_localPlayer.GetPlayerID() : 0L;
                }
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                return z != null ? z.GetLong(ZDOVars.s_playerID) : 0L;
            }
            catch { return 0L; }
        }

        private static readonly HashSet<string> MissingLogged = new HashSet<string>(StringComparer.Ordinal);
    }
}
