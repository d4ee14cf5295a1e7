// Stand-in for ClanWars' rules on the game: who may hurt whom (clan mates, allies and the spawn sanctuary are
// protected), what may be done to structures on clan ground, and the refusal of a piece's removal.
using System.Runtime.CompilerServices;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Server;

namespace ClanWars.Patches
{
    public static class CombatRules
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsProtected(Character victim, Character attacker)
        {
            Player v = victim as Player, a = attacker as Player;
            if (v == null || a == null || v == a) return false;
            if (Sanctuary.Blocks(victim, attacker)) return true;
            Relation r = Relation.Neutral;
            ClanServer server = ClanServer.Instance;
            if (server != null)
            {
                Clan cv = server.Db.ByPlayer(v.GetPlayerID()), ca = server.Db.ByPlayer(a.GetPlayerID());
                if (cv != null && cv == ca) r = Relation.SameClan;
                else if (cv != null && ca != null && cv.allies.Contains(ca.id)) r = Relation.Ally;
            }
            else if (ClanClient.Instance != null) r = ClanClient.Instance.RelationBetween(v.GetPlayerID(), a.GetPlayerID());
            return r == Relation.SameClan || r == Relation.Ally;
        }
    }

    public static class StructureRules
    {
        public enum Verdict
        {
            // Not ClanWars' ground to rule: the game decides.
            Decide,
            Allow,
            Refuse,
        }

        // A hit on a structure on clan ground lands only from the holding clan or during a battle over it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Verdict Evaluate(WearNTear wear, HitData hit)
        {
            if (wear == null || hit == null) return Verdict.Decide;
            string holder = ClanServer.Instance != null ? ClanServer.Instance.HolderOfGround(wear.transform.position)
                : ClanClient.Instance?.ClanHolding(wear.transform.position);
            if (holder == null || !(hit.GetAttacker() is Player attacker)) return Verdict.Decide;
            long id = attacker.GetPlayerID();
            if (ClanServer.Instance != null)
            {
                Clan clan = ClanServer.Instance.Db.ById(holder);
                if (clan.Find(id) != null || ClanServer.Instance.RaidLocking(clan) != null) return Verdict.Allow;
                return Verdict.Refuse;
            }
            SyncClan held = ClanClient.Instance.FindClan(holder);
            return held.members.Exists(m => m.playerId == id) || held.raided ? Verdict.Allow : Verdict.Refuse;
        }
    }

    public static class PieceRemoval
    {
        // True while ClanWars checks whether a piece may be removed.
        public static bool Removing { get; internal set; }

        internal static string LastRefusal;

        // Refuses the removal being checked, telling the player why.
        public static void Refuse(string message)
        {
            LastRefusal = message;
            Player p = Player.m_localPlayer;
            if (p != null && !string.IsNullOrEmpty(message)) p.Message(MessageHud.MessageType.Center, message);
        }
    }
}
