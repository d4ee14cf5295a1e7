using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ZaltaVel.Logic;
using static ZaltaVel.Logic.Races37;

namespace ZaltaVel.Game.Rov
{
    // Vampire rules for Races of Valheim's races, driven locally by each player:
    //  A) skill gain of the local player is scaled by race;
    //  B) RoV's photosynthesis does not apply to a vampire Trenta - filtered at the
    //     SEMan.AddStatusEffect chokepoint AND at the RPC_Heal chokepoint;
    //  C) Moonlight drinking: health regained over the night while standing still in the
    //     open, and Rested for a while on a full restore, using RoV's own photosynthesis
    //     numbers from its BepInEx configuration (Rested grows per cleared boss);
    //  D) RoV's Heimkall and Sameining teleports are blocked for a vampire Alfar.
    internal static class Races37Game
    {
        /// <summary>
        /// The patch types Harmony applies for these rules. MoonlightTickPatch37 also drives the
        /// other client ticks, so leaving it out of this list stops those ticks as well.
        /// </summary>
        internal static Type[] Patches
        {
            get
            {
                return new Type[]
                {
                    typeof(HumanXpPatch37),
                    typeof(PhotosynthesisSePatch37),
                    typeof(PhotosynthesisHealPatch37),
                    typeof(AlfarTeleportPatch37),
                    typeof(MoonlightTickPatch37)
                };
            }
        }

        private static string _race;
        /// <summary>
        /// This starts far in the past so the first LocalRace call reads at once. At Time.time 0
        /// the gap is 100 s, which is over the 10 s limit.
        /// </summary>
        private static float _raceReadAt = -100f;
        private static readonly Moonlight Moon = new Moonlight();
        /// <summary>
        /// These are world global keys for the bosses. Each key that is set adds one boss to the
        /// count used for the Rested minutes.
        /// </summary>
        private static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
                                                      "defeated_goblinking", "defeated_queen", "defeated_fader" };
        private static MoonSettings _moon;
        private static Vector3 _lastPos;
        private static float _lastTick;
        // A blocked Heimkall is answered by one lethal hit on the next update; a blocked
        // Sameining keeps the hit's end-health arithmetic.
        private static bool _lethalPending;

        internal static bool On
        {
            // When no configuration entry is bound, the rules count as on.
            get { return VgConfig37R.VampireRaceRules == null || VgConfig37R.VampireRaceRules.Value; }
        }

        internal static string LocalRace(Player p)
        {
            if (p == null) return null;
            // There is one cached race, and it is not keyed by player, so callers must pass only
            // the local player. A race change shows up within 10 s.
            if (Time.time - _raceReadAt > 10f)
            {
                bool known;
                _race = RovInterop.RaceOf(p, out known);
                _raceReadAt = Time.time;
            }
            return _race;
        }

        // Whether a frame of the current call stack belongs to the given RoV power.
        internal static bool RovFrame(string power)
        {
            try
            {
                // Skipping 2 frames leaves out this method and its direct caller. No file info is
                // read.
                StackFrame[] frames = new StackTrace(2, false).GetFrames();
                if (frames == null) return false;
                for (int i = 0; i < frames.Length; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    Type t = m != null ? m.DeclaringType : null;
                    if (t != null && Logic.Races37.FrameOf(t.Assembly.GetName().Name, t.FullName, m.Name, power)) return true;
                }
            }
            catch { }
            // A failure anywhere in the walk, like finding no match, reads as "not that power".
            return false;
        }

