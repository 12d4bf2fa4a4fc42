/*
 * Checks the user lookups on four users, an organization tree O1, O2, O3 and two groups, searching
 * as U1. Find builds the condition set, runs User.Find and returns sorted UserNo values. The other
 * tests call FindByPageIndex, FindCount, GetUserTable, GetDictData and CheckUpdateImportData on
 * the same rows.
 */
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class UserTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            // Right is bracketed as an SQL keyword. U3 is shut out, and U4 has null flags and no
            // group.
            t.Insert("[Right]", "UserNo, UserName, IsAdmin, ShutOut, OrganizationID",
                R("U1", "Ann", 1, 0, "O1"), R("U2", "Bob", 0, 0, "O2"), R("U3", "Cid", 0, 1, "O3"), R("U4", "Dan", null, null, null));
            // O3 sits under O2, which sits under O1.
            t.Insert("RightOrganization", "ID, ParentID", R("O1", null), R("O2", "O1"), R("O3", "O2"));
            t.Insert("RightGroup", "UserNo, GroupID", R("U1", "G1"), R("U2", "G2"), R("U3", "G1"));
            t.Insert("GroupRight", "GroupID, GroupName", R("G1", "North"), R("G2", "South"));
            return t;
        }

        private static string[] Find(params string[] picked) => Ids(User.Find(Condition("user", "user", "U1", picked)), "UserNo");

        [Fact]
        public void Search_filters_by_values_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            // ann still matches Ann, and the two names are joined as alternatives.
            Assert.Equal(new[] { "U1", "U2" }, Find("UserName", "ann", "UserName", "Bob"));

            var exclude = Condition("user", "user", "U1", "UserNo", "U1", "IsExclude", "1");
            // Exclusion keeps the shut-out U3, so Find does not drop shut-out users unless asked.
            Assert.Equal(new[] { "U2", "U3", "U4" }, Ids(User.Find(exclude), "UserNo"));
            // Page 2 of size 2 over U2, U3 and U4 holds only U4.
            Assert.Equal(new[] { "U4" }, Ids(User.FindByPageIndex(exclude, 2, 2), "UserNo"));
            Assert.Equal(3, User.FindCount(exclude).Result);

            var all = Condition("user", "user", "U1");
            // The result table is named User, and page 1 of size 2 is U1 and U2.
            Assert.Equal(new[] { "U1", "U2" }, Ids(User.FindByPageIndex(all, 1, 2).Result.Tables["User"], "UserNo"));
            Assert.Equal(4, User.FindCount(all).Result);

            // No user condition table: read as an empty one
            Assert.Equal(new[] { "U1", "U2", "U3", "U4" }, Ids(User.Find(new System.Data.DataSet()), "UserNo"));
            Assert.Equal(4, User.FindCount(new System.Data.DataSet()).Result);
        }

        [Fact]
        public void Organization_tree_groups_shut_out_and_admin_filters()
        {
            using var t = Data();
            // O2 takes in its descendant O3 but not its parent O1.
            Assert.Equal(new[] { "U2", "U3" }, Find("UserOrganizationID", "O2"));
            Assert.Equal(new[] { "U1", "U3" }, Find("GroupRight", "G1"));
            Assert.Equal(new[] { "U1", "U2", "U3" }, Find("GroupRight", "G1", "GroupRight", "G2"));
            // [空] matches users with no group row, here U4, alongside the members of G2.
            Assert.Equal(new[] { "U2", "U4" }, Find("GroupRight", "G2", "GroupRight", "[空]"));
            Assert.Equal(new[] { "U4" }, Find("GroupRight", "[空]"));
            Assert.Equal(new[] { "U3" }, Find("ShutOut", "是"));
            // U4's null IsAdmin counts as not admin.
            Assert.Equal(new[] { "U2", "U3", "U4" }, Find("IsAdmin", "否"));
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            Assert.Equal(new[] { "U2" }, Ids(t.Read(conn, User.GetUserTable(t.Db, conn, Condition("user", "user", "U1", "UserName", "Bob"))), "UserNo"));
            Assert.Equal("", User.GetUserTable(t.Db, conn, Condition("customer", "customer", "U1")));
            // An own condition table name: its group list, and no user number
            Assert.Equal(new[] { "U1", "U2", "U3" }, Ids(t.Read(conn, User.GetUserTable(t.Db, conn, Condition("maker", "user", "U1", "GroupRight", "G1", "GroupRight", "G2"), "maker")), "UserNo"));
            // An empty user number still lets the search run and find Bob.
            Assert.Equal(new[] { "U2" }, Ids(t.Read(conn, User.GetUserTable(t.Db, conn, Condition("maker", "user", "", "UserName", "Bob"), "maker")), "UserNo"));
        }

        [Fact]
        public void Dict_data_lists_groups()
        {
            using var t = Data();
            Assert.Equal(new[] { "G1", "G2" }, Ids(User.GetDictData("U1").Result.Tables["GroupRight"], "GroupID"));
        }

        [Fact]
        public void Import_check_marks_known_ids()
        {
            using var t = Data();
            // u2 matches U2 regardless of case, and U9 is unknown.
            var status = Status(User.CheckUpdateImportData("U1", Import("u2", "U9")));
            Assert.Equal(("1", ""), (status["u2"], status["U9"]));
        }
    }
}
