/*
 * Writes an amount of money in Chinese financial numerals. The integer yuan part is handled digit
 * by digit in groups of four, then the jiao and fen digits follow.
 */
using System;
using ims.Model;

namespace ims.Common
{
    public static class NumTool
    {
        private const string Digits = "零壹贰叁肆伍陆柒捌玖";
        private static readonly string[] Units = { "", "拾", "佰", "仟" };
        private static readonly string[] GroupUnits = { "", "万", "亿", "万" };

        /// <summary>
        /// 金额转换为中文大写，如1234.5为壹仟贰佰叁拾肆元伍角整
        /// </summary>
        public static string ConvertSum(double value, NumberFormat format)
        {
            // At most two decimals count: with three decimal places, 1.239 still rounds to 1.24;
            // with zero places, 1.5 rounds away from zero to 2.
            int decimals = format == null ? 2 : Math.Max(0, Math.Min(format.DecimalPlaces, 2));
            decimal sum = Math.Round((decimal)Math.Abs(value), decimals, MidpointRounding.AwayFromZero);
            long yuan = (long)decimal.Truncate(sum);
            int cents = (int)((sum - yuan) * 100);

            string s = yuan.ToString();
            string result = "";
            bool zero = false, groupHasDigit = false;
            for (int i = 0; i < s.Length; i++)
            {
                // pos is the digit's power of ten; pos % 4 picks the unit within a group and pos /
                // 4 the group. For 1234, pos runs 3..0 and gives 壹仟贰佰叁拾肆.
                int pos = s.Length - 1 - i;
                int n = s[i] - '0';
                if (n == 0)
                {
                    zero = true;
                }
                else
                {
                    // A run of zeros becomes a single 零, written only before the next non-zero
                    // digit, so trailing zeros add nothing: 1002 gives 壹仟零贰.
                    if (zero)
                        result += "零";
                    zero = false;
                    groupHasDigit = true;
                    result += Digits[n] + Units[pos % 4];
                }
                if (pos % 4 == 0 && pos > 0)
                {
                    // A group suffix is written only if its group had a non-zero digit, so
                    // 100000000 gets 亿 but no 万 and ends as 壹亿元整.
                    if (groupHasDigit)
                        result += GroupUnits[pos / 4 % 4];
                    groupHasDigit = false;
                }
            }
            if (yuan > 0)
                result += "元";

            // For 0.05 no 零 is inserted because yuan is 0, giving 伍分; for 12.05 the result is
            // 壹拾贰元零伍分.
            int jiao = cents / 10, fen = cents % 10;
            if (jiao > 0)
                result += Digits[jiao] + "角";
            else if (yuan > 0 && fen > 0)
                result += "零";
            if (fen > 0)
                result += Digits[fen] + "分";
            else
                result += "整";

            if (yuan == 0 && cents == 0)
                result = "零元整";
            // The sign comes from the original value, but a zero result never gets 负, so -0.001
            // yields 零元整.
            return (value < 0 && result != "零元整" ? "负" : "") + result;
        }
    }
}
