/*
 * Checks the supplier lookups on four suppliers, where the clerk may see S1, S3 and S4 and the
 * boss row holds 全部. Condition builds each condition set, and Ids sorts the returned Supply_No
 * values. The temp-table tests read the returned table name on the same connection they passed in.
 */
using System.Data;
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class SupplyTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            // S3 is shut out and S4 has a null ShutOut.
            t.Insert("Supply", "Supply_No, Supply_Abv, Region, ShutOut", R("S1", "First", "N", 0), R("S2", "Second", "S", 0), R("S3", "Third", "N", 1), R("S4", "Fourth", "S", null));
            t.Insert("RightSupply", "UserNo, Supply_No", R("boss", "全部"), R("clerk", "S1"), R("clerk", "S3"), R("clerk", "S4"));
            return t;
        }

        [Fact]
        public void Search_filters_by_values_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            Assert.Equal(new[] { "S1", "S2" }, Ids(Supply.Find(Condition("supply", "supply", "boss", "Supply_Abv", "first", "Supply_Abv", "Second")), "Supply_No"));
            // S2 matches the name but is outside the clerk's rights.
            Assert.Equal(new[] { "S1" }, Ids(Supply.Find(Condition("supply", "supply", "clerk", "Supply_Abv", "First", "Supply_Abv", "Second")), "Supply_No"));

            var exclude = Condition("supply", "supply", "clerk", "Supply_No", "S1", "IsExclude", "1");
            // Excluding S1 leaves S2, S3 and S4. The rights drop S2, and the shut-out S3 still
            // appears.
            Assert.Equal(new[] { "S3", "S4" }, Ids(Supply.Find(exclude), "Supply_No"));
            // Page 2 of size 1 holds the second match, S4.
            Assert.Equal(new[] { "S4" }, Ids(Supply.FindByPageIndex(exclude, 2, 1), "Supply_No"));
            Assert.Equal(2, Supply.FindCount(exclude).Result);

            var all = Condition("supply", "supply", "boss");
            Assert.Equal(new[] { "S4" }, Ids(Supply.FindByPageIndex(all, 2, 3).Result.Tables["Supply"], "Supply_No"));
            Assert.Equal(4, Supply.FindCount(all).Result);
        }

        [Fact]
        public void Temp_table_holds_the_selection_of_the_named_condition_table_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            Assert.Equal(new[] { "S1", "S3" }, Ids(t.Read(conn, Supply.GetSupplyTable(t.Db, conn, Condition("supply", "supply", "clerk", "Region", "N"))), "Supply_No"));
            // A condition set with no supplier table gives an empty name.
            Assert.Equal("", Supply.GetSupplyTable(t.Db, conn, Condition("customer", "customer", "clerk")));

            var two = With(Condition("supply", "supply", "boss", "Region", "S"), Condition("othersupply", "supply", "clerk", "Region", "N"));
            // The named table __othersupply__ drives the filter: its Region N gives S1 and S3,
            // which the Region S of __supply__ would not.
            Assert.Equal(new[] { "S1", "S3" }, Ids(t.Read(conn, Supply.GetSupplyTableCustomRight(t.Db, conn, two, "__othersupply__", false, false)), "Supply_No"));
        }

        [Fact]
        public void Dict_data_takes_supplier_sorts_from_their_own_table_or_else_from_sorts()
        {
            using var t = Data();
            foreach (string list in new[] { "Region", "Province", "City", "SupplySort", "Sort", "XingZhi" })
                t.Insert("Dict" + list, list, R(list + "1"));
            // Group is bracketed because it is an SQL keyword.
            t.Insert("DictGroup", "[Group]", R("Group1"));
            t.Insert("Company", "Company_ID, Company_Abv", R("Co1", "Company one"));
            DataSet dict = Supply.GetDictData("boss").Result;
            foreach (string name in new[] { "Region", "Province", "City", "Group", "SupplySort", "XingZhi" })
                Assert.Equal(name + "1", dict.Tables[name].Rows[0][0]);
            // BalanceMode comes back with three rows, although the test inserts none for it.
            Assert.Equal(("Co1", 3), (dict.Tables["Company"].Rows[0][0], dict.Tables["BalanceMode"].Rows.Count));

            t.Run("DROP TABLE DictSupplySort");
            // Without DictSupplySort, the SupplySort list is read from DictSort.
            Assert.Equal("Sort1", Supply.GetDictData("boss").Result.Tables["SupplySort"].Rows[0][0]);
        }

        [Fact]
        public void Import_check_marks_known_ids()
        {
            using var t = Data();
            var status = Status(Supply.CheckUpdateImportData("clerk", Import("s2", "S9")));
            // s2 matches S2 regardless of case, even though S2 is outside the clerk's rights.
            Assert.Equal(("1", ""), (status["s2"], status["S9"]));
        }
    }
}
