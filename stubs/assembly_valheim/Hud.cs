// Stands in for the game's player-facing parts: Localization, MessageHud, Minimap, the console (Terminal, Console),
// InventoryGui with its PvP toggle, and GameCamera. What a player would see is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Localization
{
    public static Localization instance;
    private readonly string m_language;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Only these tokens and three languages exist here; the game loads full translation tables for
    /// many languages.
    /// </summary>
    private static readonly string[][] s_words =
    {
        // token, English, Spanish, Portuguese_Brazilian
        new[] { "item_coins", "Coins", "Monedas", "Moedas" },
        new[] { "item_wood", "Wood", "Madera", "Madeira" },
        new[] { "item_finewood", "Fine wood", "Madera fina", "Madeira nobre" },
        new[] { "item_bronze", "Bronze", "Bronce", "Bronze" },
        new[] { "item_hammer", "Hammer", "Martillo", "Martelo" },
        new[] { "item_sword_bronze", "Bronze sword", "Espada de bronce", "Espada de bronze" },
        new[] { "item_dragonegg", "Dragon egg", "Huevo de dragón", "Ovo de dragão" },
        new[] { "piece_workbench", "Workbench", "Banco de trabajo", "Bancada" },
        new[] { "KEY_Use", "E", "E", "E" }
    };

    public Localization(string language)
    {
        instance = this;
        m_language = language;
        int column = language == "Spanish" ? 2 : language == "Portuguese_Brazilian" ? 3 : 1;
        foreach (string[] word in s_words)
        {
            m_translations[word[0]] = word[column];
        }
    }

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token that has a translation; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        text == null ? string.Empty : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() => instance = this;

    /// <summary>
    /// The icon is ignored and the text is printed; the game draws both on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine("[Message " + type + "] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
    }
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Player = 12
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public partial class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;

        /// <summary>
        /// isCheat is ignored here, so every command runs; in the game, cheat commands run only
        /// with cheats enabled.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            commands[Command] = this;
        }
    }

    protected virtual void Awake() => InitTerminal();

    /// <summary>Registers the built-in commands once, when the first console starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context.Print(command.Command + " - " + command.Description);
        });
    }

    public void TryRunCommand(string text)
    {
        Print("> " + text);
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!commands.TryGetValue(parts[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            Print("Unknown command " + parts[0]);
            return;
        }
        command.Action(new ConsoleEventArgs { Args = parts, FullLine = text, Context = this });
    }

    public virtual void Print(string text) => System.Console.WriteLine("[Console] " + text);
}

public partial class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }
}

/// <summary>Stands in for the UI toggle the inventory screen shows for PvP.</summary>
public partial class Toggle
{
    public bool isOn;
    public bool interactable = true;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Toggle m_pvp = new Toggle();
    private bool m_visible;

    private void Awake() => instance = this;

    public void Show()
    {
        m_visible = true;
        UpdateCharacterStats(Player.m_localPlayer);
    }

    public void Hide() => m_visible = false;

    private void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
            return;
        }
        UpdateCharacterStats(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCharacterStats(Player player)
    {
        if (player == null) return;
        m_pvp.isOn = player.IsPVPEnabled();
        m_pvp.interactable = true;
    }

    /// <summary>The player clicks the PvP toggle; a locked toggle does not move.</summary>
    public bool ClickPvp(bool enabled)
    {
        if (!m_pvp.interactable) return false;
        m_pvp.isOn = enabled;
        Player.m_localPlayer?.SetPVP(enabled);
        return true;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_mouseCapture = true;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    /// <summary>The camera follows the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        // A fixed offset here; the game's camera turns and zooms around the player under mouse
        // control.
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
    }
}
