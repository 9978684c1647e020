// Stand-in for the game's TreeLog: a fallen log, its drops and the smaller log it splits into.
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}
