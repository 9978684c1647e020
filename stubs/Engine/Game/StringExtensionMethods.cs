// Stand-in for the game's StringExtensionMethods: a string hash that is the same in every run.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
