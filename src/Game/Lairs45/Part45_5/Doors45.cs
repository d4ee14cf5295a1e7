using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using ZaltaVel.Logic;
using ZaltaVel.Logic.Lairs45;
using ZNetViewI = global::ZNetView;

namespace ZaltaVel.Game.Lairs45.Part45_5
{
    /// <summary>
    /// A lair's door. It knows which side of it the hall lies on, and a door
    /// left open is closed again by its owner.
    /// </summary>
    internal sealed class LairDoor45 : MonoBehaviour
    {
        /// <summary>Whether the doors were open at the last tick.</summary>
        private static bool _wasOpen;

        internal ZNetViewI View;
        internal Door Door;

        /// <summary>
        /// Which side of the door the hall is on. It is taken from the
        /// nearest altar once one is found; until then the door's own side
        /// stands.
        /// </summary>
        private int _side = 1;
        private bool _altarFound;
        private float _nextAltarLook;
        /// <summary>
        /// Stable hashes of every elder's altar prefab name, for comparing against ZDO prefab
        /// hashes; elders with no altar are skipped.
        /// </summary>
        private static int[] BuildAltarHashes()
        {
            var list = new List<int>();
            foreach (Logic.ElderDef e in Logic.ElderDefs.All)
                if (!string.IsNullOrEmpty(e.Altar)) list.Add(StringExtensionMethods.GetStableHashCode(e.Altar));
            return list.ToArray();
        }
        private static readonly int[] AltarHashes = BuildAltarHashes();
        /// <summary>
        /// Scan and Visited are shared by all doors and are cleared before each search.
        /// </summary>
        private static readonly List<ZDO> Scan = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// −1 means the door is not being timed as open.
        /// </summary>
        private float _openSince = -1f;

        private void Awake()
        {
            View = GetComponent<ZNetViewI>();
            Door = GetComponentInChildren<Door>();
            // All is what ClientTick walks; each door removes itself in OnDestroy.
            All.Add(this);
        }

        private void OnDestroy() { All.Remove(this); }

        internal static readonly List<LairDoor45> All = new List<LairDoor45>();

        // ---------------------------------------------------------- prefab

        internal static void CreatePrefab()
        {
            if (PrefabManager.Instance.GetPrefab("VG_LairDoor45") != null) return;

            string src = null;
            foreach (string s in Lairs45P5.DoorSources)
            {
                var p = PrefabManager.Instance.GetPrefab(s);
                // A source counts only if it actually holds a Door; the first match in list order
                // wins.
                if (p != null && p.GetComponentInChildren<Door>(true) != null) { src = s; break; }
            }
            if (src == null)
            {
                Plugin.Log.LogError("P-VAMP-45: VG_LairDoor45 not created: no vanilla door found (" + string.Join(", ", Lairs45P5.DoorSources) + ").");
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab("VG_LairDoor45", src);

            Door d = clone.GetComponentInChildren<Door>(true);
            // With no key and no guard-stone check, vanilla never blocks the door; access is
            // decided by DoorInteractPatch45 instead.
            d.m_keyItem = null;
            d.m_consumeKey = false;
            d.m_canNotBeClosed = false;
            d.m_checkGuardStone = false;
            d.m_name = "$vg_l45_door_name";

            Piece piece = clone.GetComponent<Piece>();
            if (piece != null) { piece.m_canBeRemoved = false; piece.m_name = "$vg_l45_door_name"; }

            ZNetViewI nv = clone.GetComponent<ZNetViewI>();
            // Scaled doors keep their scale on other clients.
            if (nv != null) nv.m_syncInitialScale = true;

            // Adding the component on the prefab makes every placed door register itself in All.
            clone.AddComponent<LairDoor45>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));

            // The footprint of what was cloned, logged for fitting the
            // mound's wall around it.
            string size = "";
            try
            {
                Bounds b = default; bool any = false;
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                if (any) size = string.Format(
                    " (about {0:0.0} m wide, {1:0.0} m high, {2:0.0} m deep; bottom edge at y {3:0.0} from the pivot, centre x/z {4:0.0}/{5:0.0})",
                    b.size.x, b.size.y, b.size.z, b.min.y, b.center.x, b.center.z);
            }
            catch { }
            Plugin.Log.LogInfo("P-VAMP-45: created VG_LairDoor45 from " + src + size + ".");
        }

        // ------------------------------------------------------ behaviour

        internal static bool DoorsOpen =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("vg_l45_doors_open");

        /// <summary>
        /// Any non-zero state counts as open, whichever way the door swung.
        /// </summary>
        internal bool IsOpenNow => View != null && View.IsValid() && View.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;

        /// <summary>Whether a point is inside the hall, against this door's side.</summary>
        internal bool Inside(Vector3 pos)
        {
            // The altar is looked for first so the side used below is as current as the search
            // allows.
            LookForAltar();
            Vector3 door = transform.position;
            Vector3 outward = transform.forward;
            return Door45.IsInside(pos.x, pos.z, door.x, door.z, outward.x, outward.z, _side,
                Module45_5.DoorInsideMargin?.Value ?? 0.25f);
        }

