// Stand-in for the game's StatusEffect (a timed effect such as a mead's): only the members the plug-in uses.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_tooltip = "";
    public float m_ttl;

    public string GetTooltipString() => m_tooltip;
}
