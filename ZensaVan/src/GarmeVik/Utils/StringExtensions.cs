using System;

namespace GarmeVik.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Converts a string of character pairs to little endian order
        /// </summary>
        public static string ToLittleEndian(this string value)
        {
            if (value == null)
                throw new NullReferenceException();

            char[] str = value.ToCharArray();

            // Strings with an odd number of characters give an empty string
            if (str.Length % 2 != 0)
                return string.Empty;

            // Swaps two-character pairs from both ends toward the middle. For example, "12345678"
            // becomes "78563412", and "aabbcc" becomes "ccbbaa".
            for (int i = 0; i < str.Length / 2; i += 2)
            {
                int pos_one1 = i;
                int pos_one2 = i + 1;
                int pos_two1 = str.Length - 2 - i;
                int pos_two2 = str.Length - 1 - i;
                char tmp_char_1 = str[pos_one1];
                char tmp_char_2 = str[pos_one2];
                char tmp_char_3 = str[pos_two1];
                char tmp_char_4 = str[pos_two2];
                str[pos_two1] = tmp_char_1;
                str[pos_two2] = tmp_char_2;
                str[pos_one1] = tmp_char_3;
                str[pos_one2] = tmp_char_4;
            }

            return new string(str);
        }
    }
}
