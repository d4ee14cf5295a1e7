using System.Collections.Generic;
using UnityEngine;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Villages
{
    /// <summary>
    /// The server's memory of the villages it has seen: every stone a reveal report, a client's
    /// village list or a built settlement named, kept by village key, together with the Vikings
    /// Village stones loaded right now. Raids and the admin reveal read it.
    /// </summary>
    internal static class VillageSense
    {
        private static readonly Dictionary<long, VillageGeometry> Known = new Dictionary<long, VillageGeometry>();

        /// <summary>Keeps (or refreshes) one village by its key; a zero key or a radius of zero or
        /// less is not a village.</summary>
        internal static void Remember(ZDOID stone, long key, Vector3 at, float radius, string name)
        {
            if (key == 0L || radius <= 0f) return;
            Known[key] = new VillageGeometry { Key = key, X = at.x, Z = at.z, Radius = radius, Name = name ?? "" };
        }

        /// <summary>Every village known: the remembered ones, then the loaded stones not yet
        /// remembered.</summary>
        internal static List<VillageGeometry> Villages()
        {
            var all = new List<VillageGeometry>(Known.Values);
            foreach (VvInterop.VillageInfo v in VvInterop.LoadedStones())
            {
                if (Known.ContainsKey(v.Key)) continue;
                all.Add(new VillageGeometry { Key = v.Key, X = v.Center.x, Z = v.Center.z, Radius = v.Radius, Name = v.Name ?? "" });
            }
            return all;
        }

        /// <summary>A raid may start only with both its anchor and the player outside every village.</summary>
        internal static bool RaidAllowed(Vector3 anchor, Vector3 player)
        {
            List<VillageGeometry> villages = Villages();
            return VillageRules.RaidAllowed(VillageRules.InsideAnyVillage(anchor.x, anchor.z, villages),
                VillageRules.InsideAnyVillage(player.x, player.z, villages));
        }

        internal static void Reset()
        {
            Known.Clear();
        }
    }
}
