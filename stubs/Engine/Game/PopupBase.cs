// Stand-in for the game's PopupBase (what UnifiedPopup shows): a header and a text.
public abstract class PopupBase
{
    public readonly string header;
    public readonly string text;

    protected PopupBase(string header, string text)
    {
        this.header = header;
        this.text = text;
    }
}
