// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event), written from what the
// plugin calls. Controls are laid out top to bottom, buttons answer clicks, a focused text field
// takes typed characters, and every draw of a repaint is recorded in StandIn.Engine.Draws in
// place of rendering it.
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition;

        public static Event current { get; internal set; }

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset();
        public RectOffset border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// Only font size, alignment, font style, wrapping, clipping and padding are copied in this
        /// stub. Border and all eight state objects start fresh, so a copy loses its background
        /// textures and text colours, which Unity's copy constructor keeps.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        internal float LineHeight => (fontSize > 0 ? fontSize : 14) * 1.3f;

        /// <summary>An estimate of the text's size: wide characters take a full em, others about half.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content.text ?? "").Split('\n');
            float em = fontSize > 0 ? fontSize : 14;
            float w = lines.Max(l => l.Sum(c => c < 0x2E80 ? 0.55f : 1f)) * em;
            return new Vector2(w + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle { padding = new RectOffset(6, 6, 20, 6) };
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
    }

    public sealed class GUILayoutOption
    {
        internal float height;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string _nextName;
        private static string _focus;
        private static Rect? _pressed;
        internal static float Angle;

        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// In this stub depth is stored but never read, so draws are recorded in call order; Unity
        /// uses depth to order the GUI of different scripts.
        /// </summary>
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Each OnGUI call starts unrotated and untinted, as in Unity.</summary>
        internal static void BeginCall()
        {
            color = Color.white;
            Angle = 0f;
        }

        internal static void Reset()
        {
            _nextName = _focus = null;
            _pressed = null;
        }

        private static void Record(string kind, Rect rect, string text, Texture texture = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            Engine.Draws.Add(new Draw { Kind = kind, Rect = rect, Text = text, Color = color, Angle = Angle, Texture = texture });
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", clientRect, text);
            GUILayout.Begin(new Rect(clientRect.x + style.padding.left, clientRect.y + style.padding.top,
                clientRect.width - style.padding.horizontal, clientRect.height - style.padding.vertical));
            func(id);
            return clientRect;
        }

        /// <summary>
        /// This stub ignores the style and records the label at the given rect, with no alignment,
        /// padding or clipping applied; Unity draws the label through the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content.text);

        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, null, image);

        /// <summary>True on the mouse-up of a click that also went down on this button.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text);
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                _pressed = position;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _pressed.Equals(position) && position.Contains(e.mousePosition))
            {
                _pressed = null;
                e.Use();
                return true;
            }
            return false;
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            string controlName = _nextName ?? position.ToString();
            _nextName = null;
            var e = Event.current;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                _focus = controlName;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && _focus == controlName)
            {
                // In this stub every edit happens at the end of the text, and only Backspace and
                // printable characters take effect. Unity's field keeps a cursor and a selection
                // and also handles keys such as Delete and the arrows.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ')
                {
                    text += e.character;
                    e.Use();
                }
            }
            Record("field", position, _focus == controlName ? text + "|" : text);
            return text;
        }

        public static void SetNextControlName(string name) => _nextName = name;

        public static void FocusControl(string name) => _focus = name;
    }

    public static class GUILayout
    {
        private static Rect _area;
        private static float _y;

        internal static void Begin(Rect area)
        {
            _area = area;
            _y = area.y;
        }

        private static Rect Next(float height)
        {
            var r = new Rect(_area.x, _y, _area.width, height);
            _y += height + 4f;
            return r;
        }

        private static float HeightOf(GUIStyle style, GUILayoutOption[] options) =>
            options.Length > 0 ? options[0].height : style.LineHeight + style.padding.vertical;

        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };

        public static void Label(string text, GUIStyle style) =>
            GUI.Label(Next(style.CalcSize(new GUIContent(text)).y), text, style);

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.TextField(Next(HeightOf(style, options)), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(Next(HeightOf(style, options)), text, style);

        public static void Space(float pixels) => _y += pixels;

        /// <summary>The scripted screens are tall enough that nothing needs scrolling.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;

        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        /// <summary>Rotations add up within one OnGUI call; the pivot is the crosshair in every caller.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => GUI.Angle += angle;
    }
}
