/*
 * Converts between non-negative integers and base-62 strings, whose digits are 0-9 first, then A-Z
 * (10-35), then a-z (36-61). It also does arithmetic on four-digit codes. Add and NextBlock wrap
 * values above "zzzz" (14776335) and pad results back to four digits. A block is the 3844 (62
 * squared) values that share the top two digits: MaxCurrentBlock gives a block's last code and
 * NextBlock the second code of the following block.
 */
using System;
using System.Collections.Generic;

namespace Dornerel.API.Library.Helper
{
    /// <summary>
    /// 62進制至10進制轉換
    /// </summary>
    public static class SixTwoHelper
    {
        /// <summary>
        /// 轉換為十進制
        /// </summary>
        /// <param name="sixTwo"></param>
        /// <returns></returns>
        public static int ToDec(string sixTwo)
        {
            int res = 0;

            char[] charArray = sixTwo.ToCharArray();

            // Walks from the last character, with t as its power of 62: "1A" gives 10 * 1 + 1 * 62
            // = 72.
            for (int i = charArray.Length - 1, t = 0; i >= 0; i--, t++)
            {
                if (charArray[i] >= 'a')
                {
                    res += (charArray[i] - 'a' + 36) * (t > 0 ? (int)Math.Pow(62, t) : 1);
                }
                else if (charArray[i] >= 'A')
                {
                    res += (charArray[i] - 'A' + 10) * (t > 0 ? (int)Math.Pow(62, t) : 1);
                }
                else
                {
                    res += (charArray[i] - '0') * (t > 0 ? (int)Math.Pow(62, t) : 1);
                }
            }

            return res;
        }

        /// <summary>
        /// 轉換為62進位
        /// </summary>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static string ToSixTwo(int dec)
        {
            List<Char> chars = new List<Char>();
            // do-while, so that 0 still produces "0".
            do
            {
                // Digits come out least significant first and are reversed afterwards: 72 gives 10
                // ('A') and then 1 ('1'), so "1A".
                var remainder = dec % 62;
                dec = dec / 62;

                if (remainder >= 36)
                {
                    chars.Add((Char)(remainder - 36 + 'a'));
                }
                else if (remainder >= 10)
                {
                    chars.Add((Char)(remainder - 10 + 'A'));
                }
                else
                {
                    chars.Add((Char)(remainder + '0'));
                }
            } while (dec > 0);
            chars.Reverse();

            return new string(chars.ToArray());
        }

        /// <summary>
        /// Add增加或減少
        /// </summary>
        /// <param name="sixTwo"></param>
        /// <param name="howMany"></param>
        /// <returns></returns>
        public static string Add(string sixTwo, int howMany)
        {
            // max is "zzzz" = 62^4 - 1 = 14776335, the largest four-digit code.
            var max = ToDec("".PadLeft(4, 'z'));
            var dec = ToDec(sixTwo);
            dec += howMany;

            // Wrapping uses % max, so one past the top lands on 1, not 0: "zzzz" + 1 gives
            // 14776336 % 14776335 = 1, which is "0001".
            if (dec > max)
            {
                dec %= max;
            }

            // Shorter results are padded to four digits with '0'.
            return ToSixTwo(dec).PadLeft(4, '0');
        }

        /// <summary>
        /// 取得下一個block之起始值
        /// </summary>
        /// <param name="sixTwo"></param>
        /// <returns></returns>
        public static string NextBlock(string sixTwo)
        {
            var max = ToDec("".PadLeft(4, 'z'));
            var dec = ToDec(sixTwo);
            // Stepping 3844 ahead and then truncating to a multiple of 3844 lands on the start of
            // the next block, and + 1 moves past its first code. "0010" (62) becomes 3906, then
            // 3844, then 3845, which is "0101".
            dec += 3844;
            if (dec > max)
            {
                dec %= max;
            }
            dec /= 3844;
            dec *= 3844;
            dec += 1;
            return ToSixTwo(dec).PadLeft(4, '0');
        }

        /// <summary>
        /// 當前block之最大值
        /// </summary>
        /// <param name="sixTwo"></param>
        /// <returns></returns>
        public static string MaxCurrentBlock(string sixTwo)
        {
            var dec = ToDec(sixTwo);
            // Truncates to the block start and adds 3843, so the result always ends in "zz":
            // "0010" gives 3843, which is "00zz".
            dec /= 3844;
            dec *= 3844;
            dec += 3843;
            return ToSixTwo(dec).PadLeft(4, '0');
        }
    }
}
