// Stand-in for the game's FejdStartup (the start menu scene's manager): only its instance.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
