// Stand-in for the game's Plant: a sapling and what it grows into.
using UnityEngine;

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
}
