// Stand-in for StarLevelSystem's raids: the server's periodic raid roll and the forced raid of its console
// command; both start the game's own random events.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StarLevelSystem.modules.Raids
{
    public static class RaidManager
    {
        private static float s_nextCheck = -1f;

        /// <summary>Run every frame: on the server, once the check interval has passed, a roll of the raid chance starts a raid when none runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CheckForRaidUpdate()
        {
            RandEventSystem sys = RandEventSystem.instance;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sys == null) return;
            if (s_nextCheck < 0f) s_nextCheck = Time.time + Plugin.RaidCheckSeconds.Value;
            if (Time.time < s_nextCheck) return;
            s_nextCheck = Time.time + Plugin.RaidCheckSeconds.Value;
            if (sys.m_randomEvent != null || Random.value >= Plugin.RaidChance.Value) return;
            sys.StartRandomEvent();
            if (sys.m_randomEvent != null) Plugin.Log.LogInfo("Raid started: " + sys.m_randomEvent.m_name);
        }
    }

    public static class RaidControl
    {
        /// <summary>Starts the named raid (any enabled one when no name is given) at the point now; true when a new one runs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DispatchForcedRaid(string raidName, Vector3 position)
        {
            RandEventSystem sys = RandEventSystem.instance;
            if (sys == null) return false;
            RandomEvent before = sys.m_randomEvent;
            if (string.IsNullOrEmpty(raidName)) sys.StartRandomEvent();
            else sys.SetRandomEventByName(raidName, position);
            return sys.m_randomEvent != null && sys.m_randomEvent != before;
        }
    }
}
