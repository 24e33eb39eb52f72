// The game's plain stand-in: Terminal, the text console base (Console and Chat) with its table of console commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Splatform;
using TMPro;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int index] => Args[index];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public bool RemoteCommand;
        public bool OnlyInWorld;
        public bool m_alwaysRefreshTabOptions;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public List<string> m_tabOptions;
        public ConsoleEvent action;
        public ConsoleEventFailable actionFailable;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInWorld = false)
        {
            this.action = action;
            Set(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, onlyAdmin, optionsFetcher,
                alwaysRefreshTabOptions, remoteCommand, onlyInWorld);
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInWorld = false)
        {
            actionFailable = action;
            Set(command, description, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, onlyAdmin, optionsFetcher,
                alwaysRefreshTabOptions, remoteCommand, onlyInWorld);
        }

        private void Set(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret,
            bool allowInDevBuild, bool onlyAdmin, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions,
            bool remoteCommand, bool onlyInWorld)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            m_alwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyInWorld = onlyInWorld;
            commands[Command] = this;
        }

        public List<string> GetTabOptions()
        {
            if (m_tabOptionsFetcher == null)
            {
                return null;
            }
            if (m_tabOptions == null || m_alwaysRefreshTabOptions)
            {
                m_tabOptions = m_tabOptionsFetcher();
            }
            return m_tabOptions;
        }

        public bool ShowCommand(Terminal context)
        {
            return !IsSecret && IsValid(context);
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck)
            {
                return true;
            }
            // Only the cheat flag is weighed in this stub; the game's check also refuses commands
            // marked server-only or admin-only when those conditions are not met.
            if (IsCheat && (context == null ? !m_cheat : !context.IsCheatsEnabled()))
            {
                return false;
            }
            return true;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            if (actionFailable != null)
            {
                return actionFailable(args);
            }
            action?.Invoke(args);
            return true;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public static bool m_terminalInitialized;

    public TMP_InputField m_input;
    public TMP_Text m_output;
    public bool m_focused;
    public int m_maxVisibleBufferLength = 30;
    public int m_maxBufferLength = 300;
    public List<string> m_chatBuffer = new List<string>();
    public List<string> m_history = new List<string>();
    public List<string> m_commandList = new List<string>();
    public string m_lastInput = "";

    public virtual void Awake()
    {
        InitTerminal();
    }

    // Typing: while focused, the engine's Input.inputString is added to the line; Return runs it, Escape leaves.
    public virtual void Update()
    {
        if (!m_focused)
        {
            return;
        }
        foreach (char character in Input.inputString)
        {
            if (character == '\b')
            {
                if (m_lastInput.Length > 0)
                {
                    m_lastInput = m_lastInput.Substring(0, m_lastInput.Length - 1);
                }
            }
            else if (character != '\n' && character != '\r')
            {
                m_lastInput += character;
            }
        }
        if (m_input != null)
        {
            m_input.text = m_lastInput;
        }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            InputText();
            if (m_input != null)
            {
                m_input.text = "";
            }
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            m_focused = false;
        }
    }

    public static void InitTerminal()
    {
        if (m_terminalInitialized)
        {
            return;
        }
        m_terminalInitialized = true;
        // Registers just three commands in this stub, whereas the game's InitTerminal fills the
        // table with its full set of console commands.
        new ConsoleCommand("help", "Shows the available commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand command = commands[name];
                if (command.ShowCommand(args.Context))
                {
                    args.Context?.AddString(name + " - " + command.Description);
                }
            }
        });
        new ConsoleCommand("devcommands", "Toggles the cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("clear", "Clears the console window", args =>
        {
            args.Context?.m_chatBuffer.Clear();
            args.Context?.UpdateChat();
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsCheatsEnabled()
    {
        return m_cheat;
    }

    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + args[0]);
            }
            return false;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
            {
                AddString("'" + command.Command + "' is a cheat command; enable devcommands first");
            }
            return false;
        }
        object result = command.RunAction(args);
        if (result is string failure)
        {
            AddString(failure);
        }
        else if (result is bool succeeded && !succeeded)
        {
            AddString("Error running " + command.Command);
        }
        return true;
    }

    public virtual void InputText()
    {
        string text = m_input != null && !string.IsNullOrEmpty(m_input.text) ? m_input.text : m_lastInput;
        m_lastInput = "";
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        m_history.Add(text);
        AddString(text);
        TryRunCommand(text);
    }

    public void AddString(string text)
    {
        foreach (string line in (text ?? "").Split('\n'))
        {
            m_chatBuffer.Add(line);
            while (m_chatBuffer.Count > m_maxBufferLength)
            {
                m_chatBuffer.RemoveAt(0);
            }
            GameStandIn.Print((this is Chat ? "[chat] " : "[console] ") + line);
        }
        UpdateChat();
    }

    /// <summary>
    /// The timestamp argument is ignored in this stub, while the game puts the time in front of the
    /// line when it is set.
    /// </summary>
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        LocalUser localUser = PlatformManager.DistributionPlatform.LocalUser;
        string name = user == localUser.PlatformUserID ? localUser.DisplayName : user.IsValid ? user.ToString() : "";
        if (type == Talker.Type.Shout)
        {
            AddString(name + ": " + text.ToUpperInvariant());
        }
        else
        {
            AddString(name + ": " + text);
        }
    }

    public void UpdateChat()
    {
        if (m_output != null)
        {
            int first = Math.Max(0, m_chatBuffer.Count - m_maxVisibleBufferLength);
            m_output.text = string.Join("\n", m_chatBuffer.GetRange(first, m_chatBuffer.Count - first));
        }
    }

    public void updateCommandList()
    {
        m_commandList.Clear();
        foreach (KeyValuePair<string, ConsoleCommand> entry in commands)
        {
            if (entry.Value.ShowCommand(this))
            {
                m_commandList.Add(entry.Key);
            }
        }
        m_commandList.Sort(StringComparer.Ordinal);
    }
}
