namespace Syvatia.Plugin
{
    internal static class MmfFrameHash
    {
        private const ulong FnvOffsetBasis = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// FNV-1a over 8-byte words, then over the bytes left, with the size mixed in first. Every
        /// step is a bijection, so a frame differing from another in any single word always hashes
        /// differently.
        /// </summary>
        public static unsafe ulong ComputeHash(byte[] bgra, int width, int height)
        {
            ulong hash = FnvOffsetBasis;
            hash = (hash ^ (uint)width) * FnvPrime;
            hash = (hash ^ (uint)height) * FnvPrime;
            if (bgra == null || bgra.Length == 0)
            {
                return hash;
            }

            fixed (byte* data = bgra)
            {
                ulong* words = (ulong*)data;
                int wordCount = bgra.Length / 8;
                for (int i = 0; i < wordCount; i++)
                {
                    hash = (hash ^ words[i]) * FnvPrime;
                }
                for (int i = wordCount * 8; i < bgra.Length; i++)
                {
                    hash = (hash ^ data[i]) * FnvPrime;
                }
            }
            return hash;
        }
    }
}
