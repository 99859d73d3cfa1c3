/*
 * Turns a field's numeric value or date into display text, using the number format or date type
 * configured for that field; both helpers depend only on their arguments.
 */
using System;
using ims.Model;

namespace ims.BLL
{
    public static class Comm
    {
        /// <summary>
        /// 按数字格式显示：小数位数，格式要求且useGrouping为真时千位分组
        /// </summary>
        public static string getDoubleTxt(double value, NumberFormat format, bool useGrouping)
        {
            // Without a format the plain ToString is used. Otherwise DecimalPlaces 2 with grouping
            // builds "N2", so 1234.5 becomes 1,234.50; without grouping it builds "F2", giving
            // 1234.50.
            if (format == null)
                return value.ToString();
            return value.ToString((useGrouping && format.Grouping ? "N" : "F") + format.DecimalPlaces);
        }

        public static string getDateTimeString(DateTime value, DateTimeType type)
        {
            switch (type)
            {
                case DateTimeType.YMD:
                    return value.ToString("yyyy-MM-dd");
                case DateTimeType.YMD_HM:
                    return value.ToString("yyyy-MM-dd HH:mm");
                case DateTimeType.YMD_HMS:
                    return value.ToString("yyyy-MM-dd HH:mm:ss");
                default:
                    // Any DateTimeType value other than the three handled above ends here.
                    throw new Exception("意外的DateTimeType枚举值！");
            }
        }
    }
}
