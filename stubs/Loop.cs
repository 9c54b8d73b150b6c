// Stand-in for the Unity engine's player loop, and the host's hands on it: keys, clicks, the
// screen size, and where the game's and the engine's output goes. Each frame advances Time, runs
// every active behaviour's Update, then OnGUI once for each input event and once to repaint.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>One thing drawn in the last repaint, in GUI pixels (y down).</summary>
    public sealed class Draw
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Color Color;
        public float Angle;
        public Texture Texture;

        public override string ToString() => Texture != null
            ? string.Format(CultureInfo.InvariantCulture, "texture {0}x{1} at {2} colour {3} rotation {4:F1}",
                Texture.width, Texture.height, Rect, Color, Angle)
            : string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" at {2}", Kind, Text.Replace("\n", "\\n"), Rect);
    }

    public static class Engine
    {
        public static TextWriter Out = System.Console.Out;
        public static readonly List<Draw> Draws = new List<Draw>();

        private static readonly List<KeyCode> _keys = new List<KeyCode>();
        private static readonly List<Event> _events = new List<Event>();
        private static readonly List<Button> _clicks = new List<Button>();
        private static Vector2 _mouse;

        public static void Print(string line) => Out.WriteLine(line);

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Presses a key in the next frame; a printable character also reaches a focused text field.</summary>
        public static void Press(KeyCode key, char character = '\0')
        {
            _keys.Add(key);
            _events.Add(new Event { type = EventType.KeyDown, keyCode = key, character = character, mousePosition = _mouse });
        }

        /// <summary>Clicks the mouse at a GUI point in the next frame.</summary>
        public static void Click(Vector2 point)
        {
            _mouse = point;
            _events.Add(new Event { type = EventType.MouseDown, mousePosition = point });
            _events.Add(new Event { type = EventType.MouseUp, mousePosition = point });
        }

        /// <summary>Clicks a uGUI button in the next frame, as the event system does.</summary>
        public static void Click(Button button) => _clicks.Add(button);

        public static void Frame(float seconds)
        {
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Input.Down.Clear();
            Input.Down.UnionWith(_keys);
            _keys.Clear();

            var clicks = _clicks.ToList();
            _clicks.Clear();
            foreach (var button in clicks)
                if (button != null && button.gameObject.activeInHierarchy) button.onClick.Invoke();
            Each("Update");

            var events = _events.ToList();
            _events.Clear();
            foreach (var e in events)
            {
                Event.current = e;
                Each("OnGUI");
            }
            Draws.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = _mouse };
            Each("OnGUI");
        }

        private static void Each(string message)
        {
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.enabled) continue;
                GUI.BeginCall();
                try { behaviour.Call(message); }
                catch (Exception ex) { Print("[Exception] " + (ex.InnerException ?? ex).Message); }
            }
        }

        /// <summary>Empties the scene and the engine's state, for a host or a test that starts again.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.Scene.ToList()) Object.Destroy(go);
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Input.Down.Clear();
            PlayerPrefs.Values.Clear();
            SetScreen(1920, 1080);
            GUI.Reset();
            Draws.Clear();
            _keys.Clear();
            _events.Clear();
            _clicks.Clear();
            _mouse = Vector2.zero;
            InventoryGui.instance = null;
            Player.m_localPlayer = null;
            ObjectDB.instance = null;
            Chat.instance = null;
            global::Console.Visible = Menu.Visible = TextInput.Visible = false;
            Localization.instance.Clear();
        }
    }
}
