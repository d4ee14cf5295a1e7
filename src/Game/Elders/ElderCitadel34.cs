using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Game.Shared;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Elders
{
    // v34: a Citadel becomes the clan's when its lair is listed in Used; a point belongs to
    // it when it lies in the Citadel's own zone location or within reach of it.
    internal static class ElderCitadel34
    {
        internal static ElderDef LairAt(Vector3 point)
        {
            if (Used.Count == 0)
                return null;
            // The exact zone location is tried first. Only then are all locations scanned within
            // 96 of each.
            ElderDef def = DefOf(Location.GetZoneLocation(point));
            if (def != null)
                return def;
            foreach (Location loc in Location.s_allLocations)
            {
                ElderDef at = DefOf(loc);
                if (at == null) continue;
                if (ElderCitadel34Rules.InsideLair(
                        point.x - loc.transform.position.x,
                        point.z - loc.transform.position.z, 96f))
                    return at;
            }
            return null;
        }

        private static ElderDef DefOf(Location loc)
        {
            if (loc == null)
                return null;
            string prefab = Utils.GetPrefabName(loc.gameObject);
            foreach (ElderDef d in ElderDefs.All)
            {
                // A lair counts only while it is listed in Used.
                if (d.Lair == prefab && Used.Contains(d.Lair))
                    return d;
            }
            return null;
        }

        internal static readonly List<string> Used = new List<string>();
    }

    // a clan's own boss marker; carries the phase state (vg_boss_phase on its nview)
    internal sealed class VgElderBoss : MonoBehaviour
    {
        /// <summary>
        /// _def is looked up in Awake, so ElderId only counts if it is set before the component
        /// wakes.
        /// </summary>
        public string ElderId = "";
        public int Phase = 1;
        public float ReferenceDamage;

        /// <summary>
        /// Incremented in Awake and decremented in OnDestroy, across all instances.
        /// </summary>
        internal static int Live;  // phase bosses alive in this world

        private Character _c;
        private ZNetView _nview;
        private VgBossMarker _marker;
        private ElderDef _def;
        private float _spawnTime;
        private float _nextRefresh;
        private bool _changing;

        private void Awake()
        {
            Live++;
            _c = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _marker = GetComponent<VgBossMarker>();
            _def = ElderDefs.ById(ElderId);
            _spawnTime = Time.time;
            RefreshDamage();
        }

        private void OnDestroy()
        {
            Live--;
        }

        private bool IsOwner
        {
            get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); }
        }

        private void Start()
        {
            // the owner records this form's phase unless one is recorded already
            if (!IsOwner)
                return;
            ZDO z = _nview.GetZDO();
            // A phase of 0 means none is recorded yet; an existing value is kept.
            if (z.GetInt("vg_boss_phase", 0) == 0)
                z.Set("vg_boss_phase", Phase);
        }

        private void RefreshDamage()
        {
            if (_marker == null || _def == null)
                return;
            try { _marker.DamageFactor = ElderPhaseRules.DamageFactor(ElderPrefabs.Damage(_def), ReferenceDamage); }
            catch { }
        }

        // the health below which this phase hands over
        internal float EndFraction()
        {
            // Without a def the end fraction is 0, so the form never changes and is never held at
            // 1 health.
            return _def == null ? 0f : ElderPhaseRules.EndFraction(
                Phase, _def.PhaseCount, VgConfig10.PhaseTwoHealthFraction.Value, 0f);
        }

        // On the owner: a form that still hands over to another is held at 1 health instead
        // of dying.
        internal void AfterDamage()
        {
            if (!IsOwner || _changing || _c == null || _c.IsDead())
                return;
            // A positive end fraction means another form follows. The last form can die.
            if (EndFraction() > 0f && _c.GetHealth() <= 0f)
                _c.SetHealth(1f);
        }

        private void Update()
        {
            if (!IsOwner || _c == null || _c.IsDead() || _def == null)
                return;
            if (Time.time >= _nextRefresh)
            {
                // Damage is refreshed every 2 seconds. The Shielded modifier waits until 2.5
                // seconds after waking.
                _nextRefresh = Time.time + 2f;
                RefreshDamage();
                if (Time.time - _spawnTime > 2.5f)
                    ApplySlsOnce();
            }
            if (_changing || (_marker != null && _marker.Dying))
                return;
            float end = EndFraction();
            if (!ElderPhaseRules.ShouldChange(_c.GetHealth(), _c.GetMaxHealth(), end))
                return;
            ChangeForm(end);
        }

        private void ChangeForm(float end)
        {
            // Set first so that Update and AfterDamage don't act mid-change. It is only reset on
            // failure, so a later Update can retry.
            _changing = true;
            try
            {
                // the next form's own threshold, and the health share above this one that
                // it starts with, taken while this form's own bar still holds
                float nextEnd = ElderPhaseRules.EndFraction(
                    Phase + 1, _def.PhaseCount, VgConfig10.PhaseTwoHealthFraction.Value, 0f);
                float max = _c.GetMaxHealth();
                float carried = ElderPhaseRules.CarriedFraction(max > 0f ? _c.GetHealth() / max : 0f, end, nextEnd);
                // above 0 always: SetHealth(0) kills the old form
                _c.SetHealth(Mathf.Max(1f, carried * max));
                // Phase is 1-based, so Phases[Phase] is the next form. For example, phase 1 hands
                // over to Phases[1], the second entry.
                string to = _def.Phases[Phase];
                Vector3 at = transform.position;
                // The hand-over is the shared one (v54).
                Character next = PlayerBody.HandOver(_c, to, Phase + 1);
                if (next == null) { Plugin.Log.LogError(_def.Phases[Phase - 1] + ": form change to " + to + " failed."); _changing = false; return; }
                try { next.GetComponent<BaseAI>()?.Alert(); } catch { }
                Plugin.Log.LogInfo(string.Format("{0} changes form: phase {1} -> {2} ({3}) at {4:P0} health, ({5:0},{6:0},{7:0}).",
                    _def.Id, Phase, Phase + 1, to, carried, at.x, at.y, at.z));
            }
            catch (System.Exception e) { Plugin.Log.LogError("Elder form change failed: " + e); _changing = false; }
        }

        // once per boss: StarLevelSystem's Shielded modifier, unless its clone has its own setting
        internal const string SlsDoneKey = "vg_elder_sls";

        private void ApplySlsOnce()
        {
            ZDO z = _nview.GetZDO();
            if (z == null || z.GetBool(SlsDoneKey, false))
                return;
            // The flag is stored on the ZDO before any check, so the attempt is made once per
            // boss, across owners, even if StarLevelSystem is absent or the clone has its own
            // setting.
            z.Set(SlsDoneKey, true);
            if (!Sls.Available || _marker == null)
                return;
            if (VgConfig9.SlsByClone().ContainsKey(_marker.CloneName))
                return;
            bool ok = Sls.AddBossModifier(_c, "Shielded");
            Plugin.Log.LogInfo("StarLevelSystem: " + _marker.CloneName + " " + (ok ? "got" : "did not get") + " boss modifier Shielded.");
        }
    }

}
