/*
 * Builds condition DataSets from selected field values, and supplies per-entity field captions and
 * update right flags. ConvertDataSet creates a table named "__" plus the lower-cased table name,
 * with ID, Caption, Data and ConditionType columns, and writes the login user as its first row. It
 * then groups the selected rows by FieldName and passes each group to ConvertConditionTable. A
 * field with one value is stored inline, while a field with several values gets its own value
 * table in the same DataSet. GetFieldCaption and GetFieldName choose each field's caption and
 * column name by entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 查询条件共通类(从各读取层抽取出来的共通代码)
    /// </summary>
    public class QueryCommon
    {
        /// <summary>
        /// 数据集
        /// </summary>
        /// <param name="strTableName">表名</param>
        /// <param name="type">类型</param>
        /// <param name="dtSelect">选择的条件</param>
        /// <param name="userNo">登录用户</param>
        /// <returns></returns>
        public static DataSet ConvertDataSet(string strTableName, string type, List<DataRow> dtSelect, string userNo)
        {

            DataSet ds = new DataSet();
            // For example, strTableName "CostAccount" gives the table "__costaccount__"; ToLower
            // throws if strTableName is null.
            DataTable conditionTable = new DataTable("__" + strTableName.ToLower() + "__");
            ds.Tables.Add(conditionTable);
            conditionTable.Columns.Add("ID", typeof(string));
            conditionTable.Columns.Add("Caption", typeof(string));
            conditionTable.Columns.Add("Data", typeof(string));
            conditionTable.Columns.Add("ConditionType", typeof(int));
           

            // The user row always comes first, with ID "userno" and ConditionType 0; the string
            // "0" is converted to the int column type on assignment.
            DataRow dr = conditionTable.NewRow();
            conditionTable.Rows.Add(dr);
            dr["ID"] = "userno";
            dr["Data"] = userNo;//登录用户
            dr["ConditionType"] = "0";

            // Each selected row must have FieldName and Value columns; rows are grouped by
            // FieldName so several values for one field become a single condition.
            if (dtSelect != null && dtSelect.Count() > 0)
            {
                var fieldGroups = from a in dtSelect
                                  group a by a["FieldName"].ToString() into b //只有一个key，但也用分组，表示多个
                                  select b;

                foreach (var a in fieldGroups)
                {
                    //获取字段对应的中文名字
                    string strCaption = GetFieldCaption(type, a.Key);
                    // Caption and column name are looked up separately. For type "customer" and
                    // key "Company", the caption lookup matches "company" and the column name
                    // becomes "Company_ID".
                    string fieldName = GetFieldName(type, a.Key);
                    // Each group adds exactly one row to conditionTable, and at most one extra
                    // table to ds.
                    ConvertConditionTable(a, strCaption, ds, conditionTable, fieldName);
                }

            }

            return ds;
        }

        private static string GetFieldName(string type, string key)
        {
            // Only the customer, warehouse, supply and user types rename keys; every other type,
            // including goods, keeps the key as given.
            switch (type.ToLower())
            {
                case "customer":
                case "warehouse":
                case "supply":
                case "user":
                    return GetSpecialFieldName(key);
                default:
                    return key;
            }
        }

        //将公司字段转换为数据库中的字段名
        private static string GetSpecialFieldName(string key)
        {
            // Matching ignores case: "Company" and "COMPANY" both become Company_ID and
            // "GroupRight" becomes GroupID, while anything else is returned unchanged with its
            // original casing.
            switch (key.ToLower())
            {
                case "company":
                    return "Company_ID";
                case "groupright":
                    return "GroupID";
                default:
                    return key;
            }
        }

        /// <summary>
        ///  获取字段对应的中文解释
        /// </summary>
        /// <param name="type"></param>
        /// <param name="filedName"></param>
        /// <returns></returns>
        public static string GetFieldCaption(string type, string filedName)
        {
            // Types without a caption lookup, such as user, get an empty caption, as does an
            // unknown field within a known type; a null type throws at ToLower.
            switch (type.ToLower())
            {
                case "customer":
                    return GetCustomerFieldCaption(filedName);
                case "warehouse":
                    return GetWarehouseFieldCaption(filedName);
                case "supply":
                    return GetSupplyFieldCaption(filedName);
                case "goods":
                    return GetGoodsFieldCaption(filedName);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// 货品辅助表
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private static string GetGoodsFieldCaption(string fieldName)
        {
            string CaptionName = "";
            // Keys are matched after lower-casing, so "Brand" and "BRAND" share a caption. The
            // goods number has two keys with the same caption, and unmatched keys return an empty
            // string.
            switch (fieldName.ToLower())
            {
                case "brand": CaptionName = "品牌"; break;
                case "range": CaptionName = "系列"; break;
                case "category": CaptionName = "类别"; break;
                case "category2": CaptionName = "二级类别"; break;
                case "pattern": CaptionName = "款型"; break;
                case "item": CaptionName = "项目"; break;
                case "authorisation": CaptionName = "授权"; break;
                case "material": CaptionName = "面料"; break;
                case "season": CaptionName = "季节"; break;
                case "year": CaptionName = "年份"; break;
                case "sex": CaptionName = "性别"; break;
                case "unit": CaptionName = "单位"; break;
                case "supply_no": CaptionName = "供应商"; break;
                case "newold": CaptionName = "上货日期"; break;
                case "goods_no": CaptionName = "货号"; break;
                case "货号": CaptionName = "货号"; break;

                case "property": CaptionName = "属性"; break;
                case "goods_name": CaptionName = "货品名称"; break;
                case "xingzhi": CaptionName = "性质"; break;
                case "helpremember": CaptionName = "助记码"; break;
                case "shutout": CaptionName = "是否停用"; break;
                case "designer": CaptionName = "设计师"; break;
                case "fillmaterial": CaptionName = "填充成分"; break;
                case "goodsdate": CaptionName = "货期"; break;
                case "insidematerial": CaptionName = "里料成分"; break;
                case "manufacturer": CaptionName = "厂家编号"; break;
                case "material1": CaptionName = "面料1"; break;
                case "material2": CaptionName = "面料2"; break;
                case "material3": CaptionName = "面料3"; break;
                case "reserve1": CaptionName = "折扣类别"; break;

                case "reserve2": CaptionName = "换货类别"; break;

                case "estimateddeliverydate": CaptionName = "预计交货日期"; break;
                case "definition1": CaptionName = "自定义1"; break;
                case "definition2": CaptionName = "自定义2"; break;
                case "definition3": CaptionName = "自定义3"; break;
                case "definition4": CaptionName = "自定义4"; break;
                case "definition5": CaptionName = "自定义5"; break;
                case "definition6": CaptionName = "自定义6"; break;
                case "definition7": CaptionName = "自定义7"; break;
                case "definition8": CaptionName = "自定义8"; break;

            }
            return CaptionName;
        }

        /// <summary>
        /// 获得待选供应商的Caption
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string GetSupplyFieldCaption(string fieldName)
        {
            string CaptionName = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "supply_no": CaptionName = "供应商编号"; break;
                case "supply_abv": CaptionName = "供应商简称"; break;
                // company_id and company give the same caption, so either spelling of the key is
                // accepted; the warehouse and customer lookups below do the same.
                case "company_id": CaptionName = "公司编号"; break;
                case "company": CaptionName = "公司编号"; break;
                case "region": CaptionName = "区域"; break;
                case "province": CaptionName = "省份"; break;
                case "city": CaptionName = "城市"; break;
                case "group": CaptionName = "组"; break;
                case "supplysort": CaptionName = "类别"; break;
                case "xingzhi": CaptionName = "性质"; break;
                case "balancemode": CaptionName = "结算方式"; break;

            }
            return CaptionName;
        }

        /// <summary>
        /// 获得待选仓库的Caption
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string GetWarehouseFieldCaption(string fieldName)
        {
            string CaptionName = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "warehouse_no": CaptionName = "仓库编号"; break;

                case "company_id": CaptionName = "公司编号"; break;
                case "company": CaptionName = "公司编号"; break;
                case "region": CaptionName = "区域"; break;
                case "waregroup": CaptionName = "仓库组"; break;
            }
            return CaptionName;
        }

        /// <summary>
        /// 获得待选渠道的Caption
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string GetCustomerFieldCaption(string fieldName)
        {
            string CaptionName = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "region": CaptionName = "区域"; break;
                case "group": CaptionName = "组"; break;
                case "mathod": CaptionName = "经营方式"; break;
                case "city": CaptionName = "城市"; break;
                case "fictitiousperson": CaptionName = "法人"; break;
                case "sort": CaptionName = "类别"; break;
                case "company_id": CaptionName = "公司编号"; break;
                case "company": CaptionName = "公司编号"; break;
                case "repoffice_id": CaptionName = "办事处"; break;
                case "vipusegroup": CaptionName = "会员使用组"; break;
                case "customer_id": CaptionName = "渠道编号"; break;
                case "abbrev": CaptionName = "渠道简称"; break;
                case "country": CaptionName = "国家"; break;
                case "dealinpattern": CaptionName = "经营模式"; break;
                case "level": CaptionName = "等级"; break;
                case "propertylevel": CaptionName = "道具级别"; break;
                case "province": CaptionName = "省份"; break;
                case "saleman": CaptionName = "业务员"; break;
                case "shutout": CaptionName = "是否停用"; break;
            }
            return CaptionName;
        }

        /// <summary>
        /// 转化待选条件到数据库中的条件表格
        /// </summary>
        /// <param name="conditionData"></param>
        /// <param name="strCaption"></param>
        /// <param name="ds"></param>
        /// <param name="dt"></param>
        /// <param name="fieldName"></param>
        private static void ConvertConditionTable(IGrouping<string, DataRow> conditionData, string strCaption, DataSet ds, DataTable dt, string fieldName = "")
        {
            // keyName is used only as the column name of the multi-value table, while the row's ID
            // always keeps the original key. With fieldName "Company_ID" and key "Company", ID is
            // "Company" and the value column is Company_ID.
            string keyName = string.IsNullOrWhiteSpace(fieldName) ? conditionData.Key : fieldName;
            DataRow dr = dt.NewRow();
            // The row is added before its fields are filled; values set afterwards are still
            // stored in the table.
            dt.Rows.Add(dr);
            // One value is stored directly in Data with ConditionType 1.
            if (conditionData.Count() == 1)
            {

                dr["ID"] = conditionData.Key;
                dr["Caption"] = strCaption;
                // A value equal to "[空]" after trimming is stored as " [空]" with a leading space;
                // any other value is stored untrimmed, as given.
                dr["Data"] = conditionData.FirstOrDefault()["Value"].ToString().Trim()
                    == "[空]" ? " [空]" : conditionData.FirstOrDefault()["Value"];
                dr["ConditionType"] = 1;
            }
            else
            {
                // With several values, Data stays empty, ConditionType is 4, and the values go
                // into a separate table.
                dr["ID"] = conditionData.Key;
                dr["Caption"] = strCaption;
                dr["Data"] = "";
                dr["ConditionType"] = 4;
                // The value table name joins the condition table name and the lower-cased key; for
                // example, "__customer__" and key "Region" give "__customer__$region$".
                DataTable newDt = new DataTable(dt.TableName + "$" + conditionData.Key.ToLower() + "$");
                ds.Tables.Add(newDt);
                newDt.Columns.Add(keyName, typeof(string));
                foreach (var d in conditionData)
                {
                    DataRow dr2 = newDt.NewRow();
                    newDt.Rows.Add(dr2);
                    // Applies the same marker rewrite as the single-value case to each value, in
                    // selection order.
                    dr2[keyName] = d["Value"].ToString().Trim() == "[空]" ? " [空]" : d["Value"];
                }

            }
        }

        /// <summary>
        /// 获取数据更新操作权限
        /// </summary>
        /// <param name="data"></param>
        /// <param name="IsControlRight"></param>
        /// <param name="IsEditRight"></param>
        public static void GetRightFlag(DataSet data, ref bool IsControlRight, ref  bool IsEditRight)
        {
            // Both flags stay unchanged when the DataSet has no Flag table, so the caller's
            // initial values act as defaults.
            if (data.Tables.Contains("Flag"))
            {
                // Rows are grouped by Key so duplicates keep only the first row's Data, and the
                // dictionary ignores key case, so "iscontrolright" also matches.
                var dic = data.Tables["Flag"].AsEnumerable().GroupBy(a => a["Key"].ToString())
                    .Select(a => new { Key = a.Key, Data = a.FirstOrDefault()["Data"].ToString() })
                    .ToDictionary(a => a.Key, a => a.Data, StringComparer.OrdinalIgnoreCase);
                string val;
                // IsControlRight changes only for a non-blank value, while IsEditRight below
                // changes whenever its key exists, even with a blank value.
                if (dic.TryGetValue("IsControlRight", out val) && !string.IsNullOrWhiteSpace(val))
                {
                    IsControlRight = Torvoza.Core.ConvertService.ConvertToBool(val);
                }
                if (dic.TryGetValue("IsEditRight", out val))
                {
                    IsEditRight = Torvoza.Core.ConvertService.ConvertToBool(val);
                }
            }
        }
    }
}
