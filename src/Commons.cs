/*
 * Reads SQL Server catalog data: whether a table exists, and how many of a table's columns have
 * names starting with Definition. Each query opens and closes its own connection through a fresh
 * Database. Each query resolves the table name with OBJECT_ID, and the name is bound as an ANSI
 * string parameter.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库结构查询
    /// </summary>
    public class Commons
    {
        /// <summary>
        /// 货品表 Goods 的自定义字段(DefinitionN)数
        /// </summary>
        public static int getGoodsDefinitionCount(string userNo)
        {
            return DefinitionCount("Goods");
        }

        /// <summary>
        /// 客户表 Customer 的自定义字段(DefinitionN)数
        /// </summary>
        public static int getCustomerDefinitionCount(string userNo)
        {
            return DefinitionCount("Customer");
        }

        /// <summary>
        /// 表是否存在
        /// </summary>
        public static bool ExistTable(string tableName)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = db.GetSqlStringCommand("SELECT OBJECT_ID(@TableName)");
            db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
            // OBJECT_ID yields NULL for an unknown name, which arrives as DBNull. A null result
            // means no row at all. Either case gives false.
            object id = db.ExecuteScalar(cmd);
            return id != null && id != DBNull.Value;
        }

        private static int DefinitionCount(string tableName)
        {
            Database db = DatabaseService.NewDatabase();
            // A missing table makes OBJECT_ID NULL, no syscolumns row matches id = NULL, and the
            // count is 0. A table with columns Definition1 to Definition3 gives 3.
            DbCommand cmd = db.GetSqlStringCommand("SELECT COUNT(1) FROM syscolumns WHERE id = OBJECT_ID(@TableName) AND [name] LIKE 'Definition%'");
            db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
            // ConvertToInt turns the scalar into an int and maps null or DBNull to 0.
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
        }
    }
}
