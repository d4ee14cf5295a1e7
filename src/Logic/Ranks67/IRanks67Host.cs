using System.Collections.Generic;

namespace ZaltaVel.Logic.Ranks67
{
    /// <summary>What <see cref="Ranks67Server"/> needs from the game: the rules, the Nightwarden
    /// store in the register, the players' records, messages, saving and the log.</summary>
    public interface IRanks67Host
    {
        /// <summary>The [Nightwarden] rules as read; null while unread.</summary>
        RankRules67 Rules { get; }
        /// <summary>The register's Nightwarden records by player id; null while the register is unread.</summary>
        Dictionary<long, NightwardenRecord67> Store { get; }
        PlayerRecord Player(long playerId);
        /// <summary>The peer a player is connected on; 0 when not online.</summary>
        long PeerOf(long playerId);
        void Message(long peer, string packed);
        void SaveRegister();
        void Log(string line);
    }
}
