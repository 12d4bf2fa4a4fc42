namespace Torvoza.Core
{
    /// <summary>
    /// 单值结果
    /// </summary>
    public class ResultObject
    {
        /// <summary>
        /// 结果值
        /// </summary>
        public object Result { get; set; }
    }
}
