/*
 * Tests Customer's value filters, paging and counting, the [空] marker, the shop, Pos and group
 * conditions, temp tables, dictionary lists and import checks. Data() builds five customers and
 * two groups (G1 holds C01, C02 and C05; G2 holds C03 and C04). It gives clerk read rights on C01
 * to C03, gives pos a read right on C04 and gives boss 全部. Its only edit right is clerk's on C02.
 * The local Find runs as boss, who sees all five customers.
 */
using System.Data;
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class CustomerTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("Customer", "Customer_ID, Abbrev, Region, Mathod, ShutOut",
                R("C01", "North Shop", "N", "自营", 0), R("C02", "South Shop", "S", "加盟", 0), R("C03", "East Shop", null, "自营", 1),
                R("C04", "North Outlet", "N", "批发", null), R("C05", "West", "", "其他", 0));
            t.Insert("CustomerGroup", "Customer_ID, CustomerGroup", R("C01", "G1"), R("C02", "G1"), R("C05", "G1"), R("C03", "G2"), R("C04", "G2"));
            t.Insert("RightCust", "UserNo, Customer_ID", R("boss", "全部"), R("clerk", "C01"), R("clerk", "C02"), R("clerk", "C03"), R("pos", "C04"));
            t.Insert("RightCustEdit", "UserNo, Customer_ID", R("clerk", "C02"));
            return t;
        }

        private static string[] Find(params string[] picked) => Ids(Customer.Find(Condition("customer", "customer", "boss", picked)), "Customer_ID");

        [Fact]
        public void Search_filters_by_values_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            // Region values match without regard to case: "n" finds C01 and C04, and S finds C02.
            Assert.Equal(new[] { "C01", "C02", "C04" }, Find("Region", "n", "Region", "S"));
            Assert.Equal(new[] { "C01", "C02" }, Ids(Customer.Find(Condition("customer", "customer", "clerk", "Region", "N", "Region", "S")), "Customer_ID"));

            var exclude = Condition("customer", "customer", "clerk", "Region", "N", "IsExclude", "1");
            // Excluding N keeps C03, whose region is null, beside C02. C01 goes, and C04 is
            // outside clerk's rights.
            Assert.Equal(new[] { "C02", "C03" }, Ids(Customer.Find(exclude), "Customer_ID"));
            Assert.Equal(new[] { "C03" }, Ids(Customer.FindByPageIndex(exclude, 2, 1), "Customer_ID"));
            Assert.Equal(2, Customer.FindCount(exclude).Result);

            var all = Condition("customer", "customer", "boss");
            Assert.Equal(new[] { "C03", "C04" }, Ids(Customer.FindByPageIndex(all, 2, 2).Result.Tables["Customer"], "Customer_ID"));
            Assert.Equal(5, Customer.FindCount(all).Result);
        }

        [Fact]
        public void Empty_marker_matches_null_and_empty_values()
        {
            using var t = Data();
            // [空] stands for a null or empty value: C03 has a null region and C05 an empty one.
            Assert.Equal(new[] { "C03", "C05" }, Find("Region", "[空]"));
            Assert.Equal(new[] { "C01", "C03", "C04", "C05" }, Find("Region", "N", "Region", "[空]"));
        }

        [Fact]
        public void Shut_out_edit_right_shop_pos_and_group_filters()
        {
            using var t = Data();
            // A null ShutOut counts as active, so C04 is kept along with the customers whose
            // ShutOut is 0.
            Assert.Equal(new[] { "C01", "C02", "C04", "C05" }, Find("ShutOut", "否"));
            Assert.Equal(new[] { "C03" }, Find("ShutOut", "是"));
            // With IsEditRight 1 only RightCustEdit counts, which leaves clerk with C02 alone.
            Assert.Equal(new[] { "C02" }, Ids(Customer.Find(Condition("customer", "customer", "clerk", "IsEditRight", "1")), "Customer_ID"));
            // ShopID: the shop's group and the customers of UserID, without the shop itself
            Assert.Equal(new[] { "C02", "C03", "C05" }, Find("ShopID", "C01", "UserID", "clerk"));
            // Pos: active own or franchise customers of the shop's group or of the Pos user
            Assert.Equal(new[] { "C02", "C04" }, Ids(Customer.Find(Condition("customer", "customer", "clerk", "PosShopID", "C01", "PosUserID", "pos")), "Customer_ID"));
            // groupcustomerid C04 gives the whole of C04's group G2, that is C03 and C04.
            Assert.Equal(new[] { "C03", "C04" }, Find("groupcustomerid", "C04"));
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            var clerk = Condition("customer", "customer", "clerk", "Region", "N", "Region", "S");
            // clerk's read rights cut the N and S customers down to C01 and C02.
            Assert.Equal(new[] { "C01", "C02" }, Ids(t.Read(conn, Customer.GetCustomerTable(t.Db, conn, clerk)), "Customer_ID"));
            // With false and true as passed here, clerk's rights no longer limit the table, so C04
            // joins C01 and C02.
            Assert.Equal(new[] { "C01", "C02", "C04" }, Ids(t.Read(conn, Customer.GetCustomerTableCustomRight(t.Db, conn, clerk, false, true)), "Customer_ID"));
            // Exclude with IsEditRight "1": edit rights, as in Find
            var editable = Condition("customer", "customer", "clerk", "Region", "N", "IsExclude", "1", "IsEditRight", "1");
            // Excluding N leaves C02 and C03, and the edit right keeps only C02.
            Assert.Equal(new[] { "C02" }, Ids(t.Read(conn, Customer.GetCustomerTable(t.Db, conn, editable)), "Customer_ID"));
            // A supply condition yields no customer table, shown by the empty name.
            Assert.Equal("", Customer.GetCustomerTable(t.Db, conn, Condition("supply", "supply", "clerk")));
        }

        [Fact]
        public void Dict_data_names_its_tables_and_takes_items_by_version()
        {
            using var t = Data();
            string[] lists = { "FictitiousPerson", "Country", "Region", "Province", "City", "DealInPattern", "Sort", "SaleMan", "PropertyLevel", "Item", "CustItem" };
            foreach (string list in lists)
                t.Insert("Dict" + list, list, R(list + "1"));
            t.Insert("DictGroup", "[Group]", R("Group1"));
            t.Insert("Company", "Company_ID, Company_Abv", R("Co1", "Company one"));
            t.Insert("KS2_Area", "Area", R("Area1"));
            t.Insert("DictCustomerDefinitionValue", "DefinitionValue, DefinitionType, DefinitionIndex", R("Red", "Definition2", 1));

            // IsVersion30 stays false until Accounting is dropped below and made again with a
            // single Accounting column.
            Assert.False(Customer.IsVersion30());
            DataSet dict = Customer.GetDictData("boss").Result;
            foreach (string name in new[] { "FictitiousPerson", "Group", "Country", "Region", "Province", "City", "DealInPattern", "Sort", "SaleMan", "PropertyLevel" })
                Assert.Equal(name + "1", dict.Tables[name].Rows[0][0]);
            // Before that change the Item list comes from DictCustItem; after it, the list comes
            // from DictItem.
            Assert.Equal("CustItem1", dict.Tables["Item"].Rows[0][0]);
            // Definition2 is filled from the row whose DefinitionType is Definition2, so
            // Definition1 and Definition3 stay empty.
            Assert.Equal(("Co1", "Area1", "Red"), (dict.Tables["Company"].Rows[0][0], dict.Tables["KS2_Area"].Rows[0][0], dict.Tables["Definition2"].Rows[0][0]));
            // Level and Mathod hold 9 and 5 rows, though this test fills no table for them.
            Assert.Equal((0, 0, 9, 5), (dict.Tables["Definition1"].Rows.Count, dict.Tables["Definition3"].Rows.Count, dict.Tables["Level"].Rows.Count, dict.Tables["Mathod"].Rows.Count));

            t.Run("DROP TABLE Accounting");
            t.Run("CREATE TABLE Accounting (Accounting NVARCHAR(50))");
            Assert.True(Customer.IsVersion30());
            Assert.Equal("Item1", Customer.GetDictData("boss").Result.Tables["Item"].Rows[0][0]);
        }

        [Fact]
        public void Import_check_marks_known_ids_the_user_may_see_under_its_flags()
        {
            using var t = Data();
            var status = Status(Customer.CheckUpdateImportData("clerk", Import("c01", "C02", "C04", "C99")));
            // c01 matches C01 without regard to case. C04 is outside clerk's read rights and C99
            // is unknown, so both are marked empty.
            Assert.Equal(("1", "1", "", ""), (status["c01"], status["C02"], status["C04"], status["C99"]));

            status = Status(Customer.CheckUpdateImportData("clerk", Flags(Import("C01", "C04"), "0", "0")));
            // With both flags 0, rights do not limit the check, so C04 is marked 1 as well.
            Assert.Equal(("1", "1"), (status["C01"], status["C04"]));

            // Both flags: read and edit rights both limit
            status = Status(Customer.CheckUpdateImportData("clerk", Flags(Import("C01", "C02", "C04"), "1", "1")));
            // C02 is the only one of the three that appears in both clerk's read rights and
            // clerk's edit rights.
            Assert.Equal(("", "1", ""), (status["C01"], status["C02"], status["C04"]));
        }
    }
}
