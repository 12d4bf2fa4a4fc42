/*
 * Checks the warehouse lookups. RightWare gives the clerk W1, W3, W4 and W5, RightWareEdit gives
 * the clerk only W4, and the boss row holds 全部 in both. In the condition, IsEditRight switches the
 * search to the edit rights. In an import, the Flag table switches how CheckUpdateImportData
 * checks rights.
 */
using System.Data;
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class WarehouseTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            // W3 is shut out and W4 has a null ShutOut.
            t.Insert("Warehouse", "Warehouse_No, Warehouse_Na, Region, ShutOut",
                R("W1", "Main", "N", 0), R("W2", "South", "S", 0), R("W3", "North 2", "N", 1), R("W4", "Spare", "S", null), R("W5", "Extra", "S", 0));
            t.Insert("RightWare", "UserNo, Warehouse_No", R("boss", "全部"), R("clerk", "W1"), R("clerk", "W3"), R("clerk", "W4"), R("clerk", "W5"));
            t.Insert("RightWareEdit", "UserNo, Warehouse_No", R("boss", "全部"), R("clerk", "W4"));
            return t;
        }

        [Fact]
        public void Search_filters_by_values_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            Assert.Equal(new[] { "W1", "W2" }, Ids(Warehouse.Find(Condition("warehouse", "warehouse", "boss", "Warehouse_Na", "main", "Warehouse_Na", "South")), "Warehouse_No"));
            // W2 matches the name but is not one of the clerk's warehouses.
            Assert.Equal(new[] { "W1" }, Ids(Warehouse.Find(Condition("warehouse", "warehouse", "clerk", "Warehouse_Na", "Main", "Warehouse_Na", "South")), "Warehouse_No"));
            // IsEditRight 1 filters by RightWareEdit, so only W4 remains.
            Assert.Equal(new[] { "W4" }, Ids(Warehouse.Find(Condition("warehouse", "warehouse", "clerk", "IsEditRight", "1")), "Warehouse_No"));

            var exclude = Condition("warehouse", "warehouse", "clerk", "Region", "N", "IsExclude", "1");
            // Outside Region N are W2, W4 and W5, and W2 is not the clerk's.
            Assert.Equal(new[] { "W4", "W5" }, Ids(Warehouse.Find(exclude), "Warehouse_No"));
            // Page 2 of size 1 holds the second match, W5.
            Assert.Equal(new[] { "W5" }, Ids(Warehouse.FindByPageIndex(exclude, 2, 1), "Warehouse_No"));
            Assert.Equal(2, Warehouse.FindCount(exclude).Result);

            var all = Condition("warehouse", "warehouse", "boss");
            // Page 2 of size 2 over the five warehouses is W3 and W4. The result table is named
            // Warehouse.
            Assert.Equal(new[] { "W3", "W4" }, Ids(Warehouse.FindByPageIndex(all, 2, 2).Result.Tables["Warehouse"], "Warehouse_No"));
            Assert.Equal(5, Warehouse.FindCount(all).Result);
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            var south = Condition("warehouse", "warehouse", "clerk", "Region", "S");
            Assert.Equal(new[] { "W4", "W5" }, Ids(t.Read(conn, Warehouse.GetWarehouseTable(t.Db, conn, south)), "Warehouse_No"));
            // With the flags false and true, the clerk's rights no longer narrow the set, so W2
            // comes back.
            Assert.Equal(new[] { "W2", "W4", "W5" }, Ids(t.Read(conn, Warehouse.GetWarehouseTableCustomRight(t.Db, conn, south, false, true)), "Warehouse_No"));
            // Exclude with IsEditRight "1": edit rights, as in Find
            var editable = Condition("warehouse", "warehouse", "clerk", "Region", "N", "IsExclude", "1", "IsEditRight", "1");
            // Outside N and within the edit rights, only W4 is left.
            Assert.Equal(new[] { "W4" }, Ids(t.Read(conn, Warehouse.GetWarehouseTable(t.Db, conn, editable)), "Warehouse_No"));
            Assert.Equal("", Warehouse.GetWarehouseTable(t.Db, conn, Condition("customer", "customer", "clerk")));
        }

        [Fact]
        public void Dict_data_lists_companies_regions_and_groups()
        {
            using var t = Data();
            t.Insert("Company", "Company_ID, Company_Abv", R("Co1", "Company one"));
            t.Insert("DictRegion", "Region", R("N"));
            t.Insert("DictWareGroup", "WareGroup", R("Stores"));
            DataSet dict = Warehouse.GetDictData("boss").Result;
            Assert.Equal(("Co1", "N", "Stores"), (dict.Tables["Company"].Rows[0][0], dict.Tables["Region"].Rows[0][0], dict.Tables["WareGroup"].Rows[0][0]));
        }

        [Fact]
        public void Import_check_marks_known_ids_the_user_may_see_under_its_flags()
        {
            using var t = Data();
            // w1 matches W1 regardless of case and is the clerk's. W2 is known but not the
            // clerk's, and W9 is unknown.
            var status = Status(Warehouse.CheckUpdateImportData("clerk", Import("w1", "W2", "W9")));
            Assert.Equal(("1", "", ""), (status["w1"], status["W2"], status["W9"]));

            // With IsControlRight false, the rights check is skipped and W2 passes.
            Assert.Equal("1", Status(Warehouse.CheckUpdateImportData("clerk", Flags(Import("W2"), "false", "0")))["W2"]);

            // With both flags on, only the edit rights count, so W1 fails and W4 passes.
            status = Status(Warehouse.CheckUpdateImportData("clerk", Flags(Import("W1", "W4"), "1", "true")));
            Assert.Equal(("", "1"), (status["W1"], status["W4"]));
        }
    }
}
