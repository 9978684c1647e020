// Stand-in for the game's MineRock5: a rock that drops items when mined.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}
