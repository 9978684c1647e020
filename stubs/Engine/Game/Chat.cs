// Stand-in for the game's Chat: only whether its input field has the focus.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public TMP_InputField m_input;

    private void Awake()
    {
        instance = this;
        if (m_input == null) m_input = InventoryGui.Part(transform, "Input", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() => m_input != null && m_input.isFocused;
}
