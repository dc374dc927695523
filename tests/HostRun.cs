using System;
using System.IO;
using Host;
using UnityEngine;
using Xunit;

// The plugin's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivateNotes.Tests;

/// <summary>
/// Starts the plugin as the host does, with a folder of its own for the notes (XDG_DATA_HOME) and the config (the
/// current folder), and reads what a user sees: the output, the screen and the files.
/// </summary>
public abstract class HostRun : IDisposable
{
    static readonly TextWriter StandardOut = Console.Out;
    readonly StringWriter _output = new();
    int _read;
    protected readonly string Folder = Directory.CreateTempSubdirectory("private-notes-").FullName;

    protected HostRun()
    {
        // .NET gives no LocalApplicationData folder that doesn't exist.
        Directory.CreateDirectory(Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(_output);
        Program.Start();
    }

    protected string NotesFolder => Path.Combine(Folder, "data", "AmongUs", "PrivateNotes");
    protected string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "local.private_notes.cfg");

    /// <summary>
    /// Plays the lines as host input and returns what was printed since the last call.
    /// </summary>
    protected string Play(params string[] lines)
    {
        foreach (string line in lines) Program.Play(line);
        string output = _output.ToString();
        string printed = output.Substring(_read);
        _read = output.Length;
        return printed;
    }

    /// <summary>
    /// Opens the window and clicks into the editor's first line.
    /// </summary>
    protected void OpenEditor() => Play("key F7", "click 300 180");

    protected string Notes(string name)
    {
        string path = Path.Combine(NotesFolder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    protected string Config() => File.ReadAllText(ConfigPath);

    /// <summary>
    /// Quits the game and starts it again, doing what is given while it is stopped.
    /// </summary>
    protected void Restart(Action whileStopped = null)
    {
        Engine.Quit();
        whileStopped?.Invoke();
        Program.Start();
    }

    public void Dispose()
    {
        Engine.Quit();
        Console.SetOut(StandardOut);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(Folder, true);
    }
}
