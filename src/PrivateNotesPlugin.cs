/*
 * Loads a notes window into the game and keeps game input from reacting while the window has
 * focus. Load binds three config entries, creates the shared NotesUi, installs Harmony prefixes on
 * the game's input update methods, then registers and attaches an IL2CPP MonoBehaviour. Each frame
 * that behaviour forwards Update and OnGUI to the UI, and it saves notes on quit or destroy. Each
 * prefix returns false to skip the game's method while the UI reports input as blocked. If any
 * check throws, the prefix returns true so the game keeps working.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace PrivateNotes;

[BepInPlugin("local.private_notes", "Private Notes", "1.5.0")]
public sealed class PrivateNotesPlugin : BasePlugin
{
    /// <summary>
    /// Static, so the injected behaviour and the Harmony prefixes, which never receive the plugin
    /// instance, can reach the config, logger and UI.
    /// </summary>
    public static ConfigEntry<KeyCode> ToggleKey { get; private set; }
    public static ConfigEntry<string> MenuColor { get; private set; }
    public static ConfigEntry<float> MenuOpacity { get; private set; }
    public static BepInEx.Logging.ManualLogSource Logger { get; private set; }
    public static NotesUi Ui { get; private set; }

    public override void Load()
    {
        // Set first, because Install and Patch log through it.
        Logger = Log;
        ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7, "Key used to open or close the 'Private Notes' window. Can also be changed in the Settings tab.");
        MenuColor = Config.Bind("General", "MenuColor", "default", "Menu color as a 6-digit hex code such as 132ED1, or 'default'. Can also be changed in the Settings tab.");
        MenuOpacity = Config.Bind("General", "MenuOpacity", 0.93f, new ConfigDescription("Transparency of the menu BACKGROUND from 0.05 (almost see-through) to 1 (solid). Can also be changed in the Settings tab.", new AcceptableValueRange<float>(0.05f, 1f)));
        // Must exist before Install and AddComponent, since the prefixes and behaviour read it; if
        // it were null, each prefix would throw, hit its catch and let input through.
        Ui = new NotesUi();
        InputBlocker.Install();

        // The type has to be registered with IL2CPP before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<PrivateNotesBehaviour>();
        AddComponent<PrivateNotesBehaviour>();
        Log.LogInfo($"Private Notes loaded. Press {ToggleKey.Value} to open it.");
    }
}

// MonoBehaviour that drives the editor.
public sealed class PrivateNotesBehaviour : MonoBehaviour
{
    /// <summary>
    /// IL2CPP interop builds the managed wrapper around an existing native object through this
    /// pointer constructor.
    /// </summary>
    public PrivateNotesBehaviour(IntPtr ptr) : base(ptr) { }

    public void Awake() => PrivateNotesPlugin.Logger.LogInfo("Behaviour Awake (component is alive)");

    public void Update()
    {
        PrivateNotesPlugin.Ui.Update();
    }

    public void OnGUI()
    {
        PrivateNotesPlugin.Ui.OnGUI();
    }

    public void OnApplicationQuit()
    {
        PrivateNotesPlugin.Ui.SaveAll();
    }

    public void OnDestroy()
    {
        PrivateNotesPlugin.Logger.LogWarning("Behaviour OnDestroy (component was destroyed)");
        // Saving here as well as on quit keeps notes if the component is destroyed without a
        // normal quit.
        PrivateNotesPlugin.Ui.SaveAll();
    }
}

// Blocks keyboard and game input while the editor is open, else WASD typed there would also move the player in game.
public static class InputBlocker
{
    /// <summary>
    /// Returning false skips the patched method, so KeyboardJoystick.Update and HandleHud do not
    /// run while the UI claims the keyboard.
    /// </summary>
    public static bool KeyboardPrefix()
    {
        try
        {
            return !PrivateNotesPlugin.Ui.BlocksKeyboardJoystick();
        }
        catch { return true; }
    }

    public static bool ControllerPrefix()
    {
        try
        {
            return !PrivateNotesPlugin.Ui.BlocksKeyboard;
        }
        catch { return true; }
    }

    public static bool MousePrefix()
    {
        try
        {
            return !PrivateNotesPlugin.Ui.BlocksMouse();
        }
        catch { return true; }
    }

    // Patch the game's input code by name.
    public static void Install()
    {
        try
        {
            var h = new Harmony("local.private_notes.input");
            // PlayerControl only anchors the lookup to the game's assembly; the patched types are
            // then found by name in it.
            var asm = typeof(PlayerControl).Assembly;

            Patch(h, asm, "KeyboardJoystick", "Update", nameof(KeyboardPrefix));
            Patch(h, asm, "KeyboardJoystick", "HandleHud", nameof(KeyboardPrefix));
            Patch(h, asm, "ControllerManager", "Update", nameof(ControllerPrefix));
            Patch(h, asm, "PassiveButtonManager", "Update", nameof(MousePrefix));
        }
        catch (Exception ex)
        {
            PrivateNotesPlugin.Logger.LogWarning("Input blocker setup failed: " + ex.Message);
        }
    }

    private static void Patch(Harmony harmony, Assembly assembly, string typeName, string methodName, string prefixName)
    {
        try
        {
            // Tries the exact full name first, then falls back to any type whose simple name
            // matches, which covers types in a namespace.
            var type = assembly.GetType(typeName) ?? assembly.GetTypes().FirstOrDefault(t => t.Name == typeName);
            var target = type?.GetMethod(methodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
            var prefix = typeof(InputBlocker).GetMethod(prefixName, BindingFlags.Public | BindingFlags.Static);
            // A missing method is skipped with a warning, so the remaining patches still install.
            if (target == null || prefix == null)
            {
                PrivateNotesPlugin.Logger.LogWarning($"Input blocker: {typeName}.{methodName} not found, skipped");
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            PrivateNotesPlugin.Logger.LogInfo($"Input blocker installed on {typeName}.{methodName}");
        }
        catch (Exception ex)
        {
            PrivateNotesPlugin.Logger.LogWarning($"Input blocker failed on {typeName}.{methodName}: " + ex.Message);
        }
    }
}
