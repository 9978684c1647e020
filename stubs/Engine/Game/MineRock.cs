// Stand-in for the game's MineRock: a rock that drops items when mined.
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}
