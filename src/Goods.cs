/*
 * Builds and runs SQL over the Goods table from a condition DataSet. Filters are described through
 * a QueryManager, with an optional exclude mode that returns the goods the conditions do not
 * match, and brand rights limit the rows returned. The results serve counts, full or paged lists,
 * and a named table of matching goods numbers; the class also loads the dictionary lists used by
 * goods forms and flags import rows that match existing goods. GetQueryManager maps condition IDs
 * to columns of alias A. GetFindSQL writes the base SELECT and creates the DbCommand through its
 * ref parameter with the condition parameters already bound, so callers must call it before they
 * set CommandText or add their own parameters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 商品相关持久类
    /// </summary>
    public class Goods
    {
        #region 查询相关

        /// <summary>
        /// 按条件查找,返回符合条件的所有记录
        /// </summary>
        /// <param name="queryCondition">查询条件</param>
        /// <returns>符合条件的记录集DataSet</returns> 
        public static ResultDataSet Find(DataSet queryCondition)
        {
            //pageIndex等于0时返回所有记录
            return FindByPageIndex(queryCondition, 0, 0);
        }
        /// <summary>
        /// 汇总符合查询条件的商品总数
        /// </summary>
        /// <param name="queryCondition">查询条件</param>
        /// <returns>符合条件的数量</returns> 
        public static ResultObject FindCount(DataSet queryCondition)
        {
            // cmd stays null until GetFindSQL creates it through the ref argument below.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject res = new ResultObject();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sql = new StringBuilder();
                // GetQueryManager returns null when the named condition table is absent, and
                // findMgr is used below with no null check.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_GOODS);
                QueryManager findMgr = GetQueryManager(queryCondition, db, conn);

                // Creates cmd, attaches conn and binds the condition parameters; isPage is false,
                // so the text has no RowNumber column.
                string findSql = Goods.GetFindSQL(queryCondition, db, conn, ref cmd, false, findMgr);
                string rightUserNo = findMgr.GetDataByID(QueryManager.ID_USER);

                // Exclude mode counts the goods that the conditions do not match. The inner find
                // SQL ends with its WHERE clauses, so the appended "AND Goods_No = G.Goods_No"
                // ties it to each outer row of G.
                if (findMgr.GetBooleanDataByID("IsExclude"))
                {
                    sql.Clear();
                    sql.AppendLine("SELECT Goods_No, Goods_Name");
                    sql.AppendLine("FROM Goods G");
                    sql.AppendLine("WHERE NOT EXISTS (");
                    sql.AppendLine(findSql);
                    sql.AppendLine("  AND Goods_No = G.Goods_No)");

                    // The brand right goes on the outer G query, because GetQueryManager leaves
                    // the brand condition out of the inner query when IsExclude is set.
                    sql.AppendLine(Right.GetRightSQL(Right.RightType.Brand, rightUserNo, "G.Brand"));

                    findSql = sql.ToString();
                }

                // Both branches are wrapped as derived table A so one COUNT works for either
                // shape; SQL Server requires the derived table to have an alias.
                findSql = "SELECT COUNT(1) FROM (" + findSql + ") A";
                cmd.CommandText = findSql;
                // qm.SetParameter may already have bound @UserNo, and adding the same name twice
                // to one command would collide.
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, rightUserNo);

                // The unboxing cast works because SQL Server's COUNT returns int.
                res.Result = (int)db.ExecuteScalar(cmd);
            }
            return res;
        }
        #endregion

        #region 字符对照表相关

        /// <summary>
        /// 取字符对照表
        /// </summary>
        /// <param name="db">访问数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="queryCondition">查询条件</param>
        /// <param name="emptyReturnAllData">没有链接条件时是否返回全部数据</param>
        /// <returns>临时表</returns> 
        public static string GetGoodsTable(Database db, DbConnection conn, DataSet queryCondition, bool emptyReturnAllData = false)
        {

            // Uses the default goods condition table name.
            return GetGoodsTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_GOODS, emptyReturnAllData);
        }

        /// <summary>
        /// 取字符对照表
        /// </summary>
        /// <param name="db">访问数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="queryCondition">查询条件</param>
        /// <param name="emptyReturnAllData">没有链接条件时是否返回全部数据</param>
        /// <returns>临时表</returns> 
        public static string GetGoodsTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName, bool emptyReturnAllData = false)
        {
            // Works on the caller's connection and leaves it open; the new table is created
            // through this connection.
            if (conn.State == ConnectionState.Closed) conn.Open();

            // qm is null when the DataSet has no table with this name, which leads to the empty
            // return below.
            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);
            string rightCondition = string.Empty;

            if (qm != null)
            {
                // The brand clause is used both to decide whether any filtering exists and, in
                // exclude mode, as the outer WHERE addition.
                rightCondition = Right.GetRightSQL(Right.RightType.Brand, qm.GetDataByID(QueryManager.ID_USER), "G.Brand");
            }

            // Returns "" for no table when the condition table is missing. It also returns "" when
            // there is no condition SQL, the caller did not ask for all data, the right clause is
            // blank and Goods_No is a known condition ID. If ExistsByID("Goods_No") is false, a
            // table is built even with empty conditions. Callers must treat "" as having no filter
            // table.
            if (qm == null || (string.IsNullOrEmpty(qm.GetConditionSQL()) && !emptyReturnAllData && string.IsNullOrWhiteSpace(rightCondition) && qm.ExistsByID("Goods_No")))
            {
                return "";
            }

            else
            {//生成临时表
                // SELECT ... INTO below creates the table under this name.
                string tableName = DatabaseService.NewTempTableName();
                DbCommand cmd = null;
                StringBuilder sql = new StringBuilder();

                sql.Clear();
                sql.AppendLine("SELECT Goods_No, Goods_Name");
                sql.AppendLine("INTO [" + tableName + "]");

                // Same NOT EXISTS pattern as FindCount, with the brand clause on the outer G
                // query.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    string rightUserNo = qm.GetDataByID(QueryManager.ID_USER);

                    sql.AppendLine("FROM Goods G");
                    sql.AppendLine("WHERE NOT EXISTS (");
                    // This call assigns cmd, so cmd is non-null when UserNo is bound just below.
                    sql.AppendLine(GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                    sql.AppendLine("  AND Goods_No = G.Goods_No)");
                    sql.AppendLine(rightCondition);
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, rightUserNo);
                }
                else
                {
                    // Without exclude, the find SQL becomes derived table A; its brand right is
                    // already one of qm's conditions.
                    sql.AppendLine("FROM (");
                    sql.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                    sql.AppendLine(" ) A");
                }

                sql.AppendLine("ORDER BY Goods_No");

                // Reuses the command made by GetFindSQL, so the parameters qm bound there serve
                // the combined statement, which embeds the find text verbatim.
                cmd.CommandText = sql.ToString();

                cmd.Connection = conn;
                // Runs on the caller's connection, the same one passed to GetQueryManager.
                cmd.ExecuteNonQuery();

                // Indexes Goods_No on the new table before its name is returned.
                DatabaseService.CreateIndex(db, conn, null, tableName, "Goods_No", "IX_Goods_No", true);

                return tableName;
            }
        }

        #endregion

        #region 分页查询相关
        /// <summary>
        /// 按条件查找,返回指定条件并分页的的记录
        /// </summary>
        /// <param name="dsFindCondition">查询条件</param>
        /// <param name="pageIndex">页号</param>
        /// <param name="pageSize">每页行数</param>
        /// <returns>返回符合条件并分页的的记录</returns> 
        public static ResultDataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            // pageIndex 0 means every row, with no paging; cmd is created later by GetFindSQL
            // through ref.
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultDataSet res = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                StringBuilder sql = new StringBuilder();
                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_GOODS);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);
                string selectSql;

                // Both values are read once here and used by either path below.
                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                string rightUserNo = qm.GetDataByID(QueryManager.ID_USER);

                // When not in exclude mode, the unpaged find SQL is used as is, with no ORDER BY.
                // Exclude mode wraps it in NOT EXISTS and orders it by Goods_No.
                if (pageIndex == 0)
                {
                    selectSql = GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm);

                    if (isExclude)
                    {
                        sql.Clear();
                        sql.AppendLine("SELECT Goods_No, Goods_Name");
                        sql.AppendLine("FROM Goods G");
                        sql.AppendLine("WHERE NOT EXISTS (" + selectSql + " AND Goods_No = G.Goods_No)");

                        sql.AppendLine(Right.GetRightSQL(Right.RightType.Brand, rightUserNo, "G.Brand"));

                        sql.AppendLine("ORDER BY Goods_No");
                        selectSql = sql.ToString();
                    }
                }
                else
                {
                    // Paged path: a numbered inner query is filtered by the RowNumber window and
                    // then ordered.
                    sql.Clear();
                    sql.AppendLine("SELECT *");
                    sql.AppendLine("FROM (");

                    if (isExclude)
                    {
                        // In exclude mode the row numbers come from the outer Goods G query,
                        // because numbering the inner query would number the wrong rows.
                        sql.AppendLine("      SELECT Goods_No, Goods_Name, ROW_NUMBER() OVER (ORDER BY Goods_No) AS RowNumber");

                        sql.AppendLine("      FROM Goods G");
                        // GetFindSQL is called while the text is being built, which creates cmd
                        // and binds the condition parameters.
                        sql.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm));
                        sql.AppendLine("          AND Goods_No = G.Goods_No)");


                        sql.AppendLine(Right.GetRightSQL(Right.RightType.Brand, rightUserNo, "G.Brand"));
                    }
                    else
                    {

                        // isPage true makes GetFindSQL add the RowNumber column itself.
                        sql.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref cmd, true, qm));
                    }
                    sql.AppendLine(" ) A");
                    // Example: pageIndex 3 and pageSize 20 give PageBegin 40 and PageEnd 60, so
                    // rows 41 to 60 are returned. Page numbers start at 1.
                    sql.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sql.AppendLine("ORDER BY Goods_No");

                    selectSql = sql.ToString();
                }

                cmd.CommandText = selectSql;

                // These are bound even when pageIndex is 0, where the SQL does not use them;
                // Find's (0, 0) binds 0 and 0.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * pageIndex);
                // Same guard as FindCount against a @UserNo that qm already bound.
                if (!cmd.Parameters.Contains("@UserNo"))
                    db.AddInParameter(cmd, "UserNo", DbType.AnsiString, rightUserNo);

                res.Result = db.ExecuteDataSet(cmd);

                // Callers find the result under the table name Goods.
                res.Result.Tables[0].TableName = "Goods";
            }

            // Only the paged path yields RowNumber; removing it gives callers the same columns
            // either way. This runs on the DataSet after the connection has closed.
            if (res.Result.Tables[0].Columns.Contains("RowNumber"))
                res.Result.Tables[0].Columns.Remove("RowNumber");

            return res;
        }
        #endregion

        #region 查询基础

        /// <summary>
        /// 取得基础的查询语句
        /// </summary>
        /// <param name="queryCondition">查询条件</param>
        /// <param name="db">访问数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="cmd">数据库命令</param>
        /// <param name="isPage">是否分页</param>
        /// <param name="qm">查询管理器</param>
        /// <returns>基础的查询语句</returns> 
        private static string GetFindSQL(DataSet queryCondition, Database db, DbConnection conn, ref DbCommand cmd, bool isPage = false, QueryManager qm = null)
        {
            // Builds the base goods query under alias A, which every condition column registered
            // in GetQueryManager refers to.
            StringBuilder sql = new StringBuilder();

            // A manager is built here only when none is passed; every caller in this class passes
            // one.
            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);


            sql.AppendLine("SELECT Goods_No, Goods_Name");
            // Adds the row number that FindByPageIndex filters on.
            if (isPage) sql.AppendLine(" , ROW_NUMBER() OVER (ORDER BY Goods_No) AS RowNumber");
            sql.AppendLine("FROM Goods A");
            // The always-true predicate gives the appended clauses, such as the AND lines below,
            // something to follow.
            sql.AppendLine("WHERE 1 = 1");
            sql.AppendLine(qm.GetConditionSQL());

            // The ShutOut and IsCalcStock filters apply only when ExistsByID reports no Goods_No
            // entry, or reports a QueryContainID entry.
            if (!qm.ExistsByID("Goods_No") || qm.ExistsByID("QueryContainID"))
            {
                string shutOut = qm.GetDataByID("ShutOut");
                // "否" (no) keeps goods that are not shut out and "是" (yes) keeps those that are;
                // ISNULL counts NULL as 0. Any other value, null included, adds no filter.
                switch (shutOut)
                {
                    case "否":
                        sql.AppendLine("    AND ISNULL(A.ShutOut, 0) = 0");
                        break;
                    case "是":
                        sql.AppendLine("    AND ISNULL(A.ShutOut, 0) = 1");
                        break;
                }

                string isCalcStock = qm.GetDataByID("IsCalcStock");
                // The mapping is inverted because the column is IsNotCalcStock: "否" selects
                // IsNotCalcStock = 1 and "是" selects 0.
                switch (isCalcStock)
                {
                    case "否":
                        sql.AppendLine("    AND ISNULL(A.IsNotCalcStock, 0) = 1");
                        break;
                    case "是":
                        sql.AppendLine("    AND ISNULL(A.IsNotCalcStock, 0) = 0");
                        break;
                }

            }


            // Callers replace CommandText but keep the parameters bound here, so their final SQL
            // must contain this text.
            cmd = db.GetSqlStringCommand(sql.ToString());
            cmd.Connection = conn;
            qm.SetParameter(cmd);

            // The same text the command was created with, for callers to embed.
            return sql.ToString();
        }


        /// <summary>
        /// 取得查询管理器
        /// </summary>
        /// <param name="queryCondition">查询条件</param>
        /// <param name="db">访问数据库</param>
        /// <param name="conn">连接</param>     
        /// <returns>查询管理器</returns> 
        private static QueryManager GetQueryManager(DataSet queryCondition, Database db, DbConnection conn)
        {
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_GOODS, db, conn);
        }
        /// <summary>
        /// Returns null when the DataSet has no condition table with the given name; every caller
        /// that dereferences the result goes through this.
        /// </summary>
        private static QueryManager GetQueryManager(DataSet queryCondition, string conditionTableName, Database db, DbConnection conn)
        {
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName))
            {
                return null;
            }

            // The manager gets the database and the open connection to work with.
            QueryManager qm = new QueryManager(queryCondition,conditionTableName) { Database = db, Connection = conn };

            // Each call maps a condition ID in the DataSet to a column under alias A. Goods_No2
            // maps to the same column as Goods_No, so one query can filter that column through two
            // IDs.
            qm.AddSQLCondition("Goods_No", "A.Goods_No", DbType.AnsiString);
            qm.AddSQLCondition("Goods_No2", "A.Goods_No", DbType.AnsiString);
            qm.AddSQLCondition("Goods_Name", "A.Goods_Name", DbType.AnsiString);
            qm.AddSQLCondition("HelpRemember", "A.HelpRemember", DbType.AnsiString);
            qm.AddSQLCondition("Brand", "A.Brand", DbType.AnsiString);
            qm.AddSQLCondition("Category", "A.Category", DbType.AnsiString);
            qm.AddSQLCondition("Category2", "A.Category2", DbType.AnsiString);
            qm.AddSQLCondition("Range", "A.Range", DbType.AnsiString);
            qm.AddSQLCondition("Pattern", "A.Pattern", DbType.AnsiString);
            qm.AddSQLCondition("Item", "A.Item", DbType.AnsiString);
            qm.AddSQLCondition("Authorisation", "A.Authorisation", DbType.AnsiString);
            qm.AddSQLCondition("Sex", "A.Sex", DbType.AnsiString);
            qm.AddSQLCondition("Season", "A.Season", DbType.AnsiString);
            qm.AddSQLCondition("Year", "A.Year", DbType.AnsiString);
            qm.AddSQLCondition("Property", "A.Property", DbType.AnsiString);
            qm.AddSQLCondition("XingZhi", "A.XingZhi", DbType.AnsiString);

            qm.AddSQLCondition("Reserve1", "A.Reserve1", DbType.AnsiString);
            qm.AddSQLCondition("Reserve2", "A.Reserve2", DbType.AnsiString);
            qm.AddSQLCondition("Unit", "A.Unit", DbType.AnsiString);
            qm.AddSQLCondition("Designer", "A.Designer", DbType.AnsiString);
            qm.AddSQLCondition("GoodsDate", "A.GoodsDate", DbType.AnsiString);
            qm.AddSQLCondition("Material", "A.Material", DbType.AnsiString);
            qm.AddSQLCondition("InsideMaterial", "A.InsideMaterial", DbType.AnsiString);
            qm.AddSQLCondition("FillMaterial", "A.FillMaterial", DbType.AnsiString);
            qm.AddSQLCondition("Material1", "A.Material1", DbType.AnsiString);
            qm.AddSQLCondition("Material2", "A.Material2", DbType.AnsiString);
            qm.AddSQLCondition("Material3", "A.Material3", DbType.AnsiString);

            qm.AddSQLCondition("NewOld", "A.NewOld", DbType.AnsiString);
            qm.AddSQLCondition("ManuFacturer", "A.ManuFacturer", DbType.AnsiString);
            qm.AddSQLCondition("ListingBand", "A.ListingBand", DbType.AnsiString);
            qm.AddSQLCondition("SafeCategory", "A.SafeCategory", DbType.AnsiString);
            qm.AddSQLCondition("ExecuteStandard", "A.ExecuteStandard", DbType.AnsiString);

            // The only date condition, and the only one given an explicit "=" operator; the others
            // use the manager's default.
            qm.AddSQLCondition("EstimatedDeliveryDate", "A.EstimatedDeliveryDate", DbType.DateTime,"=");

            // The number of DefinitionN columns depends on the user. A count of 3 registers
            // Definition1 to Definition3, and a count of 0 registers none.
            int definitionCount = Common.Dal.Commons.getGoodsDefinitionCount(qm.GetDataByID(QueryManager.ID_USER));
            for (int i = 1; i <= definitionCount; i++)
                qm.AddSQLCondition(String.Format("Definition{0}", i), String.Format("A.Definition{0}", i), DbType.AnsiString);

            qm.AddSQLCondition("Reserve3", "A.Reserve3", DbType.AnsiString);
            qm.AddSQLCondition("Reserve4", "A.Reserve4", DbType.AnsiString);
            
            qm.AddSQLCondition("Supply_No", "A.Supply_No", DbType.AnsiString);


            // The brand right is registered only outside exclude mode. Inside NOT EXISTS it would
            // make goods of brands outside the right look unmatched and so be returned, which is
            // why the exclude queries apply it to the outer G instead.
            if (!qm.GetBooleanDataByID("IsExclude"))
                qm.AddSQLCondition(Right.RightType.Brand, QueryManager.ID_USER, "A.Brand", DbType.AnsiString);

            return qm;
        }


        #endregion

        #region  字典数据查询
        /// <summary>
        /// 取字典
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <returns>字典</returns> 
        public static ResultDataSet GetDictData(string userNo)
        {
            // Without the goods-form extras, so one Definition table per definition column follows
            // the fixed tables.
            return GetDictData(userNo, false);
        }

        /// <summary>
        /// 取字典
        /// </summary>
        /// <param name="userNo">用户编号</param>
        /// <param name="isGoodForm">是否商品窗体</param>
        /// <returns>字典</returns> 
        public static ResultDataSet GetDictData(string userNo, bool isGoodForm)
        {
            // No explicit connection here; ExecuteDataSet on db handles its own.
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            ResultDataSet res = new ResultDataSet();

            // Decides how many Definition tables follow the fixed ones when isGoodForm is false.
            int definitionCount = Common.Dal.Commons.getGoodsDefinitionCount(userNo);

            //数据字典
            sql.AppendLine("SELECT Goods_Name           FROM DictGoods_Name     ORDER BY Goods_Name");

            // Users without full brand right see only the brands listed for them in RightBrand.
            if (Right.ExistsAllRight(Right.RightType.Brand, userNo))
            {
                sql.AppendLine("SELECT Brand FROM DictBrand ORDER BY Brand");
            }
            else
            {
                sql.AppendLine("SELECT Brand");
                sql.AppendLine("FROM DictBrand A");
                sql.AppendLine("WHERE EXISTS (SELECT 1 FROM RightBrand WHERE UserNo = @UserNo AND Brand = A.Brand)");
                sql.AppendLine("ORDER BY Brand");
            }

            sql.AppendLine("SELECT Category             FROM DictCategory        ORDER BY Category");
            sql.AppendLine("SELECT Category             FROM DictCategoryTwo     ORDER BY Category");
            sql.AppendLine("SELECT Range                FROM DictRange           ORDER BY Range");
            sql.AppendLine("SELECT Pattern              FROM DictPattern         ORDER BY Pattern");
            sql.AppendLine("SELECT Item                 FROM DictItem            ORDER BY Item");
            sql.AppendLine("SELECT Authorisation        FROM DictAuthorisation   ORDER BY Authorisation");
            sql.AppendLine("SELECT Sex                  FROM DictSex             ORDER BY Sex");
            sql.AppendLine("SELECT Season               FROM DictSeason          ORDER BY Season");
            sql.AppendLine("SELECT Year                 FROM DictYear            ORDER BY Year");
            sql.AppendLine("SELECT Property             FROM DictProperty        ORDER BY Property");
            sql.AppendLine("SELECT XingZhi              FROM DictXingZhi         ORDER BY XingZhi");
            sql.AppendLine("SELECT Unit                 FROM DictUnit            ORDER BY Unit");
            sql.AppendLine("SELECT Designer             FROM DictDesigner        ORDER BY Designer");
            sql.AppendLine("SELECT GoodsDate            FROM DictGoodsDate       ORDER BY GoodsDate");
            sql.AppendLine("SELECT Material             FROM DictMaterial        ORDER BY Material");
            sql.AppendLine("SELECT InsideMaterial       FROM DictInsideMaterial  ORDER BY InsideMaterial");
            sql.AppendLine("SELECT FillMaterial         FROM DictFillMaterial    ORDER BY FillMaterial");
            sql.AppendLine("SELECT Material1            FROM DictMaterial1       ORDER BY Material1");
            sql.AppendLine("SELECT Material2            FROM DictMaterial2       ORDER BY Material2");
            sql.AppendLine("SELECT Material3            FROM DictMaterial3       ORDER BY Material3");
            // NewOld has no dictionary table; its values are the distinct non-empty values stored
            // in Goods.
            sql.AppendLine("SELECT NewOld               FROM Goods WHERE NewOld <> '' AND NewOld IS NOT NULL              GROUP BY NewOld ORDER BY NewOld");
            sql.AppendLine("SELECT ManuFacturer         FROM DictManuFacturer    ORDER BY ManuFacturer");

            sql.AppendLine("SELECT Reserve1             FROM DictReserve1        ORDER BY Reserve1");
            sql.AppendLine("SELECT Reserve2             FROM DictReserve2        ORDER BY Reserve2");
            sql.AppendLine("SELECT Reserve4             FROM DictReserve4        ORDER BY Reserve4");
            sql.AppendLine("SELECT ExecuteStandard,ExecuteStandardExplain      FROM DictExecuteStandard ORDER BY ExecuteStandard");
            sql.AppendLine("SELECT ProducingArea        FROM DictProducingArea   ORDER BY ProducingArea");

            // Lists only suppliers that are not shut out and that the user has a right to, either
            // by a row for that supplier or by the '全部' (all) row.
            sql.AppendLine("SELECT A.Supply_No, A.Supply_Abv, A.Supply_Na FROM Supply A ");
            sql.AppendLine("WHERE A.Shutout = 0 ");
            sql.AppendLine(" AND (EXISTS(SELECT * FROM RightSupply WHERE UserNo = @UserNo AND (Supply_No = A.Supply_No OR Supply_No = '全部'))) ");
            sql.AppendLine("ORDER BY A.Supply_No");

            // When the dictionary table is missing, a one-row placeholder keeps the result count
            // fixed, so the table indexes assigned below stay correct.
            if (Torvoza.Common.Dal.Commons.ExistTable("DictSafeCategory"))
                sql.AppendLine("SELECT SafeCategory         FROM DictSafeCategory    ORDER BY SafeCategory");
            else
                sql.AppendLine("SELECT '' AS SafeCategory");

            if (Torvoza.Common.Dal.Commons.ExistTable("DictListingBand"))
                sql.AppendLine("SELECT ListingBand          FROM DictListingBand    ORDER BY ListingBand ");
            else
                sql.AppendLine("SELECT '' AS ListingBand ");

            // Goods forms get scheme, washing group, definition value and customer lists in place
            // of the per-definition tables.
            if (isGoodForm)
            {
                sql.AppendLine("SELECT SchemeID, SchemeName FROM BarcodeScheme"); //条码方案
                sql.AppendLine("SELECT SchemeID, SchemeName FROM GoodsScheme");     //商品方案
                sql.AppendLine("SELECT WashingWaysGroup_no FROM WashingWaysGroup WHERE 1=1 GROUP BY WashingWaysGroup_no");
                sql.AppendLine("SELECT DefinitionValue, DefinitionType, DefinitionIndex FROM DictGoodsDefinitionValue");
                sql.AppendLine("SELECT Customer_ID,Abbrev,Customer_Na FROM Customer WHERE 1=1 AND ISNULL(ShutOut,0) = 0");
            }
            else
            {
                // The type value formatted into the SQL is only "Definition" plus the loop number.
                for (int i = 1; i <= definitionCount; i++)
                    sql.AppendLine(String.Format("SELECT DefinitionValue FROM DictGoodsDefinitionValue WHERE DefinitionType='{0}'    ORDER BY DefinitionIndex",
                                                 String.Format("Definition{0}", i)));
            }

            DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
            // A single @UserNo serves both the brand and the supplier right checks.
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);

            // Tables come back in statement order, so adding or removing a SELECT above shifts
            // every name assigned below.
            res.Result = db.ExecuteDataSet(cmd);
            res.Result.Tables[0].TableName = "Goods_Name";
            res.Result.Tables[1].TableName = "Brand";
            res.Result.Tables[2].TableName = "Category";
            res.Result.Tables[3].TableName = "Category2";
            res.Result.Tables[4].TableName = "Range";
            res.Result.Tables[5].TableName = "Pattern";
            res.Result.Tables[6].TableName = "Item";
            res.Result.Tables[7].TableName = "Authorisation";
            res.Result.Tables[8].TableName = "Sex";
            res.Result.Tables[9].TableName = "Season";
            res.Result.Tables[10].TableName = "Year";
            res.Result.Tables[11].TableName = "Property";
            res.Result.Tables[12].TableName = "XingZhi";
            res.Result.Tables[13].TableName = "Unit";
            res.Result.Tables[14].TableName = "Designer";
            res.Result.Tables[15].TableName = "GoodsDate";
            res.Result.Tables[16].TableName = "Material";
            res.Result.Tables[17].TableName = "InsideMaterial";
            res.Result.Tables[18].TableName = "FillMaterial";
            res.Result.Tables[19].TableName = "Material1";
            res.Result.Tables[20].TableName = "Material2";
            res.Result.Tables[21].TableName = "Material3";
            res.Result.Tables[22].TableName = "NewOld";
            res.Result.Tables[23].TableName = "ManuFacturer";

            res.Result.Tables[24].TableName = "Reserve1";
            res.Result.Tables[25].TableName = "Reserve2";
            res.Result.Tables[26].TableName = "Reserve4";
            res.Result.Tables[27].TableName = "ExecuteStandard";
            res.Result.Tables[28].TableName = "ProducingArea";
            res.Result.Tables[29].TableName = "Supply";
            res.Result.Tables[30].TableName = "SafeCategory";
            res.Result.Tables[31].TableName = "ListingBand";
            // The optional tables start at 32, after the last fixed table.
            int lastFixedTable = 31;
            if (isGoodForm)
            {
                res.Result.Tables[lastFixedTable + 1].TableName = "BarcodeScheme";
                res.Result.Tables[lastFixedTable + 2].TableName = "GoodsScheme";
                res.Result.Tables[lastFixedTable + 3].TableName = "WashingWaysGroup";
                res.Result.Tables[lastFixedTable + 4].TableName = "DictGoodsDefinitionValue";
                res.Result.Tables[lastFixedTable + 5].TableName = "Customer";
            }
            else
            {
                // Example: with isGoodForm false and definitionCount 3, tables 32, 33 and 34 are
                // named Definition1 to Definition3.
                for (int j = 1; j <= definitionCount; j++)
                    res.Result.Tables[lastFixedTable + j].TableName = String.Format("Definition{0}", j);
            }
            return res;
        }
        #endregion

        #region 导入数据处理
        /// <summary>
        /// Marks imported rows whose ID matches an existing goods number and returns the marked
        /// rows. The first table of data must carry ID and Name columns.
        /// </summary>
        public static ResultDataSet CheckUpdateImportData(string userNo, DataSet data)
        {
            Database db = DatabaseService.NewDatabase();
            ResultDataSet res = new ResultDataSet();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Adds Status to the caller's own DataTable when it is missing, so the UPDATE has
                // a column to set.
                if (!data.Tables[0].Columns.Contains("Status"))
                {
                    data.Tables[0].Columns.Add("Status", typeof(int));
                }

                // Copies the rows into a server table on this connection; the update and the
                // read-back below use that table.
                string tempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);
                //存在性标素标志
                StringBuilder sql = new StringBuilder();
                sql.Clear();
                // Matched rows get Status 1 and the goods name. Unmatched rows keep their earlier
                // Status, which is null when the column was just added.
                sql.AppendFormat("UPDATE A SET Status = 1, Name = B.Goods_Name\r");
                sql.AppendFormat("FROM [{0}] A INNER JOIN Goods B ON A.ID = B.Goods_No\r", tempTable);

                // Without full brand right, goods of brands the user lacks are left unmarked, as
                // if they did not exist.
                if (!Right.ExistsAllRight(Right.RightType.Brand, userNo))
                {
                    sql.AppendLine("WHERE EXISTS (SELECT 1 FROM RightBrand WHERE UserNo = @UserNo AND Brand = B.Brand)");
                }

                DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                // Runs on the connection used to create the table.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();

                //重新取数据

                cmd = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", tempTable));
                // The read-back must run on the same connection as the copy and the update.
                cmd.Connection = conn;
                res.Result = db.ExecuteDataSet(cmd);
                return res;
            }
        }

        /// <summary>
        /// Reports whether the named column exists on the named table, by looking it up in
        /// syscolumns.
        /// </summary>
        private static bool ExistColumn(string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT COUNT(0) FROM syscolumns WHERE id = OBJECT_ID(@TableName) AND [name] = @ColumnName";

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;

                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName);

                // An unknown table makes OBJECT_ID return NULL, which matches no row, so the count
                // is 0 and the result is false.
                return ConvertService.ConvertToInt(db.ExecuteScalar(cmd)) > 0;
            }
        }
        #endregion
    }
}
