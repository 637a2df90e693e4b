namespace ZalriNia.Reporting
{
    public static class StringExt
    {
        /// <summary>
        /// The string hash of the 32-bit .NET Framework: the same on every machine and platform, so that a server
        /// name gives the same id everywhere
        /// </summary>
        public static int GetHashCode32(this string s)
        {
            int hash1 = 352654597;
            int hash2 = hash1;
            for (int i = 0; i < s.Length; i += 4)
            {
                hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ CharPair(s, i);
                if (i + 2 >= s.Length)
                    break;
                hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ CharPair(s, i + 2);
            }
            return unchecked(hash1 + hash2 * 1566083941);
        }

        // two UTF-16 characters read as one little-endian int (the terminating NUL past the end)
        private static int CharPair(string s, int i)
        {
            return s[i] | ((i + 1 < s.Length ? s[i + 1] : 0) << 16);
        }
    }
}
