namespace GarmeVik.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts the width two bytes of a given hex-displayed string into its little endian equivelent.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>Displayed hex string with two bytes in little endian byte order.</returns>
        public static string ToLittleEndian(this string value)
        {
            // Null throws NullReferenceException explicitly, as an instance call on null would.
            if (value == null)
                throw new System.NullReferenceException();
            var characters = value.ToCharArray();
            // An odd length cannot form whole bytes, so an empty string is returned rather than
            // throwing.
            if (characters.Length % 2 != 0)
                return string.Empty;
            // Swaps two-character pairs from both ends toward the middle, so 1A2B3C4D becomes
            // 4D3C2B1A. In a six-character string the middle pair swaps with itself.
            for (int i = 0; i < characters.Length / 2; i += 2)
            {
                int i1 = i, i2 = i + 1;
                int i3 = characters.Length - 2 - i, i4 = characters.Length - 1 - i;

                char c1 = characters[i1], c2 = characters[i2];
                char c3 = characters[i3], c4 = characters[i4];
                characters[i3] = c1;
                characters[i4] = c2;
                characters[i1] = c3;
                characters[i2] = c4;
            }
            return new string(characters);
        }
    }
}
