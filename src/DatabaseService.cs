/*
 * Builds Database instances from the TORVOZA_DB environment variable and copies a DataTable into a
 * new #temp table on a caller's connection. Because a # table lives only on the connection that
 * made it, the caller must keep that connection open and reuse it for CreateIndex and for the
 * queries that read the table. TypeOf maps each column's .NET type to both the SQL column type and
 * the parameter type, so the table and its inserts agree.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务: 数据库实例、临时表与索引
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// 连接字符串所在的环境变量
        /// </summary>
        public const string CONNECTION_SETTING = "TORVOZA_DB";

        /// <summary>
        /// 按环境变量 TORVOZA_DB 中的连接字符串构造数据库实例
        /// </summary>
        public static Database NewDatabase()
        {
            // The variable is read on every call, so a change takes effect for the next Database.
            // When it is unset, a null connection string is passed on.
            return new Database(Environment.GetEnvironmentVariable(CONNECTION_SETTING));
        }

        /// <summary>
        /// 新的临时表名
        /// </summary>
        public static string NewTempTableName()
        {
            // The "N" format gives 32 hex digits, so each call yields a new name. The '#' prefix
            // makes SQL Server keep the table local to its connection.
            return "#T" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 在表上建索引
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction transaction, string tableName, string columnName, string indexName, bool isUnique)
        {
            // Indexes a single column. For example, ("#T1", "Code", "IX_Code", true) gives CREATE
            // UNIQUE INDEX [IX_Code] ON [#T1] ([Code]).
            DbCommand cmd = db.GetSqlStringCommand(string.Format("CREATE {0}INDEX [{1}] ON [{2}] ([{3}])", isUnique ? "UNIQUE " : "", indexName, tableName, columnName));
            cmd.Connection = conn;
            cmd.Transaction = transaction;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 把 DataTable 的列与行写入连接上的新临时表
        /// </summary>
        /// <returns>临时表名</returns>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable table)
        {
            string tableName = NewTempTableName();
            var columns = table.Columns.Cast<DataColumn>().ToList();

            // String columns FieldName and Value give CREATE TABLE [#T…] ([FieldName]
            // NVARCHAR(MAX), [Value] NVARCHAR(MAX)).
            DbCommand cmd = db.GetSqlStringCommand(string.Format("CREATE TABLE [{0}] ({1})", tableName,
                string.Join(", ", columns.Select(c => "[" + c.ColumnName + "] " + TypeOf(c.DataType).Sql))));
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            string insert = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName,
                string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]")),
                string.Join(", ", columns.Select(c => "@P" + c.Ordinal)));
            foreach (DataRow row in table.Rows)
            {
                // A new command is made for each row, so parameters do not pile up across rows. An
                // empty DataTable leaves the temp table created but empty.
                cmd = db.GetSqlStringCommand(insert);
                cmd.Connection = conn;
                foreach (DataColumn column in columns)
                    db.AddInParameter(cmd, "P" + column.Ordinal, TypeOf(column.DataType).Db, row[column]);
                cmd.ExecuteNonQuery();
            }
            return tableName;
        }

        // SQL Server column type and parameter type of a DataTable column type
        private static (string Sql, DbType Db) TypeOf(Type type)
        {
            // Int16 is widened to INT. Every type not listed, such as String, Guid, Byte or
            // Single, is stored as NVARCHAR(MAX) and bound as a string.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return ("BIT", DbType.Boolean);
                case TypeCode.Int16:
                case TypeCode.Int32: return ("INT", DbType.Int32);
                case TypeCode.Int64: return ("BIGINT", DbType.Int64);
                case TypeCode.Decimal: return ("DECIMAL(18, 4)", DbType.Decimal);
                case TypeCode.Double: return ("FLOAT", DbType.Double);
                case TypeCode.DateTime: return ("DATETIME", DbType.DateTime);
                default: return ("NVARCHAR(MAX)", DbType.String);
            }
        }
    }
}
