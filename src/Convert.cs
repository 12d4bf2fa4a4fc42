/*
 * Forwards boolean conversion to Torvoza.Core.ConvertService, so code in Regent.Commons gets the
 * same rules.
 */
namespace Regent.Commons
{
    /// <summary>
    /// 数据类型转换(同 Torvoza.Core.ConvertService)
    /// </summary>
    public class Convert
    {
        public static bool ConvertToBool(object value)
        {
            return Torvoza.Core.ConvertService.ConvertToBool(value);
        }
    }
}
