// Stand-in for the game's Vagon: a cart (its chest is not storage). Only its presence is used.
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
