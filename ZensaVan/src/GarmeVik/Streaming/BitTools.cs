namespace GarmeVik.Streaming
{
    /// <summary>
    /// Bit helpers for reading frame headers; bits count from the top bit of byte 0.
    /// </summary>
    public static class BitTools
    {
        /// <summary>
        /// Index of the first match of pattern under mask at or after start, or -1.
        /// </summary>
        public static int FindBitPattern(byte[] data, byte[] pattern, byte[] mask, int start)
        {
            if (start < 0)
            {
                start = 0;
            }

            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && (data[i + j] & mask[j]) == (pattern[j] & mask[j]))
                {
                    j++;
                }

                if (j == pattern.Length)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Value of length bits (at most 32) starting at bit firstBit.
        /// </summary>
        public static int MaskBits(byte[] data, int firstBit, int length)
        {
            int value = 0;
            for (int bit = firstBit; bit < firstBit + length; bit++)
            {
                value = (value << 1) | ((data[bit / 8] >> (7 - (bit % 8))) & 1);
            }

            return value;
        }
    }
}
