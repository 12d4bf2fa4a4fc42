/*
 * Builds and runs SQL over the Warehouse table, filtered by a condition DataSet that a
 * QueryManager turns into WHERE fragments and command parameters. GetQueryManager maps condition
 * IDs to columns of alias A and, unless inverse selection is on or rights are switched off, adds a
 * warehouse right filter. GetFindSQL builds the base SELECT and creates the command through its
 * ref argument, so it must run before any caller sets CommandText. Find, FindCount and
 * FindByPageIndex wrap that base SQL for listing, counting, paging or NOT EXISTS inverse
 * selection. The GetWarehouseTable family copies the result into a new temp table and returns its
 * name, while GetDictData and CheckUpdateImportData serve lookups and import checks.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.Commons;
using Torvoza.Common;
using Torvoza.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Torvoza.Eip.DAL.Controls
{
    public class Warehouse
    {
        /// <summary>
        /// Page index 0 takes the unpaged branch of FindByPageIndex; the paging parameters are
        /// still attached as 0 and 0, but the unpaged SQL never references them.
        /// </summary>
        public static ResultDataSet Find(DataSet queryCondition)
        {
            return FindByPageIndex(queryCondition, 0, 0);
        }

        public static ResultObject FindCount(DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject result = new ResultObject();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sb = new StringBuilder();

                // GetQueryManager returns null when the named condition table is absent, so the
                // condition set goes through WithConditionTable with the warehouse table name
                // first.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_WAREHOUSE);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);

                // cmd is null until this call, which creates it with the QueryManager's
                // parameters; only its CommandText is replaced below.
                string sql = GetFindSQL(queryCondition, db, conn, ref cmd, false, qm);

                var userNo = qm.GetDataByID(QueryManager.ID_USER);


                #region 反选时 sql 特殊处理
                // Inverse selection returns warehouses the condition does not match.
                // GetQueryManager leaves out the right filter in this mode, so it is added to the
                // outer query here. Inside the NOT EXISTS it would instead let through warehouses
                // the user has no right to.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sb.Clear();
                    sb.AppendLine(@"SELECT Warehouse_No, Warehouse_Na");
                    sb.AppendLine(@"FROM Warehouse W");
                    sb.AppendLine(@"WHERE NOT EXISTS (");
                    sb.AppendLine(sql);
                    // The inner SQL ends in its own WHERE clause, so this AND continues it and
                    // ties the inner alias A to the outer W.
                    sb.AppendLine(@"  AND Warehouse_No = W.Warehouse_No)");


                    // An IsEditRight value of exactly "1" selects the modify right; any other
                    // value, including empty, selects the read right.
                    if (qm.GetDataByID("IsEditRight") == "1")
                    {
                        sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseModalRight, userNo, "W.Warehouse_No"));
                    }
                    else
                    {
                        sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseReadRight, userNo, "W.Warehouse_No"));
                    }

                    sql = sb.ToString();
                }
                #endregion

                // Wrapping either shape in a derived table lets one COUNT serve both. SQL Server
                // requires the alias A on a derived table.
                sql = "SELECT COUNT(1) FROM (" + sql + ") A";

                cmd.CommandText = sql;
                // UserNo is added only when the QueryManager has not already added it, since a
                // duplicate parameter name would fail. The check looks for the @-prefixed form.
                if (!cmd.Parameters.Contains("@UserNo")) db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                // COUNT returns a SQL int, so the scalar casts straight to int.
                result.Result = (int)db.ExecuteScalar(cmd);
            }

            return result;
        }

        /// <summary>
        /// 返回仓库临时表
        /// </summary>
        public static string GetWarehouseTable(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData = false)
        {
            return GetWarehouseTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_WAREHOUSE, emptyReturnAllData);
        }

        /// <summary>
        /// 获取 仓库 临时表
        /// emptyReturnAllData = false 则当条件为空时，返回空
        /// </summary>
        public static string GetWarehouseTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            // Rights stay enforced here, because isNotControlRight is passed as false.
            return GetWarehouseTableCustomRight(db, conn, queryCondition, conditonTableName, emptyReturnAllData, false);
        }

        /// <summary>
        /// 获取含权限 仓库 临时表
        /// emptyReturnAllData = false 则当条件为空时，返回空
        /// </summary>
        public static string GetWarehouseTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData, bool isNotControlRight)
        {
            return GetWarehouseTableCustomRight(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_WAREHOUSE, emptyReturnAllData, isNotControlRight);
        }

        /// <summary>
        /// 自定义权限控制 获取 仓库 临时表
        /// emptyReturnAllData = false 则当条件为空时，返回空
        /// </summary>
        public static string GetWarehouseTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData, bool isNotControlRight)
        {
            // The caller owns the connection. It is opened only if closed and is left open on
            // return.
            if (conn.State == ConnectionState.Closed) conn.Open();

            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn, isNotControlRight);
            string rightSql = string.Empty;
            // rightSql is used in the exclusion branch below and in the empty-result test. In the
            // non-exclusion case the right filter already sits inside the QueryManager's
            // conditions.
            if (qm != null && !isNotControlRight) rightSql = Right.GetRightSQL(qm.GetDataByID("IsEditRight") == "1" ? Right.RightType.WarehouseModalRight : Right.RightType.WarehouseReadRight, qm.GetDataByID(QueryManager.ID_USER), "C.Warehouse_No");

            // The qm null test short-circuits before qm is used. Otherwise "" is returned only
            // when all four hold: ShutOut is blank, emptyReturnAllData is false, the condition
            // rows are just ShutOut (plus the user row), and no right SQL came back. This spares
            // building a table for a condition that selects nothing in particular.
            if (qm == null || (string.IsNullOrWhiteSpace(qm.GetDataByID("ShutOut")) && !emptyReturnAllData && IsOnlyShutOut(qm, queryCondition, conditonTableName) && string.IsNullOrWhiteSpace(rightSql)))
            {
                return "";
            }

            // Each call gets a new temp table name, so repeated calls on one connection do not
            // collide.
            string tableName = DatabaseService.NewTempTableName();

            DbCommand cmd = null;
            StringBuilder sb = new StringBuilder();

            #region 反选时 sql 特殊处理
            sb.Clear();
            sb.AppendLine(@"SELECT Warehouse_No, Warehouse_Na");
            // SELECT INTO creates the temp table from the query's column shape, so no separate
            // CREATE TABLE is needed.
            sb.AppendLine(@"INTO [" + tableName + "]");
            
            // The outer alias is C here because rightSql was built against "C.Warehouse_No".
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                string userNo = qm.GetDataByID(QueryManager.ID_USER);

                sb.AppendLine("FROM Warehouse C");

                sb.AppendLine(@"WHERE NOT EXISTS (");
                // GetFindSQL assigns cmd inside the string building, so cmd is non-null by the
                // time UserNo is added below.
                sb.AppendLine(GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                sb.AppendLine(@"  AND Warehouse_No = C.Warehouse_No)");

                sb.AppendLine(rightSql);
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
            }
            #endregion
            else
            {
                // Without exclusion the base SQL already carries rights and filters, and is
                // wrapped as derived table A only to feed the SELECT INTO.
                sb.AppendLine(@"FROM (");
                sb.AppendLine(@" " + GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                sb.AppendLine(@" ) A");
            }

            sb.AppendLine(@"ORDER BY Warehouse_No");

            cmd.CommandText = sb.ToString();

            cmd.Connection = conn;
            // ADO.NET reads CommandTimeout in seconds.
            cmd.CommandTimeout = 600000;
            cmd.ExecuteNonQuery();

            // Warehouse_No is indexed on the new table so later joins against it by warehouse
            // number can use the index.
            DatabaseService.CreateIndex(db, conn, null, tableName, "Warehouse_No", "IX_Warehouse_No", true);

            return tableName;
        }

        /// <summary>
        /// Uses the condition row count to tell whether the only conditions are ShutOut, or ShutOut
        /// plus the user ID. Exactly two rows need both IDs present, exactly one row needs ShutOut,
        /// and any other count gives false.
        /// </summary>
        static bool IsOnlyShutOut(QueryManager qm, DataSet queryCondition, string conditionTableName)
        {
            bool result = false;
            if (qm != null)
            {

                // The name is normalized to the lower-case, double-underscore-wrapped form of the
                // table. "Warehouse" becomes "__warehouse__", while a name that already starts
                // with "__" is only lower-cased.
                if (conditionTableName.Substring(0, 2) == "__") conditionTableName = conditionTableName.ToLower();
                else conditionTableName = string.Format("__{0}__", conditionTableName.ToLower());

                if (queryCondition.Tables[conditionTableName].Rows.Count == 2)
                {
                    if (qm.ExistsByID("ShutOut") && qm.ExistsByID(QueryManager.ID_USER)) result = true;
                }
                else if (queryCondition.Tables[conditionTableName].Rows.Count == 1)
                {
                    if (qm.ExistsByID("ShutOut")) result = true;
                }
            }
            return result;
        }


        /// <summary>
        /// 按照页码进行查询
        /// </summary>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultDataSet result = new ResultDataSet();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sb = new StringBuilder();

                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_WAREHOUSE);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);

                string sql;
                // isExclude and userNo are read once because both paging branches and the final
                // parameter step need them.
                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                string userNo = qm.GetDataByID(QueryManager.ID_USER);

                // Page index 0 means all rows, unpaged; any other index pages by ROW_NUMBER.
                if (pageIndex == 0)
                {
                    sql = GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm);

                    #region 反选时 sql 特殊处理
                    if (isExclude)
                    {
                        sb.Clear();
                        sb.AppendLine(@"SELECT Warehouse_No, Warehouse_Na");
                        sb.AppendLine(@"FROM Warehouse W");
                        // The NOT EXISTS text is built on one line here, but it has the same
                        // correlation and right filtering as FindCount.
                        sb.AppendLine(@"WHERE NOT EXISTS (" + sql + " AND Warehouse_No = W.Warehouse_No)");


                        if (qm.GetDataByID("IsEditRight") == "1")
                        {
                            sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseModalRight, userNo, "W.Warehouse_No"));
                        }
                        else
                        {
                            sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseReadRight, userNo, "W.Warehouse_No"));
                        }

                        sb.AppendLine(@"ORDER BY Warehouse_No");
                        sql = sb.ToString();
                    }
                    #endregion
                }
                else
                {
                    sb.Clear();
                    sb.AppendLine(@"SELECT *");
                    sb.AppendLine(@"FROM (");

                    #region 反选时 sql 特殊处理
                    // In the paged exclusion branch ROW_NUMBER is computed on the outer W rows,
                    // because the numbering must cover the rows that survive the NOT EXISTS.
                    if (isExclude)
                    {
                        sb.AppendLine(@"      SELECT Warehouse_No, Warehouse_Na, ROW_NUMBER() OVER (ORDER BY Warehouse_No) AS RowNumber");
                        sb.AppendLine(@"      FROM Warehouse W");
                        sb.AppendLine(@"      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm));
                        sb.AppendLine(@"          AND Warehouse_No = W.Warehouse_No)");


                        if (qm.GetDataByID("IsEditRight") == "1")
                        {
                            sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseModalRight, userNo, "W.Warehouse_No"));
                        }
                        else
                        {
                            sb.AppendLine(Right.GetRightSQL(Right.RightType.WarehouseReadRight, userNo, "W.Warehouse_No"));
                        }
                    }
                    #endregion
                    else
                    {
                        // isPage true makes GetFindSQL add the RowNumber column that the outer
                        // WHERE filters on.
                        sb.AppendLine(@" " + GetFindSQL(dsFindCondition, db, conn, ref cmd, true, qm));
                    }

                    sb.AppendLine(@" ) A");
                    // Both bounds come from the parameters below. With pageSize 20 and pageIndex
                    // 3, PageBegin is 40 and PageEnd is 60, which returns rows 41 through 60.
                    sb.AppendLine(@"WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");

                    sb.AppendLine(@"ORDER BY Warehouse_No");

                    sql = sb.ToString();
                }

                cmd.CommandText = sql;

                // These values are computed for every call. With pageIndex 0 and pageSize 0 both
                // come out 0, and the unpaged SQL ignores them.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * pageIndex);
                if (!cmd.Parameters.Contains("@UserNo")) db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                
                result.Result = db.ExecuteDataSet(cmd);
                // The first result table is renamed so callers can look it up as "Warehouse".
                result.Result.Tables[0].TableName = "Warehouse";
            }

            // RowNumber is dropped so paged and unpaged results return the same columns.
            if (result.Result.Tables[0].Columns.Contains("RowNumber")) result.Result.Tables[0].Columns.Remove("RowNumber");

            return result;
        }



        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, ref DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            StringBuilder sb = new StringBuilder();
            // Callers normally pass their own qm so the same instance builds both the SQL and the
            // outer right filter.
            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);

            sb.AppendLine(@"SELECT Warehouse_No, Warehouse_Na");
            if (isPage) sb.AppendLine(@" , ROW_NUMBER() OVER (ORDER BY Warehouse_No) AS RowNumber");
            
            sb.AppendLine(@"FROM Warehouse A");
            // WHERE 1 = 1 lets every condition from GetConditionSQL and the ShutOut filter start
            // with AND.
            sb.AppendLine(@"WHERE 1 = 1");
            sb.AppendLine(qm.GetConditionSQL());

            // The ShutOut filter is skipped when an exact Warehouse_No condition is given, unless
            // QueryContainID is also present.
            if (!qm.ExistsByID("Warehouse_No") || qm.ExistsByID("QueryContainID"))
            {
                string shutOut = qm.GetDataByID("ShutOut");

                // "否" keeps warehouses with ShutOut null or 0, and "是" keeps those with 1. Any
                // other value, including blank, adds no filter.
                switch (shutOut)
                {
                    case "否":
                        sb.AppendLine(@"    AND ISNULL(A.ShutOut, 0) = 0");
                        break;
                    case "是":
                        sb.AppendLine(@"    AND ISNULL(A.ShutOut, 0) = 1");
                        break;
                }
            }

            // The command starts with the base SQL, but callers overwrite CommandText with their
            // wrapped SQL. Only the connection and the parameters from SetParameter carry over.
            cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;

            qm.SetParameter(cmd);


            return sb.ToString();
        }

        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_WAREHOUSE, db, conn);
        }

        /// <summary>
        /// conditionTableName为调用处常量CONDITION_TABLENAME
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, conditionTableName, db, conn, false);
        }

        /// <summary>
        /// 查询条件增加conditionTableName以指定查询表名，同时是个自定义QueryManager
        /// conditionTableName为调用处常量CONDITION_TABLENAME  
        /// isNotControlRight:是否不按管理权限
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn, bool isNotControlRight)
        {
            // Returns null when the condition set has no table of this name.
            // GetWarehouseTableCustomRight relies on that to return "".
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;
            QueryManager qm = new QueryManager(queryCondition, conditionTableName)
            {
                Database = db,
                Connection = conn
            };

            // Every mapping targets alias A, so any SQL using these conditions must alias
            // Warehouse as A, as GetFindSQL does.
            qm.AddSQLCondition("Warehouse_No", "A.Warehouse_No", DbType.AnsiString);
            qm.AddSQLCondition("Warehouse_Na", "A.Warehouse_Na", DbType.AnsiString);

            qm.AddSQLCondition("Company", "A.Company_ID", DbType.AnsiString);
            qm.AddSQLCondition("Region", "A.Region", DbType.AnsiString);
            qm.AddSQLCondition("WareGroup", "A.WareGroup", DbType.AnsiString);


            #region 权限相关
            // The right condition is attached to the user ID and filters A.Warehouse_No by the
            // user's modify or read right. Inverse selection and isNotControlRight leave it out.
            if (!qm.GetBooleanDataByID("IsExclude") && !isNotControlRight)
            {
                if (qm.GetDataByID("IsEditRight") == "1")
                {
                    qm.AddSQLCondition(Right.RightType.WarehouseModalRight, QueryManager.ID_USER, "A.Warehouse_No", DbType.AnsiString);
                }
                else
                {
                    qm.AddSQLCondition(Right.RightType.WarehouseReadRight, QueryManager.ID_USER, "A.Warehouse_No", DbType.AnsiString);
                }
            }
            #endregion

            #region 自定义查询条件
            // Custom1 to Custom20 map one to one onto the same-named Warehouse columns.
            qm.AddSQLCondition("Custom1", "A.Custom1", DbType.AnsiString);
            qm.AddSQLCondition("Custom2", "A.Custom2", DbType.AnsiString);
            qm.AddSQLCondition("Custom3", "A.Custom3", DbType.AnsiString);
            qm.AddSQLCondition("Custom4", "A.Custom4", DbType.AnsiString);
            qm.AddSQLCondition("Custom5", "A.Custom5", DbType.AnsiString);
            qm.AddSQLCondition("Custom6", "A.Custom6", DbType.AnsiString);
            qm.AddSQLCondition("Custom7", "A.Custom7", DbType.AnsiString);
            qm.AddSQLCondition("Custom8", "A.Custom8", DbType.AnsiString);
            qm.AddSQLCondition("Custom9", "A.Custom9", DbType.AnsiString);
            qm.AddSQLCondition("Custom10", "A.Custom10", DbType.AnsiString);
            qm.AddSQLCondition("Custom11", "A.Custom11", DbType.AnsiString);
            qm.AddSQLCondition("Custom12", "A.Custom12", DbType.AnsiString);
            qm.AddSQLCondition("Custom13", "A.Custom13", DbType.AnsiString);
            qm.AddSQLCondition("Custom14", "A.Custom14", DbType.AnsiString);
            qm.AddSQLCondition("Custom15", "A.Custom15", DbType.AnsiString);
            qm.AddSQLCondition("Custom16", "A.Custom16", DbType.AnsiString);
            qm.AddSQLCondition("Custom17", "A.Custom17", DbType.AnsiString);
            qm.AddSQLCondition("Custom18", "A.Custom18", DbType.AnsiString);
            qm.AddSQLCondition("Custom19", "A.Custom19", DbType.AnsiString);
            qm.AddSQLCondition("Custom20", "A.Custom20", DbType.AnsiString);
            #endregion
            return qm;
        }

        /// <summary>
        /// 获得字典数据
        /// </summary>
        public static ResultDataSet GetDictData(string userNo)
        {
            var db = DatabaseService.NewDatabase();
            var sql = new StringBuilder();

            ResultDataSet result = new ResultDataSet();

            // Three SELECTs run as one batch and come back as three result tables in statement
            // order.
            sql.AppendLine(@"SELECT Company_ID, Company_Abv FROM Company       ORDER BY Company_ID");
            sql.AppendLine(@"SELECT Region                  FROM DictRegion    ORDER BY Region");
            sql.AppendLine(@"SELECT WareGroup               FROM DictWareGroup ORDER BY WareGroup");


            var cmd = db.GetSqlStringCommand(sql.ToString());

            result.Result = db.ExecuteDataSet(cmd);

            // Tables are renamed by position, so the names depend on the SELECT order above.
            result.Result.Tables[0].TableName = "Company";
            result.Result.Tables[1].TableName = "Region";
            result.Result.Tables[2].TableName = "WareGroup";

            return result;
        }
        #region 导入功能
        /// <summary>
        /// CheckUpdateImportData
        /// </summary>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            // Copies the first imported table into a temp table and marks rows whose ID matches an
            // existing warehouse. It then returns the whole temp table, matched and unmatched rows
            // alike.
            var db = DatabaseService.NewDatabase();
            var result = new ResultDataSet();
            using (var conn = db.CreateConnection())
            {
                conn.Open();
                // Status is added when missing so the UPDATE below has a column to set. Unmatched
                // rows keep whatever value the column already held.
                if (!data.Tables[0].Columns.Contains("Status")) data.Tables[0].Columns.Add("Status", typeof(int));

                string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                // These defaults stand unless GetRightFlag changes them from the data.
                bool isControlRight = true;
                bool isEditRight = false;

                QueryCommon.GetRightFlag(data, ref isControlRight, ref isEditRight);

                var sql = new StringBuilder();

                sql.Clear();
                // A matched row gets Status 1 and takes the warehouse name into its Name column.
                sql.AppendFormat("UPDATE A SET Status = 1, Name = B.Warehouse_Na\r");
                sql.AppendFormat("FROM [{0}] A INNER JOIN Warehouse B ON A.ID = B.Warehouse_No\r", tableName);

                if (isControlRight)
                {
                    // The read-right clause is added only when the user lacks the all-warehouses
                    // read right.
                    if (!Right.ExistsAllRight(Right.RightType.WarehouseReadRight, userNo))
                    {
                        sql.AppendLine("WHERE EXISTS (SELECT 1 FROM RightWare WHERE UserNo = @UserNo AND Warehouse_No = B.Warehouse_No)");
                    }
                }

                // If both the read and edit flags call for restriction, the second clause joins
                // the first with AND.
                if (isEditRight)
                {
                    if (!Right.ExistsAllRight(Right.RightType.WarehouseModalRight, userNo))
                    {
                        sql.AppendLine((sql.ToString().Contains("WHERE EXISTS") ? "  AND" : "WHERE") + " EXISTS (SELECT 1 FROM RightWareEdit WHERE UserNo = @UserNo AND Warehouse_No = B.Warehouse_No)");
                    }
                }


                var cmd = db.GetSqlStringCommand(sql.ToString());
                // UserNo is attached even when no right clause was added, and the statement simply
                // leaves it unused.
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();


                // The temp table is read back in full so the caller sees Status and Name on every
                // imported row.
                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tableName));
                cmd.Connection = conn;
                result.Result = db.ExecuteDataSet(cmd);

                return result;
            }
        }
        #endregion
    }
}
