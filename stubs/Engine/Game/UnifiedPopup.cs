// Stand-in for the game's UnifiedPopup (the one place popups are shown, a stack of them): only the
// members the plug-in uses. Popups (test-facing) lists the popups pushed and not yet popped.
using System.Collections.Generic;
using UnityEngine;

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup s_instance;
    private static readonly List<PopupBase> s_none = new List<PopupBase>();

    private readonly List<PopupBase> m_popupStack = new List<PopupBase>();

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static IReadOnlyList<PopupBase> Popups => s_instance != null ? s_instance.m_popupStack : s_none;

    public static bool IsAvailable() => s_instance != null;

    public static void Push(PopupBase popup)
    {
        if (s_instance != null && popup != null) s_instance.m_popupStack.Add(popup);
    }

    public static void Pop()
    {
        if (s_instance != null && s_instance.m_popupStack.Count > 0) s_instance.m_popupStack.RemoveAt(s_instance.m_popupStack.Count - 1);
    }
}
