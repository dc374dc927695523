// Stand-in for the Unity engine (UnityEngine.CoreModule, InputLegacyModule and IMGUIModule): the members the plugin
// calls, and Engine, the engine's own frame loop. Nothing is rendered: a Repaint records what is drawn, a line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);

        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>
        /// The origin is at the bottom left of the screen.
        /// </summary>
        public static Vector3 mousePosition => new(Engine.Mouse.x, Screen.height - Engine.Mouse.y, 0f);

        public static bool GetKeyDown(KeyCode key) => Engine.KeysDown.Contains(key);
        /// <summary>
        /// Only buttons 0 and 1 have state here, and Engine.Frame only ever sets button 0.
        /// GetMouseButton(2) therefore throws an IndexOutOfRangeException, while Unity reports the
        /// middle button.
        /// </summary>
        public static bool GetMouseButton(int button) => Engine.Held[button];
        public static bool GetMouseButtonDown(int button) => Engine.Held[button] && !Engine.WasHeld[button];
        public static bool GetMouseButtonUp(int button) => !Engine.Held[button] && Engine.WasHeld[button];
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 whatever the window, where Unity reports the current resolution.
        /// Input.mousePosition flips y against this height.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static int frameCount => Engine.FrameCount;
        public static float unscaledTime => Engine.UnscaledTime;
    }

    public static class Resources
    {
        /// <summary>
        /// Searches only the behaviours Engine holds live, not the textures and other loaded
        /// objects Unity would also return.
        /// </summary>
        public static Il2CppArrayBase<Object> FindObjectsOfTypeAll(Type type)
        {
            return new Il2CppArrayBase<Object>(Engine.Live.Where(type.IsInstanceOfType).ToArray<Object>());
        }
    }

    public class Object : Il2CppObjectBase
    {
        public HideFlags hideFlags { get; set; }
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        readonly int _width;
        readonly Color[] _pixels;
        Color[] _applied;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
            _applied = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>
        /// Set pixels show only once applied.
        /// </summary>
        public void Apply() => _applied = (Color[])_pixels.Clone();

        internal Color Shown => _applied[0];

        static Texture2D White()
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            return texture;
        }
    }

    public class GUIUtility
    {
        /// <summary>
        /// A plain static string that starts empty. Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum EventType
    {
        MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used
    }

    public class Event
    {
        Vector2 _mousePosition;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }
        public bool alt { get; set; }
        public bool shift { get; set; }
        public Vector2 delta { get; set; }

        /// <summary>
        /// Inside a window or group, the position is relative to its origin.
        /// </summary>
        public Vector2 mousePosition
        {
            get => new(_mousePosition.x - GUI.Origin.x, _mousePosition.y - GUI.Origin.y);
            set => _mousePosition = value;
        }

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor
    {
        UpperLeft, MiddleLeft, MiddleRight
    }

    public enum TextClipping
    {
        Overflow, Clip
    }

    public enum FontStyle
    {
        Normal, Bold
    }

    public class GUIContent
    {
        public GUIContent(string text) => this.text = text;

        public static GUIContent none => new("");

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            padding = new RectOffset { left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom };
            margin = new RectOffset { left = other.margin.left, right = other.margin.right, top = other.margin.top, bottom = other.margin.bottom };
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            alignment = other.alignment;
            clipping = other.clipping;
            fontStyle = other.fontStyle;
        }

        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public FontStyle fontStyle { get; set; }

        /// <summary>
        /// Each character is half the font size wide (the default font size is 13).
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            return new Vector2(content.text.Length * size / 2f + padding.left + padding.right, size * 1.2f + padding.top + padding.bottom);
        }

        static GUIStyleState Copy(GUIStyleState state) => new() { textColor = state.textColor, background = state.background };
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = Filled();
        public GUIStyle box { get; } = Filled();
        public GUIStyle window { get; } = Filled();

        static GUIStyle Filled()
        {
            var style = new GUIStyle();
            style.normal.background = Texture2D.whiteTexture;
            return style;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static readonly Stack<Vector2> Origins = new();

        public static GUISkin skin { get; } = new();
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;

        internal static Vector2 Origin => Origins.Count == 0 ? Vector2.zero : Origins.Peek();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            return Window(id, clientRect, func, text, skin.window);
        }

        /// <summary>
        /// The window function runs at once, inside this call, and the rect comes back unchanged.
        /// Unity runs window functions after the rest of OnGUI and returns a moved rect when the
        /// window was dragged.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Draw("Window", clientRect, text, style);
            BeginGroup(clientRect);
            try
            {
                func(id);
            }
            finally
            {
                EndGroup();
            }
            return clientRect;
        }

        public static void BringWindowToFront(int windowID)
        {
            // There is only one window, so there is nothing to bring before it.
        }

        public static void BeginGroup(Rect position) => Origins.Push(new Vector2(Origin.x + position.x, Origin.y + position.y));

        public static void EndGroup() => Origins.Pop();

        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw("Box", position, content.text, style);

        public static void Label(Rect position, string text) => Label(position, text, skin.label);

        public static void Label(Rect position, string text, GUIStyle style) => Draw("Label", position, text, style);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);

        /// <summary>
        /// Reports a click on the MouseDown inside the rect and uses that event. A Unity button
        /// reports it on MouseUp after a press on it.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Draw("Button", position, content.text, style);
            return Clicked(position);
        }

        /// <summary>
        /// Flips on MouseDown, like Button here, where a Unity toggle flips on release.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Draw("Toggle", position, (value ? "[x] " : "[ ] ") + text, style);
            return Clicked(position) ? !value : value;
        }

        /// <summary>
        /// Takes a value only while the pressed or dragged mouse is inside the rect. A Unity slider
        /// keeps following a drag that has left it.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Event e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && position.Contains(e.mousePosition))
            {
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp((e.mousePosition.x - position.x) / position.width, 0f, 1f);
                e.Use();
            }
            Draw("HorizontalSlider", position, value.ToString("0.00", CultureInfo.InvariantCulture), skin.box);
            return value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Record("DrawTexture", position, "", ((Texture2D)image).Shown * color);
        }

        static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        /// <summary>
        /// What has text is recorded in its text colour, what has none in its fill colour.
        /// </summary>
        static void Draw(string kind, Rect position, string text, GUIStyle style)
        {
            Texture2D background = style.normal.background;
            Color fill = (background == null ? Color.clear : background.Shown) * backgroundColor;
            Record(kind, position, text, (text.Length > 0 ? style.normal.textColor : fill) * color);
        }

        static void Record(string kind, Rect position, string text, Color ink)
        {
            if (Event.current.type != EventType.Repaint) return;
            string rgba = string.Concat(new[] { ink.r, ink.g, ink.b, ink.a }.Select(c => Mathf.RoundToInt(Mathf.Clamp(c, 0f, 1f) * 255f).ToString("X2")));
            Engine.Drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2} {3}x{4} #{5} \"{6}\"",
                kind, Mathf.RoundToInt(Origin.x + position.x), Mathf.RoundToInt(Origin.y + position.y), Mathf.RoundToInt(position.width), Mathf.RoundToInt(position.height), rgba, text));
        }
    }

    /// <summary>
    /// The engine's frame loop, which the host drives a frame at a time, 60 frames a second.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly bool[] Held = new bool[2];
        internal static readonly bool[] WasHeld = new bool[2];
        internal static HashSet<KeyCode> KeysDown = new();
        internal static Vector2 Mouse;
        internal static int FrameCount;
        internal static float UnscaledTime;
        internal static string Scene = "";

        /// <summary>
        /// What the last Repaint drew.
        /// </summary>
        public static List<string> Drawn { get; } = new();

        /// <summary>
        /// The behaviour is awake at once, and gets its messages from the next frame on.
        /// </summary>
        public static void Add(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            Send(behaviour, "Awake");
        }

        /// <summary>
        /// One frame with the mouse at an IMGUI position (origin top left), button 0 held or not, the keys pressed
        /// down in it, and its input events: Update on each behaviour, then OnGUI for each event and for a Repaint.
        /// </summary>
        public static void Frame(Vector2 mouse, bool button0, IEnumerable<KeyCode> keys, params Event[] events)
        {
            FrameCount++;
            UnscaledTime += 1f / 60f;
            Mouse = mouse;
            Held.CopyTo(WasHeld, 0);
            Held[0] = button0;
            KeysDown = new HashSet<KeyCode>(keys);
            foreach (MonoBehaviour behaviour in Live.ToList()) Send(behaviour, "Update");
            foreach (Event e in events.Append(new Event { type = EventType.Repaint, mousePosition = mouse }))
            {
                if (e.type == EventType.Repaint) Drawn.Clear();
                Event.current = e;
                foreach (MonoBehaviour behaviour in Live.ToList()) Send(behaviour, "OnGUI");
            }
            KeysDown.Clear();
        }

        /// <summary>
        /// OnApplicationQuit, then OnDestroy, on every behaviour; after that no object is live.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Live.ToList()) Send(behaviour, "OnApplicationQuit");
            foreach (MonoBehaviour behaviour in Live.ToList()) Send(behaviour, "OnDestroy");
            Live.Clear();
        }

        /// <summary>
        /// A message goes to the method of that name, as Unity finds it; what it throws is logged.
        /// </summary>
        static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// Switches the active scene name at once, so GetActiveScene sees it in the same frame.
        /// Unity completes LoadScene in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) => Engine.Scene = sceneName;

        public static Scene GetActiveScene() => new() { name = Engine.Scene };
    }
}
