// Stand-in for the game's Menu (the pause menu): Escape or the Menu button opens and closes it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;

    public GameObject m_root;

    private void Awake()
    {
        instance = this;
        if (m_root == null)
        {
            m_root = new GameObject("MenuRoot");
            m_root.transform.SetParent(transform, false);
        }
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("Menu")) m_root.SetActive(!m_root.activeSelf);
    }
}
