/*
 * Hashes strings with 32-bit FNV-1a over UTF-16 code units; null hashes to 0.
 */
using System.Runtime.CompilerServices;

sealed class StringHasher
{
    internal static uint ComputeStringHash(string s)
    {
        uint num = 0U;
        // An empty string returns the offset basis, not 0.
        if (s != null)
        {
            num = 2166136261U;
            for (int i = 0; i < s.Length; i++)
            {
                num = ((uint)s[i] ^ num) * 16777619U;
            }
        }
        return num;
    }
}
