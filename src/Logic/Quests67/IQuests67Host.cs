using System.Collections.Generic;

namespace ZaltaVel.Logic.Quests67
{
    /// <summary>What the starter quest needs from the game: its settings, the clock, the players on,
    /// the towns' points, standing, sends, saves and the log.</summary>
    public interface IQuests67Host
    {
        Quest67Settings Settings { get; }
        long NowUtc { get; }
        IList<Quest67Online> Online();
        /// <summary>The home point of a home town.</summary>
        bool TryHome(string town, out float x, out float z);
        /// <summary>The settlement nearest to a home town.</summary>
        bool TryNearest(string town, out float x, out float z);
        /// <summary>The home town the player picked; null when none is known.</summary>
        string HomeTownOf(long playerId);
        void Send(long uid, string rpc, string text);
        void Message(long uid, string packed);
        /// <summary>Adds standing at the town's settlement; returns the amount actually applied.</summary>
        int AddStanding(string town, int delta, long playerId);
        void SaveStore(string text);
        void Log(string line);
    }
}
