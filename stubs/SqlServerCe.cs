// Stand-in for System.Data.SqlServerCe (SQL Server Compact, which runs on Windows only): the members
// DatabaseHelper calls, handed on to Mono.Data.Sqlite. An .sdf file is an SQLite file here.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        readonly SqliteConnection m_Connection;

        public SqlCeConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Only the data source key is carried over to SQLite. Other connection-string settings
            // are dropped, unlike SQL Server Compact, which applies keys such as the password.
            var sqliteBuilder = new SqliteConnectionStringBuilder { DataSource = (string)builder["data source"] };
            m_Connection = new SqliteConnection(sqliteBuilder.ConnectionString);
        }

        public void Open()
        {
            m_Connection.Open();
        }

        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand(m_Connection.CreateCommand());
        }

        public void Dispose()
        {
            m_Connection.Dispose();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        readonly SqliteCommand m_Command;

        internal SqlCeCommand(SqliteCommand command)
        {
            m_Command = command;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; }

        /// <summary>
        /// TableDirect reads the table that CommandText names, whole.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior)
        {
            m_Command.CommandText = CommandType == CommandType.TableDirect
                ? string.Format("SELECT * FROM \"{0}\"", CommandText.Replace("\"", "\"\""))
                : CommandText;
            try
            {
                return m_Command.ExecuteReader(behavior);
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }

        public void Dispose()
        {
            m_Command.Dispose();
        }
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
