// Stand-in for Vampirizm's vampire controller: the component on a player that holds their vampire state, saves
// it with the character and publishes it on the player's ZDO, converts and cures, keeps the blood, runs the
// abilities, the orb, the hunt menu's key and the sunlight and silver ticks; counts the essence jars drunk.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Abilities.Orb;
using Vampirizm.Configuration;
using Vampirizm.Effects;
using Vampirizm.Hunts;
using Vampirizm.Networking;

namespace Vampirizm.Core
{
    public class VampireController : MonoBehaviour
    {
        // Where the state is kept in the character's saved data.
        internal const string SaveKey = "com.igentuman.vampirizm.state";

        public Player _player;
        public ZNetView _view;

        public VampireState State { get; private set; } = new VampireState();

        public DashAbility Dash { get; private set; }
        public BloodRageAbility BloodRage { get; private set; }
        public InvisibilityAbility Invisibility { get; private set; }
        public BatFormAbility BatForm { get; private set; }
        public DrainAbility Drain { get; private set; }
        public OrbCaster Orb { get; private set; }

        private bool _wasDead;

        // The local player's controller, once it exists.
        public static VampireController Local
        {
            get
            {
                Player p = Player.m_localPlayer;
                return p != null ? p.GetComponent<VampireController>() : null;
            }
        }

        public bool IsActiveVampire => State.IsVampire && _player != null && !_player.IsDead();

        // The character's saved data can be written.
        public bool CanPersist => _player != null && _player.m_customData != null;

        // The vampire state may change now.
        public bool CanChange => CanPersist && !_player.IsDead();

        public float Level => State.Level;

        public float Capacity => VampireConfig.Get(c => c.BloodCapacity, 100f) + Bonus("max_blood_flat");

        // The player's controller, made and loaded from the saved character on first use.
        public static VampireController Ensure(Player player)
        {
            if (player == null) return null;
            VampireController c = player.GetComponent<VampireController>();
            if (c != null) return c;
            c = player.gameObject.AddComponent<VampireController>();
            c.Init(player);
            return c;
        }

        private void Init(Player player)
        {
            _player = player;
            _view = player.m_nview;
            string saved;
            if (player.m_customData != null && player.m_customData.TryGetValue(SaveKey, out saved))
                State = VampireState.Read(saved);
            Dash = new DashAbility(this);
            BloodRage = new BloodRageAbility(this);
            Invisibility = new InvisibilityAbility(this);
            BatForm = new BatFormAbility(this);
            Drain = new DrainAbility(this);
            Orb = new OrbCaster(this);
            Publish();
        }

        // The sacrifice bonus of a stat; only a vampire has one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Bonus(string stat)
        {
            return State.IsVampire ? SacrificeBonusRules.Sum(State.Sacrifices, stat) : 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Convert()
        {
            if (State.IsVampire || !CanChange) return false;
            State.IsVampire = true;
            State.Blood = Capacity * 0.5f;
            SaveState();
            Publish();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Cure()
        {
            if (!State.IsVampire || !CanPersist) return false;
            EndAbilities();
            State.IsVampire = false;
            State.Blood = 0f;
            SaveState();
            Publish();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBlood(float amount)
        {
            if (!State.IsVampire || !(amount > 0f)) return;
            State.Blood = Mathf.Min(Capacity, State.Blood + amount);
            Publish();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SpendBlood(float amount)
        {
            if (!State.IsVampire || amount < 0f || State.Blood < amount) return false;
            State.Blood -= amount;
            Publish();
            return true;
        }

        // A blood essence jar drunk: one more of its kind, for a vampire.
        internal void DrinkEssence(BloodEssenceKind kind)
        {
            if (!State.IsVampire) return;
            State.Essences._counts[(int)kind]++;
            SaveState();
            Publish();
        }

        // Death empties the blood and ends every ability.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeath()
        {
            EndAbilities();
            if (!State.IsVampire) return;
            State.Blood = 0f;
            SaveState();
            Publish();
        }

        // Writes the state into the character's saved data.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveState()
        {
            if (!CanPersist) return;
            _player.m_customData[SaveKey] = State.Write();
        }

        // The ability keys, read once a frame for the local player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReadActions()
        {
            if (ZInput.GetButtonDown("VampirizmDash")) Dash.TryStart();
            if (ZInput.GetButtonDown("VampirizmBloodRage")) BloodRage.Toggle();
            if (ZInput.GetButtonDown("VampirizmInvisibility")) Invisibility.Toggle();
            if (ZInput.GetButtonDown("VampirizmBatForm")) BatForm.Toggle();
            if (ZInput.GetButtonDown("VampirizmDrain")) Drain.TryStart();
            if (ZInput.GetButtonDown("VampirizmOrb")) Orb.TryCast();
            if (ZInput.GetButtonDown("VampirizmHunts")) BloodHuntMenu.Toggle();
        }

        internal void Publish()
        {
            VampireNetwork.Publish(_view, State, Level);
        }

        private void EndAbilities()
        {
            if (BatForm != null && BatForm.Active) BatForm.End(false);
            if (Invisibility != null && Invisibility.Active) Invisibility.Toggle();
            if (BloodRage != null && BloodRage.Active) BloodRage.End();
            if (Drain != null && Drain.Active) Drain.OnResult(DrainStatus.Interrupted, 0f);
        }

        private void Update()
        {
            if (_player == null || _player != Player.m_localPlayer) return;
            bool dead = _player.IsDead();
            if (dead && !_wasDead) OnDeath();
            _wasDead = dead;
            if (!IsActiveVampire) return;
            float dt = Time.deltaTime;
            ReadActions();
            Dash.Tick();
            BloodRage.Tick();
            Drain.Tick(dt);
            Orb.Tick();
            SunlightController.Tick(_player, dt);
            SilverContactController.Tick(_player, dt);
            SleepUntilDusk();
        }

        private bool _daySleep;

        // A vampire in bed by day sleeps until dusk, on the machine that runs the world's time; then he wakes.
        private void SleepUntilDusk()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null || !ZNet.instance.IsServer() || env.m_skipTime) return;
            if (_daySleep) _player.SetSleeping(_daySleep = false);
            if (!_player.InBed() || _player.IsSleeping() || EnvMan.IsNight() || Game.instance == null || Game.instance.m_sleeping) return;
            _player.SetSleeping(_daySleep = true);
            double now = ZNet.instance.GetTimeSeconds();
            double dusk = SleepRules.DuskTime(now, env.m_dayLengthSec);
            env.m_skipTime = true;
            env.m_skipToTime = dusk;
            env.m_timeSkipSpeed = (dusk - now) / 12d;
        }
    }
}
