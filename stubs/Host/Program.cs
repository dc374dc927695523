// The host program: it plays the game and its BepInEx loader, which start the plugin in the real game. It creates the
// game's input objects, loads the plugin as the chainloader does, then plays standard input, an action a line (the
// actions are in README.md), and quits at the end of the input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host;

public static class Program
{
    static readonly KeyCode[] NoKeys = Array.Empty<KeyCode>();
    static Vector2 _mouse;

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null && Play(line))
        {
        }
        Engine.Quit();
    }

    /// <summary>
    /// The game's first scene and its input objects, then the plugin from PrivateNotes.dll beside the host.
    /// </summary>
    public static void Start()
    {
        SceneManager.LoadScene("MainMenu");
        Engine.Add(new KeyboardJoystick());
        Engine.Add(new ControllerManager());
        Engine.Add(new PassiveButtonManager());
        Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PrivateNotes.dll")));
    }

    /// <summary>
    /// Plays one line of input as the frames it takes; false once the line is "quit".
    /// </summary>
    public static bool Play(string line)
    {
        string[] words = line.Trim().Split(' ');
        string rest = line.TrimStart();
        rest = rest.Substring(Math.Min(rest.Length, words[0].Length + 1));
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "":
            case var comment when comment.StartsWith("#"):
                break;
            case "key":
                string[] parts = words[1].Split('+');
                KeyCode key = Enum.Parse<KeyCode>(parts[^1], true);
                Engine.Frame(_mouse, false, new[] { key }, new Event
                {
                    type = EventType.KeyDown,
                    keyCode = key,
                    control = parts.Contains("ctrl"),
                    shift = parts.Contains("shift"),
                    alt = parts.Contains("alt")
                });
                break;
            case "type":
                foreach (char c in rest)
                {
                    var typed = (KeyCode)char.ToLowerInvariant(c);
                    Engine.Frame(_mouse, false, new[] { typed },
                        new Event { type = EventType.KeyDown, keyCode = typed },
                        new Event { type = EventType.KeyDown, keyCode = KeyCode.None, character = c });
                }
                break;
            case "click":
                _mouse = new Vector2(Number(1), Number(2));
                Engine.Frame(_mouse, true, NoKeys, Mouse(EventType.MouseDown));
                Engine.Frame(_mouse, false, NoKeys, Mouse(EventType.MouseUp));
                break;
            case "drag":
                _mouse = new Vector2(Number(1), Number(2));
                Engine.Frame(_mouse, true, NoKeys, Mouse(EventType.MouseDown));
                _mouse = new Vector2(Number(3), Number(4));
                Engine.Frame(_mouse, true, NoKeys, Mouse(EventType.MouseDrag));
                Engine.Frame(_mouse, false, NoKeys, Mouse(EventType.MouseUp));
                break;
            case "wheel":
                _mouse = new Vector2(Number(1), Number(2));
                Event wheel = Mouse(EventType.ScrollWheel);
                wheel.delta = new Vector2(0f, Number(3));
                Engine.Frame(_mouse, false, NoKeys, wheel);
                break;
            case "scene":
                // The scene is loaded by the next frame.
                SceneManager.LoadScene(words[1]);
                Engine.Frame(_mouse, false, NoKeys);
                break;
            case "player":
                int colorId = int.Parse(words[1], CultureInfo.InvariantCulture);
                Engine.Add(new PlayerControl
                {
                    Data = new PlayerData { PlayerName = string.Join(" ", words.Skip(2)), DefaultOutfit = new PlayerOutfit { ColorId = colorId }, ColorId = colorId }
                });
                break;
            case "wait":
                for (int frame = 0; frame < Number(1) * 60f; frame++) Engine.Frame(_mouse, false, NoKeys);
                break;
            case "screen":
                foreach (string drawn in Engine.Drawn) Console.WriteLine(drawn);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("host: unknown action: " + line);
                break;
        }
        return true;
    }

    static Event Mouse(EventType type) => new() { type = type, mousePosition = _mouse };
}
