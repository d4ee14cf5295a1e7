using System.Collections.Generic;

namespace ZaltaVel.Logic.Seasons67
{
    /// <summary>
    ///     What the season server needs from the game: its settings, the players' records, the seat holders on,
    ///     messages, the store's save and the log.
    /// </summary>
    public interface ISeasonHost67
    {
        SeasonSettings67 Settings { get; }
        PlayerRecord Record(long playerId);
        IList<long> OnlineSeatHolders();
        void MessageAll(string packed);
        void Message(long playerId, string packed);
        void SaveStore(string json);
        void Log(string line);
    }
}
