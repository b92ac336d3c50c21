// Stand-in for Valheim's UI, tutorial, text and console classes (not the game's code); every printout goes to System.Console.Out.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    [System.Serializable]
    public class TutorialText
    {
        public string m_name = "", m_label = "", m_topic = "", m_text = "";
        public bool m_isMunin;
    }

    public static Tutorial instance;
    public List<TutorialText> m_texts = new List<TutorialText>();

    private void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud s_instance;
    // Made on first use when the world has not made one.
    public static MessageHud instance => s_instance ? s_instance : s_instance = new GameObject("_MessageHud").AddComponent<MessageHud>();

    private void Awake() { s_instance = this; }

    /// <summary>
    /// The game draws this on the HUD; here the localized text only goes to the console, with the
    /// message type in brackets in front.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        System.Console.WriteLine($"[{type}] {Localization.instance.Localize(text)}");
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private static readonly Regex s_token = new Regex(@"\$(\w+)");
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["ui_hold"] = "Hold", ["KEY_AltPlace"] = "Shift", ["KEY_Block"] = "Mouse1",
        ["KEY_Attack"] = "Mouse0", ["piece_toolbar_misc"] = "Misc",
    };

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat;
        // Called with the words after the command's own name, and the terminal that ran it.
        public System.Action<string[], Terminal> Action;

        public ConsoleCommand(string command, string description, System.Action<string[], Terminal> action, bool isCheat = false)
        {
            Command = command; Description = description; Action = action; IsCheat = isCheat;
            commands[command] = this;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(System.StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;

    public void AddString(string text) { System.Console.WriteLine(text); }

    // Glue: runs one console line in the console; false when its first word is no known command.
    public static bool TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out ConsoleCommand cmd)) return false;
        if (cmd.IsCheat && !m_cheat)
        {
            Console.instance.AddString("Cheats are not enabled: use devcommands");
            return true;
        }
        var args = new string[words.Length - 1];
        System.Array.Copy(words, 1, args, 0, args.Length);
        cmd.Action?.Invoke(args, Console.instance);
        return true;
    }
}

public class Console : Terminal
{
    private static Console s_instance;
    // Made on first use when the world has not made one.
    public static Console instance => s_instance ? s_instance : s_instance = new GameObject("_Console").AddComponent<Console>();

    private void Awake() { s_instance = this; }
    public static bool IsVisible() => false;
}

public class Chat : Terminal
{
    public static Chat instance;

    private void Awake() { instance = this; }
    public bool HasFocus() => false;
}

public class InventoryGui { public static bool IsVisible() => false; }
public class Menu { public static bool IsVisible() => false; }
public class Minimap { public static bool IsOpen() => false; }
public class TextInput { public static bool IsVisible() => false; }
public class StoreGui { public static bool IsVisible() => false; }

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() { instance = this; }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
