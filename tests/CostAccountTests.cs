/*
 * Tests CostAccount's search, paging, counting, temp-table and import checks for two users: boss,
 * who holds 全部 in RightCostAccount, and clerk, who is limited to 601, 603 and 604.
 */
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class CostAccountTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("CostAccount", "CostAccountNo, Abbrev", R("601", "Rent"), R("602", "Wages"), R("603", "Power"), R("604", "Freight"));
            t.Insert("RightCostAccount", "UserNo, CostAccountNo", R("boss", "全部"), R("clerk", "601"), R("clerk", "603"), R("clerk", "604"));
            return t;
        }

        [Fact]
        public void Search_filters_by_values_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            Assert.Equal(new[] { "601", "602" }, Ids(CostAccount.Find(Condition("costaccount", "costaccount", "boss", "CostAccountNo", "601", "CostAccountNo", "602")), "CostAccountNo"));
            Assert.Equal(new[] { "601" }, Ids(CostAccount.Find(Condition("costaccount", "costaccount", "clerk", "CostAccountNo", "601", "CostAccountNo", "602")), "CostAccountNo"));

            // Rent is 601, so excluding it leaves clerk's 603 and 604; 602 never appears because
            // it is outside clerk's rights.
            var exclude = Condition("costaccount", "costaccount", "clerk", "Abbrev", "Rent", "IsExclude", "1");
            Assert.Equal(new[] { "603", "604" }, Ids(CostAccount.Find(exclude), "CostAccountNo"));
            Assert.Equal(new[] { "603" }, Ids(CostAccount.FindByPageIndex(exclude, 1, 1), "CostAccountNo"));
            Assert.Equal(2, CostAccount.FindCount(exclude).Result);

            var clerk = Condition("costaccount", "costaccount", "clerk");
            // Page 2 of size 2 over clerk's 601, 603 and 604 holds only 604.
            Assert.Equal(new[] { "604" }, Ids(CostAccount.FindByPageIndex(clerk, 2, 2).Result.Tables["CostAccount"], "CostAccountNo"));
            Assert.Equal(3, CostAccount.FindCount(clerk).Result);
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            // Exclusion works in the temp table as it does in Find: without 601, clerk keeps 603
            // and 604.
            string table = CostAccount.GetCostAccountTable(t.Db, conn, Condition("costaccount", "costaccount", "clerk", "CostAccountNo", "601", "IsExclude", "1"));
            Assert.Equal(new[] { "603", "604" }, Ids(t.Read(conn, table), "CostAccountNo"));
            // boss picks nothing and has every right, so there is nothing to limit and the name
            // comes back empty.
            Assert.Equal("", CostAccount.GetCostAccountTable(t.Db, conn, Condition("costaccount", "costaccount", "boss")));
        }

        [Fact]
        public void Import_check_marks_known_ids_the_user_may_see()
        {
            using var t = Data();
            var status = Status(CostAccount.CheckUpdateImportData("clerk", Import("601", "602", "699")));
            // 602 exists but is outside clerk's rights, and 699 does not exist, so both are marked
            // empty.
            Assert.Equal(("1", "", ""), (status["601"], status["602"], status["699"]));
        }
    }
}
