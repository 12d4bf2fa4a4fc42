// SQL Server stand-in: SQL Server can't be had here, so this connection and its commands run
// the project's T-SQL on SQLite (Microsoft.Data.Sqlite). TSqlTranslator gives the SQL SQL
// Server's meaning; the connection string is a SQLite one ("Data Source=file.db").
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A connection whose #temp tables live as long as it stays open, as on SQL Server.
    /// </summary>
    public class SqlServerConnection : DbConnection
    {
        internal readonly SqliteConnection Inner;

        public SqlServerConnection(string connectionString)
        {
            // Not pooled: as on SQL Server, a closed connection's temp tables are gone.
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { Pooling = false }.ToString());
        }

        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Open() => Inner.Open();
        public override void Close() => Inner.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new SqlServerCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A T-SQL command: translated when it runs, with parameter names matched without regard to
    /// case and COUNT returned as Int32, as SQL Server does.
    /// </summary>
    public class SqlServerCommand : DbCommand
    {
        // Holds the parameters the caller adds; they are copied to the SQLite command on each run.
        private readonly SqliteCommand parameterHolder = new SqliteCommand();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameterHolder.Parameters;

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqliteParameter();

        public override int ExecuteNonQuery() => ToSqlite().ExecuteNonQuery();

        public override object ExecuteScalar()
        {
            object value = ToSqlite().ExecuteScalar();
            return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ToSqlite().ExecuteReader(behavior);

        private SqliteCommand ToSqlite()
        {
            SqliteCommand command = ((SqlServerConnection)Connection).Inner.CreateCommand();
            command.CommandText = TSqlTranslator.Translate(CommandText);
            var names = new HashSet<string>();
            foreach (DbParameter parameter in Parameters)
            {
                string name = "@" + parameter.ParameterName.TrimStart('@').ToLowerInvariant();
                if (!names.Add(name))
                    throw new InvalidOperationException("The variable name '" + parameter.ParameterName + "' has already been declared.");
                object value = parameter.Value is DateTime date
                    ? date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    : parameter.Value ?? DBNull.Value;
                command.Parameters.AddWithValue(name, value);
            }
            return command;
        }

        /// <summary>
        /// The .NET type SQL Server gives a column of the declared type.
        /// </summary>
        internal static Type ClrType(string declaredType)
        {
            string type = (declaredType ?? "").ToUpperInvariant();
            if (type.Contains("BIGINT")) return typeof(long);
            if (type.Contains("INT")) return typeof(int);
            if (type.Contains("BIT")) return typeof(bool);
            if (type.Contains("DATE") || type.Contains("TIME")) return typeof(DateTime);
            if (type.Contains("REAL") || type.Contains("FLOA") || type.Contains("DOUB")) return typeof(double);
            if (type.Contains("DEC") || type.Contains("NUM") || type.Contains("MONEY")) return typeof(decimal);
            return typeof(string);
        }

        internal static object ToClr(object value, Type type)
        {
            if (type == typeof(DateTime) && value is string text)
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
