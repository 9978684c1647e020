// Stand-in for the game's ZCursor (the mouse cursor's lock and visibility).
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.None;

    public static bool Visible { get; private set; } = true;

    public static void Show()
    {
        Visible = true;
    }

    public static void Hide()
    {
        Visible = false;
    }
}