        // RoV's own numbers, read tolerantly from its BepInEx configuration;
        // missing values keep the defaults. Read once per session.
        internal static MoonSettings MoonSettings()
        {
            if (_moon != null) return _moon;
            MoonSettings s = new MoonSettings();
            try
            {
                PluginInfo info;
                // Without RoV's plugin entry, every default stays.
                if (Chainloader.PluginInfos.TryGetValue("com.nandor.racesofvalheim", out info) && info != null && info.Instance != null)
                {
                    ConfigFile cfg = info.Instance.Config;
                    object V(string key)
                    {
                        ConfigDefinition d = new ConfigDefinition("Trenta - Photosynthesis", key);
                        // A missing key gives null, and a value of another type fails the is-check
                        // below. Either way the default is kept.
                        return cfg.ContainsKey(d) ? cfg[d].BoxedValue : null;
                    }
                    object v;
                    v = V("Stillness Seconds"); if (v is float) { float x = (float)v; s.StillSeconds = x; }
                    v = V("Heal Ticks"); if (v is int) { int x = (int)v; s.Ticks = x; }
                    v = V("Heal Percent Per Tick"); if (v is float) { float x = (float)v; s.HealPercentPerTick = x; }
                    v = V("Rest Base Minutes"); if (v is float) { float x = (float)v; s.RestBaseMinutes = x; }
                    v = V("Rest Minutes Per Boss"); if (v is float) { float x = (float)v; s.RestMinutesPerBoss = x; }
                    Plugin.Log.LogInfo(string.Format("Moonlight drinking (P-VAMP-37 1.2): Races of Valheim's photosynthesis numbers: {0} s still, {1} ticks of {2:P0}, Rested {3} + {4}/boss min.",
                        s.StillSeconds, s.Ticks, s.HealPercentPerTick, s.RestBaseMinutes, s.RestMinutesPerBoss));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Moonlight drinking: Races of Valheim's numbers not read (" + e.Message + "); the defaults are used.");
            }
            _moon = s;
            return s;
        }

        // The tick: local player only.
        internal static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead()) return;
            // AllowTeleport sets this from inside TeleportTo. The hit lands here, before the
            // throttle, so it comes on the very next update whatever the tick timing.
            if (_lethalPending)
            {
                _lethalPending = false;
                HitData dmg = new HitData();
                // For example, 200 max health gives 3,000 damage.
                dmg.m_damage.m_damage = p.GetMaxHealth() * 10f + 1000f;   // lethal even after resistances
                dmg.m_point = p.GetCenterPoint();
                dmg.m_hitType = HitData.HitType.Undefined;
                p.Damage(dmg);
            }
            float now = Time.time;
            // _lastTick starts at 0, so the first dt is the whole time since start. It is clamped
            // below.
            float dt = now - _lastTick;
            if (dt < 0.25f) return;                            // at most four ticks a second
            _lastTick = now;
            // For example, a 5 s stall counts as one 0.25 s step, not as 5 s of drinking.
            if (dt > 2f) dt = 0.25f;                           // a hitch is not an hour

            // Moon still advances with every condition false. Time spent while the rules are off,
            // or while the player is no vampire, is seen as not night and not still.
            if (!On || !VgState.IsVampire(p))
            {
                bool none;
                Moon.Step(dt, false, false, false, false, null, out none);   // keep the bookkeeping honest
                return;
            }
            Vector3 pos = p.transform.position;
            // Still means the player moved less than 0.1 m since the previous vampire tick (0.01
            // is 0.1 squared).
            bool still = (pos - _lastPos).sqrMagnitude < 0.01f;
            _lastPos = pos;

