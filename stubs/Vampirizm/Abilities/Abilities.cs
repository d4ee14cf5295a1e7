// Stand-in for Vampirizm's abilities: Dash, Blood Rage, Invisibility, Bat Form and Drain, each paid in blood,
// unlocked by the Vampirism level and timed by its own cooldown; the forms are published on the player's ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Feeding;
using Vampirizm.Networking;

namespace Vampirizm.Abilities
{
    public class DashAbility
    {
        internal const float Cost = 5f;
        internal const float Seconds = 0.3f;
        internal const float Distance = 6f;

        public Player _player;
        private readonly VampireController _owner;
        private bool _active;
        private float _readyAt;
        private float _endsAt;

        internal DashAbility(VampireController owner) { _owner = owner; _player = owner._player; }

        public bool Active => _active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStart()
        {
            if (_active || _player == null || Time.time < _readyAt) return false;
            if (_owner.Level < VampireConfig.Get(c => c.DashLevel, 10f) || !_owner.SpendBlood(Cost)) return false;
            _active = true;
            _endsAt = Time.time + Seconds;
            _player.transform.position += _player.transform.forward * Distance;
            return true;
        }

        internal void Tick()
        {
            if (!_active || Time.time < _endsAt) return;
            _active = false;
            _readyAt = Time.time + VampireConfig.Get(c => c.DashCooldown, 2f);
        }
    }

    // Blood Rage's clock: whether it runs, until when, and when it can start again.
    public class BloodRageRules
    {
        public bool Active;
        public float EndsAt;
        public float ReadyAt;
    }

    public class BloodRageAbility
    {
        internal const float Cost = 20f;
        internal const float Seconds = 90f;
        internal const float Cooldown = 60f;

        public Player _player;
        private readonly VampireController _owner;
        private readonly BloodRageRules _clock = new BloodRageRules();

        internal BloodRageAbility(VampireController owner) { _owner = owner; _player = owner._player; }

        public bool Active => _clock.Active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Toggle()
        {
            if (_clock.Active) { End(); return; }
            if (_player == null || Time.time < _clock.ReadyAt) return;
            if (_owner.Level < VampireConfig.Get(c => c.BloodRageLevel, 20f) || !_owner.SpendBlood(Cost)) return;
            _clock.Active = true;
            _clock.EndsAt = Time.time + Seconds;
            VampireNetwork.SetFlag(_owner._view, VampireNetwork.BloodRageKey, true);
        }

        internal void End()
        {
            if (!_clock.Active) return;
            _clock.Active = false;
            _clock.ReadyAt = Time.time + Cooldown;
            VampireNetwork.SetFlag(_owner._view, VampireNetwork.BloodRageKey, false);
        }

        internal void Tick()
        {
            if (_clock.Active && Time.time >= _clock.EndsAt) End();
        }
    }

    public class InvisibilityAbility
    {
        internal const float Cost = 10f;

        public Player _player;
        private readonly VampireController _owner;
        private bool _active;
        private float _readyAt;

        internal InvisibilityAbility(VampireController owner) { _owner = owner; _player = owner._player; }

        public bool Active => _active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Toggle()
        {
            if (_active)
            {
                _active = false;
                _readyAt = Time.time + VampireConfig.Get(c => c.InvisibilityCooldown, 2f);
                VampireNetwork.SetFlag(_owner._view, VampireNetwork.InvisibleKey, false);
                return;
            }
            if (_player == null || Time.time < _readyAt) return;
            if (_owner.Level < VampireConfig.Get(c => c.InvisibilityLevel, 25f) || !_owner.SpendBlood(Cost)) return;
            _active = true;
            VampireNetwork.SetFlag(_owner._view, VampireNetwork.InvisibleKey, true);
        }
    }

    public class BatFormAbility
    {
        internal const float Cost = 15f;

        public Player _player;
        private readonly VampireController _owner;
        private bool _active;
        private float _readyAt;

        internal BatFormAbility(VampireController owner) { _owner = owner; _player = owner._player; }

        public bool Active => _active;

        internal void Toggle()
        {
            if (_active) { End(true); return; }
            if (_player == null || Time.time < _readyAt) return;
            if (_owner.Level < VampireConfig.Get(c => c.BatFormLevel, 50f) || !_owner.SpendBlood(Cost)) return;
            _active = true;
            VampireNetwork.SetFlag(_owner._view, VampireNetwork.BatFormKey, true);
        }

        // Leaves the form; with cooldown, the form cannot be taken again at once.
        public void End(bool cooldown)
        {
            if (!_active) return;
            _active = false;
            _readyAt = cooldown ? Time.time + VampireConfig.Get(c => c.BatFormCooldown, 2f) : 0f;
            VampireNetwork.SetFlag(_owner._view, VampireNetwork.BatFormKey, false);
        }
    }

    // The drain: the vampire holds a living donor within reach and takes blood from them.
    public class DrainAbility
    {
        internal const float Reach = 2f;

        public Player _player;
        public Character _target;
        private readonly VampireController _owner;
        private bool _active;
        private float _held;

        internal DrainAbility(VampireController owner) { _owner = owner; _player = owner._player; }

        public bool Active => _active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryStart()
        {
            if (_active || _player == null || _player.IsDead()) return false;
            Character best = null;
            float bestDistance = Reach;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == _player || !DonorRegistry.CanFeed(c)) continue;
                float d = Vector3.Distance(c.transform.position, _player.transform.position);
                if (d <= bestDistance) { best = c; bestDistance = d; }
            }
            if (best == null) return false;
            _target = best;
            _active = true;
            _held = 0f;
            return true;
        }

        internal void Tick(float dt)
        {
            if (!_active) return;
            if (_target == null || _target.IsDead()
                || Vector3.Distance(_target.transform.position, _player.transform.position) > Reach + 0.5f)
            {
                OnResult(DrainStatus.Interrupted, 0f);
                return;
            }
            _held += dt;
            if (_held >= VampireConfig.Get(c => c.DrainSeconds, 3f))
                OnResult(DrainStatus.Success, VampireConfig.Get(c => c.DrainBlood, 20f));
        }

        // The drain's end: a successful one gives the blood taken.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnResult(DrainStatus status, float blood)
        {
            _active = false;
            if (status == DrainStatus.Success && blood > 0f) _owner.AddBlood(blood);
        }
    }
}
