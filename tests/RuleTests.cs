using System.IO;
using Xunit;

namespace PrivateNotes.Tests;

/// <summary>
/// The rules the jobs rest on, where a fault would hide. (EndGame with no gameplay scene before it is in
/// JobTests.RoundEnd, the toggle key while the editor has focus in JobTests.Toggle.)
/// </summary>
public class RuleTests : HostRun
{
    [Fact]
    public void HighlightsMatchWholeWordsTheLongestFirst()
    {
        OpenEditor();
        Play("player 1 Red Fox", "type Red Fox, reddish red");
        string screen = Play("wait 0.8", "screen");
        Assert.Contains("#132ED1FF \"Red Fox\"", screen);
        Assert.Contains("#FFFFFFFF \", reddish \"", screen);
        Assert.Contains("#C51111FF \"red\"", screen);
    }

    [Fact]
    public void MenuColorOtherThanSixHexDigitsLeavesThePlainTheme()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        Restart(() => File.WriteAllText(ConfigPath, "[General]\nMenuColor = C51111FF\n"));
        Assert.Contains("Box 140,100 700x480 #FFFFFFED", Play("key F7", "screen"));
        Restart(() => File.WriteAllText(ConfigPath, "[General]\nMenuColor = #c51111\n"));
        Assert.Contains("Box 140,100 700x480 #4F0707ED", Play("key F7", "screen"));
    }

    [Fact]
    public void LayoutFileIsKeptOrClamped()
    {
        // Quitting saves the layout, so the file is written while the game is stopped.
        string layout = Path.Combine(NotesFolder, "window.layout");
        Restart(() => File.WriteAllText(layout, "300|200|700"));
        Assert.Contains("Window 140,100 700x480", Play("key F7", "screen"));
        Restart(() => File.WriteAllText(layout, "5000|-10|100|100"));
        Assert.Contains("Window 2000,0 560x340", Play("key F7", "screen"));
    }

    [Fact]
    public void ClickPlacesTheCaretAtTheNearerBoundary()
    {
        OpenEditor();
        // "abc": boundaries at 167.5 and 175; a click at 170.5 is nearer the first, one at 173 nearer the second.
        Play("type abc", "click 170.5 180", "type X");
        Assert.Equal("aXbc", Notes("temporary.txt"));
        Play("click 173 180", "type Y");
        Assert.Equal("aXYbc", Notes("temporary.txt"));
    }

    [Fact]
    public void HarmlessMistakes()
    {
        OpenEditor();
        Assert.DoesNotContain("Error", Play("key Backspace", "key Delete"));
        Assert.Null(Notes("temporary.txt"));
        // A click below the last line lands at the end of the last line.
        Play("type ab", "key Return", "type cd", "click 500 500", "type !");
        Assert.Equal("ab\ncd!", Notes("temporary.txt"));
    }
}
