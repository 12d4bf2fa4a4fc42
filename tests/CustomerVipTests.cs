/*
 * Tests CustomerVip's value filters, paging and counting, its date, birth and referrer bounds, its
 * customer and salesperson sub-conditions, the temp table, dictionary lists and the import check.
 * Data() builds four members across customers C01 to C03. clerk has read rights on C01 and C02,
 * and boss holds 全部. The local Find returns the Vip column of CustomerVip.Find.
 */
using System;
using System.Data;
using System.Data.Common;
using Torvoza.Eip.DAL.Controls;
using Xunit;
using static Torvoza.Tests.TestDatabase;

namespace Torvoza.Tests
{
    public class CustomerVipTests
    {
        private static TestDatabase Data()
        {
            var t = new TestDatabase();
            t.Insert("CustomerVip", "Vip, Name, VipGrade, Status, RecomCardNo, OriginalCustomer, Customer_ID, DevBuisnessManID, BegainDate, BirthDate",
                R("V1", "Amy", "Gold", "Active", null, "C01", "C01", "B1", new DateTime(2024, 1, 10), new DateTime(1990, 3, 5)),
                R("V2", "Ben", "Silver", "Active", "V1", "C02", "C02", "B2", new DateTime(2024, 2, 15), new DateTime(1985, 7, 20)),
                R("V3", "Cat", "Gold", "Frozen", "V2", "C02", "C01", "B1", new DateTime(2024, 3, 1), new DateTime(1990, 11, 11)),
                R("V4", "Dan", "Gold", "Active", null, "C03", "C03", "B2", new DateTime(2024, 3, 20), new DateTime(2000, 3, 1)));
            t.Insert("Customer", "Customer_ID, Abbrev", R("C01", "North"), R("C02", "South"), R("C03", "East"));
            t.Insert("BuisnessMan", "BuisnessManID, Name", R("B1", "Ann"), R("B2", "Bob"));
            t.Insert("RightCust", "UserNo, Customer_ID", R("boss", "全部"), R("clerk", "C01"), R("clerk", "C02"));
            return t;
        }

        private static DataSet Vip(string user, params string[] picked) => Condition("vip", "vip", user, picked);

        private static string[] Find(DataSet condition) => Ids(CustomerVip.Find(condition), "Vip");

        [Fact]
        public void Search_filters_by_values_branch_rights_and_exclusion_with_pages_and_count()
        {
            using var t = Data();
            Assert.Equal(new[] { "V1", "V2", "V3", "V4" }, Find(Vip("boss", "VipGrade", "gold", "VipGrade", "Silver")));
            // V4 belongs to C03, which clerk may not see.
            Assert.Equal(new[] { "V1", "V2", "V3" }, Find(Vip("clerk", "VipGrade", "Gold", "VipGrade", "Silver")));

            var exclude = Vip("boss", "Name", "Amy", "IsExclude", "1");
            Assert.Equal(new[] { "V2", "V3", "V4" }, Find(exclude));
            // Page 1 of size 1 over V2, V3 and V4 is V2.
            Assert.Equal(new[] { "V2" }, Ids(CustomerVip.FindByPageIndex(exclude, 1, 1), "Vip"));
            Assert.Equal(3, CustomerVip.FindCount(exclude).Result);

            Assert.Equal(new[] { "V1", "V2" }, Ids(CustomerVip.FindByPageIndex(Vip("boss"), 1, 2).Result.Tables["CustomerVip"], "Vip"));
            Assert.Equal(4, CustomerVip.FindCount(Vip("boss")).Result);
        }

        [Fact]
        public void Date_birth_year_month_and_referrer_name_bounds()
        {
            using var t = Data();
            // The end bound is inclusive, since V3 began on the end day itself; V1 began before
            // the start and is left out.
            Assert.Equal(new[] { "V2", "V3" }, Find(Vip("boss", "VipDateBegin", "2024-02-01", "VipDateEnd", "2024-03-01")));
            Assert.Equal(new[] { "V1", "V3" }, Find(Vip("boss", "VipYearBegin", "1990", "VipYearEnd", "1990")));
            // The year and month bounds read the birth date, not the start date. V1 and V4 were
            // both born in March and match whatever their year, while V3, which began in March,
            // does not.
            Assert.Equal(new[] { "V1", "V4" }, Find(Vip("boss", "VipMonthBegin", "3", "VipMonthEnd", "3")));
            // RecomCardName matches part of the referrer's name. V2 was referred by V1, Amy, which
            // contains "my"; V3's referrer is V2, Ben.
            Assert.Equal(new[] { "V2" }, Find(Vip("boss", "RecomCardName", "my")));
        }

        [Fact]
        public void Original_customer_send_customer_and_salesperson_sub_conditions()
        {
            using var t = Data();
            // OriginalCustomer C02 picks V2 and V3, even though V3's Customer_ID is C01.
            Assert.Equal(new[] { "V2", "V3" }, Find(With(Vip("boss"), Condition("originalcustomer", "customer", "boss", "Customer_ID", "C02"))));
            // a store selection takes the place of the branch rights
            Assert.Equal(new[] { "V4" }, Find(With(Vip("clerk"), Condition("sendcustomer", "customer", "boss", "Customer_ID", "C03"))));
            // DevBuisnessManID B2 picks V2 and V4.
            Assert.Equal(new[] { "V2", "V4" }, Find(With(Vip("boss"), Condition("devbusinessman", "businessman", "boss", "BuisnessManID", "B2"))));
        }

        [Fact]
        public void Temp_table_holds_the_selection_on_the_callers_connection()
        {
            using var t = Data();
            using DbConnection conn = t.Db.CreateConnection();
            // Only V2 is Silver.
            Assert.Equal(new[] { "V2" }, Ids(t.Read(conn, CustomerVip.GetVipTable(t.Db, conn, Vip("boss", "VipGrade", "Silver"))), "Vip"));
            // A customer condition yields no member table, shown by the empty name.
            Assert.Equal("", CustomerVip.GetVipTable(t.Db, conn, Condition("customer", "customer", "boss")));
        }

        [Fact]
        public void Dict_data_lists_grades_statuses_and_sexes()
        {
            using var t = Data();
            t.Insert("VipGrade", "VipGrade", R("Gold"), R("Silver"));
            DataSet dict = CustomerVip.GetDictData("boss").Result;
            Assert.Equal(new[] { "Gold", "Silver" }, Ids(dict.Tables["VipGrade"], "VipGrade"));
            // Status lists Active and Frozen, the same values the members carry. Sex has three
            // rows, though no table for it is filled here.
            Assert.Equal(new[] { "Active", "Frozen" }, Ids(dict.Tables["Status"], "Status"));
            Assert.Equal(3, dict.Tables["Sex"].Rows.Count);
        }

        [Fact]
        public void Import_check_marks_known_ids()
        {
            using var t = Data();
            var status = Status(CustomerVip.CheckUpdateImportData("boss", Import("v3", "V9")));
            // v3 matches V3 without regard to case, and V9 is unknown.
            Assert.Equal(("1", ""), (status["v3"], status["V9"]));
        }
    }
}
