// Stand-in for Favor of the Gods' server half: each player's record (patron, favor and wrath per god), kept in
// a file beside the world, the pledges and offerings players send, the rite of severance, refunds and the
// state sent back to a player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Gods
{
    public class PlayerRecord
    {
        public long PlayerId;
        public string Name = "";
        public int Patron = -1;
        public float[] Favor = new float[GodsClient.Gods];
        public bool[] Wrath = new bool[GodsClient.Gods];
    }

    public static class GodsServer
    {
        internal const string PledgeRpc = "Gods_Pledge";

        public static Dictionary<long, PlayerRecord> Players = new Dictionary<long, PlayerRecord>();
        private static string s_loadedFrom;

        private static string FilePath { get { return ZNet.World != null ? ZNet.World.GetDBPath() + ".gods" : null; } }

        /// <summary>Reads the world's records once per world (none when it has no file yet).</summary>
        public static void EnsureLoaded()
        {
            string path = FilePath;
            if (path == null || path == s_loadedFrom) return;
            s_loadedFrom = path;
            Players.Clear();
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('\t');
                if (f.Length != 3 + 2 * GodsClient.Gods) continue;
                var r = new PlayerRecord { PlayerId = long.Parse(f[0], CultureInfo.InvariantCulture), Name = f[1], Patron = int.Parse(f[2], CultureInfo.InvariantCulture) };
                for (int g = 0; g < GodsClient.Gods; g++)
                {
                    r.Favor[g] = float.Parse(f[3 + g], CultureInfo.InvariantCulture);
                    r.Wrath[g] = f[3 + GodsClient.Gods + g] == "1";
                }
                Players[r.PlayerId] = r;
            }
        }

        public static void Save()
        {
            string path = FilePath;
            if (path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, Players.Values.Select(r => string.Join("\t", new[] { r.PlayerId.ToString(CultureInfo.InvariantCulture), r.Name, r.Patron.ToString(CultureInfo.InvariantCulture) }
                .Concat(r.Favor.Select(v => v.ToString(CultureInfo.InvariantCulture))).Concat(r.Wrath.Select(w => w ? "1" : "0")))));
        }

        /// <summary>A pledge or an offering: god, coins offered, player id, name, and whether it is a pledge.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPC_Pledge(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            int god = pkg.ReadInt();
            int offered = pkg.ReadInt();
            long playerId = pkg.ReadLong();
            string name = pkg.ReadString();
            bool pledge = pkg.ReadBool();
            if (god < 0 || god >= GodsClient.Gods) return;
            EnsureLoaded();
            if (!Players.TryGetValue(playerId, out PlayerRecord record))
                Players[playerId] = record = new PlayerRecord { PlayerId = playerId, Name = name };
            if (record.Patron >= 0 && record.Patron != god || !pledge && record.Patron < 0)
            {
                // A pledge to a second god, or an offering without a patron, is refused and the coins go back.
                RefundCoins(sender, offered);
                SendState(sender, record);
                return;
            }
            record.Patron = god;
            record.Favor[god] += offered * GodsPlugin.FavorPerCoin.Value;
            Save();
            SendState(sender, record);
            GodsPlugin.Log.LogInfo(name + (pledge ? " pledged to " : " made an offering to ") + GodsClient.Names[god] + " (favor " + record.Favor[god] + ").");
        }

        /// <summary>The rite of severance: the patron's favor is spent and the player turns to the next god (-1: none).</summary>
        public static bool Sever(long peer, PlayerRecord record, string playerName, int cost, int nextPatron)
        {
            if (record == null || record.Patron < 0 || nextPatron == record.Patron) return false;
            int old = record.Patron;
            record.Favor[old] = 0f;
            record.Patron = nextPatron;
            GodsPlugin.Log.LogInfo(playerName + " is severed from " + GodsClient.Names[old] + " (rite cost " + cost + ").");
            return true;
        }

        /// <summary>Sends the coins back to the player's client.</summary>
        public static void RefundCoins(long sender, int offered)
        {
            if (offered > 0) ZRoutedRpc.instance?.InvokeRoutedRPC(sender, GodsClient.RefundRpc, offered);
        }

        /// <summary>Sends the player's record to that peer: patron, then favor and wrath per god.</summary>
        public static void SendState(long peer, PlayerRecord record)
        {
            var pkg = new ZPackage();
            pkg.Write(record.Patron);
            foreach (float f in record.Favor) pkg.Write(f);
            foreach (bool w in record.Wrath) pkg.Write(w);
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, GodsClient.StateRpc, pkg);
        }
    }
}
