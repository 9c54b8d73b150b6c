// The host example: does the mod loader's and the game's part for the plugin on a world built
// from a script, then runs the engine stand-in's frames as the script says and prints what the
// plugin logs, what the game shows, and on request what the plugin drew. See README for the script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ItemFinder.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit code 0 means the whole script ran and 1 means a script error was printed to
        /// standard error. Only InvalidDataException is caught, so an unreadable script file still
        /// ends the program with an exception.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                new World(System.Console.Out).Run(args.Length > 0 ? File.ReadAllText(args[0]) : System.Console.In.ReadToEnd());
                return 0;
            }
            catch (InvalidDataException ex)
            {
                System.Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    /// <summary>
    /// Holds everything the script has built. _plugin stays null until the "load" command, and the
    /// camera exists only after the first "player" command, so "look" needs a "player" line before
    /// it.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// A 60 fps frame, the step used by every command that advances a single frame.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Chests in script order, so "destroy 2" means the second "chest" line. A destroyed chest
        /// keeps its slot, so later numbers never shift.
        /// </summary>
        private readonly List<Container> _chests = new List<Container>();
        /// <summary>
        /// Keyed by prefab name, so items with the same PREFAB part in different chests share one
        /// drop prefab object.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private Player _player;
        private Camera _camera;
        private BaseUnityPlugin _plugin;

        public World(TextWriter output)
        {
            Engine.Reset();
            Engine.Out = output;
            // The game's runtime has code page 936, which Pinyin reads GB2312 through.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The ObjectDB component is in the scene from the start, before any command runs,
            // "load" included.
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
        }

        public void Run(string script)
        {
            // Every line is counted, blank and "#" lines too, so the number in an error message
            // matches the line in the script.
            int number = 0;
            foreach (var raw in script.Split('\n'))
            {
                number++;
                // Trim also drops the '\r' that a CRLF script leaves on each line after the split
                // on '\n'.
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Each command is echoed before anything it causes is printed, so the output reads
                // as a transcript.
                Engine.Print("> " + line);
                // An InvalidDataException from a command passes through as it is. Any other
                // exception gets the line number and text added. For example, "chest 1 2" fails on
                // words[3] and is reported as "line N: chest 1 2: " plus the index error's
                // message.
                try { Do(line); }
                catch (Exception ex) when (!(ex is InvalidDataException))
                {
                    throw new InvalidDataException("line " + number + ": " + line + ": " + ex.Message, ex);
                }
            }
        }

        private void Do(string line)
        {
            // A null separator splits on any whitespace. Run has already skipped empty lines, so
            // words[0] always exists.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // The text after the command word, with its inner spaces kept, for commands that take
            // free text.
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "screen": Engine.SetScreen(int.Parse(words[1]), int.Parse(words[2])); break;
                case "language": PlayerPrefs.SetString("language", rest); break;
                // The first word is the key and the rest of the line is the text. For example,
                // "name tok Iron nails" calls AddWord("tok", "Iron nails").
                case "name": Localization.instance.AddWord(words[1], rest.Substring(words[1].Length).Trim()); break;
                case "set": Set(rest); break;
                case "player": MovePlayer(Point(words, 1)); break;
                case "look": _camera.transform.rotation = Quaternion.LookRotation(Point(words, 1) - _camera.transform.position); break;
                case "chest": Chest(words); break;
                // Chest numbers start at 1. Only the chest's GameObject is destroyed, and its list
                // entry stays.
                case "destroy": Object.Destroy(_chests[int.Parse(words[1]) - 1].gameObject); break;
                case "load": Load(); break;
                case "inventory": OpenInventory(); break;
                case "open": Open(words[1], true); break;
                case "close": Open(words[1], false); break;
                case "click": Click(rest); break;
                case "type":
                    // One key press and one frame per character, so the plugin sees each character
                    // in a frame of its own. A character with no key code is still passed with
                    // KeyCode.None.
                    foreach (char c in rest)
                    {
                        Engine.Press(KeyFor(c), c);
                        Engine.Frame(FrameSeconds);
                    }
                    break;
                case "key":
                    // Key names are matched case-insensitively, and all of them are pressed in the
                    // same frame. "key LeftShift P" therefore gives a combination.
                    foreach (var name in words.Skip(1)) Engine.Press((KeyCode)Enum.Parse(typeof(KeyCode), name, true));
                    Engine.Frame(FrameSeconds);
                    break;
                case "frames":
                    int count = int.Parse(words[1]);
                    // An optional total time is spread evenly over the frames. "frames 30 1" runs
                    // 30 frames of 1/30 s each, and "frames 30" runs 30 frames of 1/60 s.
                    float seconds = words.Length > 2 ? Number(words[2]) / count : FrameSeconds;
                    for (int i = 0; i < count; i++) Engine.Frame(seconds);
                    break;
                case "show":
                    Engine.Print(string.Format("  inventory visible {0}, TextInput.IsVisible() {1}",
                        InventoryGui.IsVisible(), TextInput.IsVisible()));
                    foreach (var button in Object.FindObjectsOfType<Button>()) Engine.Print("  " + Describe(button));
                    foreach (var draw in Engine.Draws) Engine.Print("  " + draw);
                    break;
                default: throw new InvalidDataException("unknown command: " + line);
            }
        }

        /// <summary>A uGUI button with its label, its screen rectangle (y up) and the panel it sits on.</summary>
        private static string Describe(Button button)
        {
            // Corner 0 is the bottom-left and corner 2 the top-right, both in screen pixels with y
            // up.
            var corners = new Vector3[4];
            ((RectTransform)button.transform).GetWorldCorners(corners);
            string path = "";
            // Each parent's name is put in front, so the path reads from the root down, for
            // example "/InventoryGui/Panel". Substring(1) then drops the leading slash.
            for (var t = button.transform.parent; t != null; t = t.parent) path = "/" + t.name + path;
            return string.Format(CultureInfo.InvariantCulture, "ui button \"{0}\" at ({1:F0}, {2:F0})-({3:F0}, {4:F0}) on {5}",
                button.GetComponentsInChildren<Text>(true).Select(t => t.text).FirstOrDefault(), corners[0].x, corners[0].y,
                corners[2].x, corners[2].y, path.Substring(1));
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same whatever the machine's locale is.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Vector3 Point(string[] words, int at) =>
            new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));

        /// <summary>
        /// Letter key codes equal the lower-case ASCII codes, so 'Q' becomes 'q', which is 113 and
        /// equals KeyCode.Q. The digit '7' gives Alpha0 + 7, which is Alpha7.
        /// </summary>
        private static KeyCode KeyFor(char c) =>
            char.IsAsciiLetter(c) ? (KeyCode)char.ToLowerInvariant(c)
            : char.IsAsciiDigit(c) ? KeyCode.Alpha0 + (c - '0')
            : c == ' ' ? KeyCode.Space : KeyCode.None;

        /// <summary>"set Section/Key = value": before load it goes into the .cfg, after it into the bound setting.</summary>
        private void Set(string text)
        {
            // The first '/' ends the section and the first '=' ends the key. "General/Range = 40"
            // gives section "General", key "Range" and value "40".
            int slash = text.IndexOf('/'), equals = text.IndexOf('=');
            string section = text.Substring(0, slash).Trim(), key = text.Substring(slash + 1, equals - slash - 1).Trim();
            // Before "load", a ConfigFile opened on the plugin's own .cfg path reads that file,
            // stores the value and saves it, so the plugin's later Bind picks it up. After "load",
            // the value goes into the plugin's Config and changes a bound entry at once.
            var config = _plugin != null ? _plugin.Config
                : new ConfigFile(Path.Combine(Paths.ConfigPath, PluginType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), false);
            config.Set(section, key, text.Substring(equals + 1).Trim());
        }

        /// <summary>The local player, with the camera at eye height; a second call moves them.</summary>
        private void MovePlayer(Vector3 at)
        {
            // The first call creates the player and a camera parented to it. Later calls only move
            // the player, and the camera follows.
            if (_player == null)
            {
                _player = new GameObject("Player").AddComponent<Player>();
                Player.m_localPlayer = _player;
                _camera = new GameObject("Main Camera").AddComponent<Camera>();
                _camera.transform.SetParent(_player.transform, false);
                // This is set while the player is still at the origin, so it becomes a local
                // offset of 1.6 up. After "player 10 0 5" the camera is at (10, 1.6, 5).
                _camera.transform.position = new Vector3(0f, 1.6f, 0f);
            }
            _player.transform.position = at;
        }

        /// <summary>"chest X Y Z [ship|cart] PREFAB:TOKEN:COUNT ...".</summary>
        private void Chest(string[] words)
        {
            var chest = new GameObject("chest " + (_chests.Count + 1));
            // Words 1 to 3 are the coordinates, so items start at word 4, or at word 5 after a
            // vehicle keyword.
            int items = 4;
            if (words.Length > 4 && (words[4] == "ship" || words[4] == "cart"))
            {
                var vehicle = new GameObject(words[4]);
                if (words[4] == "ship") vehicle.AddComponent<Ship>();
                else vehicle.AddComponent<Vagon>();
                // The chest stays at its parent's local origin, so it ends up at the given point.
                // GetComponentInParent from the chest then finds the Ship or Vagon.
                chest.transform.SetParent(vehicle.transform, false);
                vehicle.transform.position = Point(words, 1);
                items = 5;
            }
            else chest.transform.position = Point(words, 1);

            var container = chest.AddComponent<Container>();
            foreach (var item in words.Skip(items))
            {
                // "stone:tok:20" gives the prefab "stone", the shared name "tok" and a stack of
                // 20. A missing part fails on its index and becomes a script error.
                var parts = item.Split(':');
                if (!_prefabs.TryGetValue(parts[0], out var prefab))
                {
                    // A prefab is no object in the world, so it stays inactive.
                    _prefabs[parts[0]] = prefab = new GameObject(parts[0]);
                    prefab.SetActive(false);
                }
                var data = new ItemDrop.ItemData { m_stack = int.Parse(parts[2]), m_dropPrefab = prefab };
                data.m_shared.m_name = parts[1];
                container.GetInventory().GetAllItems().Add(data);
            }
            _chests.Add(container);
        }

        /// <summary>
        /// Loads the ItemFinder assembly by name and takes the first BaseUnityPlugin subclass that
        /// carries BepInPlugin. Both Set, which needs the GUID before "load", and Load use it.
        /// </summary>
        private static Type PluginType() =>
            Assembly.Load("ItemFinder").GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);

        /// <summary>As the chainloader does: one manager object, and AddComponent of the plugin type, which runs Awake.</summary>
        private void Load()
        {
            var manager = new GameObject("BepInEx_Manager");
            // The manager object is active, so the plugin's Awake runs inside AddComponent, before
            // _plugin is assigned.
            _plugin = (BaseUnityPlugin)manager.AddComponent(PluginType());
        }

        /// <summary>The game opens its inventory screen, built on the first open.</summary>
        private static void OpenInventory()
        {
            if (InventoryGui.instance == null)
            {
                // Anchors 0 to 1 with a sizeDelta of zero make the rectangle exactly the screen,
                // for example (0, 0) to (1920, 1080).
                var gui = new GameObject("InventoryGui", typeof(RectTransform));
                var rect = (RectTransform)gui.transform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(1f, 1f);
                rect.sizeDelta = Vector2.zero;
                gui.AddComponent<InventoryGui>();
            }
            InventoryGui.instance.Show();
            // One frame after Show, so the plugin can react before the next command.
            Engine.Frame(FrameSeconds);
        }

        private static void Open(string what, bool open)
        {
            switch (what)
            {
                case "console": global::Console.Visible = open; break;
                case "menu": Menu.Visible = open; break;
                // Each open or close replaces the chat with a new instance whose Focused flag is
                // set to the given state.
                case "chat": Chat.instance = new Chat { Focused = open }; break;
                case "inventory":
                    if (open) OpenInventory();
                    else InventoryGui.instance.Hide();
                    break;
                default: throw new InvalidDataException("open or close: console, menu, chat or inventory");
            }
        }

        /// <summary>Clicks the uGUI button, or else the IMGUI button of the last frame, whose text starts with the given text.</summary>
        private static void Click(string text)
        {
            // The match is by prefix, so "click Find" matches a button labelled "Find items". A
            // uGUI button, which must be on an active object, wins over a drawn one. Among the
            // drawn buttons, the last one recorded is used.
            var button = Object.FindObjectsOfType<Button>()
                .FirstOrDefault(b => b.GetComponentsInChildren<Text>(true).Any(t => t.text.StartsWith(text)));
            var drawn = Engine.Draws.LastOrDefault(d => d.Kind == "button" && d.Text.StartsWith(text));
            if (button != null) Engine.Click(button);
            else if (drawn != null) Engine.Click(drawn.Rect.center);
            else throw new InvalidDataException("no button starts with \"" + text + "\"");
            Engine.Frame(FrameSeconds);
        }
    }
}
