/*
 * Runs single-value commands through its own Database, which is built from the connection string
 * in the environment variable TORVOZA_DB when the instance is created. Callers build a
 * CommandStruct with text, command type and parameters made by AddParameter, then pass it to
 * ExecuteScalar. When no connection is set on the command, Database opens one for that call and
 * closes it afterwards.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Regent.DB
{
    /// <summary>
    /// 数据访问: 在自己的连接上执行命令(连接字符串同 DatabaseService)
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// 参数类型
        /// </summary>
        public enum DataType
        {
            /// <summary>
            /// The member's value equals DbType.AnsiString, so AddParameter can cast it straight to
            /// DbType.
            /// </summary>
            AnsiString = DbType.AnsiString
        }

        /// <summary>
        /// 命令: 语句、类型与参数
        /// </summary>
        public class CommandStruct
        {
            public string CommandText;
            public CommandType CommandType;
            public IDataParameter[] Parameters;
        }

        /// <summary>
        /// Created once per instance, so it keeps the connection string that TORVOZA_DB held at
        /// construction.
        /// </summary>
        private readonly Database db = DatabaseService.NewDatabase();

        /// <summary>
        /// 新参数
        /// </summary>
        public IDataParameter AddParameter(string name, DataType type)
        {
            // The parameter is taken from a throwaway command so that its provider type matches
            // this Database's commands. The name is kept as given, with no '@' added.
            DbParameter parameter = db.GetSqlStringCommand("").CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = (DbType)type;
            return parameter;
        }

        /// <summary>
        /// 执行命令, 返回第一行第一列
        /// </summary>
        public object ExecuteScalar(CommandStruct cs)
        {
            DbCommand cmd = db.GetSqlStringCommand(cs.CommandText);
            // This overrides the text type set by GetSqlStringCommand, so a stored procedure can
            // also run.
            cmd.CommandType = cs.CommandType;
            foreach (IDataParameter parameter in cs.Parameters)
                cmd.Parameters.Add(parameter);
            return db.ExecuteScalar(cmd);
        }
    }
}
