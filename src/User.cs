/*
 * Searches the [Right] user table from a condition DataSet and returns a full list, a page, a row
 * count or a new server-side table of matching UserNo, UserName and IsAdmin rows. As in the
 * customer searches, each public method builds a QueryManager over the user condition table and
 * calls GetFindSQL. GetFindSQL assembles the SELECT text and creates the command with its
 * parameters through ref, and callers wrap the text and overwrite CommandText. Before building the
 * text it may run its own statements to collect the users of an organization subtree or to upload
 * a group list. IsExclude inverts every search to the users the conditions do not match.
 */
using System.Data;
using Torvoza.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using Torvoza.Core;

namespace Torvoza.Eip.DAL.Controls
{
    public class User
    {
        /// <summary>
        /// 查询User表
        /// </summary>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>返回User信息的DataSet,其中内容由queryCondition决定</returns>
        public static ResultDataSet Find(System.Data.DataSet queryCondition)
        {
            // Page 0 takes the unpaged branch of FindByPageIndex, so all matching users come back
            // in one table.
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// 查询User表
        /// </summary>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>返回User信息的DataSet,其中内容由queryCondition决定</returns>
        public static ResultObject FindCount(System.Data.DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject result = new ResultObject();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sbSQL = new StringBuilder();
                // The user condition table is ensured before GetQueryManager runs, and qm is used
                // below without a null check.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_USER);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);
                // GetFindSQL must run before CommandText is assigned below, since cmd is null
                // until this call creates it through ref.
                string sSQL = GetFindSQL(queryCondition, db, conn, ref cmd, false, qm);
                // In exclude mode the find SQL gets AND UserNo = C.UserNo inside NOT EXISTS; the
                // unqualified UserNo resolves to the inner [Right] A, so only users the conditions
                // miss are counted.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT UserNo, UserName");
                    sbSQL.AppendLine("FROM [Right] C");
                    sbSQL.AppendLine("WHERE NOT EXISTS (");
                    sbSQL.AppendLine(sSQL);
                    sbSQL.AppendLine("  AND UserNo = C.UserNo)");
                    sSQL = sbSQL.ToString();
                }
                // Only the text is replaced, so the parameters bound by GetFindSQL still serve the
                // wrapped statement.
                sSQL = "SELECT COUNT(1) FROM (" + sSQL + ") A";
                cmd.CommandText = sSQL;
                result.Result = (int)db.ExecuteScalar(cmd);
            }
            return result;
        }

