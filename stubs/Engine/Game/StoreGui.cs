// Stand-in for the game's StoreGui (the trader's window): only whether it is shown.
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;
}
