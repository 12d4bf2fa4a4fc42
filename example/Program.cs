// Example: a customer search on a SQLite file through the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Eip.DAL.Controls;

// The database file sits in the temp folder and is deleted first, so every run starts from an
// empty file. File.Delete does not throw when the file is absent.
string file = Path.Combine(Path.GetTempPath(), "torvoza-example.db");
File.Delete(file);
// This is set before any NewDatabase call, since NewDatabase reads the variable each time it
// builds a Database.
Environment.SetEnvironmentVariable(DatabaseService.CONNECTION_SETTING, "Data Source=" + file);

// The database: the schema and a few rows of its own.
Database db = DatabaseService.NewDatabase();
using (DbConnection conn = db.CreateConnection())
{
    conn.Open();
    // Binds its values in order as @P0, @P1 and so on, all as strings, and runs them on the
    // connection opened above.
    void Run(string sql, params object[] values)
    {
        DbCommand cmd = db.GetSqlStringCommand(sql);
        cmd.Connection = conn;
        for (int i = 0; i < values.Length; i++)
            db.AddInParameter(cmd, "P" + i, DbType.String, values[i]);
        cmd.ExecuteNonQuery();
    }
    // Schema.sql is read from the application folder and run as a single command with no
    // parameters.
    Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
    foreach (var (id, name, region) in new[] { ("C01", "North Shop", "North"), ("C02", "South Shop", "South"),
                                               ("C03", "East Shop", "East"), ("C04", "North Outlet", "North") })
        Run("INSERT INTO Customer (Customer_ID, Abbrev, Region) VALUES (@P0, @P1, @P2)", id, name, region);
    // A '全部' row in RightCust gives alice every Read and Branch right in Right.ExistsAllRight.
    Run("INSERT INTO RightCust (UserNo, Customer_ID) VALUES (@P0, @P1)", "alice", "全部");
}

// The condition set: user alice, customers of the regions North and South.
DataTable picked = new DataTable();
// The table has two columns, FieldName and Value. Each row picks one value for a field.
picked.Columns.Add("FieldName");
picked.Columns.Add("Value");
picked.Rows.Add("Region", "North");
picked.Rows.Add("Region", "South");
DataSet condition = QueryCommon.ConvertDataSet("customer", "customer", new List<DataRow>(picked.Select()), "alice");

void Print(string title, DataTable table)
{
    Console.WriteLine(title);
    foreach (DataRow row in table.Rows)
        Console.WriteLine("  " + row["Customer_ID"] + "  " + row["Abbrev"]);
}
Print("Find:", Customer.Find(condition).Result.Tables["Customer"]);
Print("FindByPageIndex, page 1 of 2 rows:", Customer.FindByPageIndex(condition, 1, 2).Result.Tables["Customer"]);
Console.WriteLine("FindCount: " + Customer.FindCount(condition).Result);
