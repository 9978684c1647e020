// Stand-in for the game's GlobalKeys (world settings kept as keys): only the keys the plug-in uses.
public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost,
}
