// Stand-in for the game's SiegeMachine: a siege machine (its smelter-like part is left alone). Only its presence is used.
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
}
