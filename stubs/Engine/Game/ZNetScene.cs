// Stand-in for the game's ZNetScene: the list of network prefabs and the live object of a ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The loaded object of that ZDO, or null while it is not loaded.
    public GameObject FindInstance(ZDO zdo) => zdo != null && zdo.m_view != null ? zdo.m_view.gameObject : null;
}
