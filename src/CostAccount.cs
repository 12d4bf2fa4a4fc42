/*
 * Queries the CostAccount table for account numbers and abbreviations that match a condition
 * DataSet. It can return a count, a full or paged list, or a temp table of matches, and it also
 * checks imported rows against the table. Every query first wraps the condition set in a
 * QueryManager through GetQueryManager. GetFindSQL then turns that manager into a SELECT over
 * CostAccount B and a DbCommand that carries the condition parameters. Callers keep that command
 * but replace its text, so GetFindSQL must run before CommandText is assigned. When the IsExclude
 * flag is set, callers wrap the SELECT in NOT EXISTS, so the result is every account the
 * conditions do not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Common;
using Torvoza.Core;
using Torvoza.Common.Dal;


namespace Torvoza.Eip.DAL.Controls
{
    public class CostAccount
    {
        #region "查找"

        /// <summary>
        /// Page index 0 makes FindByPageIndex return the whole result unpaged, so no page size
        /// applies here.
        /// </summary>
        public static ResultDataSet Find(DataSet queryCondition)
        {
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// Counts matching accounts by wrapping, inside SELECT COUNT(1), the same SELECT that
        /// FindByPageIndex would run in either normal or exclude mode.
        /// </summary>
        public static ResultObject FindCount(DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject result = new ResultObject();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sql = new StringBuilder();

                // Runs before GetQueryManager, which returns null when the cost-account condition
                // table is absent from the set.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_COSTACCOUNT);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);
                string strSQL = GetFindSQL(queryCondition, db, conn, out cmd, false, qm);

                string userNo = qm.GetDataByID(QueryManager.ID_USER);

                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sql.Clear();
                    sql.AppendLine("SELECT CostAccountNo, Abbrev");
                    sql.AppendLine("FROM CostAccount A");
                    // Exclude mode: the inner query aliases the table as B, so the unqualified
                    // CostAccountNo in the appended AND clause binds to B and is compared with the
                    // outer row A. An account is kept only when no matching inner row exists, and
                    // the right-filter SQL then applies to A.
                    sql.AppendLine("WHERE NOT EXISTS (");
                    sql.AppendLine(strSQL);
                    sql.AppendLine("  AND CostAccountNo = A.CostAccountNo)");
                    sql.AppendLine(Right.GetRightSQL(Right.RightType.CostAccount, userNo, "A.CostAccountNo"));
                    strSQL = sql.ToString();
                }

                strSQL = "SELECT COUNT(1) FROM (" + strSQL + ") A";
                cmd.CommandText = strSQL;
                // @UserNo is added only if the condition parameters did not already include it, so
                // the name never appears twice on the command.
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                result.Result = (int)db.ExecuteScalar(cmd);
            }

            return result;
        }

        public static string GetCostAccountTable(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData = false)
        {
            return GetCostAccountTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_COSTACCOUNT, emptyReturnAllData);
        }

        /// <summary>
        /// Copies the matching accounts into a new table on the caller's connection and returns its
        /// name, or returns an empty string when there is nothing to filter by. The connection is
        /// opened here if it is closed, and this method does not close it.
        /// </summary>
        public static string GetCostAccountTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            if (conn.State == ConnectionState.Closed)
                conn.Open();

            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);
            string strRightSQL = string.Empty;
            if (qm != null)
                strRightSQL = Right.GetRightSQL(Right.RightType.CostAccount, qm.GetDataByID(QueryManager.ID_USER), "A.CostAccountNo");

            // An empty string is returned when the condition table is missing, or when there is no
            // condition SQL, no right SQL and emptyReturnAllData is false. For example, a user
            // with no rights restriction and no filters gets "" unless emptyReturnAllData is true,
            // in which case every account is copied.
            if (qm == null || (string.IsNullOrEmpty(qm.GetConditionSQL()) && !emptyReturnAllData && string.IsNullOrWhiteSpace(strRightSQL)))
                return "";
            else
            {
                string strTmpTableName = DatabaseService.NewTempTableName();
                DbCommand cmd = null;

                StringBuilder sql = new StringBuilder();
                sql.Clear();
                sql.AppendLine("SELECT CostAccountNo, Abbrev");
                sql.AppendLine("INTO [" + strTmpTableName + "]");

                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    string userNo = qm.GetDataByID(QueryManager.ID_USER);

                    sql.AppendLine("FROM CostAccount A");
                    sql.AppendLine("WHERE NOT EXISTS (");
                    // qm was built from conditonTableName, so passing it stops GetFindSQL from
                    // rebuilding a manager from the default cost-account table.
                    sql.AppendLine(GetFindSQL(queryCondition, db, conn, out cmd, false, qm));
                    sql.AppendLine("  AND CostAccountNo = A.CostAccountNo)");
                    sql.AppendLine(strRightSQL);

                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                }
                else
                {
                    // Normal mode copies the GetFindSQL result directly, because its rights
                    // condition is already inside qm.
                    sql.AppendLine("FROM (");

                    sql.AppendLine(" " + GetFindSQL(queryCondition, db, conn, out cmd, false, qm));

                    sql.AppendLine(" ) A");
                }

                sql.AppendLine("ORDER BY CostAccountNo");

                cmd.CommandText = sql.ToString();
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                DatabaseService.CreateIndex(db, conn, null, strTmpTableName, "CostAccountNo", "IX_CostAccountNo", true);

                return strTmpTableName;
            }
        }

        /// <summary>
        /// 查询待选成本科目
        /// </summary>
        /// <param name="dsFindCondition"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            // pageIndex 0 returns every match; any other value returns rows
            // pageSize*(pageIndex-1)+1 through pageSize*pageIndex in CostAccountNo order.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultDataSet result = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sql = new StringBuilder();

                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_COSTACCOUNT);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);
                string strSQL;

                var isExclude = qm.GetBooleanDataByID("IsExclude");
                var userNo = qm.GetDataByID(QueryManager.ID_USER);

                // Unpaged normal mode runs the GetFindSQL text unchanged, with no ORDER BY; only
                // exclude mode adds ordering.
                if (pageIndex == 0)
                {
                    strSQL = GetFindSQL(dsFindCondition, db, conn, out cmd, false, qm);

                    if (isExclude)
                    {
                        sql.Clear();
                        sql.AppendLine("SELECT CostAccountNo, Abbrev");
                        sql.AppendLine("FROM CostAccount A");
                        sql.AppendLine("WHERE NOT EXISTS (" + strSQL + " AND CostAccountNo = A.CostAccountNo)");
                        sql.AppendLine(Right.GetRightSQL(Right.RightType.CostAccount, userNo, "A.CostAccountNo"));
                        sql.AppendLine("ORDER BY CostAccountNo");
                        strSQL = sql.ToString();
                    }
                }
                else
                {
                    // Paged mode: ROW_NUMBER numbers the rows by CostAccountNo and the outer WHERE
                    // keeps one page. In exclude mode the numbering is on the outer A rows;
                    // otherwise it is added inside GetFindSQL through isPage.
                    sql.Clear();
                    sql.AppendLine("SELECT *");
                    sql.AppendLine("FROM (");

                    if (isExclude)
                    {
                        sql.AppendLine("      SELECT CostAccountNo, Abbrev, ROW_NUMBER() OVER (ORDER BY CostAccountNo) AS RowNumber");
                        sql.AppendLine("      FROM CostAccount A");
                        sql.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, out cmd, false, qm));
                        sql.AppendLine("          AND CostAccountNo = A.CostAccountNo)");
                        sql.AppendLine(Right.GetRightSQL(Right.RightType.CostAccount, userNo, "A.CostAccountNo"));
                    }
                    else
                        sql.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, out cmd, true, qm));

                    sql.AppendLine(" ) A");
                    // Example: pageSize 20 and pageIndex 3 give PageBegin 40 and PageEnd 60, so
                    // rows 41 to 60 are returned.
                    sql.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sql.AppendLine("ORDER BY CostAccountNo");
                    strSQL = sql.ToString();
                }

                cmd.CommandText = strSQL;
                // Both page parameters are added in either mode; the unpaged text does not
                // reference them, and with pageIndex 0 PageBegin is negative.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * pageIndex);
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                result.Result = db.ExecuteDataSet(cmd);
                result.Result.Tables[0].TableName = "CostAccount";

            }

            // RowNumber exists only on paged results and is dropped so callers see the same
            // columns either way.
            if (result.Result.Tables[0].Columns.Contains("RowNumber"))
                result.Result.Tables[0].Columns.Remove("RowNumber");

            return result;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 获取主查询SQL
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="cmd"></param>
        /// <param name="isPage"></param>
        /// <param name="qm"></param>
        /// <returns></returns>
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, out DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            // Builds SELECT CostAccountNo, Abbrev FROM CostAccount B plus the QueryManager's
            // condition SQL, and creates cmd on conn with that text and the manager's parameters.
            // It returns the text, which callers embed in larger statements while reusing cmd with
            // their own CommandText.
            StringBuilder sql = new StringBuilder();

            if(qm == null)
                qm = GetQueryManager(queryCondition, db, conn);
            
            sql.AppendLine("SELECT CostAccountNo, Abbrev");
          
            if (isPage)
                sql.AppendLine(" , ROW_NUMBER() OVER (ORDER BY CostAccountNo) AS RowNumber");
            
            sql.AppendLine("FROM CostAccount B");
            
            // WHERE 1 = 1 lets condition fragments, and the callers' own AND CostAccountNo =
            // A.CostAccountNo, be appended after it.
            sql.AppendLine("WHERE 1 = 1");
            sql.AppendLine(qm.GetConditionSQL());

            cmd = db.GetSqlStringCommand(sql.ToString());
            cmd.Connection = conn;
            qm.SetParameter(cmd);

            return sql.ToString();
        }

        /// <summary>
        /// 构造QueryManager
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_COSTACCOUNT, db, conn);
        }

        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName))
                return null;

            QueryManager qm = new QueryManager(queryCondition, conditionTableName){ Database = db, Connection = conn };
            // Condition IDs CostAccountNo and Abbrev map to columns of alias B, which is why
            // GetFindSQL selects FROM CostAccount B.
            qm.AddSQLCondition("CostAccountNo", "B.CostAccountNo", DbType.AnsiString);
            qm.AddSQLCondition("Abbrev", "B.Abbrev", DbType.AnsiString);

            // In normal mode the user's rights restrict the matching set inside the query. In
            // exclude mode they are left out here and callers append the right SQL on the outer A
            // rows, so rights restrict the final list rather than the set being excluded.
            if (!qm.GetBooleanDataByID("IsExclude"))
                qm.AddSQLCondition(Right.RightType.CostAccount, QueryManager.ID_USER, "B.CostAccountNo", DbType.AnsiString);

            return qm;
        }
        #endregion

        /// <summary>
        /// 供用户同步数据字典信息接口调用
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static ResultDataSet GetDictData(string userNo)
        {
            return null;
        }


        /// <summary>
        /// 批量更新时先检查
        /// </summary>
        /// <param name="userNo">操作人</param>
        /// <param name="data">导入数据</param>
        /// <returns></returns>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            // Copies the first imported table into a temp table, marks rows whose ID is a known
            // cost account with Status 1 and fills Name with that account's abbreviation, then
            // returns the whole temp table. Rows without a match keep a null Status, and the
            // imported table needs ID and Name columns for the UPDATE to run.
            Database db = DatabaseService.NewDatabase();
            ResultDataSet result = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Status is added when missing, since the UPDATE below writes to it.
                if (!data.Tables[0].Columns.Contains("Status"))
                    data.Tables[0].Columns.Add("Status", typeof(int));

                var tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                StringBuilder sb = new StringBuilder();

                //检查成本科目
                sb.Clear();
                sb.AppendFormat("UPDATE A SET Status = 1, Name = B.Abbrev\r");
                sb.AppendFormat("FROM [{0}] A INNER JOIN CostAccount B ON A.ID = B.CostAccountNo\r", tmpTableName);

                // Without full rights, only accounts listed for the user in RightCostAccount can
                // match, so other IDs stay unmarked.
                if (!Right.ExistsAllRight(Right.RightType.CostAccount, userNo)) //无全部权限时，只检查有权限的成本科目
                {
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM RightCostAccount WHERE UserNo = @UserNo AND CostAccountNo = B.CostAccountNo)");
                }
                var checkCostAccount = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(checkCostAccount, "UserNo", DbType.AnsiString, userNo);
                checkCostAccount.Connection = conn;
                checkCostAccount.ExecuteNonQuery();

                var cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tmpTableName));
                cmd.Connection = conn;
                result.Result = db.ExecuteDataSet(cmd);

                return result;
            }
        }
    }
}
