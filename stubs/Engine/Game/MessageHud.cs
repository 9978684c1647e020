// Stand-in for the game's MessageHud: only the message kinds the plug-in uses (Player.Message keeps
// the messages it is given).
public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }
}
