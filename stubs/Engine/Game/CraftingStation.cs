// Stand-in for the game's CraftingStation: only the members the plug-in uses.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public bool m_upgrader;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    // The station's level (in the game it grows with the extensions built around it).
    public int m_level = 1;

    public bool CheckUsable(Player player, bool showMessage) => player != null;

    public int GetLevel(bool checkExtensions = true) => m_level;
}
