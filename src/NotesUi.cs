/*
 * Runs a movable, resizable IMGUI notes window with two text pages and a settings page. The
 * temporary page is deleted when an end scene follows a gameplay scene; the permanent page stays
 * on disk. Update runs each frame: it polls the toggle key, drives dragging, resizing and text
 * selection from raw Input, watches scene changes and refreshes player name colors. OnGUI routes
 * key and scroll events, then draws the window through a converted delegate that calls DrawWindow.
 * The editor is hand-built: caret and selection are character indexes into the current page, and
 * each visible line is drawn with colored words, underline markers and bracket boxes. Every edit
 * goes through SetText, which writes only changed pages, and IMGUI calls that throw are logged
 * once and replaced by simpler drawing from then on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PrivateNotes;

/// <summary>
/// Callers are expected to call Update once per frame and OnGUI for each IMGUI event; SaveAll
/// flushes everything pending, and the Blocks members report when the window should swallow game
/// input.
/// </summary>
public sealed class NotesUi
{
    /// <summary>
    /// These minimums are enforced in OnGUI, while resizing and when a saved layout is loaded, so
    /// the window never renders smaller than 560 by 340.
    /// </summary>
    const float MinWidth = 560f;
    const float MinHeight = 340f;
    const float HeaderHeight = 30f;
    /// <summary>
    /// One text row's height; scrolling, the visible row count and mouse-to-line hit testing all
    /// divide or multiply by it, so they stay in step when it changes.
    /// </summary>
    const float RowH = 22f;
    const float PadX = 8f;
    /// <summary>
    /// The editor starts 70 px below the window top and leaves 46 px at the bottom for the footer;
    /// a 480 px tall window gives an editor 364 px high, which VisibleRows turns into 16 rows.
    /// </summary>
    const float BoxTop = 70f;
    const float BottomReserve = 46f;
    /// <summary>
    /// The same id is passed to GUI.Window and GUI.BringWindowToFront, so both calls must use this
    /// constant.
    /// </summary>
    const int WindowId = 721903;
    /// <summary>
    /// Lower bound for _opacity; the slider's maximum transparency of 0.95 maps to exactly this
    /// opacity.
    /// </summary>
    const float MinOpacity = 0.05f;
    /// <summary>
    /// Bracket-box geometry for DrawBoxes: the top line sits at row y + 3 + 1 = y + 4 and the
    /// bottom line at y + 22 - 3 - 2 + 3 = y + 20.
    /// </summary>
    const float BoxLineInset = 3f;
    const float BoxLineThickness = 2f;
    const float BoxTopOffsetY = 1f;
    const float BoxBottomOffsetY = 3f;

    readonly string _directory;
    readonly string _temporaryPath;
    readonly string _permanentPath;
    readonly string _layoutPath;

    string _temporaryText;
    string _permanentText;
    /// <summary>
    /// Text last written for each page; SaveNotes writes a page only when its text differs from
    /// this value, and a null value stops writes for that page until ClearTemporaryNotes resets the
    /// temporary one to "".
    /// </summary>
    string _lastTemporarySaved;
    string _lastPermanentSaved;

    bool _visible;
    bool _permanentTab;
    bool _settingsTab;
    /// <summary>
    /// While set, the next real KeyDown in OnGUI becomes the new toggle key instead of being typed
    /// or toggling.
    /// </summary>
    bool _rebinding;
    // Optional tint only ever applies when a special color is explicitly chosen.
    // The default menu color always renders as Among Us's own theme.
    bool _hasTint;
    Color _menuTint = Color.white;
    /// <summary>
    /// Arms the two-step clear: the first click sets it and the second click actually empties the
    /// page.
    /// </summary>
    bool _confirmClear;
    /// <summary>
    /// Dragging, resizing and selecting are driven from HandleMouse in Update using raw Input, not
    /// from IMGUI mouse events.
    /// </summary>
    bool _resizing;
    bool _dragging;
    bool _selecting;
    /// <summary>
    /// Gates editor key handling and BlocksKeyboard; it is set only by a click inside the editor
    /// area and cleared by Escape, by clicks elsewhere and by closing or opening the window.
    /// </summary>
    bool _editorFocused;
    /// <summary>
    /// Asks OnGUI to bring the window to the front after its next GUI.Window call; it is consumed
    /// there.
    /// </summary>
    bool _focusRequest;
    /// <summary>
    /// Defers scrolling to the caret until DrawEditor, where the line layout and visible row count
    /// are known.
    /// </summary>
    bool _ensureCaretVisible;
    Vector2 _dragOffset;
    Vector2 _resizeStart;
    Vector2 _resizeStartSize;
    /// <summary>
    /// Index into CurrentText, from 0 to its length; it is clamped again before use because the
    /// page text can change under it.
    /// </summary>
    int _caret;
    /// <summary>
    /// -1 means no selection; otherwise the selection runs between this anchor and _caret in either
    /// order, and equal values count as empty.
    /// </summary>
    int _selAnchor = -1;
    /// <summary>
    /// First visible line index; _scrollX is a pixel offset and applies only when the editor is
    /// drawn inside a clipping group.
    /// </summary>
    int _scrollY;
    float _scrollX;
    // Slider drags/clicks only queue a save; it is stored once the
    // mouse button is released.
    bool _opacityDirty;
    // Set once an IMGUI call throws, so drawing falls back to a simpler call
    // instead of drawing nothing.
    bool _sliderBroken;
    bool _windowStyleBroken;
    bool _fillBroken;
    bool _groupBroken;
    bool _boxFillBroken;
    GUIStyle _windowStyle;
    /// <summary>
    /// Measured widths of "|" and "_" in the row style; the defaults are used until EnsureStyles
    /// measures them or if measuring fails.
    /// </summary>
    float _barWidth = 4f;
    float _opacity = 0.93f;
    float _underscoreWidth = 8f;
    /// <summary>
    /// Frame of the last toggle, so a key press seen by both Update and OnGUI in the same frame
    /// toggles the window only once.
    /// </summary>
    int _lastToggleFrame = -1;
    /// <summary>
    /// Set when a gameplay scene loads; temporary notes are cleared only when an end scene follows
    /// one, and the flag is then reset.
    /// </summary>
    bool _sawGameplay;
    string _lastScene = "";
    /// <summary>
    /// Unscaled time after which the next player color refresh may run.
    /// </summary>
    float _playerRefresh;
    /// <summary>
    /// Keys built by LogOnce; an error repeating every frame is logged only the first time.
    /// </summary>
    readonly HashSet<string> _loggedErrors = new();
    bool _loggedFirstGui;
    /// <summary>
    /// Converted once in the constructor and reused on every GUI.Window call.
    /// </summary>
    readonly GUI.WindowFunction _drawWindow;

    /// <summary>
    /// Both maps ignore case, so "Red" and "red" share one entry and one lookup.
    /// </summary>
    readonly Dictionary<string, Color> _playerColors = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Color> _wordColors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of _wordColors sorted longest first, so FindSpans tries longer words before shorter
    /// ones at the same position.
    /// </summary>
    List<string> _wordList = new();
    GUIStyle _rowStyle;
    GUIStyle _smallStyle;
    GUIStyle _smallRightStyle;
    GUIStyle _headerStyle;
    /// <summary>
    /// Style caches keyed by packed color values; the two fill caches include alpha, the text-color
    /// cache does not.
    /// </summary>
    readonly Dictionary<int, GUIStyle> _fillStyles = new();
    readonly Dictionary<int, GUIStyle> _buttonFillStyles = new();
    readonly Dictionary<int, GUIStyle> _colorStyles = new();

    /// <summary>
    /// A colored word found by FindSpans: its start index and length within one line, plus the
    /// color it is drawn with.
    /// </summary>
    struct Span
    {
        public int Start;
        public int Length;
        public Color Color;
    }

    /// <summary>
    /// Builds, once, a style with white text and no background for the tinted window; it returns
    /// null once a failure has been recorded, which makes OnGUI use the default window.
    /// </summary>
    GUIStyle GetWindowStyle()
    {
        if (_windowStyleBroken) return null;
        if (_windowStyle != null) return _windowStyle;

        try
        {
            GUIStyle s = new GUIStyle();
            s.normal.textColor = Color.white;
            _windowStyle = s;
            return s;
        }
        catch (Exception e)
        {
            _windowStyleBroken = true;
            LogOnce(nameof(GetWindowStyle), e);
            return null;
        }
    }

    /// <summary>
    /// Used only for the untinted theme, where the window and editor boxes take their translucency
    /// from GUI.backgroundColor; ResetBackgroundColor undoes it after each draw.
    /// </summary>
    void SetBackgroundAlpha()
    {
        try { GUI.backgroundColor = new Color(1f, 1f, 1f, _opacity); }
        catch (Exception e) { LogOnce("GUI.backgroundColor", e); }
    }

    void ResetBackgroundColor()
    {
        try { GUI.backgroundColor = Color.white; } catch { }
    }

    // Only persist the opacity once the slider is released.
    void SaveOpacityIfNeeded()
    {
        if (!_opacityDirty) return;
        _opacityDirty = false;
        try { PrivateNotesPlugin.MenuOpacity.Value = _opacity; }
        catch (Exception e) { LogOnce("SaveOpacity", e); }
    }

    /// <summary>
    /// Default color of bracket box lines when no colored word sits inside the brackets.
    /// </summary>
    static readonly Color BoxLineColor = new(1f, 1f, 1f, 0.9f);

    /// <summary>
    /// Entries pair by index with PlayerPalette; RebuildWordList maps each name to the palette
    /// color at the same index.
    /// </summary>
    static readonly string[] ColorNames =
    {
        "red", "blue", "green", "pink", "orange", "yellow", "black", "white",
        "purple", "brown", "cyan", "lime", "maroon", "rose", "banana",
        "gray", "tan", "coral"
    };

    /// <summary>
    /// A game color id is used directly as an index here, so ids at or past the array length are
    /// ignored when player colors are refreshed.
    /// </summary>
    static readonly Color[] PlayerPalette =
    {
        Hex("C51111"), Hex("132ED1"), Hex("117F2D"), Hex("ED54BA"),
        Hex("EF7D0D"), Hex("F5F557"), Hex("3F474E"), Hex("D6E0F0"),
        Hex("6B2FBB"), Hex("71491E"), Hex("38FEDB"), Hex("50EF39"),
        Hex("6B2F2F"), Hex("FF8FA9"), Hex("FFFFBE"), Hex("8397A7"),
        Hex("A18F7A"), Hex("FF6B5B")
    };

    /// <summary>
    /// Parses six hex digits as RRGGBB into an opaque color, e.g. "80" for a channel gives 128 /
    /// 255 ≈ 0.502, and returns white if any part fails to parse.
    /// </summary>
    static Color Hex(string value)
    {
        try
        {
            int r = Convert.ToInt32(value.Substring(0, 2), 16);
            int g = Convert.ToInt32(value.Substring(2, 2), 16);
            int b = Convert.ToInt32(value.Substring(4, 2), 16);
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }
        catch
        {
            return Color.white;
        }
    }

    /// <summary>
    /// Screen-space rect in GUI coordinates, with y growing downward; the default position and size
    /// stay until LoadLayout finds a valid saved layout.
    /// </summary>
    Rect _window = new(140f, 100f, 700f, 480f);

    public NotesUi()
    {
        // The managed method is wrapped so the IL2CPP runtime can call it back as a window
        // function.
        _drawWindow = DelegateSupport.ConvertDelegate<GUI.WindowFunction>(new Action<int>(DrawWindow));

        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AmongUs",
            "PrivateNotes");

        // A failure here is ignored; the file reads and writes that follow then fail and are
        // logged or ignored on their own.
        try
        {
            Directory.CreateDirectory(_directory);
        }
        catch
        {
        }

        _temporaryPath = Path.Combine(_directory, "temporary.txt");
        _permanentPath = Path.Combine(_directory, "permanent.txt");
        _layoutPath = Path.Combine(_directory, "window.layout");

        _temporaryText = ReadFile(_temporaryPath);
        _permanentText = ReadFile(_permanentPath);
        // The saved baselines equal the loaded text, so nothing is rewritten until an edit. A file
        // that couldn't be read leaves a null baseline, so SaveNotes never overwrites it.
        _lastTemporarySaved = _temporaryText;
        _lastPermanentSaved = _permanentText;
        _temporaryText ??= "";
        _permanentText ??= "";
        LoadLayout();
        RebuildWordList();
        ApplyMenuColorSetting();
        // The configured opacity is clamped to 0.05–1, and any exception reading the setting falls
        // back to 0.93.
        try { _opacity = Mathf.Clamp(PrivateNotesPlugin.MenuOpacity.Value, MinOpacity, 1f); }
        catch { _opacity = 0.93f; }
    }

    /// <summary>
    /// Produces six uppercase hex digits; DrawSettings compares the result with the stored setting,
    /// ignoring case, to find the selected swatch.
    /// </summary>
    static string ColorToHex(Color c)
    {
        return Mathf.RoundToInt(c.r * 255f).ToString("X2") + Mathf.RoundToInt(c.g * 255f).ToString("X2") + Mathf.RoundToInt(c.b * 255f).ToString("X2");
    }

    /// <summary>
    /// Accepts surrounding whitespace and one or more leading '#', then requires exactly six hex
    /// digits, so " #1a2B3c " parses while the string "default" fails and leaves white.
    /// </summary>
    static bool TryParseHex(string value, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrWhiteSpace(value)) return false;
        string h = value.Trim().TrimStart('#');
        if (h.Length != 6) return false;
        try
        {
            int r = Convert.ToInt32(h.Substring(0, 2), 16);
            int g = Convert.ToInt32(h.Substring(2, 2), 16);
            int b = Convert.ToInt32(h.Substring(4, 2), 16);
            color = new Color(r / 255f, g / 255f, b / 255f, 1f);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any parseable hex setting becomes a tint darkened to 40 %, so a channel of 1.0 becomes 0.4;
    /// because _hasTint is reset first, a failed parse or an exception leaves the default theme.
    /// </summary>
    void ApplyMenuColorSetting()
    {
        // Default menu color is Among Us's own theme (no tint).
        _hasTint = false;
        try
        {
            if (TryParseHex(PrivateNotesPlugin.MenuColor.Value, out Color c))
            {
                _menuTint = new Color(c.r * 0.4f, c.g * 0.4f, c.b * 0.4f, 1f);
                _hasTint = true;
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(ApplyMenuColorSetting), e);
        }
    }

    /// <summary>
    /// Stores the choice in config and re-derives the tint at once; passing "default" fails the hex
    /// parse and so turns the tint off.
    /// </summary>
    void SetMenuColor(string hexOrDefault)
    {
        PrivateNotesPlugin.MenuColor.Value = hexOrDefault;
        ApplyMenuColorSetting();
    }

    /// <summary>
    /// The tint, or a fixed dark gray when no tint is set, always with alpha taken from the current
    /// opacity.
    /// </summary>
    Color BackgroundColor()
    {
        Color baseColor = _hasTint ? _menuTint : new Color(0.12f, 0.12f, 0.14f);
        return new Color(baseColor.r, baseColor.g, baseColor.b, _opacity);
    }

    /// <summary>
    /// Deduplicates by location, exception type and message, so the same failure repeating every
    /// frame produces one log line, while a new message logs again.
    /// </summary>
    void LogOnce(string where, Exception e)
    {
        string key = where + ":" + e.GetType().Name + ":" + e.Message;
        if (_loggedErrors.Add(key))
        {
            PrivateNotesPlugin.Logger.LogError("[" + where + "] " + e);
        }
    }

    /// <summary>
    /// A missing file yields "", so the page is writable; a read error yields null, which blocks
    /// writes. Carriage returns are stripped because line splitting and caret math assume '\n'
    /// only.
    /// </summary>
    string ReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Replace("\r", "") : "";
        }
        catch (Exception e)
        {
            LogOnce(nameof(ReadFile), e);
            return null;
        }
    }

    /// <summary>
    /// The page being edited; the settings tab does not change which page this returns.
    /// </summary>
    string CurrentText
    {
        get => _permanentTab ? _permanentText : _temporaryText;
    }

    /// <summary>
    /// Every edit goes through here and saves at once, so each keystroke rewrites the changed
    /// page's file.
    /// </summary>
    void SetText(string value)
    {
        if (_permanentTab) _permanentText = value;
        else _temporaryText = value;
        SaveNotes();
    }

    /// <summary>
    /// True while the window is open and the user is typing in the editor or choosing a new toggle
    /// key.
    /// </summary>
    public bool BlocksKeyboard
    {
        get => _visible && (_editorFocused || _rebinding);
    }

    /// <summary>
    /// Input.mousePosition has its origin at the bottom left, so y is flipped into GUI space, e.g.
    /// y 1000 on a 1080 px screen becomes 80; an active drag, resize or selection blocks even
    /// outside the window.
    /// </summary>
    public bool BlocksMouse()
    {
        if (!_visible) return false;
        if (_dragging || _resizing || _selecting) return true;
        Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        return _window.Contains(m);
    }

    /// <summary>
    /// Blocks whenever the keyboard is blocked, and otherwise only while a mouse button is held or
    /// released over the window or during a drag.
    /// </summary>
    public bool BlocksKeyboardJoystick()
    {
        if (BlocksKeyboard) return true;
        if (!BlocksMouse()) return false;
        return Input.GetMouseButton(0) || Input.GetMouseButton(1)
            || Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1);
    }

    /// <summary>
    /// Ignores a second request in the same frame and refuses to toggle while typing or rebinding,
    /// then clears all interaction state so nothing carries over between open and closed.
    /// </summary>
    void ToggleWindow(string source)
    {
        if (Time.frameCount == _lastToggleFrame) return;
        if (_visible && (_editorFocused || _rebinding)) return;
        _lastToggleFrame = Time.frameCount;
        _visible = !_visible;
        _dragging = false;
        _resizing = false;
        _selecting = false;
        _rebinding = false;
        _editorFocused = false;
        if (_visible) _focusRequest = true;
        PrivateNotesPlugin.Logger.LogInfo("Toggle via " + source + ", visible = " + _visible);
    }

    /// <summary>
    /// Runs every frame even while hidden, so the toggle key and scene tracking keep working; each
    /// part that throws is logged once and the frame continues.
    /// </summary>
    public void Update()
    {
        try
        {
            KeyCode key = PrivateNotesPlugin.ToggleKey.Value;
            bool pressed = false;
            try { pressed = Input.GetKeyDown(key); } catch (Exception e) { LogOnce("Input.GetKeyDown", e); }
            if (pressed) ToggleWindow("Update");

            HandleMouse();

            string scene = SceneManager.GetActiveScene().name;
            if (!string.Equals(scene, _lastScene, StringComparison.Ordinal))
            {
                _lastScene = scene;
                PrivateNotesPlugin.Logger.LogInfo("Scene: " + scene);
                // The gameplay check runs before the end check, so temporary notes are cleared
                // once per match, at the first end scene after a gameplay scene.
                if (IsGameplayScene(scene)) _sawGameplay = true;
                if (_sawGameplay && IsEndScene(scene))
                {
                    ClearTemporaryNotes();
                    _sawGameplay = false;
                }
            }

            // Name colors are rescanned at most every 0.75 s of unscaled time, and only while the
            // window is open.
            if (_visible && Time.unscaledTime >= _playerRefresh)
            {
                _playerRefresh = Time.unscaledTime + 0.75f;
                RefreshPlayerColors();
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(Update), e);
        }
    }

    /// <summary>
    /// Called once per IMGUI event; input events are handled before the hidden check so the toggle
    /// key still works while the window is closed.
    /// </summary>
    public void OnGUI()
    {
        try
        {
            if (!_loggedFirstGui)
            {
                _loggedFirstGui = true;
                PrivateNotesPlugin.Logger.LogInfo("OnGUI is being called");
            }

            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown)
            {
                // Key priority is rebinding first, which consumes every KeyDown, then the toggle
                // key, then editor keys, which are consumed only when HandleEditorKey uses them.
                if (_visible && _rebinding)
                {
                    HandleRebindKey(e);
                    e.Use();
                }
                else if (e.keyCode == PrivateNotesPlugin.ToggleKey.Value)
                {
                    ToggleWindow("OnGUI");
                }
                else if (_visible && _editorFocused && HandleEditorKey(e))
                {
                    e.Use();
                }
            }
            else if (e != null && e.type == EventType.ScrollWheel)
            {
                if (_visible && _window.Contains(e.mousePosition))
                {
                    // One line per wheel event whatever the delta size; DrawEditor clamps the
                    // result to the text.
                    _scrollY += e.delta.y > 0f ? 1 : -1;
                    e.Use();
                }
            }

            if (!_visible) return;
            EnsureStyles();

            _window.width = Mathf.Max(MinWidth, _window.width);
            _window.height = Mathf.Max(MinHeight, _window.height);

            // Without a tint, the default skinned window is drawn with translucency from
            // backgroundColor; with a tint, an unskinned window is drawn and DrawWindow paints its
            // own fill.
            bool plain = !_hasTint;
            GUIStyle ws = plain ? null : GetWindowStyle();

            if (plain) SetBackgroundAlpha();
            try
            {
                if (ws != null)
                {
                    try
                    {
                        // If the styled call throws, the style is marked broken and the default
                        // window is drawn this frame; from then on GetWindowStyle returns null.
                        _window = GUI.Window(WindowId, _window, _drawWindow, "", ws);
                    }
                    catch (Exception ex)
                    {
                        _windowStyleBroken = true;
                        LogOnce("GUI.Window(style)", ex);
                        _window = GUI.Window(WindowId, _window, _drawWindow, "PRIVATE NOTES");
                    }
                }
                else
                {
                    _window = GUI.Window(WindowId, _window, _drawWindow, "PRIVATE NOTES");
                }
            }
            finally
            {
                // Resets in finally so the translucent background color does not leak into GUI
                // drawn after this window.
                if (plain) ResetBackgroundColor();
            }

            if (_focusRequest)
            {
                _focusRequest = false;
                try { GUI.BringWindowToFront(WindowId); }
                catch (Exception ex) { LogOnce("BringWindowToFront", ex); }
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(OnGUI), e);
        }
    }

    /// <summary>
    /// Character-only events with KeyCode.None are skipped so rebinding waits for a real key;
    /// Escape cancels; marking this frame as a toggle frame stops the same press from also toggling
    /// the window.
    /// </summary>
    void HandleRebindKey(Event e)
    {
        if (e.keyCode == KeyCode.None) return;
        _rebinding = false;
        if (e.keyCode == KeyCode.Escape) return;
        PrivateNotesPlugin.ToggleKey.Value = e.keyCode;
        _lastToggleFrame = Time.frameCount;
        PrivateNotesPlugin.Logger.LogInfo("Toggle key changed to " + e.keyCode);
    }

    /// <summary>
    /// Substring checks ignoring case, so any scene name containing these words counts.
    /// </summary>
    static bool IsGameplayScene(string scene)
    {
        return scene.IndexOf("OnlineGame", StringComparison.OrdinalIgnoreCase) >= 0
            || scene.IndexOf("LocalGame", StringComparison.OrdinalIgnoreCase) >= 0
            || scene.IndexOf("Tutorial", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool IsEndScene(string scene)
    {
        return scene.IndexOf("EndGame", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The "" baseline matches the emptied text, so nothing is rewritten until the next edit. The
    /// caret is reset only when the temporary page is the current one, because caret indexes belong
    /// to the shown page.
    /// </summary>
    void ClearTemporaryNotes()
    {
        _temporaryText = "";
        _lastTemporarySaved = "";
        if (!_permanentTab)
        {
            _caret = 0;
            _selAnchor = -1;
        }
        try { if (File.Exists(_temporaryPath)) File.Delete(_temporaryPath); } catch { }
    }

    /// <summary>
    /// Palette names go in first, then a "grey" alias for the "gray" entry, and then player names,
    /// which override a color word with the same name.
    /// </summary>
    void RebuildWordList()
    {
        _wordColors.Clear();
        for (int i = 0; i < ColorNames.Length && i < PlayerPalette.Length; i++)
        {
            _wordColors[ColorNames[i]] = PlayerPalette[i];
        }
        _wordColors["grey"] = PlayerPalette[15];
        foreach (KeyValuePair<string, Color> kv in _playerColors)
        {
            _wordColors[kv.Key] = kv.Value;
        }
        // Longest first lets a multi-word name win over a color inside it: for a player named "Red
        // Fox", "Red Fox" is tried before "red" at the same position.
        _wordList = _wordColors.Keys.OrderByDescending(x => x.Length).ToList();
    }

    /// <summary>
    /// Cleared first so players who are gone drop out. The word list is rebuilt even after an
    /// exception, so it always matches whatever entries were collected.
    /// </summary>
    void RefreshPlayerColors()
    {
        _playerColors.Clear();
        try
        {
            // FindObjectsOfTypeAll also returns inactive and non-scene instances, so entries
            // without data or a name are skipped below.
            Il2CppArrayBase<UnityEngine.Object> players = Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerControl>());
            foreach (UnityEngine.Object o in players)
            {
                PlayerControl player = o.TryCast<PlayerControl>();
                if (player == null) continue;
                object data = GetMember(player, "Data");
                if (data == null) continue;
                string name = GetMember(data, "PlayerName")?.ToString();
                if (string.IsNullOrWhiteSpace(name)) continue;
                object outfit = GetMember(data, "DefaultOutfit");
                // The color id is read from the default outfit first, then from the data object
                // itself; ids that are not integers or fall outside the palette are skipped.
                object id = outfit == null ? null : GetMember(outfit, "ColorId");
                if (id == null) id = GetMember(data, "ColorId");
                if (id == null || !int.TryParse(id.ToString(), out int colorId)) continue;
                if (colorId >= 0 && colorId < PlayerPalette.Length)
                {
                    _playerColors[name] = PlayerPalette[colorId];
                }
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(RefreshPlayerColors), e);
        }
        RebuildWordList();
    }

    /// <summary>
    /// Looks up an instance property, then a field, public or not, by name through reflection; any
    /// exception during lookup or reading returns null, and callers pass only non-null instances.
    /// </summary>
    static object GetMember(object instance, string name)
    {
        Type type = instance.GetType();
        try
        {
            PropertyInfo p = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (p != null) return p.GetValue(instance);
            FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f?.GetValue(instance);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans left to right, trying the word list only where a word can start, and requires a
    /// non-word character or the line end after a match. In "red!" the word "red" matches at 0, but
    /// nothing matches in "reddish". Each match jumps past itself, so spans never overlap and come
    /// out in ascending order.
    /// </summary>
    List<Span> FindSpans(string line)
    {
        List<Span> spans = new();
        int i = 0;
        while (i < line.Length)
        {
            bool atWordStart = i == 0 || !IsWordChar(line[i - 1]);
            bool matched = false;
            if (atWordStart)
            {
                foreach (string word in _wordList)
                {
                    int end = i + word.Length;
                    if (end > line.Length) continue;
                    if (string.Compare(line, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    bool atWordEnd = end == line.Length || !IsWordChar(line[end]);
                    if (!atWordEnd) continue;
                    spans.Add(new Span { Start = i, Length = word.Length, Color = _wordColors[word] });
                    i = end;
                    matched = true;
                    break;
                }
            }
            if (!matched) i++;
        }
        return spans;
    }

    /// <summary>
    /// Packs rounded RGB into 24 bits and ignores alpha, e.g. (1, 0.2, 0) becomes 255 &lt;&lt; 16 |
    /// 51 &lt;&lt; 8 | 0.
    /// </summary>
    static int ColorKey(Color c)
    {
        return Mathf.RoundToInt(c.r * 255f) << 16 | Mathf.RoundToInt(c.g * 255f) << 8 | Mathf.RoundToInt(c.b * 255f);
    }

    /// <summary>
    /// Copies the row style with all text states set to one color; the cache is keyed by RGB only,
    /// so the first style cached for an RGB is reused whatever the alpha.
    /// </summary>
    GUIStyle GetColorStyle(Color color)
    {
        int key = ColorKey(color);
        if (_colorStyles.TryGetValue(key, out GUIStyle cached) && cached != null) return cached;

        GUIStyle s = new GUIStyle(_rowStyle);
        s.normal.textColor = color;
        s.hover.textColor = color;
        s.active.textColor = color;
        s.focused.textColor = color;
        _colorStyles[key] = s;
        return s;
    }

    /// <summary>
    /// Each segment is its own label, placed after the measured width of the text before it and
    /// clipped at the row's right edge, with a 4 px minimum width.
    /// </summary>
    void DrawSegment(string line, int start, int length, float x, float y, float maxWidth, Color? color)
    {
        float offset = Measure(line.Substring(0, start));
        float width = Mathf.Max(4f, maxWidth - offset);
        GUIStyle style = color.HasValue ? GetColorStyle(color.Value) : _rowStyle;
        GUI.Label(new Rect(x + offset, y, width, RowH), line.Substring(start, length), style);
    }

    /// <summary>
    /// A line with no color words is drawn as one label; otherwise plain and colored segments
    /// alternate so every character is drawn exactly once.
    /// </summary>
    void DrawRowText(string line, float x, float y, float maxWidth)
    {
        if (line.Length == 0) return;
        List<Span> spans = FindSpans(line);
        if (spans.Count == 0)
        {
            GUI.Label(new Rect(x, y, maxWidth, RowH), line, _rowStyle);
            return;
        }

        int pos = 0;
        foreach (Span span in spans)
        {
            if (span.Start > pos) DrawSegment(line, pos, span.Start - pos, x, y, maxWidth, null);
            DrawSegment(line, span.Start, span.Length, x, y, maxWidth, span.Color);
            pos = span.Start + span.Length;
        }
        if (pos < line.Length) DrawSegment(line, pos, line.Length - pos, x, y, maxWidth, null);
    }

    static void SetOffset(RectOffset offset, int left, int right, int top, int bottom)
    {
        offset.left = left;
        offset.right = right;
        offset.top = top;
        offset.bottom = bottom;
    }

    /// <summary>
    /// Built lazily inside a GUI call because GUI.skin is only usable there; _rowStyle is the
    /// guard, so all styles are created together once.
    /// </summary>
    void EnsureStyles()
    {
        if (_rowStyle != null) return;

        _rowStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            wordWrap = false,
            richText = false,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip
        };
        // Zero padding and margin make label positions match the widths Measure returns, which the
        // caret, selection and markers rely on.
        SetOffset(_rowStyle.padding, 0, 0, 0, 0);
        SetOffset(_rowStyle.margin, 0, 0, 0, 0);

        _smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
        _smallRightStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = false, alignment = TextAnchor.MiddleRight };
        _headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };

        try
        {
            _barWidth = _rowStyle.CalcSize(new GUIContent("|")).x;
            _underscoreWidth = _rowStyle.CalcSize(new GUIContent("_")).x;
        }
        catch (Exception e)
        {
            LogOnce("CalcSize", e);
        }
    }

    /// <summary>
    /// One 1×1 texture per color, keyed with alpha in the top byte, e.g. alpha 0.45 rounds to 115
    /// and is shifted left by 24; HideAndDontSave keeps the texture out of scene unloads.
    /// </summary>
    GUIStyle GetFillStyle(Color color)
    {
        int key = Mathf.RoundToInt(color.a * 255f) << 24 | ColorKey(color);
        if (_fillStyles.TryGetValue(key, out GUIStyle cached) && cached != null) return cached;

        Texture2D tex = new Texture2D(1, 1);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixel(0, 0, color);
        tex.Apply();
        GUIStyle s = new GUIStyle();
        s.normal.background = tex;
        _fillStyles[key] = s;
        return s;
    }

    /// <summary>
    /// Same as GetFillStyle but with every state using the texture, so a swatch button keeps its
    /// color when hovered or pressed; it has its own cache because the styles differ.
    /// </summary>
    GUIStyle GetButtonFillStyle(Color color)
    {
        int key = Mathf.RoundToInt(color.a * 255f) << 24 | ColorKey(color);
        if (_buttonFillStyles.TryGetValue(key, out GUIStyle cached) && cached != null) return cached;

        Texture2D tex = new Texture2D(1, 1);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.SetPixel(0, 0, color);
        tex.Apply();
        GUIStyle s = new GUIStyle();
        s.normal.background = tex;
        s.hover.background = tex;
        s.active.background = tex;
        s.focused.background = tex;
        _buttonFillStyles[key] = s;
        return s;
    }

    /// <summary>
    /// Tries a styled GUI.Box first and, once that throws, a tinted DrawTexture; once both have
    /// failed, fills become no-ops and callers draw plain boxes instead.
    /// </summary>
    void FillRect(Rect rect, Color color)
    {
        if (_fillBroken) return;
        if (!_boxFillBroken)
        {
            try
            {
                GUI.Box(rect, GUIContent.none, GetFillStyle(color));
                return;
            }
            catch (Exception e)
            {
                _boxFillBroken = true;
                LogOnce("FillRect(Box)", e);
            }
        }

        try
        {
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
        }
        catch (Exception e)
        {
            _fillBroken = true;
            LogOnce("FillRect(DrawTexture)", e);
        }
        finally
        {
            // GUI.color is reset even on failure so the tint does not spill onto later GUI.
            try { GUI.color = Color.white; } catch { }
        }
    }

    /// <summary>
    /// Draws the underline as a row of underscores in the color, shifted 2 px down; a 50 px width
    /// with 8 px underscores gives ceil(50 / 8) = 7, and the label clips any overhang.
    /// </summary>
    void DrawUnderline(float x, float y, float width, Color color)
    {
        if (width < 1f) return;
        float charWidth = _underscoreWidth > 1f ? _underscoreWidth : 8f;
        int count = Mathf.Max(1, Mathf.CeilToInt(width / charWidth));
        GUI.Label(new Rect(x, y + 2f, width, RowH), new string('_', count), GetColorStyle(color));
    }

    static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    /// <summary>
    /// Finds the word ending right before index, e.g. "bob!" with index 3 gives start 0 and end 3,
    /// and returns false when no word character precedes it.
    /// </summary>
    static bool TryGetWordBefore(string line, int index, out int start, out int end)
    {
        end = index;
        start = index;
        while (start > 0 && IsWordChar(line[start - 1])) start--;
        return start < end;
    }

    static bool TryGetWordAfter(string line, int index, out int start, out int end)
    {
        start = index + 1;
        end = start;
        while (end < line.Length && IsWordChar(line[end])) end++;
        return end > start;
    }

    /// <summary>
    /// Any '!' underlines the whole row, in the color of the first '!' whose preceding word is a
    /// known color word, otherwise white; "sus red!" underlines the row in red's palette color.
    /// Each '@' underlines the word after it, or else the word before it, in that word's color or
    /// white.
    /// </summary>
    void DrawMarkers(string line, float textX, float rowX, float y, float rowWidth)
    {
        if (line.IndexOf('!') < 0 && line.IndexOf('@') < 0) return;

        bool rowMarked = false;
        bool rowColored = false;
        Color rowColor = Color.white;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '!')
            {
                rowMarked = true;
                if (!rowColored && TryGetWordBefore(line, i, out int wordStart, out int wordEnd))
                {
                    string word = line.Substring(wordStart, wordEnd - wordStart);
                    if (_wordColors.TryGetValue(word, out Color found))
                    {
                        rowColor = found;
                        rowColored = true;
                    }
                }
            }
            else if (ch == '@')
            {
                if (TryGetWordAfter(line, i, out int from, out int to) || TryGetWordBefore(line, i, out from, out to))
                {
                    string tagged = line.Substring(from, to - from);
                    Color color = _wordColors.TryGetValue(tagged, out Color known) ? known : Color.white;
                    float left = Measure(line.Substring(0, from));
                    float right = Measure(line.Substring(0, to));
                    DrawUnderline(textX + left, y, right - left, color);
                }
            }
        }
        // The row underline starts at the unscrolled row position and spans the editor width,
        // while '@' underlines follow the scrolled text.
        if (rowMarked) DrawUnderline(rowX, y, rowWidth, rowColor);
    }

    /// <summary>
    /// A group makes drawing coordinates local to the editor and clips to it; after one failure,
    /// groups are never tried again and callers use absolute coordinates.
    /// </summary>
    bool TryBeginGroup(Rect rect)
    {
        if (_groupBroken) return false;
        try
        {
            GUI.BeginGroup(rect);
            return true;
        }
        catch (Exception e)
        {
            _groupBroken = true;
            LogOnce("BeginGroup", e);
            return false;
        }
    }

    void TryEndGroup(bool began)
    {
        if (!began) return;
        try { GUI.EndGroup(); }
        catch (Exception e) { LogOnce("EndGroup", e); }
    }

    /// <summary>
    /// Editor rect in window-local coordinates; DrawWindow draws with it directly, and HandleMouse
    /// adds the window position for screen hit testing.
    /// </summary>
    Rect EditorLocal()
    {
        return new Rect(12f, BoxTop, _window.width - 24f, _window.height - BoxTop - BottomReserve);
    }

    /// <summary>
    /// At least one row, and a partly visible row is not counted.
    /// </summary>
    static int VisibleRows(Rect box)
    {
        return Mathf.Max(1, (int)(box.height / RowH));
    }

    /// <summary>
    /// Caret, selection and scroll are reset because their indexes belong to the page being left.
    /// </summary>
    void SwitchTab(bool permanent)
    {
        _permanentTab = permanent;
        _settingsTab = false;
        _rebinding = false;
        _confirmClear = false;
        _caret = 0;
        _selAnchor = -1;
        _scrollY = 0;
        _scrollX = 0f;
    }

    /// <summary>
    /// Drops focus and selection so keys cannot edit a page that is not shown.
    /// </summary>
    void OpenSettings()
    {
        _settingsTab = true;
        _rebinding = false;
        _editorFocused = false;
        _selecting = false;
        _confirmClear = false;
        _selAnchor = -1;
    }

    /// <summary>
    /// Runs inside GUI.Window, so coordinates are window-local; drawing, tabs, the editor or
    /// settings and the footer are all laid out against the current width and height.
    /// </summary>
    void DrawWindow(int id)
    {
        try
        {
            EnsureStyles();
            float w = _window.width;
            float h = _window.height;

            ResetBackgroundColor();
            if (_hasTint)
            {
                FillRect(new Rect(0f, 0f, w, h), BackgroundColor());
                // When fills have failed, a plain skin box serves as the background.
                if (_fillBroken) GUI.Box(new Rect(0f, 0f, w, h), GUIContent.none);
            }
            else
            {
                SetBackgroundAlpha();
                GUI.Box(new Rect(0f, 0f, w, h), GUIContent.none);
                ResetBackgroundColor();
            }

            GUI.Label(new Rect(12f, 3f, 250f, 28f), "PRIVATE NOTES", _headerStyle);
            // Closing saves the layout and returns at once, skipping the rest of the window for
            // this pass.
            if (GUI.Button(new Rect(w - 34f, 4f, 26f, RowH), "X"))
            {
                _visible = false;
                _editorFocused = false;
                _rebinding = false;
                SaveLayout();
                return;
            }

            bool temporaryActive = !_settingsTab && !_permanentTab;
            bool permanentActive = !_settingsTab && _permanentTab;
            bool settingsActive = _settingsTab;
            // GUI.Toggle returns the new state, and the "&& !active" test means clicking the tab
            // already shown does nothing.
            if (GUI.Toggle(new Rect(12f, 36f, 105f, 26f), temporaryActive, "Temporary", GUI.skin.button) && !temporaryActive) SwitchTab(false);
            if (GUI.Toggle(new Rect(123f, 36f, 105f, 26f), permanentActive, "Permanent", GUI.skin.button) && !permanentActive) SwitchTab(true);
            if (GUI.Toggle(new Rect(234f, 36f, 105f, 26f), settingsActive, "Settings", GUI.skin.button) && !settingsActive) OpenSettings();

            string hint = _settingsTab ? "Change things as u disire :3" : _permanentTab ? "Saved forever" : "Deleted once round ends";
            GUI.Label(new Rect(350f, 36f, w - 12f - 350f, 26f), hint, _smallRightStyle);

            if (_settingsTab)
            {
                // The settings page has no footer, so it reserves only the header height at the
                // bottom instead of BottomReserve.
                DrawSettings(new Rect(12f, BoxTop, w - 24f, h - BoxTop - HeaderHeight));
            }
            else
            {
                DrawEditor(EditorLocal());
                // The footer shows the currently configured toggle key, so it follows a rebind at
                // once.
                GUI.Label(new Rect(12f, h - 40f, w - 12f - 130f, 34f), "By Jane Doe (jdoe) - Press " + PrivateNotesPlugin.ToggleKey.Value + " to toggle window.", _smallStyle);

                float clearX = w - 12f - 105f;
                // Two-step clear: the first click arms it, the second empties the current page
                // through SetText, which writes the now empty file, and resets caret and scroll.
                if (GUI.Button(new Rect(clearX, h - 38f, 105f, 26f), _confirmClear ? "Confirm clear" : "Clear notes"))
                {
                    if (_confirmClear)
                    {
                        SetText("");
                        _caret = 0;
                        _selAnchor = -1;
                        _scrollY = 0;
                        _scrollX = 0f;
                        _confirmClear = false;
                    }
                    else
                    {
                        _confirmClear = true;
                    }
                }
                // Cancel appears only while armed; switching tabs or opening settings also
                // disarms.
                if (_confirmClear && GUI.Button(new Rect(clearX - 70f, h - 38f, 65f, 26f), "Cancel")) _confirmClear = false;
            }

            // Only a visual grip; the 24×24 px area that starts a resize is hit-tested in
            // HandleMouse.
            GUI.Label(new Rect(w - 22f, h - 22f, 18f, 18f), "◢");
            if (!_hasTint) SetBackgroundAlpha();
        }
        catch (Exception e)
        {
            LogOnce(nameof(DrawWindow), e);
        }
    }

    /// <summary>
    /// Laid out top-down with a running y. Swatches are 34 px on a 42 px stride, so perRow = (width
    /// + 8) / 42; a 676 px box gives 16 per row, and the 18 palette colors take 2 rows.
    /// </summary>
    void DrawSettings(Rect box)
    {
        float x = box.x;
        float y = box.y;

        GUI.Label(new Rect(x, y, box.width, 24f), "MENU COLOR", _headerStyle);
        y += HeaderHeight;

        int perRow = Mathf.Max(1, (int)((box.width + 8f) / 42f));
        string current = PrivateNotesPlugin.MenuColor.Value;
        for (int i = 0; i < PlayerPalette.Length; i++)
        {
            Rect swatch = new Rect(x + i % perRow * 42f, y + i / perRow * 42f, 34f, 34f);
            string hex = ColorToHex(PlayerPalette[i]);
            if (string.Equals(current, hex, StringComparison.OrdinalIgnoreCase))
            {
                // The selected swatch is marked by a 40×40 white square drawn just behind it.
                FillRect(new Rect(swatch.x - 3f, swatch.y - 3f, 40f, 40f), Color.white);
            }

            bool clicked;
            try
            {
                clicked = GUI.Button(swatch, GUIContent.none, GetButtonFillStyle(PlayerPalette[i]));
            }
            catch (Exception e)
            {
                LogOnce("ColorSwatch", e);
                // If the filled style fails, the swatch falls back to a skin button labeled with
                // the first letter of its color name.
                clicked = GUI.Button(swatch, ColorNames[i].Substring(0, 1).ToUpperInvariant());
            }
            if (clicked) SetMenuColor(hex);
        }

        int rows = (PlayerPalette.Length + perRow - 1) / perRow;
        y += rows * 42f + 4f;
        // "default" is not valid hex, so choosing it clears the tint.
        if (GUI.Button(new Rect(x, y, 130f, 28f), _hasTint ? "Default" : "Default (active)")) SetMenuColor("default");
        y += 44f;

        GUI.Label(new Rect(x, y, box.width, 24f), "MENU TRANSPARENCY", _headerStyle);
        y += HeaderHeight;

        // The slider shows transparency as 1 - opacity over 0 to 0.95; opacity 0.93 shows as "7%
        // transparent". With the slider broken, "-" and "+" buttons step by 0.05 instead.
        float transparency = 1f - _opacity;
        float newTransparency = transparency;
        if (!_sliderBroken)
        {
            try
            {
                newTransparency = GUI.HorizontalSlider(new Rect(x, y + 6f, 300f, 20f), transparency, 0f, 0.95f);
            }
            catch (Exception e)
            {
                _sliderBroken = true;
                LogOnce("HorizontalSlider", e);
            }
        }
        if (_sliderBroken)
        {
            if (GUI.Button(new Rect(x, y, 40f, 26f), "-")) newTransparency = Mathf.Max(0f, transparency - 0.05f);
            if (GUI.Button(new Rect(x + 46f, y, 40f, 26f), "+")) newTransparency = Mathf.Min(0.95f, transparency + 0.05f);
        }
        // Approximately avoids marking the value dirty for float noise when the slider did not
        // move.
        if (!Mathf.Approximately(newTransparency, transparency))
        {
            _opacity = Mathf.Clamp(1f - newTransparency, MinOpacity, 1f);
            _opacityDirty = true;
        }
        GUI.Label(new Rect(x + 312f, y, 120f, 26f), Mathf.RoundToInt((1f - _opacity) * 100f) + "% transparent", _smallStyle);
        y += 36f;

        GUI.Label(new Rect(x, y, box.width, 24f), "MENU KEY", _headerStyle);
        y += HeaderHeight;

        string keyLabel = _rebinding
            ? "Press any key...  (Esc cancels)"
            : "Key: " + PrivateNotesPlugin.ToggleKey.Value + "   (click to change)";
        // Clicking toggles waiting for a key; the next real KeyDown is taken by HandleRebindKey,
        // and a click outside the window cancels.
        if (GUI.Button(new Rect(x, y, 300f, 30f), keyLabel)) _rebinding = !_rebinding;
        y += 38f;

        GUI.Label(new Rect(x, y, box.width, 40f), "The key opens and closes this window. Both settings are saved automatically.", _smallStyle);
    }

    /// <summary>
    /// Draws only the visible rows of the current page inside a clip group. Selection, text,
    /// markers and boxes are drawn per row in that order, then the blinking caret on top.
    /// </summary>
    void DrawEditor(Rect box)
    {
        if (_hasTint)
        {
            FillRect(box, new Color(0f, 0f, 0f, 0.3f * _opacity));
            if (_fillBroken) GUI.Box(box, GUIContent.none);
        }
        else
        {
            SetBackgroundAlpha();
            GUI.Box(box, GUIContent.none);
            ResetBackgroundColor();
        }

        bool grouped = TryBeginGroup(box);
        try
        {
            Vector2 origin = grouped ? Vector2.zero : new Vector2(box.x, box.y);
            string text = CurrentText;
            // Caret and anchor are clamped because the page text may have changed since they were
            // set, e.g. after the temporary page was cleared.
            _caret = Mathf.Clamp(_caret, 0, text.Length);
            if (_selAnchor > text.Length) _selAnchor = text.Length;

            string[] lines = text.Split('\n');
            int visible = VisibleRows(box);
            if (_ensureCaretVisible)
            {
                _ensureCaretVisible = false;
                // Pending caret scrolling is applied before the scroll clamp below, so the clamp
                // always has the final say.
                EnsureCaretVisible(text, lines, box, visible);
            }
            _scrollY = Mathf.Clamp(_scrollY, 0, Mathf.Max(0, lines.Length - visible));
            // Horizontal scrolling needs the group's clipping; without it the offset is forced to
            // 0 and text is limited to the box width.
            if (!grouped) _scrollX = 0f;
            _scrollX = Mathf.Max(0f, _scrollX);
            float textWidth = grouped ? 4000f : box.width - 16f;

            // Character index where each line starts, counting one extra for each '\n': "ab\ncd"
            // gives starts 0 and 3.
            int[] lineStarts = new int[lines.Length];
            int offset = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                lineStarts[i] = offset;
                offset += lines[i].Length + 1;
            }

            bool hasSelection = HasSelection();
            int selStart = 0;
            int selEnd = 0;
            if (hasSelection) GetSelection(text.Length, out selStart, out selEnd);

            float textX = origin.x + PadX - _scrollX;
            for (int row = 0; row < visible; row++)
            {
                int index = _scrollY + row;
                if (index >= lines.Length) continue;

                float rowY = origin.y + row * RowH;
                string line = lines[index];
                if (hasSelection)
                {
                    int lineStart = lineStarts[index];
                    int lineEnd = lineStart + line.Length;
                    int from = Mathf.Max(selStart, lineStart);
                    int to = Mathf.Min(selEnd, lineEnd);
                    bool coversBreak = selEnd > lineEnd && selStart <= lineEnd;
                    if (from < to || coversBreak)
                    {
                        float left = Measure(line.Substring(0, Mathf.Clamp(from - lineStart, 0, line.Length)));
                        float right = Measure(line.Substring(0, Mathf.Clamp(Mathf.Max(from, to) - lineStart, 0, line.Length)));
                        if (coversBreak) right += 7f;
                        FillRect(new Rect(textX + left, rowY + 1f, right - left, 20f), new Color(0.2f, 0.5f, 1f, 0.45f));
                    }
                }

                DrawRowText(line, textX, rowY, textWidth);
                DrawMarkers(line, textX, origin.x + PadX, rowY, box.width - 16f);
                DrawBoxes(line, textX, rowY);
            }

            if (text.Length == 0 && !_editorFocused)
            {
                // The placeholder shows only while the page is empty and the editor is not
                // focused.
                GUI.Label(new Rect(origin.x + PadX, origin.y, box.width - 16f, RowH), "Type here..", GetColorStyle(new Color(0.55f, 0.55f, 0.55f, 1f)));
            }

            // The caret blinks half a second on and half off: (int)(t * 2) is even for t in [0,
            // 0.5), [1, 1.5) and so on.
            if (_editorFocused && (int)(Time.unscaledTime * 2f) % 2 == 0)
            {
                GetLineCol(text, _caret, out int caretLine, out int caretCol);
                int caretRow = caretLine - _scrollY;
                if (caretRow >= 0 && caretRow < visible && caretLine < lines.Length)
                {
                    string caretText = lines[caretLine];
                    float caretX = textX + Measure(caretText.Substring(0, Mathf.Clamp(caretCol, 0, caretText.Length)));
                    // The bar glyph is shifted left by half its width so it sits centered on the
                    // character boundary.
                    GUI.Label(new Rect(caretX - _barWidth / 2f, origin.y + caretRow * RowH, 16f, RowH), "|", _rowStyle);
                }
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(DrawEditor), e);
        }
        finally
        {
            TryEndGroup(grouped);
        }
    }

    /// <summary>
    /// Width is the size of s followed by "|" minus the size of "|" alone, giving the x position
    /// right after the last character; without a style, or on error, it falls back to 8 px per
    /// character.
    /// </summary>
    float Measure(string s)
    {
        if (s.Length == 0) return 0f;
        if (_rowStyle == null) return s.Length * 8f;
        try
        {
            float withBar = _rowStyle.CalcSize(new GUIContent(s + "|")).x;
            float bar = _rowStyle.CalcSize(new GUIContent("|")).x;
            return Mathf.Max(0f, withBar - bar);
        }
        catch (Exception e)
        {
            LogOnce(nameof(Measure), e);
            return s.Length * 8f;
        }
    }

    static void GetLineCol(string text, int caret, out int line, out int col)
    {
        line = 0;
        int lineStart = 0;
        int limit = Mathf.Min(caret, text.Length);
        for (int i = 0; i < limit; i++)
        {
            if (text[i] == '\n')
            {
                line++;
                lineStart = i + 1;
            }
        }
        col = caret - lineStart;
    }

    static int IndexFromLineCol(string text, int line, int col)
    {
        int start = 0;
        for (int i = 0; i < line; i++)
        {
            int next = text.IndexOf('\n', start);
            if (next < 0) break;
            start = next + 1;
        }
        int end = text.IndexOf('\n', start);
        if (end < 0) end = text.Length;
        return start + Mathf.Max(0, Mathf.Min(col, end - start));
    }

    void EnsureCaretVisible(string text, string[] lines, Rect box, int visible)
    {
        GetLineCol(text, _caret, out int line, out int col);
        if (line < _scrollY) _scrollY = line;
        else if (line >= _scrollY + visible) _scrollY = line - visible + 1;

        if (line < lines.Length)
        {
            float x = Measure(lines[line].Substring(0, Mathf.Min(col, lines[line].Length)));
            float view = box.width - 16f;
            if (x < _scrollX) _scrollX = Mathf.Max(0f, x - 24f);
            else if (x > _scrollX + view) _scrollX = x - view + 24f;
        }
    }

    bool HasSelection()
    {
        return _selAnchor >= 0 && _selAnchor != _caret;
    }

    /// <summary>
    /// Returns the ordered bounds, both clamped to the text length.
    /// </summary>
    void GetSelection(int length, out int start, out int end)
    {
        int anchor = Mathf.Clamp(_selAnchor, 0, length);
        int caret = Mathf.Clamp(_caret, 0, length);
        start = Mathf.Min(anchor, caret);
        end = Mathf.Max(anchor, caret);
    }

    /// <summary>
    /// Returns whether anything was removed, so Backspace and Delete fall back to deleting a single
    /// character only when there was no selection.
    /// </summary>
    bool DeleteSelection()
    {
        if (!HasSelection()) return false;
        string text = CurrentText;
        GetSelection(text.Length, out int start, out int end);
        SetText(text.Remove(start, end - start));
        _caret = start;
        _selAnchor = -1;
        _ensureCaretVisible = true;
        return true;
    }

    void CopySelection()
    {
        if (!HasSelection()) return;
        string text = CurrentText;
        GetSelection(text.Length, out int start, out int end);
        try { GUIUtility.systemCopyBuffer = text.Substring(start, end - start); }
        catch (Exception e) { LogOnce("Clipboard.Copy", e); }
    }

    /// <summary>
    /// Line endings are normalized to '\n' to match how stored text is kept; an empty or unreadable
    /// clipboard inserts nothing.
    /// </summary>
    void Paste()
    {
        string clip = "";
        try { clip = GUIUtility.systemCopyBuffer ?? ""; }
        catch (Exception e) { LogOnce("Clipboard.Paste", e); }
        clip = clip.Replace("\r\n", "\n").Replace("\r", "\n");
        if (clip.Length > 0) InsertText(clip);
    }

    /// <summary>
    /// With extendSelection, the anchor is set at the current caret only if no selection exists
    /// yet, so repeated shift moves grow one selection.
    /// </summary>
    void MoveCaret(int index, bool extendSelection)
    {
        if (extendSelection)
        {
            if (_selAnchor < 0) _selAnchor = _caret;
        }
        else
        {
            _selAnchor = -1;
        }
        _caret = index;
        _ensureCaretVisible = true;
    }

    /// <summary>
    /// Returns true when the event was used, and OnGUI then consumes it. Typed characters arrive as
    /// events with KeyCode.None and are inserted here; control characters and DEL are ignored.
    /// </summary>
    bool HandleEditorKey(Event e)
    {
        string text = CurrentText;
        _caret = Mathf.Clamp(_caret, 0, text.Length);
        // Command counts as Ctrl, and Ctrl with Alt held is not treated as a shortcut.
        bool ctrl = (e.control || e.command) && !e.alt;
        bool shift = e.shift;

        if (e.keyCode == KeyCode.None)
        {
            char ch = e.character;
            if (ch >= ' ' && ch != '\u007f')
            {
                InsertText(ch.ToString());
                return true;
            }
            return false;
        }

        // Only A, C, X and V are shortcuts; any other Ctrl key falls through, which is how
        // Ctrl+Home and Ctrl+End reach the navigation cases.
        if (ctrl)
        {
            switch (e.keyCode)
            {
                case KeyCode.A:
                    _selAnchor = 0;
                    _caret = text.Length;
                    _ensureCaretVisible = true;
                    return true;
                case KeyCode.C:
                    CopySelection();
                    return true;
                case KeyCode.X:
                    CopySelection();
                    DeleteSelection();
                    return true;
                case KeyCode.V:
                    Paste();
                    return true;
            }
        }

        switch (e.keyCode)
        {
            case KeyCode.Backspace:
                if (!DeleteSelection() && _caret > 0)
                {
                    SetText(text.Remove(_caret - 1, 1));
                    _caret--;
                    _ensureCaretVisible = true;
                }
                return true;
            case KeyCode.Delete:
                if (!DeleteSelection() && _caret < text.Length)
                {
                    SetText(text.Remove(_caret, 1));
                    _ensureCaretVisible = true;
                }
                return true;
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                InsertText("\n");
                return true;
            case KeyCode.LeftArrow:
                // Without shift, an existing selection collapses to its left or right edge instead
                // of moving one character.
                if (!shift && HasSelection())
                {
                    GetSelection(text.Length, out int leftStart, out _);
                    MoveCaret(leftStart, false);
                }
                else
                {
                    MoveCaret(Mathf.Max(0, _caret - 1), shift);
                }
                return true;
            case KeyCode.RightArrow:
                if (!shift && HasSelection())
                {
                    GetSelection(text.Length, out _, out int rightEnd);
                    MoveCaret(rightEnd, false);
                }
                else
                {
                    MoveCaret(Mathf.Min(text.Length, _caret + 1), shift);
                }
                return true;
            case KeyCode.UpArrow:
            case KeyCode.DownArrow:
                // The column is kept and IndexFromLineCol clamps it to the target line, so moving
                // onto a shorter line lands at its end.
                GetLineCol(text, _caret, out int line, out int col);
                int lineCount = text.Split('\n').Length;
                int target = Mathf.Clamp(line + (e.keyCode == KeyCode.UpArrow ? -1 : 1), 0, lineCount - 1);
                MoveCaret(IndexFromLineCol(text, target, col), shift);
                return true;
            case KeyCode.Home:
                GetLineCol(text, _caret, out _, out int homeCol);
                // caret - column is the start of the current line; Ctrl jumps to the start of the
                // text.
                MoveCaret(ctrl ? 0 : _caret - homeCol, shift);
                return true;
            case KeyCode.End:
                GetLineCol(text, _caret, out int endLine, out _);
                // An oversized column is clamped to the line's end by IndexFromLineCol.
                MoveCaret(ctrl ? text.Length : IndexFromLineCol(text, endLine, int.MaxValue / 2), shift);
                return true;
            // Escape only drops focus and selection; the window stays open.
            case KeyCode.Escape:
                _editorFocused = false;
                _selAnchor = -1;
                return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces any selection, inserts at the caret, leaves the caret after the inserted text and
    /// saves at once.
    /// </summary>
    void InsertText(string value)
    {
        string text = CurrentText;
        _caret = Mathf.Clamp(_caret, 0, text.Length);
        if (HasSelection())
        {
            GetSelection(text.Length, out int start, out int end);
            text = text.Remove(start, end - start);
            _caret = start;
        }
        _selAnchor = -1;
        text = text.Insert(_caret, value);
        _caret += value.Length;
        SetText(text);
        _ensureCaretVisible = true;
    }

    /// <summary>
    /// Pairs brackets with a stack, so nested pairs each get a box, an unmatched ']' is ignored and
    /// an unmatched '[' draws nothing. Each box is a top and bottom line at least 6 px wide. In
    /// "[red]" the span at 1 to 4 lies inside brackets 0 and 4, so the box takes red's color.
    /// </summary>
    void DrawBoxes(string line, float textX, float y)
    {
        if (line.IndexOf('[') < 0) return;

        List<Span> spans = FindSpans(line);
        Stack<int> open = new();
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '[')
            {
                open.Push(i);
            }
            else if (line[i] == ']' && open.Count > 0)
            {
                int start = open.Pop();
                float left = Measure(line.Substring(0, start));
                float right = Measure(line.Substring(0, i + 1));
                float width = Mathf.Max(6f, right - left);

                Color color = BoxLineColor;
                foreach (Span span in spans)
                {
                    if (span.Start > start && span.Start + span.Length <= i)
                    {
                        color = span.Color;
                        break;
                    }
                }

                float top = y + BoxLineInset + BoxTopOffsetY;
                float bottom = y + RowH - BoxLineInset - BoxLineThickness + BoxBottomOffsetY;
                FillRect(new Rect(textX + left, top, width, BoxLineThickness), color);
                FillRect(new Rect(textX + left, bottom, width, BoxLineThickness), color);
            }
        }
    }

    /// <summary>
    /// Runs in Update with raw Input flipped into GUI coordinates and hit-tests against the window
    /// rect from the last GUI pass. A press on the grip takes precedence over the header, and the
    /// header's right 38 px are left for the close button.
    /// </summary>
    void HandleMouse()
    {
        if (!_visible)
        {
            _dragging = false;
            _resizing = false;
            _selecting = false;
            return;
        }

        Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        Rect local = EditorLocal();
        Rect editor = new Rect(_window.x + local.x, _window.y + local.y, local.width, local.height);

        if (Input.GetMouseButtonDown(0))
        {
            Rect grip = new Rect(_window.xMax - 24f, _window.yMax - 24f, 24f, 24f);
            Rect header = new Rect(_window.x, _window.y, _window.width - 38f, HeaderHeight);
            if (grip.Contains(mouse))
            {
                _resizing = true;
                _resizeStart = mouse;
                _resizeStartSize = new Vector2(_window.width, _window.height);
            }
            else if (header.Contains(mouse))
            {
                _dragging = true;
                _dragOffset = new Vector2(mouse.x - _window.x, mouse.y - _window.y);
            }

            if (_window.Contains(mouse))
            {
                _focusRequest = true;
                // The editor can only be clicked while a text page is shown; a press there focuses
                // it and starts a selection anchored at the clicked character.
                if (!_settingsTab && editor.Contains(mouse))
                {
                    _editorFocused = true;
                    _selecting = true;
                    _caret = CaretFromMouse(mouse, editor);
                    _selAnchor = _caret;
                    // A plain click does not scroll; a drag sets the flag each frame so the view
                    // follows the mouse.
                    _ensureCaretVisible = false;
                }
                else
                {
                    _editorFocused = false;
                }
            }
            else
            {
                // A press outside the window drops focus and cancels a pending rebind, handing
                // input back to the game.
                _editorFocused = false;
                _rebinding = false;
            }
        }

        // On release: a pending opacity is saved, the layout is saved if it was moved or resized,
        // and a click without a drag leaves no empty selection.
        if (!Input.GetMouseButton(0))
        {
            SaveOpacityIfNeeded();
            if (_dragging || _resizing) SaveLayout();
            _dragging = false;
            _resizing = false;
            if (_selecting)
            {
                _selecting = false;
                if (_selAnchor == _caret) _selAnchor = -1;
            }
        }

        if (_selecting)
        {
            _caret = CaretFromMouse(mouse, editor);
            _ensureCaretVisible = true;
        }

        if (_dragging)
        {
            // At least 120 px of the window stays on screen horizontally, and the header stays
            // within the screen's height.
            _window.x = Mathf.Clamp(mouse.x - _dragOffset.x, -_window.width + 120f, Screen.width - 120f);
            _window.y = Mathf.Clamp(mouse.y - _dragOffset.y, 0f, Screen.height - HeaderHeight);
        }
        else if (_resizing)
        {
            // Size is the starting size plus the mouse movement since the press, floored at the
            // minimums.
            _window.width = Mathf.Max(MinWidth, _resizeStartSize.x + (mouse.x - _resizeStart.x));
            _window.height = Mathf.Max(MinHeight, _resizeStartSize.y + (mouse.y - _resizeStart.y));
        }
    }

    /// <summary>
    /// The row comes from y / RowH plus the scroll, clamped to existing lines. The column is the
    /// character boundary nearest the target x: with prefix widths 8 and 16, a target of 13 gives
    /// column 2 and a target of 11 gives column 1. A target past the end gives the line's length.
    /// </summary>
    int CaretFromMouse(Vector2 mouse, Rect editorScreen)
    {
        string text = CurrentText;
        string[] lines = text.Split('\n');
        float localX = mouse.x - editorScreen.x;
        float localY = mouse.y - editorScreen.y;
        int line = Mathf.Clamp(_scrollY + Mathf.FloorToInt(localY / RowH), 0, lines.Length - 1);
        string row = lines[line];
        float target = localX - PadX + _scrollX;

        int col = row.Length;
        float previous = 0f;
        for (int i = 1; i <= row.Length; i++)
        {
            float width = Measure(row.Substring(0, i));
            if (width >= target)
            {
                col = width - target > target - previous ? i - 1 : i;
                break;
            }
            previous = width;
        }
        return IndexFromLineCol(text, line, col);
    }

    /// <summary>
    /// Flushes a pending opacity change, any changed note pages and the window layout, in that
    /// order.
    /// </summary>
    public void SaveAll()
    {
        SaveOpacityIfNeeded();
        SaveNotes();
        SaveLayout();
    }

    void SaveNotes()
    {
        try
        {
            // Only pages that changed since their last write are saved, and none whose file
            // couldn't be read.
            if (_lastTemporarySaved != null
                && !string.Equals(_temporaryText, _lastTemporarySaved, StringComparison.Ordinal))
            {
                File.WriteAllText(_temporaryPath, _temporaryText);
                _lastTemporarySaved = _temporaryText;
            }
            if (_lastPermanentSaved != null
                && !string.Equals(_permanentText, _lastPermanentSaved, StringComparison.Ordinal))
            {
                File.WriteAllText(_permanentPath, _permanentText);
                _lastPermanentSaved = _permanentText;
            }
        }
        catch (Exception e)
        {
            LogOnce(nameof(SaveNotes), e);
        }
    }

    /// <summary>
    /// Expects "x|y|w|h" in invariant culture; any missing file, wrong part count or parse error
    /// keeps the default rect. The position is clamped to 0–2000 by 0–1200 whatever the screen
    /// size.
    /// </summary>
    void LoadLayout()
    {
        try
        {
            if (!File.Exists(_layoutPath)) return;
            string[] parts = File.ReadAllText(_layoutPath).Split('|');
            if (parts.Length != 4) return;
            float x = float.Parse(parts[0], CultureInfo.InvariantCulture);
            float y = float.Parse(parts[1], CultureInfo.InvariantCulture);
            float w = float.Parse(parts[2], CultureInfo.InvariantCulture);
            float h = float.Parse(parts[3], CultureInfo.InvariantCulture);
            x = Mathf.Clamp(x, 0f, 2000f);
            y = Mathf.Clamp(y, 0f, 1200f);
            _window = new Rect(x, y, Mathf.Max(MinWidth, w), Mathf.Max(MinHeight, h));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the format LoadLayout reads; write errors are ignored and the in-memory layout stays
    /// as it is.
    /// </summary>
    void SaveLayout()
    {
        try
        {
            string layout = string.Join("|", new[]
            {
                _window.x.ToString(CultureInfo.InvariantCulture),
                _window.y.ToString(CultureInfo.InvariantCulture),
                _window.width.ToString(CultureInfo.InvariantCulture),
                _window.height.ToString(CultureInfo.InvariantCulture)
            });
            File.WriteAllText(_layoutPath, layout);
        }
        catch
        {
        }
    }
}
