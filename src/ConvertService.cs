/*
 * Converts loosely typed database or UI values to bool and int. Null, DBNull and blank input
 * become false or 0 instead of failing, and numbers are read in the invariant culture.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据类型转换
    /// </summary>
    public class ConvertService
    {
        /// <summary>
        /// 转换为布尔值: "1"、"true" 及非零数字为真
        /// </summary>
        public static bool ConvertToBool(object value)
        {
            if (value == null || value == DBNull.Value)
                return false;
            if (value is bool flag)
                return flag;
            string text = value.ToString().Trim();
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            // The text is trimmed and parsed in the invariant culture. So " 2 " and "1,000" give
            // true, while "0.00", "false", "yes" and "" give false.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number) && number != 0;
        }

        /// <summary>
        /// 转换为整数: 空值为 0
        /// </summary>
        public static int ConvertToInt(object value)
        {
            if (value == null || value == DBNull.Value || value.ToString().Trim() == "")
                return 0;
            // A string must be integer text, so "1.5" throws FormatException. A double such as 2.5
            // is rounded to even, giving 2.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
