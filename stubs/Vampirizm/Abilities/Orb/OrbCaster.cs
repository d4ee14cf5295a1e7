// Stand-in for Vampirizm's blood orb: with the orb in hand a vampire casts a bat swarm at the nearest donor,
// which feeds blood back while it lasts.
using System.Runtime.CompilerServices;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Abilities.Orb
{
    public enum SwarmMode
    {
        None,
        Feeding,
    }

    public class OrbCaster
    {
        internal const string OrbPrefab = "VampirizmOrb";
        internal const float Range = 15f;
        internal const float Cost = 10f;

        private readonly VampireController _owner;

        internal OrbCaster(VampireController owner) { _owner = owner; }

        public BatSwarm Swarm { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryCast()
        {
            Player p = _owner._player;
            if (p == null || p.IsDead() || (Swarm != null && Swarm.Mode != SwarmMode.None)) return false;
            ItemDrop.ItemData held = p.GetRightItem();
            if (held == null || held.m_dropPrefab == null || held.m_dropPrefab.name != OrbPrefab) return false;
            Character best = null;
            float bestDistance = Range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || !DonorRegistry.CanFeed(c)) continue;
                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (d <= bestDistance) { best = c; bestDistance = d; }
            }
            if (best == null || !_owner.SpendBlood(Cost)) return false;
            Swarm = new BatSwarm(_owner, best);
            return true;
        }

        internal void Tick()
        {
            if (Swarm == null) return;
            Swarm.Update();
            if (Swarm.Mode == SwarmMode.None) Swarm = null;
        }
    }

    public class BatSwarm
    {
        internal const float Seconds = 8f;
        internal const float BloodPerSecond = 2f;

        public Player _player;
        public Character _target;
        private readonly VampireController _owner;

        internal BatSwarm(VampireController owner, Character target)
        {
            _owner = owner;
            _player = owner._player;
            _target = target;
            Mode = SwarmMode.Feeding;
            Remaining = Seconds;
        }

        public SwarmMode Mode { get; private set; }
        public float Remaining { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (Mode == SwarmMode.None) return;
            float dt = Time.deltaTime;
            if (_target == null || _target.IsDead())
            {
                Mode = SwarmMode.None;
                Remaining = 0f;
                return;
            }
            float step = Mathf.Min(dt, Remaining);
            Remaining -= step;
            _owner.AddBlood(BloodPerSecond * step);
            if (Remaining <= 0f) { Mode = SwarmMode.None; Remaining = 0f; }
        }
    }
}