        /// <summary>
        /// Finds the hall's altar once and keeps which way it stands. An altar
        /// sits on the side a shrine faces, so its position against the door
        /// is the cheapest answer to which side the hall is; until one is
        /// found the side the door was laid on stands.
        ///
        /// Looked for among the nearest map sectors rather than the door's
        /// own, because nothing here promises the door and the altar of a
        /// lair-pack piece land in the same one, and an altar over a sector
        /// edge would otherwise never be counted.
        /// </summary>
        private void LookForAltar()
        {
            // Once an altar is found, the search never runs again; until then it is retried at
            // most every 20 s.
            if (_altarFound || Time.time < _nextAltarLook || ZDOMan.instance == null) return;
            _nextAltarLook = Time.time + 20f;

            Vector3 pos = transform.position;
            Vector3 outward = transform.forward;

            // Only the sectors around the door are searched, not the world.
            Scan.Clear();
            Visited.Clear();
            Vector2s first = ZoneSystem.GetZone(pos);
            // ceil(60 / 32) = 2, so dx and dz run from −2 to 2, giving 25 sectors. Max keeps at
            // least the neighbours.
            int range = Mathf.Max(1, Mathf.CeilToInt(60f / 32f));
            for (int dx = -range; dx <= range; dx++)
                for (int dz = -range; dz <= range; dz++)
                    ZDOMan.instance.FindObjects(new Vector2s(first.x + dx, first.y + dz), Scan, Visited);

            // The nearest altar within reach wins.
            float picked = 120f;
            Vector3 altarPos = Vector3.zero;
            foreach (ZDO z in Scan)
            {
                if (z == null || System.Array.IndexOf(AltarHashes, z.GetPrefab()) < 0) continue;
                Vector3 p = z.GetPosition();
                // Door45.AltarCounts filters altars by their height difference from the door.
                if (!Door45.AltarCounts(p.y - pos.y)) continue;
                float d = new Vector2(p.x - pos.x, p.z - pos.z).magnitude;
                if (d > picked) continue;
                picked = d;
                altarPos = p;
                _altarFound = true;
            }
            // Scan is cleared so the shared list does not hold ZDOs between searches.
            Scan.Clear();

            // The side is recomputed after every search, including one that found no altar.
            _side = Door45.AltarSide(_altarFound, altarPos.x, altarPos.z, pos.x, pos.z, outward.x, outward.z);
        }

        /// <summary>
        /// Closes each open door this client owns once Door45 says it has
        /// stood open long enough or the doors have just shut.
        /// </summary>
        internal static void ClientTick()
        {
            // Even with no doors, _wasOpen is kept current, so a later tick does not see an old
            // shutting as new.
            if (All.Count == 0 || ZoneSystem.instance == null) { _wasOpen = DoorsOpen; return; }

            bool open = DoorsOpen;
            // closing is true only on the tick where the global key goes from set to unset.
            bool closing = _wasOpen && !open;
            _wasOpen = open;

            // The wait defaults to 10 s.
            float wait = Module45_5.DoorAutoCloseSeconds?.Value ?? 10f;
            float now = Time.time;

            foreach (LairDoor45 d in All)
            {
                if (d == null || d.View == null || !d.View.IsValid()) continue;
                bool isOpen = d.IsOpenNow;
                // A closed door drops its timer, so the next opening is timed afresh.
                if (!isOpen) { d._openSince = -1f; continue; }

                // Each client times the door from the first tick it sees it open, but only the
                // owner acts on that time.
                if (d._openSince < 0f) d._openSince = now;
                // Only the owner writes the door's state.
                if (d.View.IsOwner() && Door45.AutoClose(isOpen, open, closing, now - d._openSince, wait))
                {
                    d.View.GetZDO().Set(ZDOVars.s_state, 0);
                    d._openSince = -1f;
                }
            }
        }

        /// <summary>
        /// After Reset, the next tick cannot report the doors as just shut.
        /// </summary>
        internal static void Reset() { _wasOpen = false; }
    }

    /// <summary>
    /// Refuses to use a lair door where Door45 says so, from whether it is
    /// open, whether the doors are open, and whether the user stands inside,
    /// with the locked effect and a message.
    /// </summary>
    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class DoorInteractPatch45
    {
        private static bool Prefix(Door __instance, Humanoid character, bool hold, ref bool __result)
        {
            try
            {
                // Holds and doors without a valid LairDoor45 fall through to vanilla.
                if (hold || __instance == null || character == null) return true;
                LairDoor45 d = __instance.GetComponentInParent<LairDoor45>();
                if (d == null || d.View == null || !d.View.IsValid()) return true;

                if (Door45.Allowed(Door45.Use(d.IsOpenNow, LairDoor45.DoorsOpen, d.Inside(character.transform.position)))) return true;

                // The locked effect is best-effort; a failure there still refuses the use.
                try { __instance.m_lockedEffects.Create(__instance.transform.position, __instance.transform.rotation); }
                catch { }
                character.Message(MessageHud.MessageType.Center, VgText.L("$vg_msg_l45_door_shut"), 0, null);
                // Returning false with __result true marks the use as handled without running
                // vanilla, so the door stays as it is.
                __result = true;
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-45 sealed door: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Door), "GetHoverText")]
    internal static class DoorHoverPatch45
    {
        private static void Postfix(Door __instance, ref string __result)
        {
            try
            {
                LairDoor45 d = __instance != null ? __instance.GetComponentInParent<LairDoor45>() : null;
                Player local = Player.m_localPlayer;
                // The hover text is replaced only for a closed door, with the doors not open, seen
                // from outside the hall.
                if (d == null || local == null || d.IsOpenNow || LairDoor45.DoorsOpen || d.Inside(local.transform.position)) return;
                __result = VgText.L("$vg_l45_door_name") + "\n" + VgText.L("$vg_l45_door_hover_shut");
            }
            catch { }
        }
    }
}
