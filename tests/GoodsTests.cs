/*
 * Checks the goods lookups against a fresh database in each test. Each test builds rows with Data
 * or DictData, turns (field, value) pairs into a condition set with Condition, and compares the
 * sorted Goods_No or dictionary values that Goods returns. Find, FindByPageIndex and FindCount run
 * on one condition, so the page and the count are checked against the same filtered set. Brand
 * rights come from RightBrand: the clerk holds Nike and Adi, and the boss row holds 全部, which the
 * tests expect to admit every brand.
 */
using System;
using System.Data;
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class GoodsTests
    {
        /// <summary>
        /// The five goods differ in brand, category, ShutOut, IsNotCalcStock and delivery date. G03
        /// leaves ShutOut and IsNotCalcStock null, which tests how the filters treat null.
        /// </summary>
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("Goods", "Goods_No, Goods_Name, Brand, Category, ShutOut, IsNotCalcStock, EstimatedDeliveryDate",
                R("G01", "Runner", "Nike", "Shoe", 0, 0, new DateTime(2024, 5, 1)), R("G02", "Court", "Adi", "Shoe", 1, 1, null),
                R("G03", "Tee", "Nike", "Shirt", null, null, null), R("G04", "Polo", "Puma", "Shirt", 0, 0, null), R("G05", "Vest", "Adi", "Shirt", 0, 0, null));
            t.Insert("RightBrand", "UserNo, Brand", R("boss", "全部"), R("clerk", "Nike"), R("clerk", "Adi"));
            return t;
        }

        /// <summary>
        /// Runs Goods.Find as the given user and returns the matching codes sorted, so the
        /// assertions do not depend on row order.
        /// </summary>
        private static string[] Find(string user, params string[] picked) => Ids(Goods.Find(Condition("goods", "goods", user, picked)), "Goods_No");

        [Fact]
        public void Search_filters_by_values_brand_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            // Two values for one field are joined as alternatives. Lower-case nike still matches
            // Nike, so the test expects matching that ignores case.
            Assert.Equal(new[] { "G01", "G02", "G03", "G05" }, Find("boss", "Brand", "nike", "Brand", "Adi"));
            // Puma is outside the clerk's brands, so G04 drops out even though it was asked for.
            Assert.Equal(new[] { "G01", "G03" }, Find("clerk", "Brand", "Nike", "Brand", "Puma"));

            var exclude = Condition("goods", "goods", "clerk", "Category", "Shoe", "IsExclude", "1");
            // IsExclude inverts the value filter but not the rights. The non-Shoe goods are G03,
            // G04 and G05, and G04 is Puma, which leaves G03 and G05.
            Assert.Equal(new[] { "G03", "G05" }, Ids(Goods.Find(exclude), "Goods_No"));
            // The second argument is a one-based page and the third is the page size. In code
            // order, page 2 of size 1 holds the second match, G05.
            Assert.Equal(new[] { "G05" }, Ids(Goods.FindByPageIndex(exclude, 2, 1), "Goods_No"));
            Assert.Equal(2, Goods.FindCount(exclude).Result);

            var all = Condition("goods", "goods", "boss");
            // Page 2 of size 2 over the five goods is G03 and G04. The result table is named
            // Goods.
            Assert.Equal(new[] { "G03", "G04" }, Ids(Goods.FindByPageIndex(all, 2, 2).Result.Tables["Goods"], "Goods_No"));
            Assert.Equal(5, Goods.FindCount(all).Result);
        }

        [Fact]
        public void Shut_out_and_stock_filters_skip_listed_codes_unless_asked_and_dates_match_exactly()
        {
            using var t = Data();
            // G02 is shut out. G03 has a null ShutOut and still counts as not shut out.
            Assert.Equal(new[] { "G01", "G03", "G04", "G05" }, Find("boss", "ShutOut", "否"));
            // IsCalcStock reads IsNotCalcStock inversely: asking for 否 returns the one good with
            // IsNotCalcStock 1.
            Assert.Equal(new[] { "G02" }, Find("boss", "IsCalcStock", "否"));
            // A code named in Goods_No is kept even though G02 is shut out and the ShutOut filter
            // asks for 否.
            Assert.Equal(new[] { "G02" }, Find("boss", "Goods_No", "G02", "ShutOut", "否"));
            // QueryContainID 1 makes the ShutOut filter apply to listed codes as well, so G02 is
            // dropped.
            Assert.Empty(Find("boss", "Goods_No", "G02", "ShutOut", "否", "QueryContainID", "1"));
            // The date string must equal the stored date, and G01 is the only good with one.
            Assert.Equal(new[] { "G01" }, Find("boss", "EstimatedDeliveryDate", "2024-05-01"));
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            // GetGoodsTable returns the name of a table filled on conn, so the table has to be
            // read on that same connection.
            Assert.Equal(new[] { "G01", "G03" }, Ids(t.Read(conn, Goods.GetGoodsTable(t.Db, conn, Condition("goods", "goods", "clerk", "Brand", "Nike"))), "Goods_No"));
            // A condition set with no goods table yields an empty name instead of a table.
            Assert.Equal("", Goods.GetGoodsTable(t.Db, conn, Condition("supply", "supply", "clerk")));
        }

        /// <summary>
        /// Every listed dictionary gets one row named after it with the suffix 1, so each returned
        /// table can be checked by name.
        /// </summary>
        private static TestDatabase DictData()
        {
            var t = Data();
            string[] lists = { "Goods_Name", "Category", "Range", "Pattern", "Item", "Authorisation", "Sex", "Season", "Year", "Property", "XingZhi", "Unit", "Designer", "GoodsDate",
                "Material", "InsideMaterial", "FillMaterial", "Material1", "Material2", "Material3", "ManuFacturer", "Reserve1", "Reserve2", "Reserve4", "ProducingArea", "SafeCategory", "ListingBand" };
            foreach (string list in lists)
                t.Insert("Dict" + list, list, R(list + "1"));
            t.Insert("DictCategoryTwo", "Category", R("Category21"));
            t.Insert("DictExecuteStandard", "ExecuteStandard, ExecuteStandardExplain", R("GB1", "National"));
            t.Insert("DictBrand", "Brand", R("Nike"), R("Adi"), R("Puma"));
            t.Insert("Supply", "Supply_No, Supply_Abv, ShutOut", R("S1", "First", 0), R("S2", "Second", 0), R("S3", "Closed", 1));
            t.Insert("RightSupply", "UserNo, Supply_No", R("clerk", "S1"), R("clerk", "S3"), R("boss", "全部"));
            t.Insert("DictGoodsDefinitionValue", "DefinitionValue, DefinitionType, DefinitionIndex", R("Cotton", "Definition1", 1));
            t.Run("UPDATE Goods SET NewOld = @P0 WHERE Goods_No IN ('G01', 'G03')", "2024");
            return t;
        }

        [Fact]
        public void Dict_data_names_its_tables_and_limits_brands_and_suppliers_to_the_users_rights()
        {
            using var t = DictData();
            DataSet dict = Goods.GetDictData("clerk").Result;
            foreach (string name in new[] { "Goods_Name", "Category", "Range", "Pattern", "Item", "Authorisation", "Sex", "Season", "Year", "Property", "XingZhi", "Unit", "Designer", "GoodsDate",
                "Material", "InsideMaterial", "FillMaterial", "Material1", "Material2", "Material3", "ManuFacturer", "Reserve1", "Reserve2", "Reserve4", "ProducingArea", "SafeCategory", "ListingBand" })
                Assert.Equal(name + "1", dict.Tables[name].Rows[0][0]);
            Assert.Equal(("Category21", "GB1", "National"), (dict.Tables["Category2"].Rows[0][0], dict.Tables["ExecuteStandard"].Rows[0][0], dict.Tables["ExecuteStandard"].Rows[0][1]));
            // G01 and G03 share NewOld 2024, yet one row comes back, so the list holds distinct
            // values.
            Assert.Equal(new[] { "2024" }, Ids(dict.Tables["NewOld"], "NewOld"));
            Assert.Equal(new[] { "Adi", "Nike" }, Ids(dict.Tables["Brand"], "Brand"));
            // S2 is outside the clerk's rights and S3 is shut out, which leaves S1.
            Assert.Equal(new[] { "S1" }, Ids(dict.Tables["Supply"], "Supply_No"));
            // Definition1 holds the value typed Definition1, while Definition3 is returned with no
            // rows.
            Assert.Equal(("Cotton", 0), (dict.Tables["Definition1"].Rows[0][0], dict.Tables["Definition3"].Rows.Count));
            Assert.Equal(3, Goods.GetDictData("boss").Result.Tables["Brand"].Rows.Count);
        }

        [Fact]
        public void Goods_form_dict_data_adds_schemes_washing_groups_definitions_and_active_customers()
        {
            using var t = DictData();
            t.Insert("BarcodeScheme", "SchemeID, SchemeName", R("BS1", "EAN"));
            t.Insert("GoodsScheme", "SchemeID, SchemeName", R("GS1", "Basic"));
            // The duplicate W1 row checks that the group list comes back distinct.
            t.Insert("WashingWaysGroup", "WashingWaysGroup_no", R("W1"), R("W1"));
            t.Insert("Customer", "Customer_ID, Abbrev, ShutOut", R("C01", "Open", 0), R("C02", "Closed", 1));
            DataSet dict = Goods.GetDictData("clerk", true).Result;
            Assert.Equal(("BS1", "GS1", 1), (dict.Tables["BarcodeScheme"].Rows[0][0], dict.Tables["GoodsScheme"].Rows[0][0], dict.Tables["WashingWaysGroup"].Rows.Count));
            Assert.Equal("Definition1", dict.Tables["DictGoodsDefinitionValue"].Rows[0]["DefinitionType"]);
            Assert.Equal(new[] { "C01" }, Ids(dict.Tables["Customer"], "Customer_ID"));
            // With true, the definition values come as one table carrying DefinitionType, instead
            // of one table per type.
            Assert.Null(dict.Tables["Definition1"]);
        }

        [Fact]
        public void Dict_data_keeps_safe_category_and_listing_band_places_when_their_tables_are_absent()
        {
            using var t = DictData();
            // Both dictionary tables are dropped to check that their result tables still appear
            // with one empty row and that the tables after them are still filled.
            t.Run("DROP TABLE DictSafeCategory");
            t.Run("DROP TABLE DictListingBand");
            DataSet dict = Goods.GetDictData("clerk").Result;
            Assert.Equal(("", ""), (dict.Tables["SafeCategory"].Rows[0][0], dict.Tables["ListingBand"].Rows[0][0]));
            Assert.Equal("Cotton", dict.Tables["Definition1"].Rows[0][0]);
        }

        [Fact]
        public void Import_check_marks_known_codes_of_permitted_brands()
        {
            using var t = Data();
            var status = Status(Goods.CheckUpdateImportData("clerk", Import("g01", "G04", "G99")));
            // g01 matches G01 regardless of case and its brand is permitted. G04 exists but is
            // Puma, and G99 is unknown.
            Assert.Equal(("1", "", ""), (status["g01"], status["G04"], status["G99"]));
        }
    }
}
