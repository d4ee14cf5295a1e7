/*
 * Gives vampires a Blood Moon bonus and tints the night red while the world's "vg_bloodmoon"
 * global key is set. Admin-only config entries are bound once and read back through Effects(),
 * which falls back to the bind defaults if Bind has not run yet. The damage and speed bonus lives
 * in a custom status effect whose hooks read the moon flag and config on every call. On each
 * local-player update, ClientTick forces a crimson copy of the Clear environment and toggles that
 * effect. Install must run first: until it stores the effect, ClientTick changes only the
 * environment.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-37 3.4: vampire BONUSES during a Blood Moon, only while its active phase runs.
    ///   - damage / speed: a status effect, toggled by the vampire check;
    ///   - holy, raider pack and Garlic build factors are configured here as well.
    /// </summary>
    internal static class VgConfig37M
    {
        /// <summary>
        /// These stay null until Bind runs; Effects() guards each one with a null check instead of
        /// assuming Bind came first.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> EveryNights;
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> Speed;
        internal static ConfigEntry<float> PackFactor;
        internal static ConfigEntry<float> GarlicBuild;
        internal static ConfigEntry<float> Holy;

        /// <summary>
        /// Every entry in this section is marked admin-only through the configuration manager
        /// attributes; a null range leaves the entry without an acceptable-value constraint.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            });
        }

        /// <summary>
        /// BepInEx clamps each bound value into its AcceptableValueRange, so a file value of 9 for
        /// VampireDamage reads back as 5.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("BloodMoon", "Enabled", true,
                Admin("P-VAMP-37 3.1: every few nights is a Blood Moon (vg bloodmoon start / stop still work when this is false)."));
            EveryNights = cfg.Bind("BloodMoon", "EveryNights", 7,
                Admin("P-VAMP-37 3.1: the night after every day number divisible by this is a Blood Moon.",
                    new AcceptableValueRange<int>(2, 100)));
            Damage = cfg.Bind("BloodMoon", "VampireDamage", 1.2f,
                Admin("P-VAMP-37 3.4: vampires' damage during a Blood Moon (1.2 = +20 %).",
                    new AcceptableValueRange<float>(1f, 5f)));
            Speed = cfg.Bind("BloodMoon", "VampireSpeed", 1.1f,
                Admin("P-VAMP-37 3.4: vampires' movement speed during a Blood Moon (1.1 = +10 %).",
                    new AcceptableValueRange<float>(1f, 3f)));
            PackFactor = cfg.Bind("BloodMoon", "RaiderPackFactor", 2f,
                Admin("P-VAMP-37 3.4: raider packs are this many times as big during a Blood Moon.",
                    new AcceptableValueRange<float>(1f, 5f)));
            GarlicBuild = cfg.Bind("BloodMoon", "GarlicBuildFactor", 0.5f,
                Admin("P-VAMP-37 3.4: Garlic stacks build at this share of the normal speed during a Blood Moon (0.5 = 50 % slower).",
                    new AcceptableValueRange<float>(0f, 1f)));
            Holy = cfg.Bind("BloodMoon", "HolyDamageFactor", 0.7f,
                Admin("P-VAMP-37 3.4: holy damage on vampires during a Blood Moon (0.7 = 30 % lower).",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Builds a fresh snapshot on each call, and the status-effect hooks call it on every speed
        /// or attack query. The fallbacks repeat the bind defaults, so reads before Bind behave
        /// like an untouched config.
        /// </summary>
        internal static BloodMoon37.Effects Effects()
        {
            return new BloodMoon37.Effects
            {
                Damage = Damage?.Value ?? 1.2f,
                Speed = Speed?.Value ?? 1.1f,
                PackFactor = PackFactor?.Value ?? 2f,
                GarlicBuild = GarlicBuild?.Value ?? 0.5f,
                Holy = Holy?.Value ?? 0.7f
            };
        }
    }

    /// <summary>
    /// Damage / speed bonuses, applied through the vanilla status-effect engine while the moon is active.
    /// </summary>
    internal sealed class SE_VgBloodMoon : StatusEffect
    {
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            // Multiplies the speed already passed in, so this factor stacks on top of whatever
            // other effects have set.
            speed *= BloodMoon37.VampireSpeed(BloodMoon37Game.Active, true, VgConfig37M.Effects());
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            // HitData arrives by ref and may be null; Modify would throw on it.
            if (hitData == null) return;
            float f = BloodMoon37.VampireDamage(BloodMoon37Game.Active, true, VgConfig37M.Effects());
            // A factor of exactly 1 leaves the hit untouched. With the default 1.2, a hit of 50 of
            // one damage type becomes 60.
            if (f != 1f) hitData.m_damage.Modify(f);
        }
    }

    internal static class BloodMoon37Game
    {
        /// <summary>
        /// Hash of the same text as SeName; the two must change together or toggling and
        /// registration refer to different effects.
        /// </summary>
        private static readonly int SeHash = "VG_BloodMoonSE".GetStableHashCode();
        internal const string EnvName = "VG_BloodMoon";
        internal const string SeName = "VG_BloodMoonSE";
        private static StatusEffect _se;

        /// <summary>True while the moon has forced its own environment.</summary>
        private static bool _forced;

        /// <summary>The environment has been added once.</summary>
        private static bool _envAdded;

        /// <summary>
        /// False in the main menu or before the zone system exists, so every caller sees "no moon"
        /// rather than a null reference.
        /// </summary>
        internal static bool Active
        {
            get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("vg_bloodmoon"); }
        }

        internal static void Install()
        {
            SE_VgBloodMoon se = ScriptableObject.CreateInstance<SE_VgBloodMoon>();
            se.name = SeName;
            se.m_name = "$vg_se_p37_bloodmoon";
            se.m_tooltip = "$vg_se_p37_bloodmoon_tip";
            // A time-to-live of 0 means the effect never times out; it stays until ClientTick
            // toggles it off.
            se.m_ttl = 0f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            // Kept so ClientTick can toggle this exact registered instance.
            _se = se;
        }

        /// <summary>
        /// Adds the tinted environment at most once per process. The flag is set before the try, so
        /// a missing Clear or a failure is not retried on later ticks.
        /// </summary>
        private static void EnsureEnv()
        {
            if (_envAdded || EnvMan.instance == null) return;
            _envAdded = true;
            try
            {
                EnvSetup clear = EnvMan.instance.GetEnv("Clear");
                if (clear == null)
                {
                    Plugin.Log.LogWarning("Blood Moon: vanilla environment Clear not found; the night is not tinted.");
                    return;
                }
                // Works on a clone so the vanilla Clear environment keeps its own night colours.
                EnvSetup env = clear.Clone();
                env.m_name = EnvName;
                Color crimson = new Color(0.55f, 0.08f, 0.08f, 1f);
                // Moves each colour 60 % toward crimson: a red channel of 0.30 becomes 0.30 + 0.6
                // × (0.55 − 0.30) = 0.45.
                env.m_ambColorNight = Color.Lerp(clear.m_ambColorNight, crimson, 0.6f);
                env.m_fogColorNight = Color.Lerp(clear.m_fogColorNight, crimson, 0.6f);
                env.m_fogColorSunNight = Color.Lerp(clear.m_fogColorSunNight, crimson, 0.6f);
                // The night sun colour is replaced outright rather than blended.
                env.m_sunColorNight = new Color(1f, 0.25f, 0.2f, 1f);
                EnvMan.instance.AppendEnvironment(env);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood Moon environment not added: " + e.Message);
            }
        }

        /// <summary>Client side, from the local player's own update: moon + vampire -> gear.</summary>
        internal static void ClientTick(Player p)
        {
            // Runs only for the local player, so the static _forced flag tracks this one client's
            // screen.
            if (p == null || p != Player.m_localPlayer) return;
            bool moon = Active;
            EnvMan em = EnvMan.instance;
            if (em != null)
            {
                EnsureEnv();
                // Forces the moon's environment only when nothing else is forced, and remembers
                // that it did so.
                if (moon && !_forced && string.IsNullOrEmpty(em.m_forceEnv))
                {
                    em.SetForceEnvironment(EnvName);
                    _forced = true;
                }
                else if (!moon && _forced)
                {
                    // Clears the forced environment only if it is still ours; another forced
                    // environment is left in place.
                    if (em.m_forceEnv == EnvName) em.SetForceEnvironment("");
                    _forced = false;
                }
                else if (moon && em.m_forceEnv != EnvName)
                {
                    // Another environment took the screen while the moon runs: leave it alone and do not remember.
                    _forced = false;
                }
            }
            if (_se != null)
            {
                // Adds the effect while both the moon and vampirism hold, and removes it as soon
                // as either ends.
                VgEffects5.Toggle(p, _se, SeHash, moon && VgState.IsVampire(p));
            }
        }
    }
}
