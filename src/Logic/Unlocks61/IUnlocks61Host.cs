using System.Collections.Generic;

namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>What <see cref="Unlocks61Server"/> needs from the game: the rules, the register, the connected players,
    /// messages, saving and the log.</summary>
    public interface IUnlocks61Host
    {
        /// <summary>The [RaceUnlocks] rules as read; null while unread.</summary>
        UnlockRules61 Rules { get; }
        /// <summary>The register's unlock progress by account key; null while the register is unread.</summary>
        Dictionary<string, UnlockProgress61> Store { get; }
        IList<Unlocks61Online> Online();
        /// <summary>The launcher platform a character's owner was last seen on.</summary>
        string PlatformOf(long playerId);
        void Message(long uid, string packed);
        void SaveRegister();
        void Log(string line);
        /// <summary>Told after a race was unlocked for the account <paramref name="key"/>.</summary>
        void Unlocked(string key, string race);
    }
}
