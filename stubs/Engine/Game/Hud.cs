// Stand-in for the game's Hud: the build panel's requirement rows and the piece selection window. Only
// the members the plug-in uses, doing the plain state change; Awake builds the parts left unset.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject[] m_requirementItems;
    public GameObject m_pieceSelectionWindow;

    private void Awake()
    {
        instance = this;
        if (m_requirementItems == null)
        {
            var panel = InventoryGui.Part(transform, "BuildHud");
            m_requirementItems = new GameObject[6];
            for (int i = 0; i < m_requirementItems.Length; i++) m_requirementItems[i] = InventoryGui.RequirementPart(panel.transform, "res" + i);
        }
        if (m_pieceSelectionWindow == null) m_pieceSelectionWindow = InventoryGui.Part(transform, "PieceSelection");
        m_pieceSelectionWindow.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    // While building, the panel shows what the chosen piece needs.
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    // One row per requirement of the piece; rows left over are hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        var player = Player.m_localPlayer;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var row = m_requirementItems[i].transform;
            if (piece != null && i < piece.m_resources.Length) InventoryGui.SetupRequirement(row, piece.m_resources[i], player, false, 0);
            else InventoryGui.HideRequirement(row);
        }
    }
}
