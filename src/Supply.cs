/*
 * Builds and runs SQL Server queries over the Supply table, driven by a condition DataSet read
 * through QueryManager. GetQueryManager maps condition IDs to columns on alias A, and adds a
 * user-right condition unless exclusion is on or right control is turned off. GetFindSQL turns
 * those conditions into a SELECT, creates the DbCommand through its ref argument and binds the
 * condition parameters to it. The public methods then either run that SELECT or wrap it: counting,
 * paging with ROW_NUMBER, inverting it with NOT EXISTS, or copying the result into an indexed temp
 * table. A command's text is therefore always set after GetFindSQL, because that call is what
 * creates the command and its parameters.
 */
using System;
using System.Data;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using Torvoza.Core;
using Torvoza.Common;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// Static data-access methods for supplies; nothing is shared between calls except what is
    /// passed in, and each public query method opens and disposes its own connection.
    /// </summary>
    public class Supply
    {
        public static ResultDataSet Find(DataSet queryCondition)
        {
            // Page index 0 makes FindByPageIndex return every matching row unpaged; the page size
            // of 0 is then unused.
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// Counts exactly the rows Find would return, by wrapping the same SELECT (or its exclusion
        /// form) in COUNT(1); the count comes back in ResultObject.Result.
        /// </summary>
        public static ResultObject FindCount(DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;

            var resultObject = new ResultObject();

            using (var conn = db.CreateConnection())
            {
                conn.Open();

                var sb = new StringBuilder();

                // GetQueryManager returns null when the condition table is absent, and qm is used
                // below without a check, so the supply condition table has to be in place before
                // this point.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_SUPPLY);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);

                // GetFindSQL assigns cmd, which is null until then, and binds the condition
                // parameters to it; the CommandText set later reuses this command so those
                // parameters stay attached.
                string strSql = GetFindSQL(queryCondition, db, conn, ref cmd,
                    false, qm);

                string userNo = qm.GetDataByID(QueryManager.ID_USER);
                
                //排除
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    // Exclusion inverts the search: it keeps Supply rows for which the condition
                    // SELECT finds no row with the same Supply_No. GetQueryManager skips the right
                    // condition in this mode, so the user's right SQL is applied here to the outer
                    // alias S instead.
                    sb.Clear();
                    sb.AppendLine("SELECT Supply_No, Supply_Abv");
                    sb.AppendLine("FROM Supply S");
                    sb.AppendLine("WHERE NOT EXISTS (");
                    sb.AppendLine(strSql);
                    sb.AppendLine("  AND Supply_No = S.Supply_No)");
                    sb.AppendLine(Right.GetRightSQL(Right.RightType.Supply, userNo, "S.Supply_No"));
                    strSql = sb.ToString();
                }

                // SQL Server requires an alias on a derived table, hence the trailing A.
                strSql = "SELECT COUNT(1) FROM (" + strSql + ") A";

                cmd.CommandText = strSql;
                // The name check avoids adding a second @UserNo when SetParameter has already put
                // one on the command.
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);

                // SQL Server returns COUNT as int, so the scalar can be cast directly.
                resultObject.Result = (int)db.ExecuteScalar(cmd);
            }

            return resultObject;
        }

        public static string GetSupplyTable(Database db, DbConnection conn, DataSet queryCondition)
        {
            // Uses the default supply condition table, with emptyReturnAllData false and right
            // control on.
            return GetSupplyTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_SUPPLY);
        }

        public static string GetSupplyTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            // Keeps right control on; only the condition table name and emptyReturnAllData can
            // vary.
            return GetSupplyTableCustomRight(db, conn, queryCondition, conditonTableName, emptyReturnAllData, false);
        }

        public static string GetSupplyTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData, bool isNotControlRight)
        {
            // Lets the caller turn right control off while keeping the default condition table
            // name.
            return GetSupplyTableCustomRight(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_SUPPLY, emptyReturnAllData, isNotControlRight);
        }

        /// <summary>
        /// Copies the matching Supply_No and Supply_Abv into a new temp table indexed on Supply_No
        /// and returns its name. An empty string means no table was built: either there is no
        /// condition table, or the only condition is a blank ShutOut with no right restriction and
        /// emptyReturnAllData is false.
        /// </summary>
        public static string GetSupplyTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData, bool isNotControlRight)
        {
            // An already open connection is used as is and is never closed here, so the temp table
            // is created on the connection the caller supplied.
            if (conn.State == ConnectionState.Closed) conn.Open();

            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn, isNotControlRight);

            string rightSQL = string.Empty;

            //未获取管理范围的时候不需要判断权限。
            if (qm != null && isNotControlRight == false)
            {
                // Right SQL is built only when right control is on; otherwise it stays empty and
                // nothing restricts by user.
                rightSQL = Right.GetRightSQL(Right.RightType.Supply, qm.GetDataByID(QueryManager.ID_USER), "S.Supply_No");
            }

            // Example: the condition table has two rows, a blank ShutOut and the user ID, and the
            // right SQL is empty; IsOnlyShutOut is true, so "" is returned instead of a table.
            if (qm == null || (string.IsNullOrWhiteSpace(qm.GetDataByID("ShutOut"))
                && !emptyReturnAllData
                && IsOnlyShutOut(qm, queryCondition, conditonTableName)
                && string.IsNullOrWhiteSpace(rightSQL)))
            {
                return "";
            }
            else
            {
                // SELECT ... INTO creates the temp table under this generated name.
                string tmpTableName = DatabaseService.NewTempTableName();
                DbCommand cmd = null;
                StringBuilder sb = new StringBuilder();

                sb.Clear();
                sb.AppendLine("SELECT Supply_No, Supply_Abv");
                sb.AppendLine("INTO [" + tmpTableName + "]");

                // With right control off, rightSQL is empty here, so the exclusion covers all
                // Supply rows.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    string userNo = qm.GetDataByID(QueryManager.ID_USER);

                    sb.AppendLine("FROM Supply S");
                    sb.AppendLine("WHERE NOT EXISTS (");
                    sb.AppendLine(GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                    sb.AppendLine("  AND Supply_No = S.Supply_No)");
                    sb.AppendLine(rightSQL);
                    // Unlike the other methods, @UserNo is added here without checking whether it
                    // is already on the command.
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                }
                else
                {
                    // Without exclusion, the right restriction is already inside the condition
                    // SQL, because GetQueryManager added it to the QueryManager.
                    sb.AppendLine("FROM (");
                    sb.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                    sb.AppendLine(" ) A");
                }

                sb.AppendLine("ORDER BY Supply_No");

                // cmd was created by whichever GetFindSQL call ran in the branch above.
                cmd.CommandText = sb.ToString();
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // Indexes Supply_No under the name IX_Supply_No so later lookups by supply number
                // can use the index.
                DatabaseService.CreateIndex(db, conn, null, tmpTableName, "Supply_No", "IX_Supply_No", true);

                return tmpTableName;
            }
        }

        /// <summary>
        /// 判断是否仅是关停客户，做为查询
        /// </summary>
        /// <param name="qm"></param>
        /// <returns></returns>
        private static bool IsOnlyShutOut(QueryManager qm, DataSet queryCondition, string conditionTableName)
        {
            // Normalises the name to the lowercase __name__ form before indexing the DataSet, so
            // "Supply" becomes "__supply__", while "__Supply__" is only lowercased. A name shorter
            // than two characters makes Substring throw.
            bool rtn = false;

            if (qm != null)
            {
                if (conditionTableName.Substring(0, 2) == "__")
                    conditionTableName = conditionTableName.ToLower();
                else
                    conditionTableName = string.Format("__{0}__", conditionTableName.ToLower());

                // Two rows count as ShutOut only when they are exactly ShutOut and the user ID;
                // one row counts when it is ShutOut. Any other row count returns false.
                if (queryCondition.Tables[conditionTableName].Rows.Count == 2)
                {
                    if (qm.ExistsByID("ShutOut") && qm.ExistsByID(QueryManager.ID_USER)) rtn = true;
                }
                else if (queryCondition.Tables[conditionTableName].Rows.Count == 1)
                {
                    if (qm.ExistsByID("ShutOut")) rtn = true;
                }
            }

            return rtn;
        }

        /// <summary>
        /// Page index 0 returns all matching rows; otherwise rows are numbered by Supply_No and one
        /// page is cut out. Example: pageIndex 3 and pageSize 20 give PageBegin 40 and PageEnd 60,
        /// which returns rows 41 to 60.
        /// </summary>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;

            var resultDataSet = new ResultDataSet();

            using (var conn = db.CreateConnection())
            {
                conn.Open();

                var sb = new StringBuilder();

                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_SUPPLY);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);
                string strSql;
                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                string userNo = qm.GetDataByID(QueryManager.ID_USER);

                if (pageIndex == 0)
                {
                    // In the unpaged, non-exclusion case the plain find SQL is run as is, with no
                    // ORDER BY.
                    strSql = GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm);

                    if (isExclude)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT Supply_No, Supply_Abv");
                        sb.AppendLine("FROM Supply S");
                        sb.AppendLine("WHERE NOT EXISTS (" + strSql + " AND Supply_No = S.Supply_No)");
                        sb.AppendLine(Right.GetRightSQL(Right.RightType.Supply, userNo, "S.Supply_No"));
						sb.AppendLine("ORDER BY Supply_No");
						
                        strSql = sb.ToString();
                    }
                }
                else
                {
                    sb.Clear();
                    sb.AppendLine("SELECT *");
                    sb.AppendLine("FROM (");

                    if (isExclude)
                    {
                        // For a paged exclusion the row number comes from the outer Supply S, so
                        // paging counts the remaining rows, not the matched ones.
                        sb.AppendLine("      SELECT Supply_No, Supply_Abv, ROW_NUMBER() OVER (ORDER BY Supply_No) AS RowNumber");
                        sb.AppendLine("      FROM Supply S");
                        sb.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm));
                        sb.AppendLine("          AND Supply_No = S.Supply_No)");

                        sb.AppendLine(Right.GetRightSQL(Right.RightType.Supply, userNo, "S.Supply_No"));
                    }
                    else
                    {
                        // isPage true makes GetFindSQL add the RowNumber column that the outer
                        // WHERE filters on.
                        sb.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref cmd, true, qm));
                    }

                    sb.AppendLine(" ) A");
                    sb.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
					sb.AppendLine("ORDER BY Supply_No");
                    strSql = sb.ToString();
                }

                cmd.CommandText = strSql;
                // Both page parameters are always added; at page index 0 they evaluate to 0 and
                // are not referenced by the SQL.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * (pageIndex));

                if (!cmd.Parameters.Contains("@UserNo")) db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                
                resultDataSet.Result = db.ExecuteDataSet(cmd);
                // Renames the single result table to "Supply".
                resultDataSet.Result.Tables[0].TableName = "Supply";
            }


            // RowNumber is dropped so paged and unpaged results have the same columns.
            if (resultDataSet.Result.Tables[0].Columns.Contains("RowNumber")) resultDataSet.Result.Tables[0].Columns.Remove("RowNumber");

            return resultDataSet;
        }
        
        /// <summary>
        /// Builds the base SELECT over Supply alias A. WHERE 1 = 1 lets every appended condition
        /// start with AND. Each call replaces cmd with a new command, so each query must make
        /// exactly one call and take its parameters from that call.
        /// </summary>
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, ref DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            var sb = new StringBuilder();

            // The QueryManager is created here only when the caller did not pass one.
            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);
            sb.AppendLine("SELECT Supply_No, Supply_Abv");

            if (isPage) sb.AppendLine(" , ROW_NUMBER() OVER (ORDER BY Supply_No) AS RowNumber");

            sb.AppendLine("FROM Supply A");
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine(qm.GetConditionSQL());

            // The ShutOut filter is skipped when a Supply_No condition is given without
            // QueryContainID. The two recognised values map to ShutOut 0 and 1, with NULL treated
            // as 0; any other value, including blank, adds no filter.
            if (!qm.ExistsByID("Supply_No") || qm.ExistsByID("QueryContainID"))
            {
                string shutoutValue = qm.GetDataByID("ShutOut");

                switch (shutoutValue)
                {
                    case "否":
                        sb.AppendLine("    AND ISNULL(A.ShutOut, 0) = 0");
                        break;
                    case "是":
                        sb.AppendLine("    AND ISNULL(A.ShutOut, 0) = 1");
                        break;
                }
            }

            cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;

            // The command is created from the finished text before SetParameter binds the
            // condition values to it.
            qm.SetParameter(cmd);

            // The same text is returned so callers can embed it in a larger statement; they then
            // replace CommandText but keep this command's parameters.
            return sb.ToString();
        }

        /// <summary>
        /// 公共Query，
        /// 组件设置
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            // Uses the default supply condition table with right control on.
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_SUPPLY, db, conn, false);
        }

        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn, bool isNotControlRight)
        {
            // Uses the default supply condition table and lets the caller choose whether rights
            // are controlled.
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_SUPPLY, db, conn, isNotControlRight);
        }

        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn, bool isNotControlRight)
        {
            // A null result means there is no condition table; GetSupplyTableCustomRight treats
            // that as returning "".
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;

            // The QueryManager keeps the database and connection it is given, alongside the
            // condition DataSet and table name.
            var qm = new QueryManager(queryCondition, conditionTableName)
            {
                Database = db,
                Connection = conn
            };

            // Each mapping targets alias A, so the generated condition SQL only works inside
            // GetFindSQL's FROM Supply A; the exclusion wrappers use S on the outside so the two
            // do not clash.
            qm.AddSQLCondition("Supply_No", "A.Supply_No", DbType.AnsiString);
            qm.AddSQLCondition("Supply_Abv", "A.Supply_Abv", DbType.AnsiString);
            qm.AddSQLCondition("Company", "A.Company_ID", DbType.AnsiString);
            qm.AddSQLCondition("Region", "A.Region", DbType.AnsiString);
            qm.AddSQLCondition("Province", "A.Province", DbType.AnsiString);
            qm.AddSQLCondition("City", "A.City", DbType.AnsiString);
            qm.AddSQLCondition("Group", "A.[Group]", DbType.AnsiString);
            qm.AddSQLCondition("SupplySort", "A.Sort", DbType.AnsiString);
            qm.AddSQLCondition("XingZhi", "A.XingZhi", DbType.AnsiString);
            qm.AddSQLCondition("BalanceMode", "A.BalanceMode", DbType.AnsiString);
            qm.AddSQLCondition("ProcessUser", "A.ProcessUser", DbType.AnsiString);

            // The right condition is kept out of the inner query when exclusion is on; otherwise
            // the excluded set would be limited by rights instead of the result.
            if (!qm.GetBooleanDataByID("IsExclude") && !isNotControlRight)
            {
                qm.AddSQLCondition(Right.RightType.Supply, QueryManager.ID_USER, "A.Supply_No", DbType.AnsiString);
            }

            //自定义属性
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

        /// <summary>
        /// Runs seven lookup SELECTs in one batch and names the result tables by position, so the
        /// order of the SELECT lines must match the renaming below.
        /// </summary>
        public static ResultDataSet GetDictData(string userNo)
        {
            Database db = DatabaseService.NewDatabase();

            var sb = new StringBuilder();
            var resultDataSet = new ResultDataSet();

            sb.AppendLine("SELECT Company_ID, Company_Abv FROM Company              ORDER BY Company_ID");
            sb.AppendLine("SELECT Region                  FROM DictRegion           ORDER BY Region");
            sb.AppendLine("SELECT Province                FROM DictProvince         ORDER BY Province");
            sb.AppendLine("SELECT City                    FROM DictCity             ORDER BY City");
            sb.AppendLine("SELECT [Group]                 FROM DictGroup            ORDER BY [Group]");

            bool isexistSupplySort = Torvoza.Common.Dal.Commons.ExistTable("DictSupplySort");
            // Exactly one of the two sort lookups is emitted, so the table at position 5 exists
            // either way and is named SupplySort.
            if (isexistSupplySort)
            {
                sb.AppendLine("SELECT SupplySort          FROM DictSupplySort             ORDER BY SupplySort");
            }
            else

            {
                sb.AppendLine("SELECT Sort                FROM DictSort             ORDER BY Sort");
            }

            sb.AppendLine("SELECT XingZhi                 FROM DictXingZhi          ORDER BY XingZhi");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());

            resultDataSet.Result = db.ExecuteDataSet(cmd);

            resultDataSet.Result.Tables[0].TableName = "Company";
            resultDataSet.Result.Tables[1].TableName = "Region";
            resultDataSet.Result.Tables[2].TableName = "Province";
            resultDataSet.Result.Tables[3].TableName = "City";
            resultDataSet.Result.Tables[4].TableName = "Group";
            resultDataSet.Result.Tables[5].TableName = "SupplySort";
            resultDataSet.Result.Tables[6].TableName = "XingZhi";

            // An in-memory BalanceMode table is added after the query as the eighth table.
            resultDataSet.Result.Tables.Add(GetDataBalanceMode());
            
            return resultDataSet;
        }

        private static DataTable GetDataBalanceMode()
        {
            // A fixed list of three balance modes built in code; it is not read from the database.
            DataTable dt = new DataTable("BalanceMode");
            dt.Columns.Add("BalanceMode", typeof(string));
            dt.Rows.Add("经销");
            dt.Rows.Add("代销");
            dt.Rows.Add("联销");

            return dt;
        }

        /// <summary>
        /// Copies the first table of the import data into a temp table, marks each row whose ID
        /// matches an existing Supply_No with Status 1 and the supply's Supply_Abv as Name, and
        /// returns all rows. Unmatched rows keep their previous Status, which is null when the
        /// column was just added.
        /// </summary>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            Database db = DatabaseService.NewDatabase();
            ResultDataSet resultDataSet = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Adds Status when it is missing so the UPDATE has a column to set; the UPDATE
                // also writes Name, so that column must be in the data.
                if (!data.Tables[0].Columns.Contains("Status")) data.Tables[0].Columns.Add("Status", typeof(int));

                string tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                StringBuilder sb = new StringBuilder();
                sb.Clear();
                sb.AppendFormat("UPDATE A SET Status = 1, Name = B.Supply_Abv\r");
                sb.AppendFormat("FROM [{0}] A INNER JOIN Supply B ON A.ID = B.Supply_No\r", tmpTableName);

                DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                // Reads back the whole temp table, matched and unmatched rows alike, on the same
                // open connection.
                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tmpTableName));
                cmd.Connection = conn;
                resultDataSet.Result = db.ExecuteDataSet(cmd);

                return resultDataSet;
            }
        }
    }
    
}
