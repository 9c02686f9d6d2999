/*
 * Holds two static text helpers: a substitution decoder that maps bytes through a fixed character
 * alphabet, and a SHA-1 hash rendered as lowercase hex. The static constructor builds the
 * character-to-position map once, before either helper runs.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GarmeVik.Utils
{
    public class Decoders
    {
        private static readonly string CIPHER_ALPHABET =
            "[C32fInuaX<Z,9_h@B*q-$\"!yLkd? i|l;ctV]&GA5p>W610EN7" +
            "~jRKm.=MS\\PO:sbeDHz{`%JFo}x#Tg^U+Y)rv/'8(4Qw";

        /// <summary>
        /// Filled by the static constructor; Dictionary.Add throws on a repeated key, so each
        /// alphabet character must occur once.
        /// </summary>
        private static Dictionary<char, int> ALPHABET_CHARS_MAP = new Dictionary<char, int>();

        static Decoders()
        {
            for (int i = 0; i < CIPHER_ALPHABET.Length; i++)
            {
                ALPHABET_CHARS_MAP.Add(CIPHER_ALPHABET[i], i);
            }
        }

        public static string DecodeAlphabetCipher(byte[] text)
        {
            StringBuilder sb = new StringBuilder();

            if (text != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char c = (char)text[i];

                    // characters outside ascii range e.g. > 128 should pass through
                    if (c >= ' ' && c <= '~')
                    {
                        int idx;

                        if (ALPHABET_CHARS_MAP.TryGetValue(c, out idx))
                        {
                            // A character's position in the alphabet becomes its offset from
                            // space: position 0 gives ' ', position 1 gives '!'. Printable bytes
                            // not found in the alphabet are dropped.
                            sb.Append((char)(idx + ' '));
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns 40 hex characters for the 20-byte digest of the UTF-8 text; a null text throws
        /// ArgumentNullException.
        /// </summary>
        public static string SHA1(string text)
        {
            SHA1 sha1 = new SHA1Managed();
            byte[] utf8_data = Encoding.UTF8.GetBytes(text);

            utf8_data = sha1.ComputeHash(utf8_data);

            string hash = "";

            for (int i = 0; i < utf8_data.Length; i++)
            {
                hash += utf8_data[i].ToString("x2").ToLower();
            }

            return hash;
        }
    }
}
