// Stand-in for the game's Switch: a spot on a station that hands a use (empty-handed or with an item)
// and its hover text to the station's callbacks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}
