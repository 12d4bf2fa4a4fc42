/*
 * Answers customer picker queries: GetQueryManager maps each condition ID in the caller's DataSet
 * to a column expression and adds the right conditions. GetFindSQL turns that into a filtered
 * SELECT over Customer A and returns a DbCommand holding its parameters. Find, FindByPageIndex and
 * FindCount place that SELECT in their own query, either directly or inside NOT EXISTS when
 * IsExclude is set, and reuse the same command so its parameters carry over. GetCustomerTable*
 * instead write the result into a new temp table on the caller's connection and return its name.
 * GetDictData and its helpers build the lookup tables for the filter fields, and
 * CheckUpdateImportData marks which imported IDs exist and are visible to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common;
using Torvoza.Common.Dal;
using Regent.Commons;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 客户输入控件 DAL
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// 查询的条件参数
        /// 继承自定义基础控件DAL
        /// </summary>
        private static string KEY_GROUPCUSTOMERID = "groupcustomerid";

        /// <summary>
        /// 获取查询结果集合
        /// 所有页面查询功能请继承自定义基础窗体
        /// </summary>
        /// <param name="queryCondition">查询条件DataSet</param>
        /// <returns>FindResult具体看实体</returns>
        public static ResultDataSet Find(DataSet queryCondition)
        {
            // Page index 0 makes FindByPageIndex return every matching row without paging, so the
            // page size passed here has no effect.
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// 获取查询结果记录数
        /// 所有页面查询功能请继承自定义基础窗体
        /// 继承自定义基础控件DAL
        /// </summary>
        /// <param name="queryCondition">查询条件DataSet</param>
        /// <returns>FindResult具体看实体</returns>
        public static ResultObject FindCount(DataSet queryCondition)
        {
            // Opens and disposes its own connection. It builds the same query as FindByPageIndex,
            // wraps it in a COUNT and returns the number of matching rows.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject result = new ResultObject();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sql = new StringBuilder();
                // The incoming DataSet is run through WithConditionTable under the customer
                // condition table name before the query manager is built. GetQueryManager returns
                // null when that table is missing, and the qm calls below need it to be present.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_CUSTOMER);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);

                // cmd comes back from GetFindSQL already bound to the condition parameters. Only
                // its CommandText is replaced below, so those parameters still apply to the count.
                // isPage is false because a count needs no RowNumber column.
                string findSql = GetFindSQL(queryCondition, db, conn, out cmd, false, qm);
                string userNo = qm.GetDataByID(QueryManager.ID_USER);
                // In exclude mode the count covers customers that are NOT in the filtered set.
                // GetQueryManager and GetFindSQL leave out the right, account and POS filters when
                // IsExclude is true. Those filters are therefore added here, against the outer
                // alias C, instead of inside the subquery.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sql.Clear();
                    sql.AppendLine("SELECT Customer_ID, Abbrev");
                    sql.AppendLine("FROM Customer C");
                    sql.AppendLine("WHERE NOT EXISTS (");
                    sql.AppendLine(findSql);
                    // findSql ends inside its WHERE clause on alias A. Appending this AND ties
                    // each inner row to the outer customer C, which turns the block into a
                    // per-customer NOT EXISTS test.
                    sql.AppendLine("  AND A.Customer_ID = C.Customer_ID)");


                    // Edit rights are used when IsEditRight is "1". Otherwise read rights are
                    // added only when both POS values are blank, because the POS block below takes
                    // their place.
                    if (qm.GetDataByID("IsEditRight") == "1")
                    {
                        
                        sql.AppendLine(Right.GetRightSQL(Right.RightType.Edit, userNo, "C.Customer_ID"));
                    }
                    else 
                    {
                        if(string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                        {
                        sql.AppendLine(Right.GetRightSQL(Right.RightType.Read, userNo, "C.Customer_ID"));
                        }                                     
                    }

                    if (qm.GetDataByID("IsAccountCustomer") == "1")
                        sql.AppendLine(" AND (ISNULL(C.AccountCustomerFlag,0) = 1 OR ISNULL(C.AccountCustomer_ID,'')  = '')");
                    // The POS filter needs both PosShopID and PosUserID to be non-blank. It keeps
                    // active customers other than the shop itself whose Mathod is one of the five
                    // values GetDataMathod lists. Each must also either share a CustomerGroup with
                    // the shop or appear in RightCust for the POS user. A RightCust row for that
                    // user whose Customer_ID is the literal '全部' admits every customer.
                    if (!string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && !string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                    {
                        sql.AppendLine(@" AND (C.ShutOut IS NULL OR C.ShutOut=0) AND C.Customer_ID<>@PosShopID
                                    AND C.Mathod IN('自营', '专柜', '加盟', '代理', '批发')
                                    AND(EXISTS(SELECT * FROM CustomerGroup CG
                                            WHERE CG.Customer_ID = C.Customer_ID
                                                AND EXISTS(SELECT * FROM CustomerGroup WHERE CustomerGroup = CG.CustomerGroup
                                                    AND Customer_ID = @PosShopID)
                                                )
                                            OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = C.Customer_ID)
                                            OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = '全部')
                        )");
                        // GetFindSQL binds these two parameters only when it applied the POS
                        // filter itself, and it skips that filter in exclude mode, so they are
                        // bound here on the same command.
                        db.AddInParameter(cmd, "PosShopID", DbType.AnsiString, qm.GetDataByID("PosShopID"));
                        db.AddInParameter(cmd, "PosUserID", DbType.AnsiString, qm.GetDataByID("PosUserID"));
                    }
                    findSql = sql.ToString();
                    // The derived table lets COUNT(1) count whatever the inner query returns. For
                    // example, the result reads "SELECT COUNT(1) FROM (SELECT Customer_ID, Abbrev
                    // FROM Customer C WHERE NOT EXISTS (...) ...) A".
                    findSql = "SELECT COUNT(1) FROM (" + findSql + ") A";

                }
                else  //否则
                {
                    findSql = "SELECT COUNT(1) FROM (" + findSql + ") A";
                }


                cmd.CommandText = findSql;

                // @UserNo is bound here only if the command does not already hold a parameter of
                // that name, so a value added earlier is not added twice.
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);

                // ExecuteScalar returns the single count cell, which is unboxed to int and stored
                // as the result.
                result.Result = (int)db.ExecuteScalar(cmd);

            }

            return result;
        }

        /// <summary>
        /// 获取客户基础资料选择框查询条件临时表名
        /// </summary>
        /// <param name="queryCondition">查询条件信息</param>
        /// <param name="db">Database 数据库实例</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="emptyReturnAllData">找不到查询条件返回全部数据 true:返回全部数据; false:不返回数据</param>
        /// <returns>查询条件的临时表名</returns>
        public static string GetCustomerTable(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData = false)
        {
            // Uses the default customer condition table name.
            return GetCustomerTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_CUSTOMER, emptyReturnAllData);
        }

        /// <summary>
        /// 获取客户基础资料选择框查询条件临时表名
        /// </summary>
        /// <param name="queryCondition">查询条件信息</param>
        /// <param name="db">Database 数据库实例</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="conditonTableName">条件表名</param>
        /// <param name="emptyReturnAllData">找不到查询条件返回全部数据 true:返回全部数据; false:不返回数据</param>
        /// <returns>查询条件的临时表名</returns>
        public static string GetCustomerTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            // Keeps rights controlled by passing false as isNotControlRight.
            return GetCustomerTableCustomRight(db, conn, queryCondition, conditonTableName, emptyReturnAllData, false);
        }      

        /// <summary>
        /// 获取客户基础资料选择框查询条件临时表名
        /// </summary>
        /// <param name="queryCondition">查询条件信息</param>
        /// <param name="db">Database 数据库实例</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="emptyReturnAllData">找不到查询条件返回全部数据 true:返回全部数据; false:不返回数据</param>
        /// <param name="isNotControlRight">客户是否权限控制（默认控制权限）</param>
        /// <returns>查询条件的临时表名</returns>
        public static string GetCustomerTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData, bool isNotControlRight)
        {
            // Same as the overload below, using the default customer condition table name.
            return GetCustomerTableCustomRight(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_CUSTOMER, emptyReturnAllData, isNotControlRight);
        }

        /// <summary>
        /// 获取客户基础资料选择框查询条件临时表名
        /// </summary>
        /// <param name="queryCondition">查询条件信息</param>
        /// <param name="db">Database 数据库实例</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="conditonTableName">条件表名</param>
        /// <param name="emptyReturnAllData">找不到查询条件返回全部数据 true:返回全部数据; false:不返回数据</param>
        /// <param name="isNotControlRight">客户是否权限控制（默认控制权限）</param>
        /// <returns>查询条件的临时表名</returns>
        public static string GetCustomerTableCustomRight(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData, bool isNotControlRight)
        {
            // The temp table is built on the connection the caller supplies. The connection is
            // opened if it is closed but never closed here, so the caller keeps control of when it
            // ends.
            if (conn.State == ConnectionState.Closed)
                conn.Open();

            // isNotControlRight is passed through so GetQueryManager leaves out its right
            // conditions when rights are disabled. qm is null when the DataSet lacks the named
            // condition table.
            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn, isNotControlRight);
            string rightSql = string.Empty;

            // rightSql feeds both the early-return test and the exclude-mode query. It stays empty
            // when rights are disabled or qm is null.
            if (qm != null && !isNotControlRight)
                rightSql = Right.GetRightSQL(qm.GetDataByID("IsEditRight") == "1" ? Right.RightType.Edit : Right.RightType.Read, qm.GetDataByID(QueryManager.ID_USER), "C.Customer_ID");

            // 参数检查
            // 1.QueryManager为空 ; 2.不包含禁用客户(客户通用界面不传ShutOut); 3.用条件定义传进来的禁用参数为null; 4.外部传进emptyReturnAllData参数为true
            if (qm == null || (string.IsNullOrWhiteSpace(qm.GetDataByID("ShutOut")) && (!emptyReturnAllData && IsOnlyShutOut(qm, queryCondition, conditonTableName)) && string.IsNullOrWhiteSpace(rightSql)))
                return "";

            // Execution reaches this point only when qm exists and at least one of these holds:
            // ShutOut has a non-blank value, emptyReturnAllData is true, IsOnlyShutOut is false,
            // or rightSql is non-empty. For example, with emptyReturnAllData false and rights
            // disabled, a condition table whose only row is a blank ShutOut returns "" above
            // instead of a table name.
            string tableName = DatabaseService.NewTempTableName(); // 临时表名
            DbCommand cmd = null;
            StringBuilder sql = new StringBuilder();

            sql.Clear();
            sql.AppendLine("SELECT Customer_ID, Abbrev");
            sql.AppendLine("INTO [" + tableName + "]");
               
            // In exclude mode the outer query selects from Customer C the customers missing from
            // the filtered set, and appends rightSql there. GetQueryManager left rights out of qm
            // in this mode, so they must be added at this level.
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                string userNo = qm.GetDataByID(QueryManager.ID_USER);

                sql.AppendLine("FROM Customer C");
                sql.AppendLine("WHERE NOT EXISTS (");
                sql.AppendLine(GetFindSQL(queryCondition, db, conn, out cmd, false, qm));
                sql.AppendLine("  AND A.Customer_ID = C.Customer_ID)");
                sql.AppendLine(rightSql);

                // Binds @UserNo on the command that GetFindSQL returned, for use by the appended
                // right SQL.
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);                
            }
            else
            {
                // Outside exclude mode the filtered SELECT, which already carries rights through
                // qm, is used directly as derived table A.
                sql.AppendLine("FROM (");
                sql.AppendLine(" " + GetFindSQL(queryCondition, db, conn, out cmd, false, qm));
                sql.AppendLine(" ) A");
            }

            sql.AppendLine("ORDER BY Customer_ID");

            // The command from GetFindSQL keeps its condition parameters when its text is replaced
            // with the SELECT ... INTO, so the inner query stays bound.
            cmd.CommandText = sql.ToString();
            cmd.Connection = conn;
            // SELECT ... INTO creates and fills the table in one step. An index named
            // IX_Customer_ID is then created on its Customer_ID column.
            cmd.ExecuteNonQuery();
            DatabaseService.CreateIndex(db, conn, null, tableName, "Customer_ID", "IX_Customer_ID", true);
            
            // The caller receives only the name, and the table exists on conn.
            return tableName;
        }

        /// <summary>
        /// 是否只查询禁用客户
        /// </summary>
        private static bool IsOnlyShutOut(QueryManager qm, DataSet queryCondition, string conditionTableName)
        { 
            // Returns true when the condition table holds nothing but a ShutOut entry, or only
            // ShutOut plus the user entry when there are two rows. A null qm gives false.
            bool  isOnlyShutOut = false;
            if (qm != null)
            { 
                // Normalises the name to the lowercase, double-underscore-wrapped form used to
                // index the DataSet. A name already starting with "__" is only lowercased;
                // otherwise "Customer", for example, becomes "__customer__".
                if(conditionTableName.Substring(0,2)=="__")
                    conditionTableName = conditionTableName.ToLower();
                    else
                    conditionTableName = string.Format("__{0}__",conditionTableName.ToLower());
                
                // Two rows count as "only ShutOut" when they are ShutOut and the user ID, and one
                // row when it is ShutOut. Any other row count leaves the result false.
                if (queryCondition.Tables[conditionTableName].Rows.Count == 2)
                {
                    if (qm.ExistsByID("ShutOut") && qm.ExistsByID(QueryManager.ID_USER))
                        isOnlyShutOut = true;
                }
                else if (queryCondition.Tables[conditionTableName].Rows.Count == 1)
                {
                    if (qm.ExistsByID("ShutOut"))
                        isOnlyShutOut = true;
                }
            }          
            return isOnlyShutOut;
        }

        /// <summary>
        /// 获取查询结果集合,并获取查询条件执行的语句
        /// 继承自定义基础控件DAL
        /// </summary>
        /// <param name="dsFindCondition">查询条件DataSet</param>
        /// <param name="pageIndex">分页索引</param>
        /// <param name="pageSize">分页大小</param>
        /// <returns>FindResult具体看实体</returns>
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            // With pageIndex 0, every matching row is returned. A positive pageIndex is 1-based
            // and returns rows pageSize*(pageIndex-1)+1 through pageSize*pageIndex, in Customer_ID
            // order.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;

            ResultDataSet resultSet = new ResultDataSet();            

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
   
                StringBuilder sql = new StringBuilder();
                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_CUSTOMER);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);
                                
                
                //如果分页索引为0
                if (pageIndex == 0)
                {
                    // Unpaged path: the filtered SELECT runs as is. In exclude mode it is instead
                    // wrapped in NOT EXISTS, with rights, account and POS filters applied to C as
                    // in FindCount, and the result is ordered by Customer_ID.
                    string findSql = GetFindSQL(dsFindCondition, db, conn, out cmd, false, qm);
                    if (qm.GetBooleanDataByID("IsExclude"))
                    {
                        sql.Clear();
                        sql.AppendLine("SELECT Customer_ID, Abbrev");
                        sql.AppendLine("FROM Customer C");
                        sql.AppendLine("WHERE NOT EXISTS (" + findSql + " AND A.Customer_ID = C.Customer_ID)");                        
                        if (qm.GetDataByID("IsEditRight") == "1")
                        {
                            sql.AppendLine(Right.GetRightSQL(Right.RightType.Edit, qm.GetDataByID(QueryManager.ID_USER), "C.Customer_ID"));
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                            {
                                sql.AppendLine(Right.GetRightSQL(Right.RightType.Read, qm.GetDataByID(QueryManager.ID_USER), "C.Customer_ID"));
                            }
                        }
                        if (qm.GetDataByID("IsAccountCustomer") == "1")
                            sql.AppendLine(" AND (ISNULL(C.AccountCustomerFlag,0) = 1 OR ISNULL(C.AccountCustomer_ID,'')  = '')");
                        if (!string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && !string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                        {
                            sql.AppendLine(@" AND (C.ShutOut IS NULL OR C.ShutOut=0) AND C.Customer_ID<>@PosShopID
                                        AND C.Mathod IN('自营', '专柜', '加盟', '代理', '批发')
                                        AND(EXISTS(SELECT * FROM CustomerGroup CG
                                                WHERE CG.Customer_ID = C.Customer_ID
                                                    AND EXISTS(SELECT * FROM CustomerGroup WHERE CustomerGroup = CG.CustomerGroup
                                                        AND Customer_ID = @PosShopID)
                                                    )
                                                OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = C.Customer_ID)
                                                OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = '全部')
                            )");
                            db.AddInParameter(cmd, "PosShopID", DbType.AnsiString, qm.GetDataByID("PosShopID"));
                            db.AddInParameter(cmd, "PosUserID", DbType.AnsiString, qm.GetDataByID("PosUserID"));
                        }
                        sql.AppendLine("ORDER BY Customer_ID");

                        findSql = sql.ToString();
                    }

                    // In non-exclude mode the unpaged text is the bare findSql, which has no ORDER
                    // BY.
                    cmd.CommandText = findSql;
                }

                else  //否则
                {
                    //获取分页SQL
                    sql.Clear();
                    // Paged path: the inner query numbers rows with ROW_NUMBER ordered by
                    // Customer_ID, and the outer WHERE keeps one window of those numbers.
                    sql.AppendLine("SELECT *");
                    sql.AppendLine("FROM (");
                    if (qm.GetBooleanDataByID("IsExclude"))
                    {
                        // In exclude mode the RowNumber is computed here on the outer customers.
                        // The GetFindSQL text is only the excluded subquery, so it is called with
                        // isPage false.
                        sql.AppendLine("      SELECT Customer_ID, Abbrev, ROW_NUMBER() OVER (ORDER BY Customer_ID) AS RowNumber");
                        sql.AppendLine("      FROM Customer C");
                        sql.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, out cmd, false, qm));
                        sql.AppendLine("          AND A.Customer_ID = C.Customer_ID)");
                        
                        if (qm.GetDataByID("IsEditRight") == "1")
                        {
                            sql.AppendLine(Right.GetRightSQL(Right.RightType.Edit, qm.GetDataByID(QueryManager.ID_USER), "C.Customer_ID"));
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                            {
                                sql.AppendLine(Right.GetRightSQL(Right.RightType.Read, qm.GetDataByID(QueryManager.ID_USER), "C.Customer_ID"));
                            }
                        }
                        if(qm.GetDataByID("IsAccountCustomer")=="1")
                        sql.AppendLine(" AND (ISNULL(C.AccountCustomerFlag,0) = 1 OR ISNULL(C.AccountCustomer_ID,'')  = '')");
                        if(!string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && !string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                        {
                        sql.AppendLine(@" AND (C.ShutOut IS NULL OR C.ShutOut=0) AND C.Customer_ID<>@PosShopID
                                    AND C.Mathod IN('自营', '专柜', '加盟', '代理', '批发')
                                    AND(EXISTS(SELECT * FROM CustomerGroup CG
                                            WHERE CG.Customer_ID = C.Customer_ID
                                                AND EXISTS(SELECT * FROM CustomerGroup WHERE CustomerGroup = CG.CustomerGroup
                                                    AND Customer_ID = @PosShopID)
                                                )
                                            OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = C.Customer_ID)
                                            OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = '全部')
                        )");
                        db.AddInParameter(cmd, "PosShopID", DbType.AnsiString, qm.GetDataByID("PosShopID"));
                        db.AddInParameter(cmd, "PosUserID", DbType.AnsiString, qm.GetDataByID("PosUserID"));
                        }
                    }
                    else  //否则
                    {
                        // isPage true makes GetFindSQL add the RowNumber column itself.
                        sql.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, out cmd, true, qm));
                    }

                    //获取分页数据sql
                    sql.AppendLine(" ) A");
                    // The exclusive lower bound and inclusive upper bound select at most pageSize
                    // rows; the last page can be shorter.
                    sql.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sql.AppendLine("ORDER BY Customer_ID");
                    cmd.CommandText = sql.ToString();
                }

                // For example, pageIndex 3 with pageSize 20 gives PageBegin 40 and PageEnd 60,
                // which selects RowNumber 41 through 60.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * (pageIndex));

                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, qm.GetDataByID(QueryManager.ID_USER));

                //返回查询的记录
                resultSet.Result = db.ExecuteDataSet(cmd);
                // Table 0 is named Customer. After the connection is disposed, the RowNumber
                // helper column added for paging is removed, so paged and unpaged results have the
                // same columns.
                resultSet.Result.Tables[0].TableName = "Customer";
            }

            // 移除无效的数据列
            if (resultSet.Result.Tables[0].Columns.Contains("RowNumber"))
                resultSet.Result.Tables[0].Columns.Remove("RowNumber");

            return resultSet;
        }

        /// <summary>
        /// 根据分页信息，获取查询列表SQL语句
        /// </summary>
        /// <param name="queryCondition">查询条件</param>
        /// <param name="isPage">是否分页</param>
        /// <param name="db">数据库对象</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="cmd">返回的数据库命令</param>
        /// <returns>查询SQL语句</returns>
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, out DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            // Builds the filtered SELECT over Customer A and a DbCommand for it on conn, with
            // every parameter the text needs bound. It returns the text and hands the command out
            // through cmd. Callers place the text inside larger queries and reuse the command.
            // When a ShopID is supplied, it first runs two extra commands on conn to build and
            // read a temp table of allowed customers.
            StringBuilder sql = new StringBuilder();

            #region 执行查询语句
            // Callers normally pass the qm they already built. Otherwise one is built here with
            // the default condition table.
            if (qm == null)
                qm = GetQueryManager(queryCondition, db, conn);

            DataTable dtRights = null;

            string tableNameRights = string.Empty;
            string shopId = qm.GetDataByID("ShopID");
            bool hasPosFilter = false;

            // ShopID filter: the temp table collects customers that share any CustomerGroup with
            // the shop. These are unioned with customers granted to UserID in RightCust, which
            // means every customer when that user has a '全部' row.
            if (!string.IsNullOrEmpty(shopId))
            {
                tableNameRights = DatabaseService.NewTempTableName();

                sql.Clear();
                sql.AppendLine("SELECT DISTINCT A.Customer_ID  ");
                sql.AppendLine("INTO [" + tableNameRights + "]");
                sql.AppendLine("FROM Customer A");
                sql.AppendLine("INNER JOIN CustomerGroup B ON A.Customer_ID = B.Customer_ID ");
                sql.AppendLine("WHERE EXISTS(SELECT 1 FROM CustomerGroup C WHERE B.CustomerGroup = C.CustomerGroup AND C.Customer_ID = @ShopID)");
                sql.AppendLine("UNION  ");
                sql.AppendLine("SELECT B.Customer_ID");
                sql.AppendLine("FROM  RightCust A, Customer B");
                sql.AppendLine("WHERE A.UserNo = @UserID AND(A.Customer_ID = B.Customer_ID OR A.Customer_ID = '全部')");

                cmd = db.GetSqlStringCommand(sql.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ShopID", DbType.AnsiString, shopId);
                db.AddInParameter(cmd, "UserID", DbType.AnsiString, qm.GetDataByID("UserID"));
                cmd.ExecuteNonQuery();

                sql.Clear();
                sql.AppendLine("SELECT * FROM " + tableNameRights);

                cmd = db.GetSqlStringCommand(sql.ToString());
                cmd.Connection = conn;

                // The table's rows are read back only to test whether it is empty further down.
                dtRights = db.ExecuteDataSet(cmd).Tables[0];
            }

            sql.Clear();
            sql.AppendLine("SELECT A.Customer_ID, A.Abbrev");

            // RowNumber is emitted only for FindByPageIndex's paged, non-exclude query.
            if (isPage)
                sql.AppendLine(" , ROW_NUMBER() OVER (ORDER BY A.Customer_ID) AS RowNumber");

            sql.AppendLine("FROM Customer A");
            // C1 and C2 provide the parent channel and account customer abbreviations that the
            // ParentChannelAbbrev and AccountCustomerAbbrev conditions filter on.
            sql.AppendLine("LEFT JOIN Customer C1 ON A.ParentChannelID = C1.Customer_ID ");
            sql.AppendLine("LEFT JOIN Customer C2 ON A.AccountCustomer_ID = C2.Customer_ID ");
            // WHERE 1 = 1 lets every later condition, including those callers append, start with
            // AND.
            sql.AppendLine("WHERE 1 = 1");

            #region 其他参数

            //根据条件拼接相应的sql
            sql.AppendLine(qm.GetConditionSQL());

            // The ShutOut filter applies unless a Customer_ID condition is given without
            // QueryContainID. The value '否' keeps rows whose ShutOut is 0 or null, '是' keeps rows
            // whose ShutOut is 1, and any other value adds no filter.
            if (!qm.ExistsByID("Customer_ID") || qm.ExistsByID("QueryContainID"))
            {
                string shutOut = qm.GetDataByID("ShutOut");
                switch (shutOut)
                {
                    case "否":
                        sql.AppendLine("    AND ISNULL(A.ShutOut, 0) = 0");
                        break;
                    case "是":
                        sql.AppendLine("    AND ISNULL(A.ShutOut, 0) = 1");
                        break;
                }
            }

            // 客户分类过滤条件(客户分类唯一) 联合客户/专柜特有
            if (!string.IsNullOrEmpty(qm.GetDataByID(KEY_GROUPCUSTOMERID)))
            {
                // Keeps customers that share at least one CustomerGroup with the customer given in
                // @GroupCustomerID.
                sql.AppendLine(" AND EXISTS (SELECT 1 FROM CustomerGroup CG");
                sql.AppendLine("             WHERE CG.Customer_ID = A.Customer_ID");
                sql.AppendLine("               AND EXISTS (SELECT 1 FROM CustomerGroup");
                sql.AppendLine("                           WHERE Customer_ID = @GroupCustomerID AND CG.CustomerGroup = CustomerGroup)");
                sql.AppendLine("            )");
            }

            // 添加权限控制
            if (!qm.GetBooleanDataByID("IsExclude"))
            {
                // These filters are added here only outside exclude mode; in exclude mode the
                // callers apply them to the outer query. hasPosFilter records that the POS
                // parameters must be bound later.
                if (qm.GetDataByID("IsAccountCustomer") == "1")
                    sql.AppendLine(" AND (ISNULL(A.AccountCustomerFlag,0) = 1 OR ISNULL(A.AccountCustomer_ID,'')  = '')");
                if (!string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && !string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                {
                    sql.AppendLine(@" AND (A.ShutOut IS NULL OR A.ShutOut=0) AND A.Customer_ID<>@PosShopID
                                AND A.Mathod IN('自营', '专柜', '加盟', '代理', '批发')
                                AND(EXISTS(SELECT * FROM CustomerGroup CG
                                        WHERE CG.Customer_ID = A.Customer_ID
                                            AND EXISTS(SELECT * FROM CustomerGroup WHERE CustomerGroup = CG.CustomerGroup
                                                AND Customer_ID = @PosShopID)
                                        )
                                        OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = A.Customer_ID)
                                        OR EXISTS(SELECT * FROM RightCust WHERE UserNo = @PosUserID AND Customer_ID = '全部')
                    )");
                    hasPosFilter = true;
                }
            }



            if (!string.IsNullOrEmpty(shopId))
            {
                // An empty allowed set adds 1 = 0 so no rows match. Otherwise each row must be in
                // the temp table, and the shop itself is left out.
                if (dtRights.Rows.Count == 0)
                {
                    sql.AppendLine(" AND 1 = 0 ");
                }
                else
                {
                    sql.AppendLine("AND A.Customer_ID IN (SELECT Customer_ID FROM [" + tableNameRights + "] ST)");
                    sql.AppendLine("AND A.Customer_ID != @ShopID");
                }
            }

            // NotInShopID removes that single customer, and its parameter is bound below.
            if (!string.IsNullOrEmpty(qm.GetDataByID("NotInShopID")))
            {
                sql.AppendLine("AND A.Customer_ID != @NotInShopID");
            }

            #endregion

            // qm.SetParameter binds the condition values. Each extra parameter after it is added
            // under the same test that added its SQL text above.
            cmd = db.GetSqlStringCommand(sql.ToString());
            cmd.Connection = conn;
            qm.SetParameter(cmd);

            if (hasPosFilter)
            {
                db.AddInParameter(cmd, "PosShopID", DbType.AnsiString, qm.GetDataByID("PosShopID"));
                db.AddInParameter(cmd, "PosUserID", DbType.AnsiString, qm.GetDataByID("PosUserID"));
            }

            if (!string.IsNullOrEmpty(shopId))
                db.AddInParameter(cmd, "ShopID", DbType.AnsiString, shopId);

            if (!string.IsNullOrEmpty(qm.GetDataByID("NotInShopID")))
                db.AddInParameter(cmd, "NotInShopID", DbType.AnsiString, qm.GetDataByID("NotInShopID"));
            #endregion

            // Returns the text only; the command carrying its parameters reaches the caller
            // through cmd.
            return sql.ToString();
        }

        /// <summary>
        /// 获取控件查询参数管理
        /// </summary>
        /// <param name="queryCondition">控件查询参数</param>
        /// <param name="db">数据库对象</param>
        /// <param name="conn">数据库连接</param>
        /// <returns>控件查询参数管理</returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            // Uses the default customer condition table name.
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_CUSTOMER, db, conn);
        }

        /// <summary>
        /// 获取控件查询参数管理
        /// </summary>
        /// <param name="queryCondition">控件查询参数</param>
        /// <param name="conditionTableName">控件查询参数表名</param>
        /// <param name="db">数据库对象</param>
        /// <param name="conn">数据库连接</param>
        /// <returns>控件查询参数管理</returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            // Rights are controlled unless the longer overload is called with isNotControlRight
            // true.
            return GetQueryManager(queryCondition, conditionTableName, db, conn, false);
        }

        /// <summary>
        /// 获取控件查询参数管理
        /// </summary>
        /// <param name="queryCondition">控件查询参数</param>
        /// <param name="conditionTableName">控件查询参数表名</param>
        /// <param name="db">数据库对象</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="isNotControlRight">客户是否权限控制（默认控制权限）</param>
        /// <returns>控件查询参数管理</returns>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn, bool isNotControlRight)
        {
            // GetCustomerTableCustomRight treats a null return as having no condition table and
            // returns an empty table name.
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName))
                return null;

            QueryManager qm = new QueryManager(queryCondition, conditionTableName) { Database = db, Connection = conn };

            // Each mapping ties a condition ID from the DataSet to the SQL expression it filters.
            // The aliases A, C1 and C2 must match the FROM clause that GetFindSQL builds.
            qm.AddSQLCondition("Customer_ID", "A.Customer_ID", DbType.AnsiString);
            qm.AddSQLCondition("Customer_Na", "A.Customer_Na", DbType.AnsiString);
            qm.AddSQLCondition("ParentChannelID", "A.ParentChannelID", DbType.AnsiString);
            qm.AddSQLCondition("ParentChannelAbbrev", "C1.Abbrev", DbType.AnsiString);
            qm.AddSQLCondition("AccountCustomer_ID", "A.AccountCustomer_ID", DbType.AnsiString);
            qm.AddSQLCondition("AccountCustomerAbbrev", "C2.Abbrev", DbType.AnsiString);
            qm.AddSQLCondition("Abbrev", "A.Abbrev", DbType.AnsiString);
            qm.AddSQLCondition("Company", "A.Company_ID", DbType.AnsiString);
            qm.AddSQLCondition("Mathod", "A.Mathod", DbType.AnsiString);
            qm.AddSQLCondition("FictitiousPerson", "A.FictitiousPerson", DbType.AnsiString);
            qm.AddSQLCondition("Group", "A.[Group]", DbType.AnsiString);
            qm.AddSQLCondition("Country", "A.Country", DbType.AnsiString);
            qm.AddSQLCondition("Region", "A.Region", DbType.AnsiString);
            qm.AddSQLCondition("Province", "A.Province", DbType.AnsiString);
            qm.AddSQLCondition("City", "A.City", DbType.AnsiString);
            qm.AddSQLCondition("DealInPattern", "A.DealInPattern", DbType.AnsiString);
            qm.AddSQLCondition("Level", "A.Level", DbType.AnsiString);
            qm.AddSQLCondition("Sort", "A.[Sort]", DbType.AnsiString);
            qm.AddSQLCondition("SaleMan", "A.SaleMan", DbType.AnsiString);
            qm.AddSQLCondition("PropertyLevel", "A.PropertyLevel", DbType.AnsiString);
            qm.AddSQLCondition(KEY_GROUPCUSTOMERID, KEY_GROUPCUSTOMERID, DbType.AnsiString);
            qm.AddSQLCondition("Item", "A.[Item]", DbType.AnsiString);

            // 客户自定义字断过滤条件
            int defcount = Commons.getCustomerDefinitionCount(qm.GetDataByID(QueryManager.ID_USER));
            // One DefinitionN condition is registered for each user-defined customer field, with N
            // running from 1 to the count for this user. For example, a count of 3 maps
            // Definition1 through Definition3 onto A.Definition1 through A.Definition3.
            for (int i = 1; i <= defcount; i++)
                qm.AddSQLCondition(string.Format("Definition{0}", i), string.Format("A.Definition{0}", i), DbType.AnsiString);

            // 添加权限控制
            if (!qm.GetBooleanDataByID("IsExclude") && !isNotControlRight)
            {
                //是否是权限编辑：是
                if (qm.GetDataByID("IsEditRight") == "1")
                    qm.AddSQLCondition(Right.RightType.Edit, QueryManager.ID_USER, "A.Customer_ID", DbType.AnsiString);
                else  //否则
                {
                    // Read rights are registered only when both POS values are blank, because
                    // GetFindSQL's POS filter takes their place. Edit rights above are registered
                    // regardless of POS values. No rights are registered in exclude mode or when
                    // isNotControlRight is true.
                    if(string.IsNullOrWhiteSpace(qm.GetDataByID("PosShopID")) && string.IsNullOrWhiteSpace(qm.GetDataByID("PosUserID")))
                    qm.AddSQLCondition(Right.RightType.Read, QueryManager.ID_USER, "A.Customer_ID", DbType.AnsiString);
                }
            }

            return qm;
        }

        /// <summary>
        /// 获取客户Level,Method字典数据
        /// 继承自定义基础控件DAL
        /// </summary>
        /// <returns>FindResult具体看实体</returns>
        public static ResultDataSet GetDictData(string userNo)
        {
            // Runs every lookup as one batched command and names the resulting tables by position.
            // The order of the SELECT lines must therefore match the index assignments below.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            int defcount = Commons.getCustomerDefinitionCount(userNo);
            ResultDataSet resultSet = new ResultDataSet();

            sql.AppendLine("SELECT Company_ID, Company_Abv FROM Company              ORDER BY Company_ID");
            sql.AppendLine("SELECT FictitiousPerson        FROM DictFictitiousPerson ORDER BY FictitiousPerson");
            sql.AppendLine("SELECT [Group]                 FROM DictGroup            ORDER BY [Group]");
            sql.AppendLine("SELECT Country                 FROM DictCountry          ORDER BY Country");
            sql.AppendLine("SELECT Region                  FROM DictRegion           ORDER BY Region");
            sql.AppendLine("SELECT Province                FROM DictProvince         ORDER BY Province");
            sql.AppendLine("SELECT City                    FROM DictCity             ORDER BY City");
            sql.AppendLine("SELECT DealInPattern           FROM DictDealInPattern    ORDER BY DealInPattern");
            sql.AppendLine("SELECT Sort                    FROM DictSort             ORDER BY Sort");
            sql.AppendLine("SELECT SaleMan                 FROM DictSaleMan          ORDER BY SaleMan");
            sql.AppendLine("SELECT PropertyLevel           FROM DictPropertyLevel    ORDER BY PropertyLevel");

            // Both branches alias the column to Item, so the table has the same shape either way.
            if (IsVersion30())
                sql.AppendLine("SELECT Item                    FROM DictItem             ORDER BY Item");
            else
                sql.AppendLine("SELECT CustItem AS Item        FROM DictCustItem         ORDER BY CustItem");

            //洲中区  
            sql.AppendLine("SELECT * FROM KS2_Area");
            //客户自定义字断
            for (int index = 1; index <= defcount; index++)
                sql.AppendLine(string.Format("SELECT DefinitionValue FROM DictCustomerDefinitionValue WHERE DefinitionType='{0}'    ORDER BY DefinitionIndex", string.Format("Definition{0}", index)));

            // This command has no parameters; the Definition type literals are formatted from the
            // loop index.
            DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
            resultSet.Result = db.ExecuteDataSet(cmd);
            resultSet.Result.Tables[0].TableName = "Company";
            resultSet.Result.Tables[1].TableName = "FictitiousPerson";
            resultSet.Result.Tables[2].TableName = "Group";
            resultSet.Result.Tables[3].TableName = "Country";
            resultSet.Result.Tables[4].TableName = "Region";
            resultSet.Result.Tables[5].TableName = "Province";
            resultSet.Result.Tables[6].TableName = "City";
            resultSet.Result.Tables[7].TableName = "DealInPattern";
            resultSet.Result.Tables[8].TableName = "Sort";
            resultSet.Result.Tables[9].TableName = "SaleMan";
            resultSet.Result.Tables[10].TableName = "PropertyLevel";
            resultSet.Result.Tables[11].TableName = "Item";
            resultSet.Result.Tables[12].TableName = "KS2_Area";

            // The Definition tables follow the 13 fixed tables. For example, with 2 definitions,
            // Tables[13] and Tables[14] become Definition1 and Definition2, and the Level and
            // Mathod tables are appended after them.
            int lastFixedTable = 12;
            for (int index = 1; index <= defcount; index++)
                resultSet.Result.Tables[lastFixedTable + index].TableName = string.Format("Definition{0}", index);

            resultSet.Result.Tables.Add(GetDataLevel());
            resultSet.Result.Tables.Add(GetDataMathod());

            return resultSet;
        }

        /// <summary>
        /// 获取客户Level字典数据
        /// </summary>
        /// <returns>Level字典</returns>
        private static DataTable GetDataLevel()
        {
            // Level values are the numbers 1 through 9, placed in a string column and built in
            // memory rather than read from the database.
            DataTable dataLevel = new DataTable("Level");
            dataLevel.Columns.Add("Level", typeof(string));
            for (int i = 1; i <= 9; i++)
            {
                dataLevel.Rows.Add(new object[] { i });
            }

            return dataLevel;
        }

        /// <summary>
        /// 获取客户Method字典数据
        /// </summary>
        /// <returns>Method字典</returns>
        private static DataTable GetDataMathod()
        {
            // These are the same five Mathod values that the POS filters accept.
            DataTable dataMathod = new DataTable("Mathod");
            dataMathod.Columns.Add("Mathod", typeof(string));
            dataMathod.Rows.Add(new object[] { "自营" });
            dataMathod.Rows.Add(new object[] { "专柜" });
            dataMathod.Rows.Add(new object[] { "加盟" });
            dataMathod.Rows.Add(new object[] { "代理" });
            dataMathod.Rows.Add(new object[] { "批发" });

            return dataMathod;
        }


        /// <summary>
        /// 校验更新导入数据
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="data">导入数据</param>
        /// <returns>返回FindResult</returns>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            //构造Sql Server访问类
            Database db = DatabaseService.NewDatabase();

            //准备结果返回容器
            ResultDataSet resultSet = new ResultDataSet();

            // The UPDATE below refers to ID and Name columns in table 0 of data, so that table
            // must contain both.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                //扩展状态列
                if (!data.Tables[0].Columns.Contains("Status"))
                    data.Tables[0].Columns.Add("Status", typeof(System.Int32));

                // Status is added first so that it exists in the temp table copy. The temp table
                // is created on this connection, and the rest of the method uses its name.
                string tmpTable = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                //验证权限
                bool isControlRight = true, isEditRight = false;
                // The flags start with rights controlled and edit rights off, and GetRightFlag can
                // change them from the data.
                QueryCommon.GetRightFlag(data, ref isControlRight, ref isEditRight);

                //验证存在的记录，并更新状态
                StringBuilder sql = new StringBuilder();
                sql.Clear();
                // Matched rows get Status 1 and Name set from the customer's Abbrev. Unmatched
                // rows keep their existing Status, which is null when the column was only just
                // added.
                sql.AppendFormat("UPDATE A SET Status = 1, Name = B.Abbrev\r");
                sql.AppendFormat("FROM [{0}] A INNER JOIN Customer B ON A.ID = B.Customer_ID\r", tmpTable);
                if (isControlRight)
                {
                    // The read filter and the edit filter are each added only when the user lacks
                    // the matching all-customer right. The edit filter is joined with AND when a
                    // WHERE is already present.
                    if (!Right.ExistsAllRight(Right.RightType.Read, userNo))
                    {
                        sql.AppendLine("WHERE EXISTS (SELECT 1 FROM RightCust WHERE UserNo = @UserNo AND Customer_ID = B.Customer_ID)");
                    }
                }
                if (isEditRight)
                {
                    if (!Right.ExistsAllRight(Right.RightType.Edit, userNo))
                    {
                        sql.AppendLine((sql.ToString().Contains("WHERE EXISTS") ? "  AND" : "WHERE") + " EXISTS (SELECT 1 FROM RightCustEdit WHERE UserNo = @UserNo AND Customer_ID = B.Customer_ID)");
                    }
                }

                DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                //返回结果集
                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tmpTable));
                cmd.Connection = conn;
                // The whole temp table, including Status, is returned, so the caller can see which
                // IDs matched.
                resultSet.Result = db.ExecuteDataSet(cmd);
            }

            return resultSet;
        }


        //**********************************业务函数***********************************
        /// <summary>
        /// 是否为3.0系统
        /// </summary>
        /// <returns>是为true</returns>
        public static bool IsVersion30()
        {
            // Returns true when the Accounting table has no AccountingID column.
            return !ExistColumn("Accounting", "AccountingID");
        }

        /// <summary>
        /// 判断表中是否存在指定列
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="column">列名</param>
        /// <returns>存在为true</returns>
        public static bool ExistColumn(string table, string column)
        {
            // Counts syscolumns rows for the column on OBJECT_ID(table). A missing table makes
            // OBJECT_ID null, which matches nothing and gives a count of 0. This query goes
            // through Regent.DB.DataAccess rather than the Enterprise Library database used
            // elsewhere.
            StringBuilder sbCommand = new StringBuilder();
            sbCommand.AppendLine("SELECT COUNT(0) FROM syscolumns");
            sbCommand.AppendLine("WHERE id = OBJECT_ID(@TableName) AND [name]=@ColumnName");
            Regent.DB.DataAccess dal = new Regent.DB.DataAccess();
            Regent.DB.DataAccess.CommandStruct cs = new Regent.DB.DataAccess.CommandStruct();
            cs.CommandText = sbCommand.ToString();
            cs.CommandType = CommandType.Text;
            cs.Parameters = new IDataParameter[2];
            cs.Parameters[0] = dal.AddParameter("@TableName", Regent.DB.DataAccess.DataType.AnsiString);
            cs.Parameters[0].Value = table;
            cs.Parameters[1] = dal.AddParameter("@ColumnName", Regent.DB.DataAccess.DataType.AnsiString);
            cs.Parameters[1].Value = column;
            object isExist = dal.ExecuteScalar(cs);
            return Regent.Commons.Convert.ConvertToBool(isExist);
        }
    }
}
