using System.Collections.Generic;
using ZaltaVel.Logic.Feats67;

namespace ZaltaVel.Logic.Codex67
{
    // What the codex server needs from the game: its settings, the connected players, sends and saves.
    public interface ICodex67Host
    {
        bool Enabled { get; }
        bool GiveBooks { get; }
        float ReadRange { get; }
        bool BloodMoon { get; }
        IList<Codex67Online> Online();
        // Asked only for a player who is not online.
        bool IsVampire(long playerId);
        void Send(long uid, string rpc, string text);
        void GiveBook(long uid);
        void Message(long uid, string packed);
        void Raise(Feat67 feat);
        void SaveStore(string text);
        void Log(string line);
    }
}
