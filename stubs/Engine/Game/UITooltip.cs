// Stand-in for the game's UITooltip (a hover text on a UI element): only the members the plug-in uses.
// The pointer entering the element makes it the one shown; HideTooltip hides it.
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    private static UITooltip s_shown;

    public static UITooltip Shown => s_shown;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default)
    {
        m_topic = topic;
        m_text = text;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (enabled) s_shown = this;
    }

    public static void HideTooltip()
    {
        s_shown = null;
    }
}
