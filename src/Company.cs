/*
 * Builds and runs SQL Server queries over the Company table from a condition DataSet, each limited
 * by the user's company rights. It can return a full or paged company list, a count, or a temp
 * table of matching companies. A QueryManager maps condition IDs to alias B, and GetFindSQL
 * returns the base SELECT and creates the DbCommand with its parameters; callers wrap that text
 * and replace CommandText. Normal searches apply rights as a QueryManager condition inside the
 * base SELECT. Exclusion mode applies them as Right.GetRightSQL on the outer query, which is why
 * @UserNo is bound separately when missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

using System.Text;
using Torvoza.Core;
using Torvoza.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL.Controls
{
    public class Company
    {

        /// <summary>
        /// pageIndex 0 selects the unpaged branch of FindByPageIndex.
        /// </summary>
        public static ResultDataSet Find(DataSet queryCondition)
        {
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// Counts the rows of the same query the unpaged search builds, wrapped in SELECT COUNT(1).
        /// </summary>
        public static ResultObject FindCount(DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCommand = null;
            ResultObject ret = new ResultObject();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sb = new StringBuilder();

                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_COMPANY);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);
                string selectCompany = GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm);
                string strUserNo = qm.GetDataByID(QueryManager.ID_USER);

                // In exclusion mode the QueryManager holds no rights condition, so the rights
                // clause goes on the outer Company query. Placed inside NOT EXISTS, it would
                // instead add companies outside the user's rights to the result.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sb.Clear();
                    sb.AppendLine("SELECT Company_ID, Company_Abv");
                    sb.AppendLine("FROM Company A");
                    sb.AppendLine("WHERE NOT EXISTS (");
                    sb.AppendLine(selectCompany);
                    sb.AppendLine("  AND Company_ID = A.Company_ID)");
                    sb.AppendLine(Right.GetRightSQL(Right.RightType.Company, strUserNo, "A.Company_ID"));
                    selectCompany = sb.ToString();
                }

                selectCompany = "SELECT COUNT(1) FROM (" + selectCompany + ") A";
                dbCommand.CommandText = selectCompany;
                // @UserNo is bound only when the QueryManager parameters do not already include
                // it, so the name is never added twice.
                if (!dbCommand.Parameters.Contains("@UserNo"))
                    db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, strUserNo);
                ret.Result = (int)db.ExecuteScalar(dbCommand);
            }

            return ret;

        }

        public static string GetCompanyTable(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData = false)
        {
            return GetCompanyTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_COMPANY, emptyReturnAllData);
        }
        /// <summary>
        /// Returns the name of a new temp table of matching Company_ID and Company_Abv, indexed on
        /// Company_ID, or an empty string in the cases below. With emptyReturnAllData true, a table
        /// is built even when there are no conditions and no rights clause. The connection is
        /// opened if closed and left open for the caller.
        /// </summary>
        public static string GetCompanyTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            if (conn.State == ConnectionState.Closed) conn.Open();
            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);

            string strRight = string.Empty;
            // The rights SQL is computed up front to decide whether a table is needed at all; it
            // is appended to the statement only in exclusion mode.
            if (qm != null) strRight = Right.GetRightSQL(Right.RightType.Company, qm.GetDataByID(QueryManager.ID_USER), "A.Company_ID");

            //如果没有从条件表取得公司条件，且没有权限限制，则返回空字符串（表示不限制公司）
            if (qm == null || (string.IsNullOrEmpty(qm.GetConditionSQL()) && !emptyReturnAllData && string.IsNullOrWhiteSpace(strRight))) return "";

            string tableName = DatabaseService.NewTempTableName();
            DbCommand dbCommand = null;

            StringBuilder sb = new StringBuilder();
            sb.Clear();
            sb.AppendLine("SELECT Company_ID, Company_Abv");
            sb.AppendLine("INTO [" + tableName + "]");
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                string strUserNo = qm.GetDataByID(QueryManager.ID_USER);
                sb.AppendLine("FROM Company A");
                sb.AppendLine("WHERE NOT EXISTS (");

                sb.AppendLine(GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm));
                sb.AppendLine("  AND Company_ID = A.Company_ID)");
                sb.AppendLine(strRight);

                // Exclusion mode binds @UserNo for the rights clause appended to the outer query.
                db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, strUserNo);
            }
            else
            {
                sb.AppendLine("FROM (");
                sb.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm));
                sb.AppendLine(" ) A");
            }

            sb.AppendLine("ORDER BY Company_ID");

            dbCommand.CommandText = sb.ToString();
            dbCommand.Connection = conn;

            dbCommand.ExecuteNonQuery();

            DatabaseService.CreateIndex(db, conn, null, tableName, "Company_ID", "IX_Company_ID", true);

            return tableName;
        }

        /// <summary>
        /// pageIndex is 1-based and 0 means unpaged; for pageIndex 2 and pageSize 50, PageBegin 50
        /// and PageEnd 100 select RowNumber 51 to 100.
        /// </summary>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand dbCommand = null;

            ResultDataSet result = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sb = new StringBuilder();

                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_COMPANY);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);

                string selectCompany;

                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                string strRightUserNo = qm.GetDataByID(QueryManager.ID_USER);

                if (pageIndex == 0)
                {
                    selectCompany = GetFindSQL(dsFindCondition, db, conn, ref dbCommand, false, qm);

                    if (isExclude)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT Company_ID, Company_Abv");
                        sb.AppendLine("FROM Company A");
                        // The inner query aliases Company as B, so the unqualified Company_ID
                        // resolves to B and A.Company_ID correlates to the outer row.
                        sb.AppendLine("WHERE NOT EXISTS (" + selectCompany + " AND Company_ID = A.Company_ID)");
                        sb.AppendLine(Right.GetRightSQL(Right.RightType.Company, strRightUserNo, "A.Company_ID"));
                        sb.AppendLine("ORDER BY Company_ID");

                        selectCompany = sb.ToString();
                    }

                }
                else
                {
                    sb.Clear();
                    sb.AppendLine("SELECT *");
                    sb.AppendLine("FROM (");

                    // The exclusion branch numbers rows and applies rights on the outer query, so
                    // GetFindSQL is called with isPage false.
                    if (isExclude)
                    {
                        sb.AppendLine("      SELECT Company_ID, Company_Abv, ROW_NUMBER() OVER (ORDER BY Company_ID) AS RowNumber");
                        sb.AppendLine("      FROM Company A");
                        sb.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref dbCommand, false, qm));
                        sb.AppendLine("          AND Company_ID = A.Company_ID)");
                        sb.AppendLine(Right.GetRightSQL(Right.RightType.Company, strRightUserNo, "A.Company_ID"));
                     }
                    else
                    {
                        sb.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref dbCommand, true, qm));
                    }

                    sb.AppendLine(" ) A");
                    sb.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sb.AppendLine("ORDER BY Company_ID");

                    selectCompany = sb.ToString();
                }

                dbCommand.CommandText = selectCompany;

                db.AddInParameter(dbCommand, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(dbCommand, "PageEnd", DbType.Int32, pageSize * pageIndex);
                if (!dbCommand.Parameters.Contains("@UserNo"))
                    db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, strRightUserNo);
                result.Result = db.ExecuteDataSet(dbCommand);
                result.Result.Tables[0].TableName = "Company";
            }

            // RowNumber is removed so paged and unpaged results share the same columns.
            if (result.Result.Tables[0].Columns.Contains("RowNumber"))
                result.Result.Tables[0].Columns.Remove("RowNumber");

            return result;
        }

        #region private

        /// <summary>
        /// Builds SELECT Company_ID, Company_Abv FROM Company alias B, with the QueryManager
        /// conditions after WHERE 1 = 1 so callers can append AND clauses. It replaces cmd with a
        /// new command on conn carrying the condition parameters. isPage adds a RowNumber column
        /// ordered by Company_ID.
        /// </summary>
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, ref DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            StringBuilder sb = new StringBuilder();

            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);

            sb.AppendLine("SELECT Company_ID, Company_Abv");
            if (isPage) sb.AppendLine(" , ROW_NUMBER() OVER (ORDER BY Company_ID) AS RowNumber");
            sb.AppendLine("FROM Company B");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(qm.GetConditionSQL());

            cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;

            qm.SetParameter(cmd);

            return sb.ToString();
        }

        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_COMPANY, db, conn);
        }

        /// <summary>
        /// Returns null when the condition set has no table of that name; columns use alias B to
        /// match GetFindSQL. The rights condition on B.Company_ID, keyed by the user ID, is
        /// registered only outside exclusion mode, because in that mode the callers apply rights
        /// themselves.
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;

            QueryManager qm = new QueryManager(queryCondition, conditionTableName) { Database = db, Connection = conn };
            qm.AddSQLCondition("Company_ID", "B.Company_ID", DbType.AnsiString);
            qm.AddSQLCondition("Company_Abv", "B.Company_Abv", DbType.AnsiString);
            if (!qm.GetBooleanDataByID("IsExclude")) qm.AddSQLCondition(Right.RightType.Company, QueryManager.ID_USER, "B.Company_ID", DbType.AnsiString);

            return qm;
        }

        #endregion

        /// <summary>
        /// Returns null for any userNo.
        /// </summary>
        public static ResultDataSet GetDictData(string userNo)
        {
            return null;

        }

        /// <summary>
        /// Copies data's first table to a temp table, sets Status 1 and Name to Company_Abv where
        /// ID matches a Company_ID, and returns the temp table. Users without full company rights
        /// only get matches for the companies listed for their UserNo in RightCompany, so other IDs
        /// stay unmarked.
        /// </summary>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            Database db = DatabaseService.NewDatabase();

            ResultDataSet ret = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                if (!data.Tables[0].Columns.Contains("Status"))
                    data.Tables[0].Columns.Add("Status", typeof(int));

                string strTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);
                StringBuilder sb = new StringBuilder();

                sb.Clear();
                sb.AppendFormat("UPDATE A SET Status = 1, Name = B.Company_Abv\r");
                sb.AppendFormat("FROM [{0}] A INNER JOIN Company B ON A.ID = B.Company_ID\r", strTableName);
                if (!Right.ExistsAllRight(Right.RightType.Company, userNo))
                {
                    sb.AppendLine("WHERE EXISTS (SELECT 1 FROM RightCompany WHERE UserNo = @UserNo AND Company_ID = B.Company_ID)");
                }
                DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, userNo);
                dbCommand.Connection = conn;
                dbCommand.ExecuteNonQuery();

                dbCommand = db.GetSqlStringCommand(String.Format("SELECT * FROM [{0}]", strTableName));
                dbCommand.Connection = conn;
                ret.Result = db.ExecuteDataSet(dbCommand);

                return ret;
            }

        }

    }
}
