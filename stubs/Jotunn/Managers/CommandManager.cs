// Stand-in for Jotunn's command manager: registers each console command added with the game's
// console (Terminal's command table), so that a typed line starting with its name runs it with the
// words after the name.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance { get { return _instance ?? (_instance = new CommandManager()); } }

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (_commands.Any(x => x.Name == cmd.Name))
            {
                Main.Log.LogWarning("Console command " + cmd.Name + " already added");
                return;
            }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, optionsFetcher: cmd.CommandOptionList);
        }
    }
}
