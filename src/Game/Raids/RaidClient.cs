/*
 * Keeps each client's record of the raids the server announces, and shows their start and end text
 * to a local player standing inside an announced raid's radius. OnAnnounce reads one announcement
 * package, then adds or removes the raid in Running and uses Shown so that each raid's start text
 * appears at most once and its end text only after it. NearRunningRaid answers from Running alone
 * and skips entries that have not been refreshed within 30 seconds. Reset empties both
 * collections.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZaltaVel.Game.Raids
{
    /// <summary>Everyone's view of the raids currently running — start/end text, nearby alert.</summary>
    internal static class RaidClient
    {
        private static readonly Dictionary<long, Known> Running = new Dictionary<long, Known>();
        private static readonly HashSet<long> Shown = new HashSet<long>();

        internal static void OnAnnounce(long sender, ZPackage pkg)
        {
            // The fields are read in a fixed order (id, kind, running flag, text flag, position,
            // radius), and the sender must write them in that same order.
            long id = pkg.ReadLong();
            string kind = pkg.ReadString();
            bool running = pkg.ReadBool();
            bool showText = pkg.ReadBool();
            Vector3 basePos = pkg.ReadVector3();
            float radius = pkg.ReadSingle();

            Player p = Player.m_localPlayer;
            // Without a local player, near stays false and no text is shown.
            bool near = p != null && Vector3.Distance(p.transform.position, basePos) <= radius;

            var kindObj = RaidScheduler.KindOf(kind);
            if (running)
            {
                // Repeated announcements overwrite the entry, which refreshes LastSeen for the
                // 30-second check in NearRunningRaid.
                Running[id] = new Known { Id = id, Kind = kind, Pos = basePos, Radius = radius, LastSeen = Time.time };
                // Shown.Add returns false for an id already shown, so re-sent announcements do not
                // repeat the start text.
                if (near && showText && Shown.Add(id) && kindObj != null)
                    p.Message(MessageHud.MessageType.Center, kindObj.StartText);
            }
            else
            {
                Running.Remove(id);
                // Remove succeeds only if this client showed the start text, so the end text never
                // appears without it.
                if (near && Shown.Remove(id) && kindObj != null)
                    p.Message(MessageHud.MessageType.Center, kindObj.EndText);
            }
        }

        /// <summary>The kind of the last running raid this player was found standing in.</summary>
        internal static string LastKind { get; private set; }

        internal static bool NearRunningRaid(out string kind)
        {
            kind = null;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            float now = Time.time;
            foreach (Known k in Running.Values)
            {
                // For example, an entry last seen at 100 s is skipped at 131 s.
                if (now - k.LastSeen > 30f) continue; // not re-announced lately: ended while out of range
                if (Vector3.Distance(p.transform.position, k.Pos) <= k.Radius)
                {
                    // The first match in the dictionary's enumeration wins when raids overlap.
                    kind = k.Kind;
                    LastKind = kind;
                    return true;
                }
            }
            return false;
        }

        internal static void Reset()
        {
            Running.Clear();
            Shown.Clear();
        }

        private sealed class Known
        {
            public long Id;
            public string Kind;
            public Vector3 Pos;
            public float Radius;
            public float LastSeen;
        }
    }
}
