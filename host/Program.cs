// The host's part: loads the plug-in as the loader does, starts a dedicated server or a client, runs the frame loop
// in real time and turns typed commands (standard input, one a line) into what a player does, printing what they see.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// One frame lasts 1/30 s. After ticking and handling a command, the loop sleeps for whatever
    /// is left of the frame; a slow frame just skips the sleep and is never caught up.
    /// </summary>
    private const float FrameSeconds = 1f / 30f;
    /// <summary>
    /// The stdin thread fills this queue and the main loop empties it, at most one line per frame
    /// and only when no wait is pending. The concurrent queue lets both threads use it without a
    /// lock.
    /// </summary>
    private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
    /// <summary>
    /// Wraps the standard output taken before SetOut replaces it, so every printed line still
    /// reaches the real console and is also kept for waitfor.
    /// </summary>
    private static readonly RecordingWriter Output = new RecordingWriter(System.Console.Out);
    /// <summary>
    /// The pending wait's condition. While it is set, frames keep ticking but no further commands
    /// are read until it returns true.
    /// </summary>
    private static Func<bool> _waiting;
    /// <summary>
    /// Set by the quit command, by end of input (which queues "quit") or by a waitfor timeout. The
    /// loop checks it once per frame.
    /// </summary>
    private static bool _quit;
    // Where the last command finished: waitfor also sees what arrived between then and its own start.
    private static int _finished;

    /// <summary>
    /// Exits with 2 on bad usage. Otherwise returns Environment.ExitCode, which a timed-out waitfor
    /// sets to 1.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "server" && args[0] != "client"))
        {
            System.Console.Error.WriteLine("usage: host server --root DIR --port 2456 --world 4242");
            System.Console.Error.WriteLine("       host client --root DIR --port 2456 --name Alice --id 1001 [--platform-id 1001] [--language English]");
            return 2;
        }
        Dictionary<string, string> options = new Dictionary<string, string>();
        // Options are read in pairs after the mode word. A trailing key without a value is
        // dropped, a repeated key keeps its last value, and leading dashes are stripped, so
        // "--port" and "port" are the same key.
        for (int index = 1; index + 1 < args.Length; index += 2) options[args[index].TrimStart('-')] = args[index + 1];
        string Option(string key, string fallback) => options.TryGetValue(key, out string value) ? value : fallback;

        bool server = args[0] == "server";
        string root = Path.GetFullPath(Option("root", "."));
        Directory.CreateDirectory(root);
        // From here on everything printed, including what plug-in loading and world start print,
        // is recorded.
        System.Console.SetOut(Output);
        Application.persistentDataPath = root;
        Paths.SetRoot(root);
        ZNet.m_port = int.Parse(Option("port", "2456"), CultureInfo.InvariantCulture);
        ZNet.m_startWorldUID = long.Parse(Option("world", "4242"), CultureInfo.InvariantCulture);
        ZNet.m_localPlayerName = Option("name", "Player");
        ZNet.m_localPlayerID = long.Parse(Option("id", "1"), CultureInfo.InvariantCulture);
        // The platform ID defaults to the player ID as invariant text, so --id 1001 gives "1001".
        ZNet.m_localPlatformID = Option("platform-id", ZNet.m_localPlayerID.ToString(CultureInfo.InvariantCulture));

        // The plug-in DLL must sit next to the host executable. It is loaded after ZNet's static
        // settings are filled and before the world starts.
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BountyHuntercontract.dll")));
        Game.StartWorld(server, Option("language", "English"), ZNet.m_localPlayerName, ZNet.m_localPlayerID);

        // Reading stdin blocks, so it runs on its own background thread. End of input queues
        // "quit", so a script without quit still shuts down.
        new Thread(() =>
        {
            for (string line = System.Console.In.ReadLine(); line != null; line = System.Console.In.ReadLine()) Lines.Enqueue(line);
            Lines.Enqueue("quit");
        }) { IsBackground = true, Name = "stdin" }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        while (!_quit)
        {
            // The delta runs from the previous frame's start, so time spent in commands and in
            // sleep is counted.
            double now = clock.Elapsed.TotalSeconds;
            FrameLoop.Tick((float)(now - last));
            last = now;
            // A finished wait moves _finished to the current output end, so the next waitfor only
            // searches what is printed after it.
            if (_waiting == null || _waiting())
            {
                if (_waiting != null) _finished = Output.Length;
                _waiting = null;
                // Only one command runs per frame, and a command that sets _waiting holds back the
                // ones after it.
                if (Lines.TryDequeue(out string line))
                {
                    Run(line.Trim());
                    if (_waiting == null) _finished = Output.Length;
                }
            }
            // If the frame started at 1.000 s and its work ended at 1.010 s, the sleep is (1.000 +
            // 0.0333 - 1.010) * 1000, truncated to 23 ms.
            int sleep = (int)((last + FrameSeconds - clock.Elapsed.TotalSeconds) * 1000);
            if (sleep > 0) Thread.Sleep(sleep);
        }
        Object.DestroyImmediate(ZNet.instance.gameObject);
        System.Console.WriteLine("Bye");
        return Environment.ExitCode;
    }

    /// <summary>
    /// The first word is the command and the rest is its argument; words is the rest split on
    /// spaces with empty parts removed.
    /// </summary>
    private static void Run(string line)
    {
        // Blank lines and lines starting with # are comments in a script.
        if (line.Length == 0 || line.StartsWith("#")) return;
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Player player = Player.m_localPlayer;
        // Parse errors, missing words, unknown enum names and null lookups are caught below and
        // printed as "Cannot run", so one bad line does not end the session.
        try
        {
            switch (command)
            {
                case "wait":
                    // "wait 2.5" holds commands until unscaled time has moved 2.5 s on, while
                    // frames keep running.
                    double until = Time.unscaledTime + double.Parse(rest, CultureInfo.InvariantCulture);
                    _waiting = () => Time.unscaledTime >= until;
                    break;
                case "waitfor":
                    WaitFor(rest);
                    break;
                case "quit":
                    _quit = true;
                    break;
                case "screen":
                    foreach (GuiControl control in GuiRecorder.Controls) Print("  " + control);
                    break;
                case "click":
                    // A number clicks the control with that index. Otherwise the first button or
                    // toggle whose text contains the argument is clicked. FindControl gives 0 for
                    // no match, so 0 or less counts as not found.
                    int clicked = int.TryParse(rest, out int number) ? number : FindControl(c => (c.Kind == "button" || c.Kind == "toggle") && c.Text.Contains(rest));
                    if (clicked > 0) GuiRecorder.Press(clicked);
                    else Print("No button " + rest);
                    break;
                case "type":
                    Type(rest);
                    break;
                case "key":
                    // Key names are parsed as KeyCode ignoring case; an unknown name throws
                    // ArgumentException, which is caught below.
                    Input.SimulateKeyDown(Enum.Parse<KeyCode>(rest, true));
                    break;
                case "console":
                    Console.instance.TryRunCommand(rest);
                    break;
                case "give":
                    // give ITEM AMOUNT [QUALITY], with quality 1 by default. A missing amount
                    // throws IndexOutOfRangeException, which is caught.
                    Give(player, words[0], int.Parse(words[1], CultureInfo.InvariantCulture), words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1);
                    break;
                case "inv":
                    InventoryGui.instance.Show();
                    Print("Inventory of " + player.GetPlayerName() + ":");
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                        Print("  " + Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack + (item.m_quality > 1 ? " quality " + item.m_quality : "") + (item.m_equipped ? " (equipped)" : ""));
                    Print("  PvP " + (InventoryGui.instance.m_pvp.isOn ? "on" : "off") + (InventoryGui.instance.m_pvp.interactable ? "" : " (locked)"));
                    break;
                case "pvp":
                    // Any argument other than "on" asks for off.
                    if (!InventoryGui.instance.ClickPvp(rest == "on")) Print("The PvP toggle is locked");
                    break;
                case "build":
                    // The piece is looked up by prefab name in the Hammer's build table only, so a
                    // piece is found only if it was added there, as BuildPiece.Apply does for each
                    // of its tools. A disabled piece counts as missing.
                    PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
                    GameObject piece = table.m_pieces.FirstOrDefault(prefab => prefab != null && prefab.name == rest);
                    if (piece == null || !piece.GetComponent<Piece>().m_enabled) Print("The Hammer has no piece " + rest);
                    else if (!player.PlacePiece(piece.GetComponent<Piece>())) Print("Could not place " + rest);
                    break;
                case "look":
                    Look(player);
                    break;
                case "use":
                    // Nearest has no range limit, so this uses the closest networked Interactable
                    // however far away it is.
                    Interactable board = Nearest<Interactable>(player);
                    if (board == null) Print("Nothing to use nearby");
                    else board.Interact(player, false, false);
                    break;
                case "move":
                    // move X Z; the height is passed as 0.
                    player.MoveTo(new Vector3(float.Parse(words[0], CultureInfo.InvariantCulture), 0f, float.Parse(words[1], CultureInfo.InvariantCulture)));
                    break;
                case "hit":
                    // The target must match by exact name and must not be the local player. The
                    // second word is the damage amount.
                    Player victim = Player.GetAllPlayers().FirstOrDefault(other => other != player && other.GetPlayerName() == words[0]);
                    if (victim == null) Print("No player " + words[0] + " here");
                    else
                    {
                        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = float.Parse(words[1], CultureInfo.InvariantCulture) } };
                        hit.SetAttacker(player);
                        player.QueueAttack(victim, hit);
                    }
                    break;
                case "respawn":
                    if (player.IsDead()) player.Respawn();
                    else Print(player.GetPlayerName() + " is alive");
                    break;
                case "map":
                    Print("Map pins: " + Minimap.instance.m_pins.Count);
                    foreach (Minimap.PinData pin in Minimap.instance.m_pins) Print("  " + pin.m_name + " at (" + pin.m_pos.x + ", " + pin.m_pos.z + ")");
                    break;
                default:
                    Print("Unknown command: " + line);
                    break;
            }
        }
        catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException || exception is ArgumentException || exception is NullReferenceException)
        {
            Print("Cannot run '" + line + "': " + exception.Message);
        }
    }

    private static void Print(string text) => System.Console.WriteLine(text);

    private static void WaitFor(string rest)
    {
        // "waitfor Done 5" waits up to 5 s for "Done". "waitfor 5" has no space before the number,
        // so it waits the default 30 s for the text "5".
        int cut = rest.LastIndexOf(' ');
        double seconds = 30;
        string text = rest;
        if (cut > 0 && double.TryParse(rest.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double given))
        {
            seconds = given;
            text = rest.Substring(0, cut);
        }
        // The start is taken now, so output printed since the last command finished also counts.
        int start = _finished;
        double deadline = Time.unscaledTime + seconds;
        _waiting = () =>
        {
            // Text counts as found if it appears in output since the start or in any control now
            // on screen.
            if (Output.Since(start).Contains(text) || GuiRecorder.Controls.Any(control => control.Text != null && control.Text.Contains(text))) return true;
            if (Time.unscaledTime < deadline) return false;
            // On timeout the host prints a notice, sets exit code 1 and quits. Returning true
            // clears the wait.
            Print("waitfor timed out: " + text);
            Environment.ExitCode = 1;
            _quit = true;
            return true;
        };
    }

    /// <summary>
    /// Returns the index of the first matching control, or 0 when none matches.
    /// </summary>
    private static int FindControl(Func<GuiControl, bool> match) => GuiRecorder.Controls.FirstOrDefault(match)?.Index ?? 0;

    /// <summary>type N VALUE, or type "LABEL" VALUE: the first field drawn after a label holding LABEL.</summary>
    private static void Type(string rest)
    {
        // The label form finds the first control whose text holds the label, then the first text
        // field or area with a greater index; labelIndex > 0 makes a missing label give 0. Without
        // a closing quote, Substring throws ArgumentOutOfRangeException, which Run catches.
        int field = 0;
        string value;
        if (rest.StartsWith("\""))
        {
            int close = rest.IndexOf('"', 1);
            string label = rest.Substring(1, close - 1);
            value = rest.Substring(close + 1).Trim();
            int labelIndex = FindControl(control => control.Text != null && control.Text.Contains(label));
            field = FindControl(control => control.Index > labelIndex && labelIndex > 0 && (control.Kind == "textfield" || control.Kind == "textarea"));
        }
        else
        {
            int space = rest.IndexOf(' ');
            // In the number form, everything after the first space is the value.
            field = int.Parse(space < 0 ? rest : rest.Substring(0, space), CultureInfo.InvariantCulture);
            value = space < 0 ? string.Empty : rest.Substring(space + 1);
        }
        if (field > 0) GuiRecorder.Type(field, value);
        else Print("No field for " + rest);
    }

    private static void Give(Player player, string prefabName, int amount, int quality)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null)
        {
            Print("No item " + prefabName);
            return;
        }
        // Works on a clone of the prefab's item data, not on the prefab's own data, before setting
        // stack and quality.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        item.m_quality = quality;
        if (player.GetInventory().AddItem(item)) Print("Received " + Localization.instance.Localize(item.m_shared.m_name) + " x" + amount);
        else Print("No room for " + prefabName + " x" + amount);
    }

    /// <summary>
    /// Takes every ZNetScene instance with a T component, orders them by straight-line distance to
    /// the player and returns the closest one's component, or null if there is none.
    /// </summary>
    private static T Nearest<T>(Player player) where T : class =>
        ZNetScene.instance.GetInstances()
            .Where(view => view.GetComponent<T>() != null)
            .OrderBy(view => (view.transform.position - player.transform.position).magnitude)
            .Select(view => view.GetComponent<T>())
            .FirstOrDefault();

    private static void Look(Player player)
    {
        Hoverable hoverable = Nearest<Hoverable>(player);
        if (hoverable == null)
        {
            Print("Nothing to look at nearby");
            return;
        }
        Print("Looking at " + hoverable.GetHoverName() + ": " + hoverable.GetHoverText());
        // Posters are children, active or not, whose names start with "contra"; the active ones
        // are those shown.
        Transform[] posters = ((Component)hoverable).GetComponentsInChildren<Transform>(true).Where(child => child.name.StartsWith("contra")).ToArray();
        string[] shown = posters.Where(poster => poster.gameObject.activeSelf).Select(poster => poster.name).ToArray();
        Print("Posters shown: " + shown.Length + " of " + posters.Length + (shown.Length > 0 ? ": " + string.Join(", ", shown) : ""));
    }

    /// <summary>Everything printed goes to standard output at once and is kept, so waitfor can look through it.</summary>
    private sealed class RecordingWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly StringBuilder _text = new StringBuilder();

        public RecordingWriter(TextWriter inner) => _inner = inner;

        public override Encoding Encoding => _inner.Encoding;

        public int Length
        {
            get { lock (_text) return _text.Length; }
        }

        public string Since(int start)
        {
            // With start 120 and 150 characters recorded, this returns the last 30.
            lock (_text) return _text.ToString(start, _text.Length - start);
        }

        public override void Write(char value)
        {
            lock (_text)
            {
                _text.Append(value);
                _inner.Write(value);
                // Single characters flush only at a newline, while strings flush every time, so a
                // process reading the pipe sees each line promptly.
                if (value == '\n') _inner.Flush();
            }
        }

        public override void Write(string value)
        {
            lock (_text)
            {
                _text.Append(value);
                _inner.Write(value);
                _inner.Flush();
            }
        }
    }
}
