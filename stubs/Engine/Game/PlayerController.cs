// Stand-in for the game's PlayerController (what turns input into the player's actions): only whether
// it takes input, which it does while no window or text field is in the way.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TakeInput()
    {
        if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()
            || Console.IsVisible() || TextInput.IsVisible()) return false;
        return Chat.instance == null || !Chat.instance.HasFocus();
    }
}
