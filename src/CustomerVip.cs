/*
 * Searches the CustomerVip table from a condition DataSet and returns a full list, a page, a row
 * count or a new server-side table of matching Vip and Name rows. Each public search opens its own
 * connection and builds a QueryManager over the named condition table. It then calls GetFindSQL,
 * which assembles the SELECT text and creates the command with its parameters through the ref
 * argument; callers wrap that text and overwrite CommandText, keeping the parameters. When the
 * IsExclude flag is set, each path inverts its result to the CustomerVip rows that the find SQL
 * does not match by Vip. The remaining methods supply dropdown lists and mark imported rows that
 * already exist.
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
    public class CustomerVip
    {
        /// <summary>
        /// 查询客户表
        /// </summary>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>返回客户信息的DataSet,其中内容由queryCondition决定</returns>
        public static ResultDataSet Find(System.Data.DataSet queryCondition)
        {
            // Page index 0 selects the unpaged branch of FindByPageIndex, so every matching row
            // comes back in one table, ordered by Vip only in exclude mode because the plain find
            // SQL has no ORDER BY.
            return FindByPageIndex(queryCondition, 0, 0);
        }

        /// <summary>
        /// 查询客户表
        /// </summary>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>返回客户信息的DataSet,其中内容由queryCondition决定</returns>
        public static ResultObject FindCount(System.Data.DataSet queryCondition)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand cmd = null;
            ResultObject result = new ResultObject();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                StringBuilder sbSQL = new StringBuilder();
                // WithConditionTable is applied before GetQueryManager, which returns null only
                // when the condition table is absent; the code below uses qm without a null check.
                queryCondition = QueryManager.WithConditionTable(queryCondition, QueryManager.CONDITION_TABLENAME_VIP);
                QueryManager qm = GetQueryManager(queryCondition, db, conn);
                // GetFindSQL must run before CommandText is assigned below, because cmd stays null
                // until this call creates it through ref and attaches the condition parameters.
                string sSQL = GetFindSQL(queryCondition, db, conn, ref cmd, false, qm);
                // In exclude mode the find SQL becomes a correlated NOT EXISTS subquery: its WHERE
                // clause gains AND Vip = C.Vip, where the unqualified Vip resolves to the inner
                // CustomerVip A, so the outer query keeps the customers the conditions do not
                // match.
                if (qm.GetBooleanDataByID("IsExclude"))
                {
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT Vip, Name");
                    sbSQL.AppendLine("FROM CustomerVip C");
                    sbSQL.AppendLine("WHERE NOT EXISTS (");
                    sbSQL.AppendLine(sSQL);
                    sbSQL.AppendLine("  AND Vip = C.Vip)");
                    sSQL = sbSQL.ToString();
                }
                // Only CommandText is replaced, so the parameters GetFindSQL attached still bind
                // to the placeholders now nested inside the derived table.
                sSQL = "SELECT COUNT(1) FROM (" + sSQL + ") A";
                cmd.CommandText = sSQL;
                // COUNT(1) yields an integer scalar, which is unboxed directly to int.
                result.Result = (int)db.ExecuteScalar(cmd);
            }
            return result;
        }

        /// <summary>
        /// 得到客户的临时表名
        /// </summary>
        /// <param name="db">EntLib数据库连接</param>
        /// <param name="conn">EntLib数据库连接会话</param>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <returns>获取客户的临时表名</returns>
        public static string GetVipTable(Database db, DbConnection conn, DataSet queryCondition)
        {
            // Uses the default VIP condition table name for the lookup.
            return GetVipTable(db, conn, queryCondition, QueryManager.CONDITION_TABLENAME_VIP);
        }

        /// <summary>
        /// 得到客户的临时表名
        /// </summary>
        /// <param name="db">EntLib数据库连接</param>
        /// <param name="conn">EntLib数据库连接会话</param>
        /// <param name="queryCondition">查询条件集合,DataSet类型</param>
        /// <param name="conditonTableName">查询条件表名</param>
        /// <returns>获取客户的临时表名</returns>
        public static string GetVipTable(Database db, DbConnection conn, DataSet queryCondition, string conditonTableName)
        {
            // The caller owns conn: it is opened here if closed but never closed, so the new table
            // is created on the caller's connection and the caller decides when that connection
            // ends.
            if (conn.State == ConnectionState.Closed)
                conn.Open();

            QueryManager qm = GetQueryManager(queryCondition, conditonTableName, db, conn);
            // An empty string, not null, tells the caller that the condition set has no table with
            // the given name; no table is created in that case.
            if (qm == null) return "";

            string sTempTableName = DatabaseService.NewTempTableName();
            DbCommand cmd = null;

            //创建客户的临时表
            StringBuilder cmdText = new StringBuilder();
            cmdText.Clear();
            // SELECT ... INTO creates the table from the query's columns, so its schema is just
            // Vip and Name, and both the exclude and include branches must expose those two
            // columns.
            cmdText.AppendLine("SELECT Vip, Name");
            cmdText.AppendLine("INTO [" + sTempTableName + "]");
            if (qm.GetBooleanDataByID("IsExclude"))
            {
                cmdText.AppendLine("FROM CustomerVip C");
                cmdText.AppendLine("WHERE NOT EXISTS (");
                cmdText.AppendLine(GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                cmdText.AppendLine("  AND Vip = C.Vip)");
            }
            else
            {
                // In the include branch the find SQL is wrapped as derived table A so the outer
                // SELECT can copy its Vip and Name columns into the new table.
                cmdText.AppendLine("FROM (");
                cmdText.AppendLine(" " + GetFindSQL(queryCondition, db, conn, ref cmd, false, qm));
                cmdText.AppendLine(" ) A");
            }
            cmdText.AppendLine("ORDER BY Vip");
            // cmd was created and parameterised by the GetFindSQL call inside whichever branch
            // ran; replacing its text keeps those parameters for the embedded conditions.
            cmd.CommandText = cmdText.ToString();
            cmd.Connection = conn;
            cmd.ExecuteNonQuery();

            // The IX_Vip index on Vip is built only after the rows are loaded, and the table name
            // is returned for use on the same connection.
            DatabaseService.CreateIndex(db, conn, null, sTempTableName, "Vip", "IX_Vip", true);

            return sTempTableName;
        }

        /// <summary>
        /// 按分页查询客户表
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
                dsFindCondition = QueryManager.WithConditionTable(dsFindCondition, QueryManager.CONDITION_TABLENAME_VIP);
                QueryManager qm = GetQueryManager(dsFindCondition, db, conn);

                string sSQL;
                bool isExclude = qm.GetBooleanDataByID("IsExclude");
                // Page index 0 means unpaged: the find SQL is used as it is, or, for exclusion,
                // wrapped with an explicit ORDER BY Vip.
                if (pageIndex == 0)
                {
                    sSQL = GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm);
                    if (isExclude)
                    {
                        sbSQL.Clear();
                        sbSQL.AppendLine("SELECT Vip, Name");
                        sbSQL.AppendLine("FROM CustomerVip C");
                        sbSQL.AppendLine("WHERE NOT EXISTS (" + sSQL + " AND Vip = C.Vip)");
                        sbSQL.AppendLine("ORDER BY Vip");
                        sSQL = sbSQL.ToString();
                    }
                }
                else
                {
                    // Any other page index numbers the rows with ROW_NUMBER in an inner query and
                    // keeps only the window between the two page bounds.
                    sbSQL.Clear();
                    sbSQL.AppendLine("SELECT *");
                    sbSQL.AppendLine("FROM (");
                    if (isExclude)
                    {
                        // In exclude mode, rows are numbered by Vip, the order of the outer query.
                        sbSQL.AppendLine("      SELECT C.Vip, C.Name, ROW_NUMBER() OVER (ORDER BY C.Vip) AS RowNumber");
                        sbSQL.AppendLine("      FROM CustomerVip C ");
                        // The find SQL is nested inside NOT EXISTS; its own alias A is the inner
                        // CustomerVip, so A.Vip = C.Vip ties each outer customer to any matching
                        // inner row.
                        sbSQL.AppendLine("      WHERE NOT EXISTS (" + GetFindSQL(dsFindCondition, db, conn, ref cmd, false, qm));
                        sbSQL.AppendLine("      AND A.Vip = C.Vip )");
                    }
                    else
                    {
                        // For the include case GetFindSQL is called with isPage true so that it
                        // adds the RowNumber column itself.
                        sbSQL.AppendLine(" " + GetFindSQL(dsFindCondition, db, conn, ref cmd, true, qm));
                    }
                    sbSQL.AppendLine(" ) A");
                    sbSQL.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");
                    sbSQL.AppendLine("ORDER BY Vip");
                    sSQL = sbSQL.ToString();
                }
                cmd.CommandText = sSQL;

                #region 加上分页条件
                // The lower bound is exclusive and the upper inclusive: page 3 with size 20 gives
                // PageBegin 40 and PageEnd 60, keeping RowNumber 41 to 60, and page 1 gives 0 and
                // 20. Both are also added on the unpaged path, where the text does not reference
                // them; from Find (0, 0) both are 0.
                db.AddInParameter(cmd, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(cmd, "PageEnd", DbType.Int32, pageSize * (pageIndex));
                #endregion

                result.Result = db.ExecuteDataSet(cmd);
                // The first result table is renamed so callers can address it as CustomerVip.
                result.Result.Tables[0].TableName = "CustomerVip";
            }
            //去掉RowNumber列
            if (result.Result.Tables[0].Columns.Contains("RowNumber")) result.Result.Tables[0].Columns.Remove("RowNumber");
            return result;
        }

        #region Functions ------------------ 本地方法

        /// <summary>
        /// 根据给出的条件集构造客户的查询SQL串
        /// </summary>
        /// <param name="queryCondition">查询的条件集,
        ///  其中包含制定的每个表的名称的条件表
        ///  条件表中id字段代表需要检查的字段id. 下表为可以配置的ID
        ///  列名                数据类型                注释
        ///  Vip                 AnsiString
        ///  Name                AnsiString
        ///  Sex                 AnsiString
        ///  MobileTel           AnsiString
        ///  EncryptVip          AnsiString
        ///  
        ///  VipGrade            AnsiString
        ///  Status              AnsiString
        ///  RecomCardNo         AnsiString
        ///  OriginalCustomer    AnsiString
        ///  SendCustomer        AnsiString
        ///  DevBusinessMan      AnsiString
        ///  
        ///  VipDateBegin        DateTime 发行日
        ///  VipDateEnd          DateTime 发行日
        ///  
        ///  InputDateBegin      DateTime 输入日
        ///  InputDateEnd        DateTime 输入日
        ///  
        ///  VipExpireDate       DateTime 有效期小于等于该日期
        ///  
        ///  VipYearBegin        AnsiString 出生日
        ///  VipYearEnd          AnsiString 出生日
        ///  
        ///  VipMonthBegin       AnsiString 出生月
        ///  VipMonthEnd         AnsiString 出生月
        ///  
        ///  定义1                Definition1
        ///         ..
        ///  定义20               Definition20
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
            // Builds the search SELECT over CustomerVip A and also replaces cmd through ref with a
            // command holding the same text and every parameter it needs. Some conditions first
            // create server-side tables through Customer and BusinessMan, and the query joins to
            // them by EXISTS.
            StringBuilder sbSQL = new StringBuilder();

            //权限检查(用户)
            string sUser = qm.GetDataByID(QueryManager.ID_USER);

            //权限检查(门店)
            string conditionName = qm.GetDataByID("ConditonTableName").Replace("__", "");

            // When the condition table carries no user, the user is read from the UserNo entry of
            // the default VIP condition table; if that is also blank, the else branch below adds
            // no branch-right clause.
            if (string.IsNullOrWhiteSpace(sUser))
            {
                //权限检查(
                QueryManager queryManager = GetQueryManager(queryCondition, db, conn);
                sUser = queryManager.GetDataByID("UserNo");
            }

            //原始客户
            string sOriginalCustomerTable = "";
            // conditionName has every '__' removed so that it can be wrapped again: a value such
            // as __x__ becomes x, and the table looked up here is __xoriginalcustomer__.
            if (queryCondition.Tables.Contains("__" + conditionName + "originalcustomer__"))
            {
                // The original-customer table is built only when its condition table holds a row
                // with id 'customer_id'; otherwise no OriginalCustomer restriction is added.
                var dtList = queryCondition.Tables["__" + conditionName + "originalcustomer__"].Select("id = 'customer_id'");
                if (dtList.Length > 0)
                    sOriginalCustomerTable = Customer.GetCustomerTable(db, conn, queryCondition, "__" + conditionName + "originalcustomer__", false);
            }

            if (qm == null) qm = GetQueryManager(queryCondition, db, conn);

            sbSQL.AppendLine("SELECT Vip, Name");
            // RowNumber is ordered by Vip so that the paging windows follow the same order as the
            // outer ORDER BY Vip.
            if (isPage)
                sbSQL.AppendLine(" , ROW_NUMBER() OVER (ORDER BY Vip) AS RowNumber");
            //指定查询的表名
            sbSQL.AppendLine("FROM CustomerVip A");
            // WHERE 1 = 1 lets every clause appended after it start with AND, whether or not any
            // other clause precedes it.
            sbSQL.AppendLine("WHERE 1 = 1");
            //查询条件
            sbSQL.AppendLine(qm.GetConditionSQL());
            if (!string.IsNullOrEmpty(sOriginalCustomerTable))
                sbSQL.AppendLine("     AND EXISTS (SELECT 1 FROM [" + sOriginalCustomerTable + "] WHERE Customer_ID = A.OriginalCustomer)");
            // A send-customer condition table restricts rows to that customer set and takes the
            // place of the branch-right check; the right check is applied only when this table is
            // absent and a user is known.
            if (queryCondition.Tables.Contains("__" + conditionName + "sendcustomer__"))
            {
                string customerTable = Customer.GetCustomerTable(db, conn, queryCondition, "__" + conditionName + "sendcustomer__", false);
                if (!string.IsNullOrEmpty(customerTable))
                    sbSQL.AppendLine("     AND EXISTS (SELECT 1 FROM [" + customerTable + "] WHERE Customer_ID = A.Customer_ID)");
            }
            else
            {
                if (!string.IsNullOrEmpty(sUser))
                {
                    sbSQL.Append(Right.GetRightSQL(Right.RightType.Branch, sUser, "A.Customer_ID"));
                }
            }
            
            //营业员
            string sDevBuisnessManTable = "";
            // As with original customers, the business-man table is built only when a row with id
            // 'BuisnessManID' is present.
            if (queryCondition.Tables.Contains("__" + conditionName + "devbusinessman__"))
            {
                var dtList = queryCondition.Tables["__" + conditionName + "devbusinessman__"].Select("id = 'BuisnessManID'");
                if (dtList.Length > 0)
                    sDevBuisnessManTable = BusinessMan.GetBusinessManTable(db, conn, queryCondition, "__" + conditionName + "devbusinessman__");
            }
            if (!string.IsNullOrEmpty(sDevBuisnessManTable))
                sbSQL.AppendLine("     AND EXISTS (SELECT 1 FROM [" + sDevBuisnessManTable + "] WHERE BuisnessManID = A.DevBuisnessManID)");

            //推荐人名称
            string recomCardName = qm.GetDataByID("RecomCardName");
            // The recommender is matched by name: some customer row whose Vip equals this row's
            // RecomCardNo and whose Name contains the text. The same non-empty check guards the
            // parameter below, so the placeholder and its value are added together.
            if (!string.IsNullOrEmpty(recomCardName))
                sbSQL.AppendLine("     AND EXISTS (SELECT 1 FROM CustomerVip WHERE VIP = A.RecomCardNo AND Name LIKE '%' + @RecomCardName + '%')");

            // A new command is created here rather than reusing the one passed in, and the
            // QueryManager binds the values for the conditions it emitted. UserNo is then bound
            // whatever sUser holds, empty or null included.
            cmd = db.GetSqlStringCommand(sbSQL.ToString());
            cmd.Connection = conn;
            qm.SetParameter(cmd);

            //权限检查(用户)
            db.AddInParameter(cmd, "UserNo", DbType.AnsiString, sUser);

            if (!string.IsNullOrEmpty(recomCardName))
                db.AddInParameter(cmd, "RecomCardName", DbType.String, recomCardName);

            // The text is returned separately so that callers can embed it in a larger statement
            // and set that as cmd's CommandText.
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
            return GetQueryManager(queryCondition, QueryManager.CONDITION_TABLENAME_VIP, db, conn);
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
            // Returns null when the condition table is missing. The searches add an empty one first,
            // so only GetVipTable sees null.
            if (!QueryManager.ContainsConditionTable(queryCondition, conditionTableName)) return null;

            // Each AddSQLCondition call maps a condition ID to the SQL expression it filters, with
            // a DbType for its parameter and, for some IDs, an explicit comparison operator.
            QueryManager qm = new QueryManager(queryCondition, conditionTableName);
            qm.Database = db;
            qm.Connection = conn;

            qm.AddSQLCondition("Vip", "A.Vip", DbType.AnsiString);
            qm.AddSQLCondition("Name", "A.Name", DbType.AnsiString);
            qm.AddSQLCondition("Sex", "A.Sex", DbType.AnsiString);
            qm.AddSQLCondition("MobileTel", "A.MobileTel", DbType.AnsiString);
            qm.AddSQLCondition("EncryptVip", "A.EncryptVip", DbType.AnsiString);

            qm.AddSQLCondition("VipGrade", "A.VipGrade", DbType.AnsiString);
            qm.AddSQLCondition("Status", "A.Status", DbType.AnsiString);
            qm.AddSQLCondition("RecomCardNo", "A.RecomCardNo", DbType.AnsiString);
            qm.AddSQLCondition("OriginalCustomer", "A.OriginalCustomer", DbType.AnsiString);
            qm.AddSQLCondition("SendCustomer", "A.Customer", DbType.AnsiString);
            qm.AddSQLCondition("DevBusinessMan", "A.DevBusinessMan", DbType.AnsiString);

            qm.AddSQLCondition("VipDateBegin", "A.BegainDate", DbType.DateTime);
            qm.AddSQLCondition("VipDateEnd", "A.BegainDate", DbType.DateTime);

            qm.AddSQLCondition("InputDateBegin", "A.Input_Date", DbType.DateTime);
            qm.AddSQLCondition("InputDateEnd", "A.Input_Date", DbType.DateTime);

            // With <=, rows whose expiry falls on or before the given date match.
            qm.AddSQLCondition("VipExpireDate", "A.ExpireDate", DbType.DateTime, "<=");

            // Birth year and month are compared as DatePart values between >= and <= bounds; for
            // example, month bounds 3 and 5 keep birthdays from March through May of any year.
            qm.AddSQLCondition("VipYearBegin", "DatePart(year,A.BirthDate)", DbType.AnsiString, ">=");
            qm.AddSQLCondition("VipYearEnd", "DatePart(year,A.BirthDate)", DbType.AnsiString, "<=");

            qm.AddSQLCondition("VipMonthBegin", "DatePart(month,A.BirthDate)", DbType.AnsiString, ">=");
            qm.AddSQLCondition("VipMonthEnd", "DatePart(month,A.BirthDate)", DbType.AnsiString, "<=");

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
        #region Data ----------------------- 数据方法

        /// <summary>
        /// 所有会员信息
        /// </summary>
        /// <param name="userNo"></param>
        /// <returns>返回所有会员信息</returns>
        public static ResultDataSet GetDictData(string userNo)
        {
            // Both SELECTs run as one batch, and the two tables that come back are renamed by
            // position. A third, locally built Sex table is added, so the result holds three
            // tables.
            Database db = DatabaseService.NewDatabase();

            //生成取得下拉列表内容的语句
            StringBuilder sbSQL = new StringBuilder();

            ResultDataSet result = new ResultDataSet();

            sbSQL.AppendLine("SELECT VipGrade            FROM VipGrade    ORDER BY VipGrade");
            sbSQL.AppendLine("SELECT DISTINCT Status     FROM CustomerVip ORDER BY Status");

            DbCommand cmd = db.GetSqlStringCommand(sbSQL.ToString());

            result.Result = db.ExecuteDataSet(cmd);
            result.Result.Tables[0].TableName = "VipGrade";
            result.Result.Tables[1].TableName = "Status";
            result.Result.Tables.Add(GetDataSex());

            return result;
        }

        private static DataTable GetDataSex()
        {
            // The empty first row gives a blank choice ahead of 男 and 女.
            DataTable dtSex = new DataTable("Sex");
            dtSex.Columns.Add("Sex", typeof(string));
            dtSex.Rows.Add("");
            dtSex.Rows.Add("男");
            dtSex.Rows.Add("女");
            return dtSex;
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

                // A Status int column is added first when the upload lacks one, so the UPDATE has
                // a column to set. The first table must also carry ID and Name columns, which the
                // UPDATE reads and writes.
                string sTempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, data.Tables[0]);

                StringBuilder sbSQL = new StringBuilder();
                sbSQL.Clear();
                // Rows whose ID equals an existing Vip are marked Status 1 and take the stored
                // Name; rows with no match keep their Status, which is null in a newly added
                // column. Only the uploaded copy changes, never CustomerVip.
                sbSQL.AppendFormat("UPDATE A SET Status = 1, Name = B.Name\r");
                sbSQL.AppendFormat("FROM [{0}] A INNER JOIN CustomerVip B ON A.ID = B.Vip\r", sTempTable);
                DbCommand command = db.GetSqlStringCommand(sbSQL.ToString());
                db.AddInParameter(command, "UserNo", DbType.AnsiString, userNo);
                command.Connection = conn;
                command.ExecuteNonQuery();

                //更新导入表
                command = db.GetSqlStringCommand(string.Format("SELECT * FROM [{0}]", sTempTable));
                command.Connection = conn;

                // The whole uploaded table is read back, matched and unmatched rows alike, for the
                // caller to inspect.
                result.Result = db.ExecuteDataSet(command);
                return result;
            }
        }
        #endregion
    }
}
