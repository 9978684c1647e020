// Stand-in for the game's TextInput (the "enter a text" dialog): its panel and input field, built in
// Awake when unset (a TMP_InputField with "Text Area/Placeholder" and "Text Area/Text").
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    private TMP_InputField m_inputField;

    private void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = InventoryGui.Part(transform, "panel");
        var field = InventoryGui.Part(m_panel.transform, "InputField", typeof(TMP_InputField));
        var area = InventoryGui.Part(field.transform, "Text Area");
        InventoryGui.Part(area.transform, "Placeholder", typeof(TextMeshProUGUI));
        InventoryGui.Part(area.transform, "Text", typeof(TextMeshProUGUI));
        m_inputField = field.GetComponent<TMP_InputField>();
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;
}
