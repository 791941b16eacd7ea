// Stands in for the game's string hash helper: a hash that is the same in every process (unlike string.GetHashCode).
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in text)
            {
                hash = (hash ^ character) * 16777619;
            }
            return (int)hash;
        }
    }
}
