/*
 * Tests Company's search, paging, counting, temp-table and import checks for two users: boss, who
 * holds 全部 in RightCompany, and clerk, who may see only A1, C3 and D4.
 */
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class CompanyTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("Company", "Company_ID, Company_Abv", R("A1", "Alpha"), R("B2", "Beta"), R("C3", "Gamma"), R("D4", "Delta"));
            t.Insert("RightCompany", "UserNo, Company_ID", R("boss", "全部"), R("clerk", "A1"), R("clerk", "C3"), R("clerk", "D4"));
            return t;
        }

        [Fact]
        public void Search_filters_by_values_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            Assert.Equal(new[] { "A1", "B2" }, Ids(Company.Find(Condition("company", "company", "boss", "Company_ID", "a1", "Company_ID", "B2")), "Company_ID"));
            // B2 is outside clerk's rights, so of the two picked ids only A1 remains.
            Assert.Equal(new[] { "A1" }, Ids(Company.Find(Condition("company", "company", "clerk", "Company_ID", "A1", "Company_ID", "B2")), "Company_ID"));

            var exclude = Condition("company", "company", "clerk", "Company_ID", "A1", "IsExclude", "1");
            // Excluding A1 leaves clerk's other rights, C3 and D4, and page 2 of size 1 over them
            // is D4.
            Assert.Equal(new[] { "C3", "D4" }, Ids(Company.Find(exclude), "Company_ID"));
            Assert.Equal(new[] { "D4" }, Ids(Company.FindByPageIndex(exclude, 2, 1), "Company_ID"));
            Assert.Equal(2, Company.FindCount(exclude).Result);

            var clerk = Condition("company", "company", "clerk");
            Assert.Equal(new[] { "C3" }, Ids(Company.FindByPageIndex(clerk, 2, 1).Result.Tables["Company"], "Company_ID"));
            Assert.Equal(3, Company.FindCount(clerk).Result);
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            string table = Company.GetCompanyTable(t.Db, conn, Condition("company", "company", "clerk", "Company_Abv", "Beta", "Company_Abv", "Gamma"));
            // Beta is B2, which clerk may not see, so the table holds only C3 (Gamma).
            Assert.Equal(new[] { "C3" }, Ids(t.Read(conn, table), "Company_ID"));
            // When boss picks nothing there is no limit and no table, whereas clerk picking
            // nothing still gets a table of all three rights.
            Assert.Equal("", Company.GetCompanyTable(t.Db, conn, Condition("company", "company", "boss")));
            Assert.Equal(3, t.Read(conn, Company.GetCompanyTable(t.Db, conn, Condition("company", "company", "clerk"))).Rows.Count);
        }

        [Fact]
        public void Import_check_marks_known_ids_the_user_may_see()
        {
            using var t = Data();
            // a1 matches A1 without regard to case. B2 exists but clerk may not see it, and X9
            // does not exist, so both stay empty; boss, by contrast, sees B2.
            var status = Status(Company.CheckUpdateImportData("clerk", Import("a1", "B2", "X9")));
            Assert.Equal("1", status["a1"]);
            Assert.Equal("", status["B2"]);
            Assert.Equal("", status["X9"]);
            Assert.Equal("1", Status(Company.CheckUpdateImportData("boss", Import("B2")))["B2"]);
        }
    }
}
