// Stand-in for ClanWars' clan records: a clan with its members, invites, alliances, trade posts and inactivity
// marks; the ranks; what the server keeps (the store), clan battles and relics; a command from a client.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ClanWars.Model
{
    public enum ClanRank
    {
        Member = 0,
        Officer = 1,
        Leader = 2,
    }

    public class ClanMember
    {
        public long playerId;
        public string name = "";
        public int rank;
        public bool combatant;
        public long joinedAt;
        public long lastActiveAt;

        [JsonIgnore]
        public ClanRank Rank
        {
            get { return (ClanRank)rank; }
            set { rank = (int)value; }
        }
    }

    public class TradePost
    {
        public long userId;
        public uint id;
    }

    public class Clan
    {
        public string id = "";
        public string tag = "";
        public string name = "";
        public int colour;
        public int emblem;
        public bool warbound;
        public long leaderSince;
        public long lastMemberActiveAt;
        public long inactivityCleanupStartedAt;
        public List<ClanMember> members = new List<ClanMember>();
        public List<long> invites = new List<long>();
        public List<string> allies = new List<string>();
        // Clans that proposed an alliance to this one.
        public List<string> allyProposals = new List<string>();
        public List<long> cleanupMemberIds = new List<long>();
        public List<TradePost> posts = new List<TradePost>();

        public ClanMember Find(long playerId)
        {
            return members.Find(m => m != null && m.playerId == playerId);
        }

        public TradePost FindPost(long userId, uint postId)
        {
            return posts.Find(p => p != null && p.userId == userId && p.id == postId);
        }

        internal ClanMember Leader => members.Find(m => m != null && m.Rank == ClanRank.Leader);
    }

    public enum RelicPlace
    {
        Ground = 0,
        Carried = 7,
        Equipped = 8,
    }

    public class RelicRecord
    {
        public string id = "";
        public long holderId;
        public RelicPlace Place { get; set; }
    }

    public enum ClanBattleState
    {
        Pending,
        Active,
        Over,
    }

    public class BattleFighter
    {
        public long playerId;
        public string clanId = "";
    }

    public class ClanBattle
    {
        public string attackerId = "";
        public string defenderId = "";
        public ClanBattleState State { get; set; }
        public List<BattleFighter> fighters = new List<BattleFighter>();

        [JsonIgnore]
        public bool Live => State == ClanBattleState.Active;

        public bool Involves(string clanId) => clanId != null && (attackerId == clanId || defenderId == clanId);

        public BattleFighter FighterOf(long playerId) => fighters.Find(f => f != null && f.playerId == playerId);
    }

    public class ClanStore
    {
        public List<Clan> clans = new List<Clan>();
        public List<long> combatants = new List<long>();
        public List<RelicRecord> relics = new List<RelicRecord>();
        public List<ClanBattle> clanBattles = new List<ClanBattle>();
    }

    // A clan command as a client sends it: the verb, its words, and who asks.
    public class CommandRequest
    {
        public string verb = "";
        public List<string> args = new List<string>();
        public long playerId;
    }

    // How two players stand to each other.
    public enum Relation
    {
        Neutral,
        Self,
        SameClan,
        Ally,
        Rival,
    }
}
