// Stand-in for the game's deterministic string hash (the GetStableHashCode string extension).
public static partial class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same string gives the same hash in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (uint)(c & 0xFF)) * 16777619;
                hash = (hash ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
