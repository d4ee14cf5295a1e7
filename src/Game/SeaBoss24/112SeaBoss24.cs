/*
 * Sets a sea boss's level once per spawn and, while the boss is torpid, moves it across the water
 * toward the nearest sea altar. Only the owner of the boss's network object acts. Start sets the
 * vanilla level and marks the ZDO. About 2.5 seconds later, Update applies the StarLevelSystem
 * level and then runs the torpor drift each frame. The ZDO key vg_seaboss_level records progress
 * (0 none, 1 vanilla set, 2 StarLevelSystem step done), so a later owner does not repeat a
 * finished step. Sea altars register in a static list that the drift searches, and SlsLevel
 * reaches StarLevelSystem only through reflection.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.SeaBoss24
{
    // P-VAMP-24 A7: the per-instance controller for the Sea Boss. On the instance's
    // owner it sets the boss level once (vanilla first, then StarLevelSystem when it
    // is there) and, while the boss is torpid, drifts it toward the nearest sea altar.
    internal sealed class VgSeaSerpent : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nview;
        private Rigidbody _body;
        /// <summary>
        /// Time of Awake; Update waits 2.5 s past it before the StarLevelSystem step.
        /// </summary>
        private float _awake;
        /// <summary>
        /// The prefab's own swim depth, saved here and restored when torpor ends.
        /// </summary>
        private float _swimDepth;
        /// <summary>
        /// Torpor state last applied to m_swimDepth, so the depth is written only when the state
        /// flips.
        /// </summary>
        private bool _floating;

        // a missing StarLevelSystem is reported once, not once per serpent
        private static bool _slsMissingReported;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _awake = Time.time;
            if (_c != null) _swimDepth = _c.m_swimDepth;
        }

        private bool IsOwner { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }

        private int TargetLevel { get { return SeaBoss24Rules.LevelForStars(VgConfig24S.SeaBossStars.Value); } }

        private void Start()
        {
            if (!IsOwner || _c == null) return;
            ZDO zdo = _nview.GetZDO();
            // A non-zero value means an owner already handled this spawn. Writing 1 before
            // SetLevel keeps a throwing call from being retried.
            if (zdo.GetInt("vg_seaboss_level", 0) != 0) return;
            zdo.Set("vg_seaboss_level", 1);
            try
            {
                _c.SetLevel(TargetLevel);
            }
            catch (Exception e) { Plugin.Log.LogWarning("P-VAMP-24 A7: vanilla level not set: " + e.Message); }
            Vector3 p = transform.position;
            Plugin.Log.LogInfo(string.Format("P-VAMP-24 A7: sea boss spawned at ({0:0},{1:0},{2:0}), level {3}.", p.x, p.y, p.z, _c.GetLevel()));
        }

        private void Update()
        {
            if (!IsOwner || _c == null || _c.IsDead()) return;
            ZDO zdo = _nview.GetZDO();
            // the StarLevelSystem placement comes once, a few seconds after the spawn, on the owner
            if (zdo.GetInt("vg_seaboss_level", 0) == 1 && Time.time - _awake > 2.5f)
                ApplyStarLevelSystem(zdo);
            UpdateTorpor(zdo);
        }

        private void ApplyStarLevelSystem(ZDO zdo)
        {
            // Marked 2 before any work, so even a failing StarLevelSystem call is attempted only
            // once per boss.
            zdo.Set("vg_seaboss_level", 2);
            int want = TargetLevel;
            bool available = SlsLevel.Available;
            bool set = available && SlsLevel.Set(_c, want);
            // ChoosePath turns whether the API exists and whether it accepted the level into the
            // path that the fallback, the log line and the report below all branch on.
            SeaBoss24Rules.LevelPath path = SeaBoss24Rules.ChoosePath(available, set);
            // any path but StarLevelSystem falls back to the vanilla level
            if (path != SeaBoss24Rules.LevelPath.StarLevelSystem && _c.GetLevel() != want)
            {
                // A failing vanilla call is ignored here; the log line below still shows the level
                // the boss actually has.
                try { _c.SetLevel(want); } catch { }
            }
            string line = SeaBoss24Rules.LevelLine(path, want, _c.GetLevel());
            Plugin.Log.LogInfo("P-VAMP-24 A7: " + line);
            // A missing StarLevelSystem is reported once per process for all serpents, while a
            // refusal is reported for every boss it happens to.
            if (path == SeaBoss24Rules.LevelPath.VanillaFallback && !_slsMissingReported)
            {
                _slsMissingReported = true;
                Game.Health.HealthHooks.Report("partner", "P-VAMP-24 A7: " + line);
            }
            else if (path == SeaBoss24Rules.LevelPath.StarLevelSystemRefused)
            {
                Game.Health.HealthHooks.Report("partner", "P-VAMP-24 A7: " + line);
            }
        }

        private void UpdateTorpor(ZDO zdo)
        {
            bool floatDown = VgBosses.IsTorpid(zdo);
            bool drained = zdo.GetBool("vg_boss_drained", false);
            if (floatDown != _floating)
            {
                _floating = floatDown;
                // Torpid bosses swim at 0.3; otherwise the depth saved in Awake comes back.
                _c.m_swimDepth = floatDown ? 0.3f : _swimDepth;
            }
            // A drained boss stays where it is even while torpid.
            if (!floatDown || drained) return;
            // Only altars within 300 m horizontally are considered.
            VgSeaAltar altar = VgSeaAltar.Nearest(transform.position, 300f);
            if (altar == null) return;
            Vector3 here = transform.position;
            Vector3 alt = altar.transform.position;
            float dist = Utils.DistanceXZ(here, alt);
            float speed = VgConfig24S.SeaTorporDriftSpeed.Value;
            float stop = VgConfig24S.SeaTorporDriftStop.Value;
            // A drift speed of 0 or less turns the drift off.
            if (speed <= 0f) return;
            // horizontal only: the height stays as it is
            float tx, tz;
            SeaBoss24Rules.DriftStep(here.x, here.z, alt.x, alt.z, speed, Time.deltaTime, stop, out tx, out tz);
            // hold the drift while the target spot is shallower than the configured float depth
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float groundY = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(new Vector3(tx, here.y, tz))
                : waterY - 100f;
            float targetDepth = SeaBoss24Rules.Depth(groundY, waterY);
            // ShouldDrift also weighs the current altar distance, the stop distance and whether a
            // vampire is near, and can veto the step computed above.
            if (!SeaBoss24Rules.ShouldDrift(true, false, dist, stop, VampireInReach(here), targetDepth,
                    VgConfig24S.SeaTorporMinFloatDepth.Value)) return;
            Vector3 target = new Vector3(tx, here.y, tz);
            // With a Rigidbody, MovePosition moves the boss through physics; otherwise the
            // transform is set directly.
            if (_body != null) _body.MovePosition(target);
            else transform.position = target;
        }

        // true while a living vampire is within the diablerie range plus 8 m
        private static bool VampireInReach(Vector3 pos)
        {
            float reach = VgConfig.Settings.DiablerieRange + 8f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !VgState.IsVampire(p)) continue;
                // Distance here is full 3D, unlike the horizontal altar distances.
                if (Vector3.Distance(p.transform.position, pos) <= reach) return true;
            }
            return false;
        }
    }

    // an offering bowl a torpid sea boss drifts toward; the live ones are kept in a list
    internal sealed class VgSeaAltar : MonoBehaviour
    {
        internal OfferingBowl Bowl;

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy; Nearest scans it.
        /// </summary>
        internal static readonly System.Collections.Generic.List<VgSeaAltar> Live = new System.Collections.Generic.List<VgSeaAltar>();

        private void Awake()
        {
            Bowl = GetComponent<OfferingBowl>();
            Live.Add(this);
        }

        private void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// Uses horizontal distance. bestDist starts at range, so an altar exactly at range still
        /// counts and anything farther is skipped. On equal distances the later entry in Live wins.
        /// Returns null when no altar is in range.
        /// </summary>
        internal static VgSeaAltar Nearest(Vector3 pos, float range)
        {
            VgSeaAltar best = null;
            float bestDist = range;
            foreach (VgSeaAltar a in Live)
            {
                // Skips entries that compare equal to null, as destroyed Unity objects do.
                if (a == null) continue;
                float d = Utils.DistanceXZ(pos, a.transform.position);
                if (d <= bestDist) { best = a; bestDist = d; }
            }
            return best;
        }
    }

    // StarLevelSystem's runtime API, called through reflection
    internal static class SlsLevel
    {
        private static Type Api
        {
            // Looked up by name on each access, so whether StarLevelSystem is loaded is checked
            // every time.
            get { return Game.Shared.VgReflect.TypeByName("StarLevelSystem.modules.APIReciever"); }
        }

        internal static bool Available
        {
            // Only needs a method of that name; Set then asks for the exact (Character, int)
            // overload.
            get { return Api != null && AccessTools.Method(Api, "SetCreatureLevel") != null; }
        }

        // true when StarLevelSystem accepted the level
        internal static bool Set(Character c, int level)
        {
            if (c == null) return false;
            try
            {
                Type api = Api;
                if (api == null) return false;
                var apply = AccessTools.Method(api, "SetCreatureLevel", new Type[] { typeof(Character), typeof(int) });
                if (apply == null) return false;
                object result = apply.Invoke(null, new object[] { c, level });
                // A non-bool result, including null from a void method, counts as accepted.
                bool ok = result is bool b ? b : true;
                var managed = AccessTools.Method(api, "SetCreatureSpawnManaged", new Type[] { typeof(Character), typeof(bool) });
                // The two follow-up calls are made only if those methods exist. A throw from
                // either makes Set return false even though the level call already ran.
                if (managed != null) managed.Invoke(null, new object[] { c, true });
                var refresh = AccessTools.Method(api, "ApplyCreatureUpdates", new Type[] { typeof(Character) });
                if (refresh != null) refresh.Invoke(null, new object[] { c });
                return ok;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke wraps errors
                // in.
                Plugin.Log.LogWarning("P-VAMP-24 A7: StarLevelSystem level call failed: " + e.GetBaseException().Message);
                return false;
            }
        }
    }
}
