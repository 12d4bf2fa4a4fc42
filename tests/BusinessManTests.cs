/*
 * Tests BusinessMan's search, paging, counting, temp-table, dictionary and import checks. Each
 * test has Data() insert four salespeople, three customers and one rights row into a new
 * TestDatabase, and disposes of it through using, so no test sees another's rows. The user boss
 * holds the 全部 row in RightCust, and the counts of 4 show that this row limits nothing.
 */
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class BusinessManTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("BuisnessMan", "BuisnessManID, Name, CustomerID, ShutOut",
                R("B1", "Ann", "C01", 0), R("B2", "Bob", "C02", 1), R("B3", "Cid", "C01", null), R("B4", "Dan", "C03", 0));
            t.Insert("Customer", "Customer_ID, Abbrev, Region", R("C01", "North", "N"), R("C02", "South", "S"), R("C03", "North 2", "N"));
            t.Insert("RightCust", "UserNo, Customer_ID", R("boss", "全部"));
            return t;
        }

        [Fact]
        public void Search_filters_by_values_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            // Values match without regard to case, so "ann" finds Ann. The two Name values are
            // alternatives, giving B1 and B2.
            Assert.Equal(new[] { "B1", "B2" }, Ids(BusinessMan.Find(Condition("businessman", "businessman", "boss", "Name", "ann", "Name", "Bob")), "BuisnessManID"));

            var exclude = Condition("businessman", "businessman", "boss", "BuisnessManID", "B1", "BuisnessManID", "B2", "IsExclude", "1");
            Assert.Equal(new[] { "B3", "B4" }, Ids(BusinessMan.Find(exclude), "BuisnessManID"));
            // Paging takes the page number, counted from 1, then the page size. Page 2 of size 1
            // over B3, B4 is B4; below, page 2 of size 2 over all four is B3, B4.
            Assert.Equal(new[] { "B4" }, Ids(BusinessMan.FindByPageIndex(exclude, 2, 1), "BuisnessManID"));
            Assert.Equal(2, BusinessMan.FindCount(exclude).Result);

            var all = Condition("businessman", "businessman", "boss");
            Assert.Equal(new[] { "B3", "B4" }, Ids(BusinessMan.FindByPageIndex(all, 2, 2).Result.Tables["BuisnessMan"], "BuisnessManID"));
            Assert.Equal(4, BusinessMan.FindCount(all).Result);
        }

        [Fact]
        public void Shut_out_no_keeps_active_salespeople_and_customer_sub_condition_limits_them()
        {
            using var t = Data();
            // ShutOut 否 keeps 0 and null alike, so B1, B3 and B4 stay and only B2 is dropped.
            Assert.Equal(new[] { "B1", "B3", "B4" }, Ids(BusinessMan.Find(Condition("businessman", "businessman", "boss", "ShutOut", "否")), "BuisnessManID"));
            Assert.Equal(4, BusinessMan.FindCount(Condition("businessman", "businessman", "boss", "ShutOut", "是")).Result);

            var byCustomerRegion = With(Condition("businessman", "businessman", "boss"), Condition("businessmancustomer", "customer", "boss", "Region", "N"));
            // Region N picks customers C01 and C03, whose salespeople are B1, B3 and B4.
            Assert.Equal(new[] { "B1", "B3", "B4" }, Ids(BusinessMan.Find(byCustomerRegion), "BuisnessManID"));
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            string table = BusinessMan.GetBusinessManTable(t.Db, conn, Condition("businessman", "businessman", "boss", "Customer_ID", "C01"));
            Assert.Equal(new[] { "B1", "B3" }, Ids(t.Read(conn, table), "BuisnessManID"));
            // A condition built for customer instead of businessman yields no table, shown by the
            // empty name.
            Assert.Equal("", BusinessMan.GetBusinessManTable(t.Db, conn, Condition("customer", "customer", "boss")));
        }

        [Fact]
        public void Dict_data_lists_regions()
        {
            using var t = Data();
            t.Insert("DictRegion", "Region", R("West"), R("East"));
            // West and East were inserted in that order but come back sorted.
            Assert.Equal(new[] { "East", "West" }, Ids(BusinessMan.GetDictData("boss").Result.Tables["Region"], "Region"));
        }

        [Fact]
        public void Import_check_marks_known_ids_with_their_names()
        {
            using var t = Data();
            var result = BusinessMan.CheckUpdateImportData("boss", Import("b2", "B9"));
            // b2 matches B2 without regard to case and is marked 1, while the unknown B9 is marked
            // empty; the row found carries Bob's name.
            Assert.Equal(("1", ""), (Status(result)["b2"], Status(result)["B9"]));
            Assert.Equal("Bob", result.Result.Tables[0].Rows[0]["Name"]);
        }
    }
}
