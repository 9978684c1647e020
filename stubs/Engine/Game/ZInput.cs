// Stand-in for the game's ZInput: keys are read through UnityEngine.Input (so Input.Hold drives them)
// and buttons by name through the key each is bound to. HoldButton (test-facing) holds a button for
// the next played frame, as Input.Hold does for a key.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["Use"] = KeyCode.E,
        ["Inventory"] = KeyCode.Tab,
        ["Menu"] = KeyCode.Escape,
    };

    // Buttons whose press was used up in a frame, and which frame.
    private static readonly Dictionary<string, int> Reset = new Dictionary<string, int>();

    // Test-facing: holds the key bound to the button for the next played frame.
    public static void HoldButton(string name)
    {
        if (!Buttons.TryGetValue(name, out var key)) throw new ArgumentException("No key is bound to the button " + name, nameof(name));
        Input.Hold(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    // Pressed in this frame, unless the press was already used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        if (Reset.TryGetValue(name, out int frame) && frame == Time.frameCount) return false;
        return Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    }

    // Uses up the button's press for the rest of this frame.
    public static void ResetButtonStatus(string name)
    {
        Reset[name] = Time.frameCount;
    }

    // No gamepad is attached to the stand-in.
    public static bool IsGamepadActive() => false;

    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}
