// Stand-in for Jotunn's console command: a named command with help text that the CommandManager
// hands to the game console; a typed line starting with its name reaches Run with the words after it.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat { get { return false; } }
        public virtual bool IsNetwork { get { return false; } }
        public virtual bool OnlyServer { get { return false; } }

        public abstract void Run(string[] args);

        /// <summary>Completion options for the console (none by default).</summary>
        public virtual List<string> CommandOptionList() { return new List<string>(); }
    }
}
