// Stand-in for the game: Terminal (the console and chat's common part: a table of commands run
// from a typed line), Console and Chat. Printed lines are kept for the host to show.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A command: made once, it is kept in the command table under its name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;

        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>
        /// Only the cheat flag is checked here, so IsNetwork and OnlyServer change nothing. In the
        /// game, server-only commands are also refused when the local peer is not the server.
        /// </summary>
        public bool IsValid(Terminal context)
        {
            return !IsCheat || m_cheat;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
        }
    }

    /// <summary>Every console command by its name.</summary>
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Set once the game's own commands are in the table (the first terminal's Awake).</summary>
    private static bool m_terminalInitialized;

    /// <summary>Cheats (devcommands) are on.</summary>
    public static bool m_cheat;

    /// <summary>Every line this terminal showed, in order; the host prints and empties it.</summary>
    public readonly List<string> m_lines = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values) args.Context?.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Turns cheats on and off", args =>
        {
            if (ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost()) return;
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("event", "[name] - start event", args =>
        {
            if (args.Length < 2 || RandEventSystem.instance == null) return;
            if (!RandEventSystem.instance.HaveEvent(args[1]))
            {
                args.Context?.AddString("Random event not found: " + args[1]);
                return;
            }
            RandEventSystem.instance.SetRandomEventByName(args[1], Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }, isCheat: true);
        new ConsoleCommand("randomevent", "start a random event", args =>
        {
            if (RandEventSystem.instance != null) RandEventSystem.instance.StartRandomEvent();
        }, isCheat: true);
        new ConsoleCommand("spawn", "[name] [amount] [level] - spawn something in front of you", args =>
        {
            Player player = Player.m_localPlayer;
            if (args.Length < 2 || player == null || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null)
            {
                args.Context?.AddString("Missing object " + args[1]);
                return;
            }
            int amount = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 1;
            int level = args.Length > 3 && int.TryParse(args[3], out int l) ? l : 1;
            for (int i = 0; i < amount; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * 2f, Quaternion.identity);
                Character character = go.GetComponent<Character>();
                if (character != null && level > 1) character.SetLevel(level);
            }
            args.Context?.AddString("Spawning object " + args[1]);
        }, isCheat: true);
        new ConsoleCommand("tame", "tame all nearby creatures", args =>
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            foreach (Character c in Character.GetAllCharacters())
                if (Vector3.Distance(c.transform.position, player.transform.position) <= 20f) c.GetComponent<Tameable>()?.Tame();
        }, isCheat: true);
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
    }

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLower(), out ConsoleCommand command))
        {
            if (!skipAllowedCheck && !command.IsValid(this))
            {
                if (!silentFail) AddString("'" + words[0] + "' is a cheat; enable devcommands first");
                return;
            }
            command.RunAction(new ConsoleEventArgs(text, this));
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + words[0]);
        }
    }

    /// <summary>A chat line from someone.</summary>
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        // The type and timestamp are ignored here, so every chat line is a plain "user: text". The
        // game formats a chat line by its talker type.
        AddString(user + ": " + text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    private bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// m_visible is never set in this stub, so this always returns false. The game's console
    /// reports whether its window is shown.
    /// </summary>
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Print(string text)
    {
        AddString(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance;

    /// <summary>Text that characters say over their heads, as (name, text) lines.</summary>
    public readonly List<string> m_npcTexts = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// This always returns false here. The game's chat reports whether its input field has focus.
    /// </summary>
    public bool HasFocus() { return false; }


    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.Add((talker != null ? talker.name : "") + ": " + text);
    }
}
