using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// Attached to a vampire boss: applies its level once, holds it in torpor,
    /// and reports its defeat when drained or when torpor runs out.
    internal sealed class VgBossMarker : MonoBehaviour
    {
        public string VanillaName = "";
        public string DefeatKey = "";
        public bool ApplyMultipliers = true;
        public float DamageFactor = 1f;

        internal string CloneName { get { return VampireBosses.CloneName(VanillaName); } }
        internal ZDO Zdo { get { return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null; } }
        internal bool IsOwner { get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); } }
        internal bool Torpid { get { return VgBosses.IsTorpid(Zdo); } }
        internal bool Dying;
        /// <summary>
        /// Count of markers between Awake and OnDestroy.
        /// </summary>
        internal static int Live;

        Character _c;
        ZNetView _nview;
        bool _slsDone;
        float _spawnTime;

        public float BaseHealth;

        void Awake() { _c = GetComponent<Character>(); _nview = GetComponent<ZNetView>(); _spawnTime = Time.time; Live++; }
        void OnDestroy() { Live--; }

        void Update()
        {
            // Only the owner drives torpor and the defeat report.
            if (!IsOwner || _c == null || _c.IsDead()) return;

            // Level is applied once, after the boss's own setup has run.
            if (!_slsDone && Time.time - _spawnTime > 2f) { _slsDone = true; VgBosses.ApplySls(_c, CloneName); }

            var z = Zdo;
            // A value of 0 or less means the boss is not in torpor; IsOwner above implies a valid
            // view, so the ZDO is not null here.
            long until = z.GetLong("vg_boss_torpor_until", 0);
            if (until <= 0 || Dying) return;

            // Draining is checked before the timeout, so it wins when both apply in the same
            // frame.
            if (z.GetBool("vg_boss_drained", false)) { Die(true); return; }
            if (VgState.NowTicks() >= until) { Die(false); return; }

            // Anything that would kill it outright leaves one point instead.
            if (_c.GetHealth() < 1f) _c.SetHealth(1f);
        }

        internal void Die(bool drained)
        {
            // Guarded so the defeat is reported once only.
            if (Dying || _c == null) return;
            Dying = true;
            VgNet.ToServer("VG_BossDefeated", VgNet.Pkg(CloneName, drained, DefeatKey ?? "", transform.position.x, transform.position.y, transform.position.z));
            // With Dying set, Update returns early and no longer restores the single point, so
            // this kill stands.
            _c.SetHealth(0f);
        }
    }
}
