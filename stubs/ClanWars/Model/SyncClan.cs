// Stand-in for ClanWars' clan as clients see it: what the server sends of each clan, written to and read from a
// ZPackage.
using System.Collections.Generic;

namespace ClanWars.Model
{
    public class SyncMember
    {
        public long playerId;
        public string name = "";
        public int rank;
    }

    public class SyncClan
    {
        public string id = "";
        public string tag = "";
        public string name = "";
        public bool warbound;
        public bool raided;
        public int memberLimit;
        public List<SyncMember> members = new List<SyncMember>();
        public List<string> allies = new List<string>();
        public List<TradePost> posts = new List<TradePost>();

        internal void Write(ZPackage pkg)
        {
            pkg.Write(id);
            pkg.Write(tag);
            pkg.Write(name);
            pkg.Write(warbound);
            pkg.Write(raided);
            pkg.Write(memberLimit);
            pkg.Write(members.Count);
            foreach (SyncMember m in members) { pkg.Write(m.playerId); pkg.Write(m.name); pkg.Write(m.rank); }
            pkg.Write(allies.Count);
            foreach (string a in allies) pkg.Write(a);
            pkg.Write(posts.Count);
            foreach (TradePost p in posts) { pkg.Write(p.userId); pkg.Write((int)p.id); }
        }

        internal static SyncClan Read(ZPackage pkg)
        {
            var c = new SyncClan
            {
                id = pkg.ReadString(),
                tag = pkg.ReadString(),
                name = pkg.ReadString(),
                warbound = pkg.ReadBool(),
                raided = pkg.ReadBool(),
                memberLimit = pkg.ReadInt(),
            };
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) c.members.Add(new SyncMember { playerId = pkg.ReadLong(), name = pkg.ReadString(), rank = pkg.ReadInt() });
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) c.allies.Add(pkg.ReadString());
            n = pkg.ReadInt();
            for (int i = 0; i < n; i++) c.posts.Add(new TradePost { userId = pkg.ReadLong(), id = (uint)pkg.ReadInt() });
            return c;
        }
    }
}
