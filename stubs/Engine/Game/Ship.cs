// Stand-in for the game's Ship: a ship (chests on it are not storage). Only its presence is used.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
