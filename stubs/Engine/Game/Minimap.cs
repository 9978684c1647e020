// Stand-in for the game's Minimap: only whether the large map is open and whether a pin name is typed.
using TMPro;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public GameObject m_largeRoot;
    public TMP_InputField m_nameInput;

    private void Awake()
    {
        instance = this;
        if (m_largeRoot == null) m_largeRoot = InventoryGui.Part(transform, "large");
        if (m_nameInput == null) m_nameInput = InventoryGui.Part(m_largeRoot.transform, "NameInput", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        m_largeRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    public static bool InTextInput() => IsOpen() && instance.m_nameInput.isFocused;
}
