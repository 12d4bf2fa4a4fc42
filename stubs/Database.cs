// Stand-in for the Enterprise Library Data block's Database class
// (Microsoft.Practices.EnterpriseLibrary.Data), which can't be had here. It offers only the
// members the project calls, and runs them on the SQL Server stand-in (SqlServerConnection).
using System;
using System.Data;
using System.Data.Common;
using SqlServerStandIn;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// A database reached through one connection string.
    /// </summary>
    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// A new, closed connection to the database.
        /// </summary>
        public DbConnection CreateConnection()
        {
            return new SqlServerConnection(connectionString);
        }

        /// <summary>
        /// A command for the SQL text, with no connection yet.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query)
        {
            return new SqlServerCommand { CommandText = query };
        }

        /// <summary>
        /// Adds an input parameter; the name is given without '@', as on SQL Server.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.DbType = dbType;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Runs the command and returns one table per result set (Table, Table1, ...).
        /// </summary>
        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            Run(command, cmd =>
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        DataTable table = dataSet.Tables.Add(dataSet.Tables.Count == 0 ? "Table" : "Table" + dataSet.Tables.Count);
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), SqlServerCommand.ClrType(reader.GetDataTypeName(i)));
                        while (reader.Read())
                        {
                            DataRow row = table.NewRow();
                            for (int i = 0; i < reader.FieldCount; i++)
                                row[i] = reader.IsDBNull(i) ? DBNull.Value : SqlServerCommand.ToClr(reader.GetValue(i), table.Columns[i].DataType);
                            table.Rows.Add(row);
                        }
                    } while (reader.NextResult());
                }
                return null;
            });
            return dataSet;
        }

        /// <summary>
        /// Runs the command and returns the first column of its first row.
        /// </summary>
        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, cmd => cmd.ExecuteScalar());
        }

        // A command without a connection runs on one of its own, closed afterwards; one with a
        // connection runs there and leaves it open, so its temp tables stay.
        private object Run(DbCommand command, Func<DbCommand, object> action)
        {
            if (command.Connection != null)
            {
                if (command.Connection.State == ConnectionState.Closed)
                    command.Connection.Open();
                return action(command);
            }
            using (DbConnection connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    return action(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
