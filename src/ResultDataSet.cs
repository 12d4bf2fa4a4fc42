using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据集结果
    /// </summary>
    public class ResultDataSet
    {
        /// <summary>
        /// 结果数据集
        /// </summary>
        public DataSet Result { get; set; }
    }
}
