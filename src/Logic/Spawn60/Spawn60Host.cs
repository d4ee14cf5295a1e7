using System.Collections.Generic;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>A key of the spawn-choice window.</summary>
    public enum ChoiceKey60
    {
        None,
        Prev,
        Next,
        Pick1,
        Pick2,
        Pick3,
        Pick4,
        Confirm,
    }

    /// <summary>Where a home town puts a newcomer.</summary>
    public interface IHomeTownIndex60
    {
        /// <summary>The spawn point of a town; false while the town is not placed.</summary>
        bool TryGetSpawn(string town, out float x, out float y, out float z);
    }

    /// <summary>The home town index the game has set up; null until then.</summary>
    public static class HomeTownIndex60
    {
        public static IHomeTownIndex60 Current;
    }

    /// <summary>The server as the spawn choice sees it: the register, the online, the towns and the sends.</summary>
    public interface ISpawn60Host
    {
        bool Enabled { get; }
        GenerationRegister Register { get; }
        IList<string> AllowedRaces { get; }
        IHomeTownIndex60 Towns { get; }
        long NowUtc { get; }
        IList<Spawn60Online> Online();
        /// <summary>The start temple's position, as the server knows it.</summary>
        bool TryTemple(out float x, out float z);
        void Send(long uid, string rpc, string text);
        void BroadcastHeld(string text);
        void SetRace(long uid, string race);
        void RequestReconcile();
        void Teleport(long uid, float x, float y, float z);
        void Message(long uid, string packed);
        void SaveRegister();
        void SaveStore(string text);
        void Log(string line);
    }
}
