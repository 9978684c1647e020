// Stand-in for the game's Pickable: a plant or object picked for an item (and maybe extra drops).
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}
