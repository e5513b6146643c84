// Stand-in for the game's console, chat, HUD, menus and localization: only what the plugin and the Jotunn stand-in
// call, written from their use. Nothing is drawn; what the console prints is kept and written to standard output.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ');
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, RemoteCommand, OnlyAdmin;
        private readonly ConsoleEventFailable m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;
        private readonly bool m_alwaysRefreshTabOptions;

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            m_alwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args) => m_action(args);
    }

    // Every registered command is allowed here, cheats included.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (!commands.TryGetValue(args.Args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail) Print("Unknown command: " + args.Args[0]);
            return;
        }
        if (command.RunAction(args) is string error) Print("Error executing command: " + error);
    }

    public void Print(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    // Stand-in: whether the console window is open.
    public bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    // Stand-in: whether the chat input has the keyboard.
    public bool m_hasFocus;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_hasFocus;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[" + type + "] " + text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The body is empty in this stub. The game flashes the stamina bar.
    /// </summary>
    public void StaminaBarEmptyFlash() { }
    public static bool InRadial() => false;
    public static bool IsPieceSelectionVisible() => false;
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>
    /// This is fixed at false in this stub, as are the StoreGui, TextInput, Menu and Minimap
    /// checks. In the game, each reports whether that window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The body is empty in this stub, so nothing shakes. The game shakes the camera near the given
    /// point.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
}

public class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_words = new Regex(@"\$([\w.]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public void SetLanguage(string language) => SetupLanguage(language);

    // The game loads the language's table here; the stand-in starts it empty for others to fill.
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text) =>
        s_words.Replace(text, match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}
