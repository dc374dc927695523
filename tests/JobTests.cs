/*
 * Drives the plugin through HostRun and checks what it leaves behind: console output, the lines
 * the last Repaint drew, the notes files and the config file. Each test plays script commands such
 * as key, type, click, drag, wheel, scene and screen, then compares the text Play returns or the
 * files Notes and Config read. Order matters within a test: each Play continues from the state the
 * earlier ones left. Restart loads the plugin again, and it then shows what was saved before.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PrivateNotes.Tests;

/// <summary>
/// One test a job of shared/PLAN.md, played as host input. The window starts at 140,100 700x480; its editor's text
/// starts at 160,170 with rows of 22 px and 7.5 px a character.
/// </summary>
public class JobTests : HostRun
{
    /// <summary>
    /// Only waits a moment, so the log lines and the values F7, "default" and 0.93 come from
    /// loading alone.
    /// </summary>
    [Fact]
    public void Load()
    {
        string output = Play("wait 0.1");
        foreach (string method in new[] { "KeyboardJoystick.Update", "KeyboardJoystick.HandleHud", "ControllerManager.Update", "PassiveButtonManager.Update" })
        {
            Assert.Contains("[Info:Private Notes] Input blocker installed on " + method, output);
        }
        Assert.Contains("[Info:Private Notes] Private Notes loaded. Press F7 to open it.", output);
        Assert.Contains("Scene: MainMenu", output);
        Assert.Contains("OnGUI is being called", output);
        Assert.Equal(KeyCode.F7, PrivateNotesPlugin.ToggleKey.Value);
        Assert.Equal("default", PrivateNotesPlugin.MenuColor.Value);
        Assert.Equal(0.93f, PrivateNotesPlugin.MenuOpacity.Value);
    }

    [Fact]
    public void Toggle()
    {
        // 819,115 lies inside the window's top right, 21 px left of its right edge at 140 + 700 =
        // 840 and 15 px below its top.
        Assert.Contains("Window 140,100 700x480", Play("key F7", "screen"));
        Assert.DoesNotContain("Window", Play("key F7", "screen"));
        // While the editor has focus, the toggle key doesn't close the window.
        Assert.Contains("Window", Play("key F7", "click 300 180", "key F7", "screen"));
        Assert.DoesNotContain("Window", Play("click 819 115", "screen"));
        // The layout file holds x|y|width|height.
        Assert.Equal("140|100|700|480", Notes("window.layout"));
    }

    [Fact]
    public void Write()
    {
        OpenEditor();
        Play("type abcd", "key Return", "type xy");
        Assert.Equal("abcd\nxy", Notes("temporary.txt"));
        // Backspace drops y, Home puts the caret before x, and Delete removes x. That leaves
        // "abcd" and an empty second row.
        Play("key Backspace", "key Home", "key Delete");
        Assert.Equal("abcd\n", Notes("temporary.txt"));
        Restart();
        Assert.Contains("Label 160,170 4000x22 #FFFFFFFF \"abcd\"", Play("key F7", "screen"));
        // A notes file that is locked at the start isn't overwritten by the next edit.
        string permanent = Path.Combine(NotesFolder, "permanent.txt");
        FileStream locked = null;
        // The file is opened with FileShare.None before the plugin loads again and is released
        // only after it. The edit on the permanent tab at 315,149 must then leave "kept" in place.
        Restart(() =>
        {
            File.WriteAllText(permanent, "kept");
            locked = File.Open(permanent, FileMode.Open, FileAccess.Read, FileShare.None);
        });
        locked.Dispose();
        Play("key F7", "click 315 149", "click 300 180", "type z");
        Assert.Equal("kept", Notes("permanent.txt"));
    }

    [Fact]
    public void CaretAndSelection()
    {
        OpenEditor();
        // UpArrow leaves the caret at the end of "one", so shift+Home selects all of it and "1"
        // replaces it.
        Play("type one", "key Return", "type two", "key UpArrow", "key shift+Home", "type 1");
        Assert.Equal("1\ntwo", Notes("temporary.txt"));
        // ctrl+End then two shift+LeftArrow select "wo" of "two".
        Play("key ctrl+Home", "key End", "type !", "key ctrl+End", "key shift+LeftArrow", "key shift+LeftArrow", "type o");
        Assert.Equal("1!\nto", Notes("temporary.txt"));
        // A drag over the second row selects "to".
        Play("drag 160 200 175 200", "type 2");
        Assert.Equal("1!\n2", Notes("temporary.txt"));
        // Once Escape leaves the editor, typed keys no longer reach the notes, so "q" is lost.
        Play("key ctrl+A", "type z", "key Escape", "type q");
        Assert.Equal("z", Notes("temporary.txt"));
    }

    [Fact]
    public void Clipboard()
    {
        OpenEditor();
        GUIUtility.systemCopyBuffer = "x\r\ny";
        // The pasted "\r\n" is stored as "\n".
        Play("key ctrl+V");
        Assert.Equal("x\ny", Notes("temporary.txt"));
        // Copy takes "x\ny", End puts the caret after y, and pasting there gives "x\nyx\ny".
        // ctrl+X then cuts all of that back into the clipboard.
        Play("key ctrl+A", "key ctrl+C", "key End", "key ctrl+V", "key ctrl+A", "key ctrl+X");
        Assert.Equal("", Notes("temporary.txt"));
        Assert.Equal("x\nyx\ny", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void Tabs()
    {
        OpenEditor();
        // The tabs sit at y = 149: temporary at x 200, permanent at 315 and settings at 420.
        // 300,180 is the editor's first row.
        Play("type t", "click 315 149", "click 300 180", "type p");
        Assert.Equal("t", Notes("temporary.txt"));
        Assert.Equal("p", Notes("permanent.txt"));
        Assert.Contains("\"p\"", Play("screen"));
        Assert.Contains("\"t\"", Play("click 200 149", "screen"));
        Assert.Contains("MENU COLOR", Play("click 420 149", "screen"));
    }

    [Fact]
    public void ClearNotes()
    {
        OpenEditor();
        Play("type abc");
        // The first click at 775,555 only asks, with Cancel at 685,555. Two clicks at 775 clear
        // the notes.
        Assert.Contains("Cancel", Play("click 775 555", "screen"));
        Assert.Contains("\"Clear notes\"", Play("click 685 555", "screen"));
        Assert.Equal("abc", Notes("temporary.txt"));
        Play("click 775 555", "click 775 555");
        Assert.Equal("", Notes("temporary.txt"));
    }

    [Fact]
    public void RoundEnd()
    {
        OpenEditor();
        Play("type t", "click 315 149", "click 300 180", "type p", "click 200 149", "click 300 180");
        // EndGame with no gameplay scene before it clears nothing.
        Play("scene EndGame");
        Assert.Equal("t", Notes("temporary.txt"));
        // After a gameplay scene, EndGame removes temporary.txt altogether, so Notes gives null,
        // while permanent.txt stays.
        Play("scene OnlineGame", "scene EndGame");
        Assert.Null(Notes("temporary.txt"));
        Assert.Equal("p", Notes("permanent.txt"));
        // Once a match: a second EndGame after the lobby clears nothing.
        Play("type u", "scene Lobby", "scene EndGame");
        Assert.Equal("u", Notes("temporary.txt"));
    }

    [Fact]
    public void Highlights()
    {
        OpenEditor();
        Play("type Pat saw red");
        Play("player 2 Pat");
        // Right after the player is named, "Pat saw " is still one plain run. After 0.8 s, "Pat"
        // and "red" are drawn as runs of their own colours.
        Assert.Contains("\"Pat saw \"", Play("screen"));
        string screen = Play("wait 0.8", "screen");
        Assert.Contains("#117F2DFF \"Pat\"", screen);
        Assert.Contains("#C51111FF \"red\"", screen);
    }

    [Fact]
    public void Markers()
    {
        OpenEditor();
        string screen = Play("type blue! @red [x green]", "screen");
        // "red" follows the "@" at index 7, so it starts at 160 + 7 × 7.5 = 212.5, which
        // RoundToInt (Math.Round, halves to even) makes 212. It spans 3 × 7.5 = 22.5, which rounds
        // to 22. "[x green]" starts at index 11, so 242.5 becomes 242, and its 9 characters span
        // 67.5, which becomes 68. The boxes sit 4 and 20 px below the row top at 170.
        Assert.Contains("Label 160,172 660x22 #132ED1FF \"___", screen);
        Assert.Contains("Label 212,172 22x22 #C51111FF \"___\"", screen);
        Assert.Contains("Box 242,174 68x2 #117F2DFF \"\"", screen);
        Assert.Contains("Box 242,190 68x2 #117F2DFF \"\"", screen);
    }

    [Fact]
    public void Scrolling()
    {
        OpenEditor();
        GUIUtility.systemCopyBuffer = string.Join("\n", Enumerable.Range(1, 20));
        // The caret on line 20 keeps it in view: 16 rows show, from line 5.
        Assert.Contains("Label 160,170 4000x22 #FFFFFFFF \"5\"", Play("key ctrl+V", "screen"));
        Assert.Contains("Label 160,170 4000x22 #FFFFFFFF \"4\"", Play("wheel 300 300 -1", "screen"));
        Assert.Contains("Label 160,170 4000x22 #FFFFFFFF \"5\"", Play("wheel 300 300 1", "wheel 300 300 1", "screen"));
        Assert.Contains("Label 160,170 4000x22 #FFFFFFFF \"1\"", Play("key ctrl+Home", "screen"));
    }

    [Fact]
    public void MoveAndResize()
    {
        // Dragging the title bar by 100,100 moves the origin from 140,100 to 240,200.
        Play("key F7", "drag 300 110 400 210");
        Assert.Equal("240|200|700|480", Notes("window.layout"));
        // 930,670 is 10 px inside the new bottom-right corner at 940,680. The drag of −300,−200
        // asks for 400x280, yet the saved size is 560x340.
        Play("drag 930 670 630 470");
        Assert.Equal("240|200|560|340", Notes("window.layout"));
        Restart();
        Assert.Contains("Window 240,200 560x340", Play("key F7", "screen"));
    }

    [Fact]
    public void MenuColor()
    {
        Play("key F7", "click 420 149");
        // Alpha ED is the default opacity: 0.93 × 255 = 237.15, rounded to 237.
        Assert.Contains("Box 140,100 700x480 #4F0707ED", Play("click 169 217", "screen"));
        Assert.Contains("MenuColor = C51111", Config());
        Assert.Contains("Box 140,100 700x480 #FFFFFFED", Play("click 200 300", "screen"));
        Assert.Contains("MenuColor = default", Config());
    }

    [Fact]
    public void Transparency()
    {
        Play("key F7", "click 420 149");
        string screen = Play("click 310 378", "screen");
        // 0.4996 × 255 = 127.4, which rounds to 127, or 7F.
        Assert.Contains("Box 140,100 700x480 #FFFFFF7F", screen);
        Assert.Contains("50% transparent", screen);
        Assert.Contains("MenuOpacity = 0.4996", Config());
    }

    [Fact]
    public void ToggleKey()
    {
        Play("key F7", "click 420 149");
        Assert.Contains("Press any key", Play("click 300 443", "screen"));
        // Escape cancels the capture, so the key stays F7. F8 is then saved and closes the window
        // F7 opened.
        Assert.Contains("Key: F7", Play("key Escape", "screen"));
        Play("click 300 443", "key F8");
        Assert.Contains("ToggleKey = F8", Config());
        Assert.DoesNotContain("Window", Play("key F8", "screen"));
    }

    [Fact]
    public void InputBlocking()
    {
        string open = Play("key A");
        Assert.Contains("game: KeyboardJoystick.HandleHud saw A", open);
        Assert.Contains("game: ControllerManager.Update saw A", open);
        OpenEditor();
        // Typing into the editor reaches none of the game's handlers.
        Assert.DoesNotContain("game:", Play("type a"));
        // With the editor left, the keyboard runs, but the button manager doesn't while the mouse is over the window.
        string over = Play("key Escape", "key B");
        Assert.Contains("game: KeyboardJoystick.Update saw B", over);
        Assert.DoesNotContain("PassiveButtonManager", over);
        // 1500,900 lies outside the window, which ends at 840,580, so the button manager sees the
        // click.
        Assert.Contains("game: PassiveButtonManager.Update saw mouse 0", Play("click 1500 900"));
    }

    [Fact]
    public void SaveOnQuit()
    {
        OpenEditor();
        Play("type n", "click 420 149");
        // The slider is pressed and the game quits before the button is released.
        var mouse = new Vector2(310f, 378f);
        // The frame holds only a MouseDown on the slider, with no release. Setting a ConfigEntry
        // saves the file at once, so a file without 0.4996 shows the value isn't set yet.
        Engine.Frame(mouse, true, new KeyCode[0], new Event { type = EventType.MouseDown, mousePosition = mouse });
        Assert.DoesNotContain("MenuOpacity = 0.4996", File.Exists(ConfigPath) ? Config() : "");
        // Quit sends OnApplicationQuit and then OnDestroy. After that, the slider value, the note
        // and the layout are all on disk.
        Engine.Quit();
        Assert.Contains("MenuOpacity = 0.4996", Config());
        Assert.Equal("n", Notes("temporary.txt"));
        Assert.Equal("140|100|700|480", Notes("window.layout"));
    }
}
