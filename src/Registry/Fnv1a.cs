using System.Text;

namespace Branedor.Sulfur.ContentLib.Registry
{
    // 32-bit FNV-1a over the key's UTF-8 encoding. Deterministic by design: the slot a key hashes to must be identical
    // in every build of the DLL, or a save that stored the number could resolve against the wrong item in a different
    // binary. Never switch this for string.GetHashCode, which is not guaranteed to be stable across runtimes.
    internal static class Fnv1a
    {
        /// <summary>
        /// These are the published 32-bit FNV offset basis and prime. Changing either renumbers
        /// every item.
        /// </summary>
        private const uint OffsetBasis = 2166136261u;
        private const uint Prime = 16777619u;

        internal static uint Hash(string text)
        {
            return Hash(Encoding.UTF8.GetBytes(text));
        }

        internal static uint Hash(byte[] bytes)
        {
            uint hash = OffsetBasis;
            // Empty input returns OffsetBasis unchanged.
            for (int i = 0; i < bytes.Length; i++)
            {
                // XOR before multiply is the 1a order. Reversing the steps gives different hashes.
                hash ^= bytes[i];
                // This relies on uint multiplication wrapping modulo 2^32. In a checked context it
                // would throw OverflowException.
                hash *= Prime;
            }
            return hash;
        }
    }
}
