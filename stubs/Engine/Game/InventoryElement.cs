// Stand-in for the game's InventoryElement (one slot of an inventory grid): only its grid position.
public class InventoryElement
{
    public Vector2i Position;
}
