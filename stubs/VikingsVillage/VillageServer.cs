// Stand-in for Vikings Village's server side: each player's Saga (the standing, Rep, the villages hold them in),
// loaded from and saved to a file beside the world, changed by GrantRep and sent to the player's machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VikingsVillage
{
    public class Saga
    {
        public long PlayerId;
        public string PlayerName = "";
        public int Rep;
    }

    public static class VillageServer
    {
        public const int MinRep = -100;
        public const int MaxRep = 100;
        public const string RpcSagaState = "VV_SagaState";

        private static readonly Dictionary<long, Saga> s_sagas = new Dictionary<long, Saga>();
        private static string s_loadedFrom;
        private static bool s_dirty;

        /// <summary>The world's saga file: WORLD.vikingsvillage.sagas in the world's save folder.</summary>
        private static string SagaPath()
        {
            World world = ZNet.World;
            return world != null ? Path.Combine(world.m_saveFolder, world.m_name + ".vikingsvillage.sagas") : null;
        }

        /// <summary>Reads the world's sagas once per world (one per line: player id, reputation, name; tab-separated).</summary>
        public static void EnsureLoaded()
        {
            string path = SagaPath();
            if (path == null || path == s_loadedFrom) return;
            s_loadedFrom = path;
            s_sagas.Clear();
            s_dirty = false;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] c = line.Split('\t');
                if (c.Length < 3 || !long.TryParse(c[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                    || !int.TryParse(c[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rep)) continue;
                s_sagas[id] = new Saga { PlayerId = id, Rep = rep, PlayerName = c[2] };
            }
        }

        /// <summary>The player's saga, begun at the starting standing when the player has none yet.</summary>
        public static Saga Get(long playerId, string playerName)
        {
            EnsureLoaded();
            if (!s_sagas.TryGetValue(playerId, out Saga saga))
            {
                saga = new Saga { PlayerId = playerId, Rep = VikingsVillagePlugin.StartingRep.Value };
                s_sagas[playerId] = saga;
                s_dirty = true;
            }
            if (!string.IsNullOrEmpty(playerName) && saga.PlayerName != playerName) { saga.PlayerName = playerName; s_dirty = true; }
            return saga;
        }

        /// <summary>Changes the saga's standing by the amount, kept within MinRep..MaxRep; the reasons are noted in the log,
        /// and with announce the player's machine is sent the new standing.</summary>
        public static void GrantRep(long peerId, Saga saga, int amount, List<string> reasons, bool announce)
        {
            if (saga == null || amount == 0) return;
            int before = saga.Rep;
            saga.Rep = Math.Max(MinRep, Math.Min(MaxRep, saga.Rep + amount));
            MarkDirty();
            UnityEngine.Debug.Log("Vikings Village: " + saga.PlayerName + "'s standing " + before + " -> " + saga.Rep
                + (reasons != null && reasons.Count > 0 ? " (" + string.Join(", ", reasons.ToArray()) + ")" : "") + ".");
            if (announce && peerId != 0L) SendState(peerId, saga);
        }

        public static void MarkDirty()
        {
            s_dirty = true;
        }

        /// <summary>Sends the player's machine its standing.</summary>
        public static void SendState(long peerId, Saga saga)
        {
            if (saga == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(saga.PlayerId);
            pkg.Write(saga.Rep);
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcSagaState, pkg);
        }

        /// <summary>Writes the sagas when one changed.</summary>
        internal static void Save()
        {
            if (!s_dirty || s_loadedFrom == null) return;
            s_dirty = false;
            Directory.CreateDirectory(Path.GetDirectoryName(s_loadedFrom));
            File.WriteAllLines(s_loadedFrom, s_sagas.Values.OrderBy(s => s.PlayerId).Select(s =>
                s.PlayerId.ToString(CultureInfo.InvariantCulture) + "\t" + s.Rep.ToString(CultureInfo.InvariantCulture) + "\t" + s.PlayerName).ToArray());
        }

        internal static void Reset()
        {
            Save();
            s_sagas.Clear();
            s_loadedFrom = null;
            Village.Reset();
        }
    }
}
