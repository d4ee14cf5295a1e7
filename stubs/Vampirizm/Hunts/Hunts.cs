// Stand-in for Vampirizm's Blood Hunts: the rounds the server runs (a hunter, the hunt's snapshot and its
// targets), the death of a target, and whether the hunt menu is open.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Vampirizm.Hunts
{
    public class HuntTarget
    {
        public ZDOID Id;
        public bool Killed;
    }

    public class HuntSnapshot
    {
        public string Id;
        public int Type;
        public int Kills;
        public Vector3 Center { get; set; }
    }

    public class HuntRound
    {
        public long Hunter;
        public HuntSnapshot State;
        public List<HuntTarget> Targets = new List<HuntTarget>();
    }

    public static class BloodHuntServer
    {
        // The running rounds by hunter.
        public static Dictionary<long, HuntRound> Rounds = new Dictionary<long, HuntRound>();

        // A creature died: if it is a target of a round, it counts as that round's kill.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Death(long killer, ZDOID id, string prefab)
        {
            foreach (HuntRound round in Rounds.Values)
            {
                if (round == null || round.Targets == null || round.State == null) continue;
                foreach (HuntTarget target in round.Targets)
                {
                    if (target == null || target.Killed || target.Id != id) continue;
                    target.Killed = true;
                    round.State.Kills++;
                    return;
                }
            }
        }
    }

    public static class BloodHuntMenu
    {
        public static bool IsOpen { get; internal set; }
    }
}
