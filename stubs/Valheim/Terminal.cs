// Stand-in for the game's console: Terminal (runs ConsoleCommands from a typed line, prints its output) and the Console window.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>A typed line split into words; Args[0] is the command name.</summary>
    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>A console command; making one registers it under its name.</summary>
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// This stub keeps only the name, description, action and the cheat and secret flags; the
        /// game's command stores the other arguments, which are ignored here.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool onlyAdmin = false, bool isDebug = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context) => !IsCheat || m_cheat;

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>On after "devcommands": cheat commands may run.</summary>
    public static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                args.Context?.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>Prints a line of console output.</summary>
    public void AddString(string text)
    {
        // This stub writes each line to the process's standard output, while the game's Terminal
        // adds it to the console's on-screen output.
        foreach (string line in (text ?? "").Split('\n')) System.Console.Out.WriteLine(line);
    }

    /// <summary>Runs the command named by the line's first word with the line's words.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!skipAllowedCheck && !command.IsValid(this))
        {
            if (!silentFail) AddString("'" + command.Command + "' needs devcommands");
            return;
        }
        command.RunAction(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    private static bool s_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => s_visible;

    /// <summary>F5 opens and closes the console window.</summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) s_visible = !s_visible;
    }
}
