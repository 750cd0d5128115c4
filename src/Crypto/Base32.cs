using System.Collections.Generic;
using System.Text;

namespace SolneRix.Crypto
{
    /// <summary>RFC 4648 Base32（无填充），激活码和机器码的文本形式。</summary>
    internal static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(byte[] data)
        {
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // The last 1-4 bits are padded with zero bits to a full character.
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>每 n 个字符一组，用 '-' 连接，例如 "ABCD-EFGH-IJ"。</summary>
        public static string Group(string text, int n)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i += n)
            {
                if (i > 0) sb.Append('-');
                sb.Append(text, i, System.Math.Min(n, text.Length - i));
            }
            return sb.ToString();
        }

        /// <summary>
        /// '-', blanks and case are ignored; any other character outside the alphabet fails. Bits
        /// left over after the last whole byte are dropped.
        /// </summary>
        public static bool TryDecode(string input, out byte[] bytes)
        {
            bytes = null;
            if (input == null) return false;
            var result = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char ch in input)
            {
                if (ch == '-' || char.IsWhiteSpace(ch)) continue;
                int v = Alphabet.IndexOf(char.ToUpperInvariant(ch));
                if (v < 0) return false;
                buffer = ((buffer << 5) | v) & 0xFFFF;
                bits += 5;
                if (bits >= 8)
                {
                    result.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            bytes = result.ToArray();
            return true;
        }
    }
}