        /// <summary>
        /// 得到User的临时表名
        /// </summary>
        /// <param name="db">EntLib数据库连接</param>
        /// <param name="conn">EntLib数据库连接会话</param>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>获取User的临时表名</returns>
        public static string GetUserTable(Database db, DbConnection conn, DataSet queryCondition)
        {
            return GetUserTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_USER);
        }

        /// <summary>
        /// 得到User的临时表名
        /// </summary>
        /// <param name="db">EntLib数据库连接</param>
        /// <param name="conn">EntLib数据库连接会话</param>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <param name="conditonTableName">查询条件表名</param>
        /// <returns>获取User的临时表名</returns>
        public static string GetUserTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName)
        {
            // An open connection is reused and left open, so the new table is created on the
            // caller's connection.
            if (conn.State == ConnectionState.Closed)
                conn.Open();

            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);
            // An empty string means the named condition table is absent, and nothing is created.
            if (qm == null) return "";

            string sTempTableName = DatabaseService.NewTempTableName();
            DbCommand cmd = null;

            //创建User的临时表
            StringBuilder cmdText = new StringBuilder();
            cmdText.Clear();
            // SELECT ... INTO fixes the new table's columns to UserNo, UserName and IsAdmin, which
            // both branches must supply.
            cmdText.AppendLine("SELECT UserNo, UserName, IsAdmin");
            cmdText.AppendLine("INTO [" + sTempTableName + "]");
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                cmdText.AppendLine("FROM [Right] C");
                cmdText.AppendLine("WHERE NOT EXISTS (");
                cmdText.AppendLine(GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                cmdText.AppendLine("  AND UserNo = C.UserNo)");
            }
            else
            {
                cmdText.AppendLine("FROM (");
                cmdText.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                cmdText.AppendLine(" ) A");
            }
            cmdText.AppendLine("ORDER BY UserNo");
            cmd.CommandText = cmdText.ToString();
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            // The IX_UserNo index on UserNo is built after the rows are loaded.
            DatabaseService.CreateIndex(db, conn, null, sTempTableName, "UserNo", "IX_UserNo", true);

            return sTempTableName;
        }

        /// <summary>
        /// 按分页查询User表
        /// </summary>
        /// <param name="dsFindCondition">查询的条件集,与GetFindSQL中的queryCondition相同</param>
        /// <param name="pageIndex">第几页</param>
        /// <param name="pageSize">每页多少条</param>
        /// <returns>执行成功返回符合条件的DataSet，DataSet中已经改变了表的名称，执行失败返回null。</returns>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultDataSet result = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sbSQL = new StringBuilder();
                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_USER);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);

                string sSQL;
                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                // Page 0 runs the find SQL unpaged, wrapping it for exclusion with ORDER BY
                // UserNo; other pages number the rows and keep a window.
                if (pageIndex == 0)
                {
                    sSQL = GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm);
                    if (isExclude)
                    {
                        sbSQL.Clear();
                        sbSQL.AppendLine("SELECT UserNo, UserName, IsAdmin");
                        sbSQL.AppendLine("FROM [Right] C");
                        sbSQL.AppendLine("WHERE NOT EXISTS (" + sSQL + " AND UserNo = C.UserNo)");
                        sbSQL.AppendLine("ORDER BY UserNo");
                        sSQL = sbSQL.ToString();
                    }
                }
                else
                {
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT *");
                    sbSQL.AppendLine("FROM (");
                    if (isExclude)
                    {
                        // In exclude mode the numbering is done here over [Right] C, ordered by
                        // UserNo to match the outer ORDER BY.
                        sbSQL.AppendLine("      SELECT UserNo, UserName, IsAdmin, ROW_NUMBER() OVER (ORDER BY UserNo) AS RowNumber");
                        sbSQL.AppendLine("      FROM [Right] C");
                        sbSQL.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm));
                        sbSQL.AppendLine("          AND UserNo = C.UserNo)");
                    }
                    else
                    {
                        // isPage true makes GetFindSQL add the RowNumber column.
                        sbSQL.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref cmd, true, qm));
                    }
                    sbSQL.AppendLine(" ) A");
                    sbSQL.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sbSQL.AppendLine("ORDER BY UserNo");
                    sSQL = sbSQL.ToString();
                }
                cmd.CommandText = sSQL;

                #region 加上分页条件
                // Page 2 with size 50 gives PageBegin 50 and PageEnd 100, keeping RowNumber 51 to
                // 100. These parameters are also added on the unpaged path, where the text does
                // not use them.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * (pageIndex));
                #endregion

                result.Result = db.ExecuteDataSet(cmd);
                // The first result table is renamed so callers can address it as User.
                result.Result.Tables[0].TableName = "User";
            }
            //去掉RowNumber列
            if (result.Result.Tables[0].Columns.Contains("RowNumber")) result.Result.Tables[0].Columns.Remove("RowNumber");
            return result;
        }

        #region Functions ------------------ 本地方法

        /// <summary>
        /// 根据给出的条件集构造User的查询SQL串
        /// </summary>
        /// <param name="queryCondition">查询的条件集,
        ///  其中包含制定的每个表的名称的条件表
        ///  条件表中id字段代表需要检查的字段id. 下表为可以配置的ID
        ///  列名                数据类型                注释
        ///  UserNo              AnsiString
        ///  UserName            AnsiString
        /// </param>
        /// <param name="db">Entlib数据库连接</param>
        /// <param name="conn">Entlib数据库连接会话</param>
        /// <param name="cmd">语句包装</param>
        /// <param name="isPage">是否返回带分页条件的SQL,True带,False不带</param>
        /// <param name="qm"></param>
        /// 执行成功时返回符合条件查索的SQL语句,失败时返回System.String.Empty.  
        private static string GetFindSQL(DataSet queryCondition,
            Database db, DbConnection conn, ref DbCommand cmd,
            bool isPage = false, QueryManager qm = null)
        {
            // Builds the user search over [Right] A and creates cmd through ref with the
            // parameters the QueryManager emits. Before that it may run two other statements on
            // conn: one filling a table with the users of an organization subtree, and one
            // uploading a group list.
            StringBuilder sbSQL = new StringBuilder();

            // A missing qm is built before any condition is read.
            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);

            //权限检查(用户)
            string sUser = qm.GetDataByID(QueryManager.ID_USER);
            // A blank user falls back to the UserNo entry of the same condition table.
            if (string.IsNullOrWhiteSpace(sUser))
            {
                //权限检查(
                QueryManager queryManager = GetQueryManager(queryCondition, qm.ConditionTableName, db, conn);
                sUser = queryManager.GetDataByID("UserNo");
            }
            //部门部
            string sUserOrganizationId = qm.GetDataByID("UserOrganizationID");
            bool hasOrganization = false;
            // A table name is reserved even when no organization is given; the table is created
            // and referenced only when hasOrganization is set.
            string sUserTable = DatabaseService.NewTempTableName();
            if (!string.IsNullOrWhiteSpace(sUserOrganizationId))
            {
                sbSQL.Clear();
                // The recursive CTE starts at the given organization and keeps adding
                // organizations whose ParentID is already in the set, so the whole subtree is
                // collected. For example, for 10 with child 11 and grandchild 12, the users of 10,
                // 11 and 12 are copied. The leading semicolon ends any prior statement, as WITH
                // requires.
                sbSQL.AppendLine(";WITH cteData");
                sbSQL.AppendLine("AS (");
                sbSQL.AppendLine("    SELECT A.* FROM RightOrganization A");
                sbSQL.AppendLine("   WHERE A.ID = @UserOrganizationID");
                sbSQL.AppendLine("    UNION ALL");
                sbSQL.AppendLine("    SELECT A.* FROM RightOrganization A");
                sbSQL.AppendLine("    INNER JOIN cteData B ON A.ParentID = B.ID");
                sbSQL.AppendLine(")");
                sbSQL.AppendLine("SELECT A.UserNo INTO " + sUserTable + " FROM [Right] A");
                sbSQL.AppendLine("INNER JOIN cteData B ON A.OrganizationID = B.ID");

                DbCommand query = db.GetSqlStringCommand(sbSQL.ToString());
                // The organization ID is bound on this separate command, since the main command
                // does not exist yet.
                db.AddInParameter(query, "UserOrganizationID", DbType.AnsiString, sUserOrganizationId);
                query.Connection = conn;
                query.ExecuteNonQuery();

                hasOrganization = true;
            }

            sbSQL.Clear();
            sbSQL.AppendLine("SELECT UserNo, UserName, IsAdmin");
            if (isPage)
                sbSQL.AppendLine(" , ROW_NUMBER() OVER (ORDER BY UserNo) AS RowNumber");
            //指定查询的表名
            sbSQL.AppendLine("FROM [Right] A");
            sbSQL.AppendLine("WHERE 1 = 1");
            if (hasOrganization)
            {
                // Users outside the collected subtree are dropped by this EXISTS against the table
                // just filled.
                sbSQL.AppendLine(" AND EXISTS(SELECT 1 FROM " + sUserTable + " UU WHERE A.UserNo = UU.UserNo)");
            }
            //查询条件
            sbSQL.AppendLine(qm.GetConditionSQL());

            //集团权限
            if (qm.ExistsByID("GroupRight"))
            {
                // The group list comes from a condition table named after this one plus
                // $groupright$. When that table is absent, the indexer returns null and a
                // one-column table is built from the single GroupRight value, or left empty when
                // that value is empty.
                bool includesNoGroup = false;
                var table = qm.QueryCondition.Tables[qm.ConditionTableName + "$groupright$"];
                if (table == null)
                {
                    table = new DataTable();
                    table.Columns.Add("GroupID", typeof(string));
                    if (!string.IsNullOrEmpty(qm.GetDataByID("GroupRight")))
                    {
                        DataRow row = table.Rows.Add();
                        row["GroupID"] = qm.GetDataByID("GroupRight");
                    }
                    table.AcceptChanges();
                }
                //判断条件条件中是否存在查询无集团的条件
                var noGroupRows = table.Select("GroupID=' [空] '");
                // A row equal to ' [空] ', spaces included, also admits users who have no
                // RightGroup rows at all.
                if (noGroupRows != null && noGroupRows.Length > 0) includesNoGroup = true;
                // The group table must have a GroupID column and is uploaded so that the EXISTS
                // can use it in IN. With an empty list and no ' [空] ' row, the IN set is empty and
                // no user passes this filter.
                string groupTable = DatabaseService.DataTableToSqlTmpTable(db, conn, table);
                sbSQL.AppendLine("  AND ( ");

                sbSQL.AppendLine(string.Format("       EXISTS (SELECT 1 FROM  RightGroup WHERE UserNo = A.UserNo AND GroupID IN (SELECT GroupID FROM {0}) )", groupTable));
                if (includesNoGroup)
                    sbSQL.AppendLine("  OR NOT EXISTS (SELECT 1 FROM  RightGroup WHERE UserNo = A.UserNo )");

                sbSQL.AppendLine("  ) ");
            }

            string ShutOut = qm.GetDataByID("ShutOut");
            // ShutOut and IsAdmin act only on the literal values 否 and 是, and ISNULL counts a null
            // flag as 0; any other value, empty included, adds no filter.
            switch (ShutOut)
            {
                //否
                case "否":
                    sbSQL.AppendLine("    AND ISNULL(A.ShutOut, 0) = 0");
                    break;
                //是
                case "是":
                    sbSQL.AppendLine("    AND ISNULL(A.ShutOut, 0) = 1");
                    break;
            }

            string IsAdmin = qm.GetDataByID("IsAdmin");
            switch (IsAdmin)
            {
                //否
                case "否":
                    sbSQL.AppendLine("    AND ISNULL(A.IsAdmin, 0) = 0");
                    break;
                //是
                case "是":
                    sbSQL.AppendLine("    AND ISNULL(A.IsAdmin, 0) = 1");
                    break;
            }

            // SetParameter binds the values for GetConditionSQL's clauses. The organization ID was
            // bound on its own command and the group table name is inlined, so no other parameters
            // are needed here.
            cmd = db.GetSqlStringCommand(sbSQL.ToString());
            cmd.Connection = conn;
            qm.SetParameter(cmd);

            return sbSQL.ToString();
        }

        /// <summary>
        /// 得到查询字符串
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_USER, db, conn);
        }


        /// <summary>
        /// 得到查询字符串
        /// </summary>
        /// <param name="queryCondition"></param>
        /// <param name="conditionTableName"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            // Returns null when the condition set has no table with this name. The searches add an
            // empty one first, so only GetUserTable sees null.
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;

            // Only UserNo and UserName go through QueryManager conditions; the other IDs this
            // search reads, such as ShutOut, IsAdmin, GroupRight and UserOrganizationID, are
            // handled directly in GetFindSQL.
            QueryManager qm = new QueryManager(queryCondition, conditionTableName);
            qm.Database = db;
            qm.Connection = conn;

            qm.AddSQLCondition("UserNo", "A.UserNo", DbType.AnsiString);
            qm.AddSQLCondition("UserName", "A.UserName", DbType.AnsiString);
            return qm;
        }

        #endregion
        #region Data ----------------------- 数据方法

        /// <summary>
        /// 所有集团权限信息
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns>返回所有集团权限信息</returns>
        public static ResultDataSet GetDictData(string userNo)
        {
            Database db = DatabaseService.NewDatabase();

            //生成取得下拉列表内容的语句
            StringBuilder sbSQL = new StringBuilder();

            ResultDataSet result = new ResultDataSet();

            // The group list comes back as a single table, renamed GroupRight.
            sbSQL.AppendLine("SELECT GroupID, GroupName FROM GroupRight ORDER BY GroupID");

            DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString());

            result.Result = db.ExecuteDataSet(cmd);
            result.Result.Tables[0].TableName = "GroupRight";

            return result;
        }

        /// <summary>
        /// 更新导入数据前检查
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns></returns>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            Database db = DatabaseService.NewDatabase();

            ResultDataSet result = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                //导入的时候发现系统中已经存在所以先判断
                if (!data.Tables[0].Columns.Contains("Status")) data.Tables[0].Columns.Add("Status", typeof(int));

                // Status is added as an int column before the upload when missing, so the UPDATE
                // can set it; unmatched rows keep their prior value.
                string sTempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                StringBuilder sbSQL = new StringBuilder();
                sbSQL.Clear();
                // Rows whose ID matches an existing UserNo get Status 1 and the stored UserName in
                // their Name column, and only the uploaded copy changes. The first table must
                // therefore have ID and Name columns.
                sbSQL.AppendFormat("UPDATE A SET Status = 1, Name = B.UserName\r");
                sbSQL.AppendFormat("FROM [{0}] A INNER JOIN [Right] B ON A.ID = B.UserNo \r", sTempTable);
                DbCommand command = db.GetSqlStringCommand(sbSQL.ToString());
                command.Connection = conn;
                command.ExecuteNonQuery();

                //更新导入表
                command = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", sTempTable));
                command.Connection = conn;

                // All uploaded rows are returned, whether marked or not.
                result.Result = db.ExecuteDataSet(command);
                return result;
            }
        }
        #endregion
    }
}
