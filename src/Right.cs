/*
 * Decides a user's rights from per-type right tables in the database. RightTable maps each
 * RightType to its table and key column. ExistsAllRight asks whether the user has the ALL_RIGHT
 * row there. GetRightSQL uses that answer either to add no filter or to return an EXISTS filter
 * that the caller must bind @UserNo for.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common
{
    /// <summary>
    /// 用户权限: 各权限表中有用户的 '全部' 行即有全部权限
    /// </summary>
    public class Right
    {
        /// <summary>
        /// 权限类型
        /// </summary>
        public enum RightType
        {
            Company,
            CostAccount,
            Read,
            Branch,
            Edit,
            Brand,
            Supply,
            WarehouseReadRight,
            WarehouseModalRight
        }

        private const string ALL_RIGHT = "全部";

        // 权限类型对应的权限表与字段(各表另有 UserNo)
        private static (string Table, string Column) RightTable(RightType type)
        {
            // Read and Branch share RightCust. The default branch covers WarehouseModalRight and
            // any value outside the enum.
            switch (type)
            {
                case RightType.Company: return ("RightCompany", "Company_ID");
                case RightType.CostAccount: return ("RightCostAccount", "CostAccountNo");
                case RightType.Read:
                case RightType.Branch: return ("RightCust", "Customer_ID");
                case RightType.Edit: return ("RightCustEdit", "Customer_ID");
                case RightType.Brand: return ("RightBrand", "Brand");
                case RightType.Supply: return ("RightSupply", "Supply_No");
                case RightType.WarehouseReadRight: return ("RightWare", "Warehouse_No");
                default: return ("RightWareEdit", "Warehouse_No");
            }
        }

        /// <summary>
        /// 用户是否有该类型的全部权限
        /// </summary>
        public static bool ExistsAllRight(RightType type, string userNo)
        {
            var right = RightTable(type);
            Database db = DatabaseService.NewDatabase();
            // Table and column names come only from RightTable. The user and the all-right value
            // are bound as parameters.
            DbCommand cmd = db.GetSqlStringCommand(string.Format("SELECT COUNT(1) FROM {0} WHERE UserNo = @UserNo AND {1} = @AllRight", right.Table, right.Column));
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(cmd, "AllRight", DbType.String, ALL_RIGHT);
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
        }

        /// <summary>
        /// 权限条件: 有全部权限时为 "", 否则为以空格开头、换行结尾的 " AND EXISTS (...)", 用参数 @UserNo
        /// </summary>
        public static string GetRightSQL(RightType type, string userNo, string field)
        {
            // This opens its own connection for the check, once per call.
            if (ExistsAllRight(type, userNo))
                return "";
            var right = RightTable(type);
            // For Read with field c.Customer_ID this gives " AND EXISTS (SELECT 1 FROM RightCust
            // WHERE UserNo = @UserNo AND Customer_ID = c.Customer_ID)" followed by the platform
            // newline.
            return string.Format(" AND EXISTS (SELECT 1 FROM {0} WHERE UserNo = @UserNo AND {1} = {2})", right.Table, right.Column, field) + Environment.NewLine;
        }
    }
}
