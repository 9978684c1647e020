// Stand-in for the game's Destructible: what an object turns into when destroyed.
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}
