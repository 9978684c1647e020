// Stand-in for the game's Console (the command console): only whether it is shown.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;

    public GameObject m_chatWindow;

    private void Awake()
    {
        instance = this;
        if (m_chatWindow == null)
        {
            m_chatWindow = new GameObject("ConsoleWindow");
            m_chatWindow.transform.SetParent(transform, false);
        }
        m_chatWindow.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeSelf;
}
