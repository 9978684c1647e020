// Stand-in for the game's TombStone: a player's grave (its chest is not storage). Only its presence is used.
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
