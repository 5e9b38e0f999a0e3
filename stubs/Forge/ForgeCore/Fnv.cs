// Stand-in for ForgeCore's Fnv hash: the maker's library is not available here.
using System.Text;

namespace ForgeCore;

public static partial class Fnv
{
    /// <summary>FNV-1a, 32 bits, over the string's UTF-8 bytes.</summary>
    public static uint Hash32(string text)
    {
        uint hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash *= 16777619u;
        }
        return hash;
    }
}
