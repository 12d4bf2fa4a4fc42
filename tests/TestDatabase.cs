using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Eip.DAL.Controls;
using Xunit;

// Every test points TORVOZA_DB at a database of its own, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Tests
{
    /// <summary>
    /// A new database file with the schema, named in TORVOZA_DB while the test runs.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public readonly Database Db;
        private readonly string file = Path.Combine(Path.GetTempPath(), "torvoza-test-" + Guid.NewGuid().ToString("N") + ".db");

        public TestDatabase()
        {
            Environment.SetEnvironmentVariable(DatabaseService.CONNECTION_SETTING, "Data Source=" + file);
            Db = DatabaseService.NewDatabase();
            Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        public void Run(string sql, params object[] values)
        {
            using (DbConnection conn = Db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = Db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                for (int i = 0; i < values.Length; i++)
                    Db.AddInParameter(cmd, "P" + i, values[i] is DateTime ? DbType.DateTime : DbType.String, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts rows given as value lists for the columns.
        /// </summary>
        public void Insert(string table, string columns, params object[][] rows)
        {
            string values = string.Join(", ", columns.Split(',').Select((c, i) => "@P" + i));
            foreach (object[] row in rows)
                Run("INSERT INTO " + table + " (" + columns + ") VALUES (" + values + ")", row);
        }

        /// <summary>
        /// Reads a table on the caller's connection.
        /// </summary>
        public DataTable Read(DbConnection conn, string tableName)
        {
            DbCommand cmd = Db.GetSqlStringCommand("SELECT * FROM [" + tableName + "]");
            cmd.Connection = conn;
            return Db.ExecuteDataSet(cmd).Tables[0];
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        public static object[] R(params object[] values) => values;

        /// <summary>
        /// A condition set from picked (field, value) pairs, as QueryCommon.ConvertDataSet makes it.
        /// </summary>
        public static DataSet Condition(string tableName, string type, string userNo, params string[] picked)
        {
            DataTable table = new DataTable();
            table.Columns.Add("FieldName");
            table.Columns.Add("Value");
            for (int i = 0; i < picked.Length; i += 2)
                table.Rows.Add(picked[i], picked[i + 1]);
            return QueryCommon.ConvertDataSet(tableName, type, table.Select().ToList(), userNo);
        }

        /// <summary>
        /// Adds the tables of a sub-condition set to a condition set.
        /// </summary>
        public static DataSet With(DataSet condition, DataSet sub)
        {
            foreach (DataTable table in sub.Tables)
                condition.Tables.Add(table.Copy());
            return condition;
        }

        /// <summary>
        /// The values of a column, sorted.
        /// </summary>
        public static string[] Ids(DataTable table, string column)
        {
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])).OrderBy(v => v, StringComparer.Ordinal).ToArray();
        }

        public static string[] Ids(ResultDataSet result, string column) => Ids(result.Result.Tables[0], column);

        /// <summary>
        /// An import table with ID and Name columns.
        /// </summary>
        public static DataSet Import(params string[] ids)
        {
            DataSet data = new DataSet();
            DataTable table = data.Tables.Add("Import");
            table.Columns.Add("ID");
            table.Columns.Add("Name");
            foreach (string id in ids)
                table.Rows.Add(id, "");
            return data;
        }

        /// <summary>
        /// Adds the rights flags of an import (table Flag, columns Key and Data).
        /// </summary>
        public static DataSet Flags(DataSet data, string isControlRight, string isEditRight)
        {
            DataTable flag = data.Tables.Add("Flag");
            flag.Columns.Add("Key");
            flag.Columns.Add("Data");
            flag.Rows.Add("IsControlRight", isControlRight);
            flag.Rows.Add("isEditRight", isEditRight);
            return data;
        }

        /// <summary>
        /// Status of each imported ID after an import check: "1" or "".
        /// </summary>
        public static Dictionary<string, string> Status(ResultDataSet result)
        {
            return result.Result.Tables[0].Rows.Cast<DataRow>().ToDictionary(r => (string)r["ID"], r => Convert.ToString(r["Status"]));
        }
    }
}
