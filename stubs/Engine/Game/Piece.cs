// Stand-in for the game's Piece (something the player builds) with its Requirement: only the members
// the plug-in uses, doing the plain state change.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public bool m_repairPiece;
    public bool m_removePiece;

    private long m_creator;

    public long GetCreator() => m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0L;

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }

    // The world key that makes building this piece free.
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // What making quality 1 costs, or what each upgrade to a higher quality costs.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