            bool block = Races37.BlockPhotosynthesis(On, LocalRace(p));
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            // Rested comes only when the player is out of shelter.
            bool restOk = !p.InShelter();
            MoonSettings s = MoonSettings();
            bool rested;
            float heal = Moon.Step(dt, block, night, restOk, still, s, out rested);
            // heal is a fraction of max health. For example, 0.05 with 200 max health heals 10.
            if (heal > 0f) p.Heal(p.GetMaxHealth() * heal, true);
            if (rested)
            {
                int bosses = 0;
                if (ZoneSystem.instance != null)
                {
                    // Without a ZoneSystem, no boss is counted.
                    for (int i = 0; i < BossKeys.Length; i++) if (ZoneSystem.instance.GetGlobalKey(BossKeys[i])) bosses++;
                }
                float mins = Races37.RestedMinutes(s, bosses);
                // The photosynthesis filter matches by name, so "Rested" passes it. The ttl is set
                // afterwards in seconds: 30 minutes gives 1,800 s.
                StatusEffect se = p.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("Rested"), true, 0, 0f, -1);
                if (se != null) se.m_ttl = mins * 60f;
                p.Message(MessageHud.MessageType.TopLeft, VgText.L("$vg_msg_p37_moonlight"), 0, null, false);
            }
        }

        // Filter query: a vampire's own photosynthesis does not apply.
        internal static bool BlockPhoto(Character c)
        {
            if (!On) return false;
            Player p = c as Player;
            // Only the local vampire's own effect is filtered. Other characters keep RoV's
            // behaviour.
            if (p == null || p != Player.m_localPlayer || !VgState.IsVampire(p)) return false;
            if (!Races37.BlockPhotosynthesis(On, LocalRace(p))) return false;
            if (!_loggedPhoto)
            {
                _loggedPhoto = true;
                Plugin.Log.LogInfo("Moonlight drinking (P-VAMP-37 1.2): blocked Races of Valheim's photosynthesis for this vampire Trenta.");
            }
            return true;
        }

        // The teleport block: true = let the vanilla teleport happen, false = keep her.
        internal static bool AllowTeleport(Player p)
        {
            if (!On || p == null || p != Player.m_localPlayer || !VgState.IsVampire(p)) return true;
            if (!Races37.BlockAlfarTeleport(On, LocalRace(p))) return true;
            // A refused Heimkall is answered by the lethal hit queued for the next update.
            if (RovFrame("Heimkall"))
            {
                if (!_loggedHeim) { _loggedHeim = true; Plugin.Log.LogInfo("P-VAMP-37 1.3: Heimkall blocked for a vampire Alfar; the lethal blow follows Blóðætt's rules."); }
                _lethalPending = true;
                return false;
            }
            if (RovFrame("Sameining"))
            {
                if (!_loggedSame) { _loggedSame = true; Plugin.Log.LogInfo("P-VAMP-37 1.3: the Sameining send-home blocked for a vampire Alfar; they stay at 1 health."); }
                // Sameining is refused, and health is set now to what SameiningEndHealth gives for
                // the current health.
                p.SetHealth(SameiningEndHealth(p.GetHealth()));
                return false;
            }
            // any other teleport goes ahead
            return true;
        }

        private static bool _loggedPhoto, _loggedHeim, _loggedSame;
    }

    // Player.RaiseSkill: the local player's skill gain scaled by race.
    [HarmonyPatch(typeof(Player), "RaiseSkill")]
    internal static class HumanXpPatch37
    {
        private static void Prefix(Player __instance, ref float value)
        {
            try
            {
                // Only the local player's gain is scaled. With no factor entry bound, the gain
                // stays as it is. A throw leaves value untouched.
                if (__instance != Player.m_localPlayer || VgConfig37R.HumanXpFactor == null) return;
                value *= Races37.XpFactor(Races37Game.LocalRace(__instance), VgConfig37R.HumanXpFactor.Value);
            }
            catch { }
        }
    }

    // B part 1: SEMan.AddStatusEffect(SE_Photosynthesis) for a vampire Trenta returns null.
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class PhotosynthesisSePatch37
    {
        private static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
        {
            try
            {
                // The effect is matched by a case-insensitive "Photosynth" in its name. Every
                // other effect goes through untouched.
                if (statusEffect == null || statusEffect.name == null || statusEffect.name.IndexOf("Photosynth", StringComparison.OrdinalIgnoreCase) < 0) return true;
                if (!Races37Game.BlockPhoto(__instance.m_character)) return true;
                __result = null;        // the call site treats null as "not added"
                return false;           // skip the original
            }
            catch { return true; }
        }
    }

    // B part 2: heals arriving through RPC_Heal from RoV's photosynthesis are dropped too.
    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    internal static class PhotosynthesisHealPatch37
    {
        /// <summary>
        /// Priority 600 runs this ahead of normal-priority prefixes. A heal is dropped only when
        /// the player is blocked and an RoV photosynthesis frame is on the stack.
        /// </summary>
        [HarmonyPriority(600)]
        private static bool Prefix(Character __instance)
        {
            try
            {
                return !Races37Game.BlockPhoto(__instance) || !Races37Game.RovFrame("Photosynth");
            }
            catch { return true; }
        }
    }

    // Teleport block: Player.TeleportTo is the common wall of every RoV teleport.
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class AlfarTeleportPatch37
    {
        /// <summary>
        /// Priority 800 runs this before other prefixes on TeleportTo. A throw lets the teleport go
        /// ahead.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(Player __instance, ref bool __result)
        {
            try
            {
                if (Races37Game.AllowTeleport(__instance)) return true;
                __result = false;       // she stays, nothing announced
                return false;
            }
            catch { return true; }
        }
    }

    // The client ticks, riding Player.Update as a postfix.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class MoonlightTickPatch37
    {
        private static void Postfix(Player __instance)
        {
            // Each tick has its own try, so one failing tick does not stop the ones after it.
            try { Races37Game.Tick(__instance); }
            catch { }
            try { ZaltaVel.Game.Havens.Havens37Game.ClientTick(__instance); }
            catch { }
            try { BloodMoon37Game.ClientTick(__instance); }
            catch { }
            try { HunterTools37Game.ClientTick(__instance); }
            catch { }
            try { Sire37Client.ClientTick(__instance); }
            catch { }
            try { ZaltaVel.Game.Gear.GearClient.HunterWeaponTick38(__instance); }
            catch { }
            try { ZaltaVel.Game.Gear.HunterWeaponsNpc39.Tick(__instance); }
            catch { }
        }
    }
}
