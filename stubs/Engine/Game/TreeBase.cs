// Stand-in for the game's TreeBase: a standing tree, its drops and the log it falls into.
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}
