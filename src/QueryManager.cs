/*
 * Turns one condition table of a DataSet into SQL filter text and matching command parameters for
 * the conditions a caller registers. The caller builds a QueryManager on that table, registers
 * plain and right conditions with AddSQLCondition, then calls GetConditionSQL for the text and
 * SetParameter on the command that runs it. Both walk the same registrations through Build, so the
 * names in the text and the parameters line up. Database must be set before SetParameter. Type 1
 * rows hold one value in Data, type 4 rows list their values in a sub-table, and type 0 rows hold
 * the user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common
{
    /// <summary>
    /// 控件查询条件管理: 读取条件集(QueryCommon.ConvertDataSet 生成)中的条件表,
    /// 生成已登记条件的 SQL 与参数
    /// </summary>
    public class QueryManager
    {
        public const string ID_USER = "UserNo";
        /// <summary>
        /// Condition table names in the lowercase __name__ form that TableName produces.
        /// </summary>
        public const string CONDITION_TABLENAME_COMPANY = "__company__";
        public const string CONDITION_TABLENAME_BUSINESSMAN = "__businessman__";
        public const string CONDITION_TABLENAME_COSTACCOUNT = "__costaccount__";
        public const string CONDITION_TABLENAME_CUSTOMER = "__customer__";
        public const string CONDITION_TABLENAME_VIP = "__vip__";
        public const string CONDITION_TABLENAME_GOODS = "__goods__";
        public const string CONDITION_TABLENAME_SUPPLY = "__supply__";
        public const string CONDITION_TABLENAME_USER = "__user__";
        public const string CONDITION_TABLENAME_WAREHOUSE = "__warehouse__";

        /// <summary>
        /// 表示"空"的条件值: 匹配 NULL 或 ''
        /// </summary>
        private const string EMPTY_VALUE = " [空]";

        /// <summary>
        /// The one table this instance reads. It is null when the set lacks it, so callers check
        /// with ContainsConditionTable or go through WithConditionTable first.
        /// </summary>
        private readonly DataTable conditionTable;
        /// <summary>
        /// Registration order is the order of the AND lines and of the parameters.
        /// </summary>
        private readonly List<SqlCondition> conditions = new List<SqlCondition>();

        /// <summary>
        /// 已登记的条件: 条件ID、字段、类型、比较符; 权限条件另有权限类型
        /// </summary>
        private class SqlCondition
        {
            public string ID;
            public string Field;
            public DbType DbType;
            public string Operator;
            /// <summary>
            /// A non-null value marks a right condition. Operator is then unset and not used.
            /// </summary>
            public Right.RightType? RightType;
        }

        /// <param name="queryCondition">条件集</param>
        /// <param name="conditionTableName">条件表名(可不带 __ 前后缀)</param>
        public QueryManager(DataSet queryCondition, string conditionTableName)
        {
            QueryCondition = queryCondition;
            conditionTable = queryCondition.Tables[TableName(conditionTableName)];
        }

        public Database Database { get; set; }

        public DbConnection Connection { get; set; }

        /// <summary>
        /// 条件集
        /// </summary>
        public DataSet QueryCondition { get; private set; }

        /// <summary>
        /// 条件表名(小写, 带 __ 前后缀)
        /// </summary>
        public string ConditionTableName => conditionTable.TableName;

        /// <summary>
        /// 条件集中是否有该条件表
        /// </summary>
        public static bool ContainsConditionTable(DataSet queryCondition, string conditionTableName)
        {
            // A null set gives false instead of throwing.
            return queryCondition != null && queryCondition.Tables.Contains(TableName(conditionTableName));
        }

        /// <summary>
        /// 条件集中有该条件表时为条件集本身, 否则为加了空条件表(无条件、无用户)的副本
        /// </summary>
        public static DataSet WithConditionTable(DataSet queryCondition, string conditionTableName)
        {
            if (ContainsConditionTable(queryCondition, conditionTableName))
                return queryCondition;
            // The original set is left unchanged. Copy carries over both the schema and the rows.
            DataSet ds = queryCondition == null ? new DataSet() : queryCondition.Copy();
            DataTable table = ds.Tables.Add(TableName(conditionTableName));
            // These are the columns FindRow and Values read. Since the table is empty, every
            // lookup misses and Build emits only right conditions.
            table.Columns.Add("ID", typeof(string));
            table.Columns.Add("Caption", typeof(string));
            table.Columns.Add("Data", typeof(string));
            table.Columns.Add("ConditionType", typeof(int));
            return ds;
        }

        private static string TableName(string conditionTableName)
        {
            // "customer" gives "__customer__", and "__Customer__" gives "__customer__". Only a
            // leading "__" is checked, so "Customer__" gives "__customer____".
            return conditionTableName.StartsWith("__") ? conditionTableName.ToLower() : "__" + conditionTableName.ToLower() + "__";
        }

        private DataRow FindRow(string id, params int[] conditionTypes)
        {
            // IDs match without regard to case, and the first match wins. With no types given, a
            // row of any type matches, so type 0 user rows are found too.
            return conditionTable.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(Convert.ToString(r["ID"]), id, StringComparison.OrdinalIgnoreCase)
                && (conditionTypes.Length == 0 || conditionTypes.Contains(Convert.ToInt32(r["ConditionType"]))));
        }

        /// <summary>
        /// 条件值, 无该条件时为 ""
        /// </summary>
        public string GetDataByID(string id)
        {
            DataRow row = FindRow(id);
            // A DBNull Data value also comes back as "", through Convert.ToString.
            return row == null ? "" : Convert.ToString(row["Data"]);
        }

        public bool GetBooleanDataByID(string id)
        {
            // For example, "1" gives true, and a missing condition gives "", which is false.
            return ConvertService.ConvertToBool(GetDataByID(id));
        }

        public bool ExistsByID(string id)
        {
            return FindRow(id) != null;
        }

        /// <summary>
        /// 登记条件; 比较符默认为 =, ID 以 Begin 结尾为 &gt;=, 以 End 结尾为 &lt;=
        /// </summary>
        public void AddSQLCondition(string id, string field, DbType dbType, string op = null)
        {
            if (op == null)
                op = id.EndsWith("Begin") ? ">=" : id.EndsWith("End") ? "<=" : "=";
            conditions.Add(new SqlCondition { ID = id, Field = field, DbType = dbType, Operator = op });
        }

        /// <summary>
        /// 登记权限条件: 用户(条件 idUser 的值)无全部权限时, 只取有权限的 field
        /// </summary>
        public void AddSQLCondition(Right.RightType rightType, string idUser, string field, DbType dbType)
        {
            // Here the ID names the condition whose value is the user number passed to Right.
            conditions.Add(new SqlCondition { ID = idUser, Field = field, DbType = dbType, RightType = rightType });
        }

        /// <summary>
        /// 已登记且条件集中有值(条件类型 1 或 4)的条件, 每个一行 " AND ..."
        /// </summary>
        public string GetConditionSQL()
        {
            StringBuilder sql = new StringBuilder();
            Build(sql, null);
            return sql.ToString();
        }

        /// <summary>
        /// 为 GetConditionSQL 的条件加参数; 有权限条件时加 @UserNo
        /// </summary>
        public void SetParameter(DbCommand cmd)
        {
            Build(null, cmd);
        }

        private void Build(StringBuilder sql, DbCommand cmd)
        {
            foreach (SqlCondition condition in conditions)
            {
                // In the text pass, Right.GetRightSQL queries the database and may return "". The
                // parameter pass still adds @UserNo, so the parameters do not depend on that
                // query's outcome.
                if (condition.RightType != null)
                {
                    if (cmd == null)
                        sql.Append(Right.GetRightSQL(condition.RightType.Value, GetDataByID(condition.ID), condition.Field));
                    else
                        Database.AddInParameter(cmd, "UserNo", condition.DbType, GetDataByID(condition.ID));
                    continue;
                }

                // 用户行(条件类型 0)与同名的过滤条件(如 User 的 UserNo)分开
                DataRow row = FindRow(condition.ID, 1, 4);
                // A missing row, or a type 4 row without its sub-table, is skipped in both passes,
                // so text and parameters stay in step.
                List<string> values = row == null ? null : Values(row);
                if (values == null)
                    continue;

                // Empty markers are removed before names are made, so the parameter indexes follow
                // only the real values.
                bool matchEmpty = values.RemoveAll(v => v == EMPTY_VALUE) > 0;
                bool isList = Convert.ToInt32(row["ConditionType"]) == 4;
                // A list condition "Region" with values North and South gives Region_0 and
                // Region_1. A single value keeps the plain ID as its name.
                List<string> names = values.Select((v, i) => condition.ID + (isList ? "_" + i : "")).ToList();

                if (cmd != null)
                {
                    for (int i = 0; i < values.Count; i++)
                        Database.AddInParameter(cmd, names[i], condition.DbType, condition.DbType == DbType.DateTime ? (object)DateTime.Parse(values[i], CultureInfo.InvariantCulture) : values[i]);
                    continue;
                }

                // 字段即条件ID时只加参数, 由调用方自写条件
                if (string.Equals(condition.Field, condition.ID, StringComparison.OrdinalIgnoreCase))
                    continue;

                List<string> parts = new List<string>();
                if (isList && values.Count > 0)
                    parts.Add(condition.Field + " IN (" + string.Join(", ", names.Select(n => "@" + n)) + ")");
                else if (values.Count > 0)
                    parts.Add(condition.Field + " " + condition.Operator + " @" + names[0]);
                if (matchEmpty)
                    parts.Add(condition.Field + " IS NULL OR " + condition.Field + " = ''");
                // The parts are joined with OR inside one set of parentheses, so the whole
                // condition is one AND term. For example: AND (Region IN (@Region_0, @Region_1) OR
                // Region IS NULL OR Region = '').
                sql.AppendLine(" AND (" + string.Join(" OR ", parts) + ")");
            }
        }

        // 条件类型 1: Data 一个值; 4: 子表 "条件表$id$" 第一列的多个值
        private List<string> Values(DataRow row)
        {
            // Any other type reaching here is 4, because Build looks rows up by types 1 and 4
            // only.
            if (Convert.ToInt32(row["ConditionType"]) == 1)
                return new List<string> { Convert.ToString(row["Data"]) };
            // The sub-table name is the condition table name plus the lowercased ID between '$'
            // signs, for example "__customer__$region$". Only its first column is read.
            DataTable list = QueryCondition.Tables[conditionTable.TableName + "$" + Convert.ToString(row["ID"]).ToLower() + "$"];
            return list == null ? null : list.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToList();
        }
    }
}
