// Stand-in for the game's ZDOVars: the ZDO keys the plug-in and the stations use.
public static class ZDOVars
{
    public static readonly string s_queued = "queued";
    public static readonly string s_fuel = "fuel";
    public static readonly string s_level = "level";
    public static readonly string s_inUse = "inUse";
    public static readonly string s_lastTime = "lastTime";
    public static readonly string s_product = "product";
    public static readonly string s_content = "content";
    public static readonly string s_startTime = "startTime";
    public static readonly string s_cheatedQueued = "cheatedQueued";
    public static readonly string s_accTime = "accTime";
}
