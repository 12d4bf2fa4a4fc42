/*
 * Checks QueryCommon directly, without a database: how ConvertDataSet lays out picked (field,
 * value) pairs, and how GetRightFlag reads the Flag table into its two ref flags.
 */
using System.Data;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class QueryCommonTests
    {
        [Fact]
        public void Convert_data_set_makes_the_user_row_single_values_and_value_lists()
        {
            DataSet ds = Condition("Customer", "customer", "boss", "Region", "N", "Company", "Co1", "Company", "[空]");
            DataTable table = ds.Tables["__customer__"];
            // The first row carries the user number under the ID userno, with ConditionType 0.
            Assert.Equal(("userno", "boss", 0), ((string)table.Rows[0]["ID"], (string)table.Rows[0]["Data"], (int)table.Rows[0]["ConditionType"]));
            // A field picked once keeps its caption and value inline, with ConditionType 1.
            Assert.Equal(("Region", "区域", "N", 1), ((string)table.Rows[1]["ID"], (string)table.Rows[1]["Caption"], (string)table.Rows[1]["Data"], (int)table.Rows[1]["ConditionType"]));
            Assert.Equal(("Company", "公司编号", 4), ((string)table.Rows[2]["ID"], (string)table.Rows[2]["Caption"], (int)table.Rows[2]["ConditionType"]));
            // A field picked twice gets ConditionType 4, and its values move to a side table named
            // after the field. [空] comes back with a leading space.
            Assert.Equal(new[] { " [空]", "Co1" }, Ids(ds.Tables["__customer__$company$"], "Company_ID"));
        }

        [Fact]
        public void Right_flags_are_read_from_the_flag_table_both_ways()
        {
            bool isControlRight = true, isEditRight = false;
            QueryCommon.GetRightFlag(Flags(Import(), "0", "1"), ref isControlRight, ref isEditRight);
            Assert.Equal((false, true), (isControlRight, isEditRight));
            // "false" clears the edit flag that the previous call set. In the next call, 1 and
            // true both read as true.
            QueryCommon.GetRightFlag(Flags(Import(), " ", "false"), ref isControlRight, ref isEditRight);
            Assert.Equal((false, false), (isControlRight, isEditRight));
            QueryCommon.GetRightFlag(Flags(Import(), "true", "1"), ref isControlRight, ref isEditRight);
            Assert.Equal((true, true), (isControlRight, isEditRight));
        }
    }
}
