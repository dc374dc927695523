// Stand-in for the game's own types (its Assembly-CSharp): the player, read by the plugin through reflection, and the
// three objects that read the player's input each frame. Each input method prints what it sees, so that a run shows
// whether the plugin let it through.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PlayerControl : MonoBehaviour
{
    public PlayerData Data;
}

public sealed class PlayerData
{
    public string PlayerName;
    public PlayerOutfit DefaultOutfit;
    public int ColorId;
}

public sealed class PlayerOutfit
{
    public int ColorId;
}

public sealed class KeyboardJoystick : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        GameInput.Report("KeyboardJoystick.Update");
        HandleHud();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleHud() => GameInput.Report("KeyboardJoystick.HandleHud");
}

public sealed class ControllerManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => GameInput.Report("ControllerManager.Update");
}

public sealed class PassiveButtonManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => GameInput.Report("PassiveButtonManager.Update");
}

static class GameInput
{
    /// <summary>
    /// Prints each key pressed down and each mouse click of this frame.
    /// </summary>
    public static void Report(string method)
    {
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (Input.GetKeyDown(key)) Console.WriteLine($"game: {method} saw {key}");
        }
        for (int button = 0; button < 2; button++)
        {
            if (Input.GetMouseButtonDown(button)) Console.WriteLine($"game: {method} saw mouse {button}");
        }
    }
}
