/*
 * Builds and runs SQL Server queries over the BuisnessMan table from a condition DataSet. It can
 * return a full or paged result set, a row count, or the name of a temp table holding the matching
 * IDs and names. Each public search opens its own connection and wraps the condition set with a
 * BuisnessMan condition table. It then builds a QueryManager that maps condition IDs to columns of
 * alias A and asks GetFindSQL for the base SELECT plus a DbCommand carrying its parameters.
 * Callers wrap that SELECT (NOT EXISTS for exclusion, COUNT, ROW_NUMBER paging) and replace only
 * the command text, so GetFindSQL must run before CommandText is set.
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
    public class BusinessMan
    {

        /// <summary>
        /// Unpaged search: pageIndex 0 takes the branch of FindByPageIndex that adds no ROW_NUMBER
        /// filtering, so pageSize is ignored.
        /// </summary>
        public static ResultDataSet Find(DataSet queryCondition)
        {
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// Counts the matching rows by wrapping the query the unpaged search would build, minus its
        /// ORDER BY, in SELECT COUNT(1); the scalar is cast straight to int.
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

                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_BUSINESSMAN);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);
                // GetFindSQL also creates dbCommand and binds the condition parameters to it; only
                // CommandText is replaced below, so those parameters carry over to the count
                // query.
                string selectBusinessMan = GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm);

                // Exclusion mode inverts the search to every BuisnessMan row the condition query
                // does not match. The condition SQL ends in WHERE 1 = 1 plus AND clauses, so the
                // appended AND correlates it to the outer row S.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sb.Clear();
                    sb.AppendLine("SELECT BuisnessManID, Name");
                    sb.AppendLine("FROM BuisnessMan S");
                    sb.AppendLine("WHERE NOT EXISTS (");
                    sb.AppendLine(selectBusinessMan);
                    sb.AppendLine("  AND BuisnessManID = S.BuisnessManID)");

                    selectBusinessMan = sb.ToString();
                }


                // This alias A names the outer derived table; the alias A inside GetFindSQL's
                // SELECT is in a separate scope.
                selectBusinessMan = "SELECT COUNT(1) FROM (" + selectBusinessMan + ") A";
                dbCommand.CommandText = selectBusinessMan;

                ret.Result = (int)db.ExecuteScalar(dbCommand);
            }

            return ret;

        }

        /// <summary>
        /// Overload for callers that use the default BuisnessMan condition table.
        /// </summary>
        public static string GetBusinessManTable(Database db, DbConnection conn, DataSet queryCondition)
        {
            return GetBusinessManTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_BUSINESSMAN);
        }
        /// <summary>
        /// Materializes the matching rows into a new temp table on conn and returns its name, or an
        /// empty string when the condition set has no table named conditonTableName. The connection
        /// is opened here if closed and is never closed here, so it stays with the caller.
        /// </summary>
        public static string GetBusinessManTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName)
        {
            if (conn.State == ConnectionState.Closed) conn.Open();
            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);
            LoggingService.Info(queryCondition.GetXml());
            if (qm == null) return "";

            string tableName = DatabaseService.NewTempTableName();
            DbCommand dbCommand = null;

            StringBuilder sb = new StringBuilder();
            sb.Clear();
            sb.AppendLine("SELECT BuisnessManID, Name");
            sb.AppendLine("INTO [" + tableName + "]");
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                sb.AppendLine("FROM BuisnessMan S");
                sb.AppendLine("WHERE NOT EXISTS (");
                // The conditions come from qm, which was built from conditonTableName; this call
                // also assigns dbCommand, which is null until GetFindSQL runs.
                sb.AppendLine(GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm));
                sb.AppendLine("  AND BuisnessManID = S.BuisnessManID)");
            }
            else
            {
                sb.AppendLine("FROM (");
                sb.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref dbCommand, false, qm));
                sb.AppendLine(" ) A");
            }
            sb.AppendLine("ORDER BY BuisnessManID");
            dbCommand.CommandText = sb.ToString();
            dbCommand.Connection = conn;

            dbCommand.ExecuteNonQuery();

            DatabaseService.CreateIndex(db, conn, null, tableName, "BuisnessManID", "IX_BuisnessManID", true);
            LoggingService.Info(sb.ToString());
            return tableName;
        }

        /// <summary>
        /// pageIndex is 1-based and 0 means no paging. For pageIndex 3 and pageSize 20, PageBegin
        /// is 40 and PageEnd is 60, so RowNumber 41 through 60 are returned.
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

                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_BUSINESSMAN);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);

                string selectBusinessMan;

                bool isExclude = qm.GetBooleanDataByID("IsExclude");

                // Unpaged path: without exclusion the result is GetFindSQL's SELECT as it stands,
                // with no ORDER BY.
                if (pageIndex == 0)
                {
                    selectBusinessMan = GetFindSQL(dsFindCondition, db, conn, ref dbCommand, false, qm);

                    if (isExclude)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT BuisnessManID, Name");
                        sb.AppendLine("FROM BuisnessMan S");
                        sb.AppendLine("WHERE NOT EXISTS (" + selectBusinessMan + " AND BuisnessManID = S.BuisnessManID)");
                        sb.AppendLine("ORDER BY BuisnessManID");

                        selectBusinessMan = sb.ToString();
                    }

                }
                else
                {
                    sb.Clear();
                    sb.AppendLine("SELECT *");
                    sb.AppendLine("FROM (");

                    // In exclusion mode the ROW_NUMBER column sits on the outer BuisnessMan query,
                    // so GetFindSQL is called with isPage false; otherwise GetFindSQL adds the
                    // RowNumber column itself.
                    if (isExclude)
                    {
                        sb.AppendLine("      SELECT BuisnessManID, Name, ROW_NUMBER() OVER (ORDER BY BuisnessManID) AS RowNumber");
                        sb.AppendLine("      FROM BuisnessMan S");
                        sb.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref dbCommand, false, qm));
                        sb.AppendLine("          AND BuisnessManID = S.BuisnessManID)");
                    }
                    else
                    {
                        sb.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref dbCommand, true, qm));
                    }

                    sb.AppendLine(" ) A");
                    sb.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sb.AppendLine("ORDER BY BuisnessManID");

                    selectBusinessMan = sb.ToString();
                }

                dbCommand.CommandText = selectBusinessMan;

                // Both paging parameters are bound on every path; with pageIndex 0 they evaluate
                // to 0 and 0, and the unpaged SQL does not reference them.
                db.AddInParameter(dbCommand, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(dbCommand, "PageEnd", DbType.Int32, pageSize * pageIndex);
                result.Result = db.ExecuteDataSet(dbCommand);
                result.Result.Tables[0].TableName = "BuisnessMan";
            }

            // RowNumber exists only in paged results; dropping it gives paged and unpaged calls
            // the same columns.
            if (result.Result.Tables[0].Columns.Contains("RowNumber"))
                result.Result.Tables[0].Columns.Remove("RowNumber");

            return result;
        }

        #region private

        /// <summary>
        /// Builds the base SELECT of BuisnessManID and Name from BuisnessMan alias A, filtered by
        /// the QueryManager conditions, an optional customer temp table and the ShutOut flag. As a
        /// side effect it replaces cmd with a new command on conn that carries the condition
        /// parameters. It can also create a customer temp table on conn, once per call. isPage adds
        /// a RowNumber column ordered by BuisnessManID.
        /// </summary>
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, ref DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            StringBuilder sb = new StringBuilder();

            // Customer conditions are read from the __businessmancustomer__ condition table; an
            // empty name means no customer restriction, so no EXISTS clause is added.
            string strBusinessManCustomerTable = Customer.GetCustomerTable(db, conn, queryCondition, "__businessmancustomer__", false);

            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);

            sb.AppendLine("SELECT BuisnessManID, Name");
            if (isPage) sb.AppendLine(" , ROW_NUMBER() OVER (ORDER BY BuisnessManID) AS RowNumber");
            sb.AppendLine("FROM BuisnessMan A");
            // WHERE 1 = 1 lets every condition, and the callers' correlation clauses, be appended
            // uniformly with AND.
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(qm.GetConditionSQL());

            if (!String.IsNullOrEmpty(strBusinessManCustomerTable))
                sb.AppendLine("     AND EXISTS (SELECT 1 FROM [" + strBusinessManCustomerTable + "] WHERE Customer_ID = A.CustomerID)");
            string strShutOut = qm.GetDataByID("ShutOut");

            // Only the value "否" adds a filter, keeping rows whose ShutOut is null or 0; any other
            // value, including an empty one, leaves ShutOut unfiltered.
            switch (strShutOut)
            {
                case "否":
                    sb.AppendLine("    AND ISNULL(A.ShutOut, 0) = 0");
                    break;
            }

            cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;

            // Parameters are bound from the same QueryManager whose GetConditionSQL produced the
            // placeholders above.
            qm.SetParameter(cmd);

            return sb.ToString();
        }

        /// <summary>
        /// Uses the BuisnessMan condition table name.
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_BUSINESSMAN, db, conn);
        }

        /// <summary>
        /// Returns null when the condition set lacks the named table; the searches add an empty one
        /// first, so only the temp table sees null.
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;

            // Each registered ID maps a condition column to a column of alias A, the alias
            // GetFindSQL gives BuisnessMan, so the two must change together.
            QueryManager qm = new QueryManager(queryCondition, conditionTableName) { Database = db, Connection = conn };
            qm.AddSQLCondition("BuisnessManID", "A.BuisnessManID", DbType.AnsiString);
            qm.AddSQLCondition("Name", "A.Name", DbType.AnsiString);
            qm.AddSQLCondition("Customer_ID", "A.CustomerID", DbType.AnsiString);

            // Definition1 to Definition20 are each registered as AnsiString filters on the columns
            // of the same name.
            qm.AddSQLCondition("Definition1", "A.Definition1", DbType.AnsiString);
            qm.AddSQLCondition("Definition2", "A.Definition2", DbType.AnsiString);
            qm.AddSQLCondition("Definition3", "A.Definition3", DbType.AnsiString);
            qm.AddSQLCondition("Definition4", "A.Definition4", DbType.AnsiString);
            qm.AddSQLCondition("Definition5", "A.Definition5", DbType.AnsiString);
            qm.AddSQLCondition("Definition6", "A.Definition6", DbType.AnsiString);
            qm.AddSQLCondition("Definition7", "A.Definition7", DbType.AnsiString);
            qm.AddSQLCondition("Definition8", "A.Definition8", DbType.AnsiString);
            qm.AddSQLCondition("Definition9", "A.Definition9", DbType.AnsiString);
            qm.AddSQLCondition("Definition10", "A.Definition10", DbType.AnsiString);

            qm.AddSQLCondition("Definition11", "A.Definition11", DbType.AnsiString);
            qm.AddSQLCondition("Definition12", "A.Definition12", DbType.AnsiString);
            qm.AddSQLCondition("Definition13", "A.Definition13", DbType.AnsiString);
            qm.AddSQLCondition("Definition14", "A.Definition14", DbType.AnsiString);
            qm.AddSQLCondition("Definition15", "A.Definition15", DbType.AnsiString);
            qm.AddSQLCondition("Definition16", "A.Definition16", DbType.AnsiString);
            qm.AddSQLCondition("Definition17", "A.Definition17", DbType.AnsiString);
            qm.AddSQLCondition("Definition18", "A.Definition18", DbType.AnsiString);
            qm.AddSQLCondition("Definition19", "A.Definition19", DbType.AnsiString);
            qm.AddSQLCondition("Definition20", "A.Definition20", DbType.AnsiString);


            return qm;
        }

        #endregion

        /// <summary>
        /// Returns the Region values of DictRegion, sorted ascending, in a table named Region; no
        /// explicit connection is opened here.
        /// </summary>
        public static ResultDataSet GetDictData(string userNo)
        {
            Database db = DatabaseService.NewDatabase();

            StringBuilder sb = new StringBuilder();

            ResultDataSet ret = new ResultDataSet();

            sb.AppendLine("SELECT Region                  FROM DictRegion           ORDER BY Region");

            DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString());
            ret.Result = db.ExecuteDataSet(dbCommand);


            ret.Result.Tables[0].TableName = "Region";
            return ret;
        }

		/// <summary>
		/// Marks which imported IDs exist in BuisnessMan. The first table of data is copied to a
		/// temp table, matching rows get Status 1 and the master Name, and the whole temp table is
		/// returned. Rows without a match keep their Status, which is null when the column was
		/// added here. The Status column is added to data's own table, which must have an ID
		/// column.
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
                sb.AppendFormat("UPDATE A SET Status = 1, Name = B.Name\r");
                sb.AppendFormat("FROM [{0}] A INNER JOIN BuisnessMan B ON A.ID = B.BuisnessManID\r", strTableName);
                DbCommand dbCommand = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(dbCommand, "UserNo", DbType.AnsiString, userNo);
                dbCommand.Connection = conn;
                dbCommand.ExecuteNonQuery();

                // Read back on the same connection that created the temp table.
                dbCommand = db.GetSqlStringCommand(String.Format("SELECT * FROM [{0}]", strTableName));
                dbCommand.Connection = conn;
                ret.Result = db.ExecuteDataSet(dbCommand);

                return ret;
            }

        }


    }
}
