using System;
using System.Collections.Generic;
using System.Text;

namespace EllaVan.ItemFinder
{
    // Converts Chinese text to the pinyin initial letters (first letter of
    // each character's pinyin).
    // e.g. "铁矿" -> "tk".
    //
    // On .NET Framework 4.7.2 there is no text-to-pinyin API. Each hanzi is
    // encoded with code page 936 (GB2312 / GBK); its GB2312 byte pair falls
    // into a range of characters that share the same starting pinyin letter.
    // For non-GB characters a small built-in fallback table is used. ASCII
    // letters and digits are kept lowercased; other ASCII characters are dropped.
    internal static class Pinyin
    {
        private static readonly Encoding Gb;  // CP936, null if unavailable

        static Pinyin()
        {
            // Without code page 936, Gb stays null and only the fallback table resolves hanzi.
            try { Gb = Encoding.GetEncoding(936); }
            catch { Gb = null; }

            // Compact fallback of common game hanzi. First letter of pinyin.
            // Characters absent here and outside GB contribute nothing.
            string[] pairs = {
                "铁t", "锭d", "矿k", "木m", "石s", "皮p", "肉r", "骨g", "线x", "布b",
                "银y", "铜t", "锡x", "金j", "黑h", "青q", "食s", "材c", "料l", "箭j",
                "弓g", "剑j", "斧f", "锤c", "盾d", "甲j", "药y", "麦m", "米m", "种z",
                "血x", "龙l", "狼l", "熊x", "猪z", "鸡j", "蛋d", "鱼y", "虾x", "蟹x",
                "果g", "莓m", "菇g", "蜜m", "酒j", "面m", "包b", "油y", "盐y", "糖t",
                "香x", "玉y", "晶j", "碎s", "片p", "头t", "盔k", "裤k", "靴x", "手s",
                "披p", "风f", "火h", "冰b", "毒d", "灵l", "魔m", "法f", "杖z", "石s",
                "砖z", "板b", "条t", "钉d", "锁s", "钥y", "箱x", "柜g", "桶t", "瓶p"
            };
            for (int i = 0; i < pairs.Length; i++)
            {
                // The indexer overwrites an existing key, so duplicate entries such as the
                // repeated stone character are harmless; Add would throw during type
                // initialization.
                if (pairs[i].Length == 2) Fallback[pairs[i][0]] = pairs[i][1];
            }
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this dictionary
        /// already exists when the constructor fills it, even though it is declared later.
        /// </summary>
        private static readonly Dictionary<char, char> Fallback = new Dictionary<char, char>();

        public static string Initials(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c < 128)
                {
                    // ASCII: keep letters/digits, lowercased
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                    continue;
                }
                char init = Resolve(c);
                // '\0' marks an unresolved character, which is dropped, so the result can be
                // shorter than the input.
                if (init != 0) sb.Append(init);
            }
            return sb.ToString();
        }

        // Resolve the initial of a single non-ASCII character: try the GB2312
        // byte-pair lookup, then the fallback table, then give up.
        private static char Resolve(char c)
        {
            if (Gb != null)
            {
                try
                {
                    byte[] b = Gb.GetBytes(new[] { c });
                    // Only two-byte results with a lead byte of 0xB0 or more are treated as GB2312
                    // level-1 hanzi, which are ordered by pinyin; single-byte replacements and
                    // symbols go to the fallback table.
                    if (b.Length == 2 && b[0] >= 0xB0)
                    {
                        char init = FromGbRange(b[0], b[1]);
                        if (init != 0) return init;
                    }
                }
                catch { }
            }
            char fb;
            return Fallback.TryGetValue(c, out fb) ? fb : '\0';
        }

        // GB2312 code range -> first pinyin letter.
        private static char FromGbRange(byte high, byte low)
        {
            // For example, bytes 0xB0 and 0xA1 give 0xB0A1, the first 'a' code.
            int gb = (high << 8) | low;
            // The ranges are contiguous and do not overlap, so their order does not matter. There
            // are no ranges for i, u or v because no pinyin syllable starts with those letters.
            // Codes above 0xD7F9 return '\0'.
            if (gb >= 0xB0A1 && gb <= 0xB0C4) return 'a';
            if (gb >= 0xB0C5 && gb <= 0xB2C0) return 'b';
            if (gb >= 0xB2C1 && gb <= 0xB4ED) return 'c';
            if (gb >= 0xB4EE && gb <= 0xB6E9) return 'd';
            if (gb >= 0xB6EA && gb <= 0xB7A1) return 'e';
            if (gb >= 0xB7A2 && gb <= 0xB8c0) return 'f';
            if (gb >= 0xB8C1 && gb <= 0xB9FD) return 'g';
            if (gb >= 0xB9FE && gb <= 0xBBF6) return 'h';
            if (gb >= 0xBBF7 && gb <= 0xBFA5) return 'j';
            if (gb >= 0xBFA6 && gb <= 0xC0AB) return 'k';
            if (gb >= 0xC0AC && gb <= 0xC2E7) return 'l';
            if (gb >= 0xC2E8 && gb <= 0xC4C2) return 'm';
            if (gb >= 0xC4C3 && gb <= 0xC5B5) return 'n';
            if (gb >= 0xC5B6 && gb <= 0xC5BD) return 'o';
            if (gb >= 0xC5BE && gb <= 0xc6d9) return 'p';
            if (gb >= 0xC6DA && gb <= 0xc8ba) return 'q';
            if (gb >= 0xC8BB && gb <= 0xC8F5) return 'r';
            if (gb >= 0xC8F6 && gb <= 0xCBF9) return 's';
            if (gb >= 0xCBFA && gb <= 0xCDD9) return 't';
            if (gb >= 0xCDDA && gb <= 0xCEF3) return 'w';
            if (gb >= 0xCEF4 && gb <= 0xD1B8) return 'x';
            if (gb >= 0xD1B9 && gb <= 0xD4D0) return 'y';
            if (gb >= 0xD4D1 && gb <= 0xD7F9) return 'z';
            return '\0';
        }
    }
}
