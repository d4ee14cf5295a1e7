using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ZaltaVel.Logic;
#pragma warning disable CS0618

namespace ZaltaVel.Game
{
    // Equal Day & Night: while the switch is on, the day/night split follows the configured night share.
    internal static class DayNight
    {
        internal static bool Equal { get { return VgConfig5.S.EqualDayNight; } }
        internal static float Share { get { return VgConfig5.S.NightShare; } }

        // When the night cannot be slept through, lying awake in bed at night for a while still grants Rested.
        internal static void UpdateBedRest(Player p)
        {
            // Leaving bed, falling asleep, or a skippable night resets both fields, so Rested is
            // granted at most once per continuous stay in bed.
            if (p == null || VgConfig5.S.NightSkippable || !p.InBed() || p.IsSleeping())
            {
                _inBedSince = -1f;
                _restedGiven = false;
                return;
            }
            // The timer starts at bed entry even by day. Rested follows once night has begun and
            // at least 10 s have passed.
            if (_inBedSince < 0f) _inBedSince = Time.time;
            if (_restedGiven || Time.time - _inBedSince < 10f || !EnvMan.IsNight()) return;
            _restedGiven = true;
            p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested);
        }

        private static float _inBedSince = -1f;
        private static bool _restedGiven;
    }

    [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
    internal static class RescaleDayFractionPatch
    {
        private static bool Prefix(float fraction, ref float __result)
        {
            // When the switch is off, the vanilla computation runs unchanged.
            if (!DayNight.Equal) return true;
            __result = DayNightMath.Rescale(fraction, equal: true, DayNight.Share);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
    internal static class MorningStartPatch
    {
        private static bool Prefix(EnvMan __instance, int day, ref double __result)
        {
            if (!DayNight.Equal) return true;
            __result = DayNightMath.MorningStartSeconds(day, __instance.m_dayLengthSec, equal: true, DayNight.Share);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    internal static class SkipToMorningPatch
    {
        private static bool Prefix(EnvMan __instance)
        {
            if (!DayNight.Equal || ZNet.instance == null) return true;
            // Skip to the next morning of the rescaled day.
            double now = ZNet.instance.GetTimeSeconds();
            float realDawn = DayNightMath.RealDayStart(equal: true, DayNight.Share);
            // Shifting now back by the dawn offset counts days from the rescaled dawn. A moment
            // before dawn then belongs to the previous day, so the skip lands on the coming dawn.
            // For example, a 1800 s day with realDawn 0.25 gives a 450 s shift.
            int day = __instance.GetDay(now - (double)__instance.m_dayLengthSec * (double)realDawn);
            double dawn = __instance.GetMorningStartSec(day + 1);
            // All three skip fields are set together; the skip speed is the remaining gap to dawn
            // divided by 12.
            __instance.m_skipTime = true;
            __instance.m_skipToTime = dawn;
            __instance.m_timeSkipSpeed = (dawn - now) / 12d;
            return false;
        }
    }

    // When the night may not be slept through, the server blocks the vanilla sleep skip.
    [HarmonyPatch(typeof(global::Game), "UpdateSleeping")]
    [HarmonyAfter("com.igentuman.vampirizm")]
    internal static class UpdateSleepingPatch
    {
        /// <summary>
        /// HarmonyAfter orders this prefix after Vampirizm's patches on UpdateSleeping. Only the
        /// server rules here; clients always run the original.
        /// </summary>
        private static bool Prefix(global::Game __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return true;
            return !NightSleepRules.BlockVanillaSkip(VgConfig5.S.NightSkippable, __instance.m_sleeping);
        }
    }

    // Vampirizm's sleep-until-dusk and twilight follow the rescaled day while Equal Day & Night is on.
    [HarmonyPatch(typeof(Vampirizm.Core.SleepRules), "DuskTime")]
    internal static class VampirizmDuskTimePatch
    {
        private static bool Prefix(double now, double dayLength, ref double __result)
        {
            if (!DayNight.Equal) return true;
            // equal is always true at this point, since the off case has already returned.
            __result = DayNightMath.DuskWakeTime(now, dayLength, equal: DayNight.Equal, DayNight.Share);
            return false;
        }
    }

    [HarmonyPatch(typeof(Vampirizm.Effects.SunExposure), "IsTwilight")]
    internal static class VampirizmTwilightPatch
    {
        private static bool Prefix(float dayFraction, float graceSeconds, float dayLengthSeconds, ref bool __result)
        {
            if (!DayNight.Equal) return true;
            __result = DayNightMath.IsTwilight(dayFraction, graceSeconds, dayLengthSeconds,
                equal: DayNight.Equal, DayNight.Share);
            return false;
        }
    }
}
