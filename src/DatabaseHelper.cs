/*
 * Reads the rows of a SQL Server Compact database's system table and writes them as XML nodes
 * through the NodeHelper base, for DatabaseInfo to read back later. AddSystemTablesInfo is the
 * entry point. It checks that the stored path names an existing .sdf file, adds one
 * SystemTableInfo node carrying the file name, then opens the database and adds one
 * SystemTableValue child per row. If the table cannot be opened, only the file-name node is
 * written. ToDateTime and ToStr are separate converters that map null and DBNull to defaults.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Xml;

namespace CommunicationServer.Protocols
{
  public class DatabaseHelper : NodeHelper
  {
    public const string SystemTableName = "NEO_SYSTEMTABLE";
    public const string SystemTableNodeType = "SystemTableInfo";
    public const string SystemTableValueNodeType = "SystemTableValue";

    readonly string m_DatabaseFilePath;

    public DatabaseHelper(XmlDocument xmlDocument, string databaseFilePath)
      : base(ref xmlDocument)
    {
      m_DatabaseFilePath = databaseFilePath;
    }

    /// <summary>
    /// True only for an existing file whose extension matches .sdf, ignoring case; for example, an
    /// existing Data.SDF passes, while a missing Data.sdf fails.
    /// </summary>
    public static bool IsDatabaseFile(string filePath)
    {
      return File.Exists(filePath) &&
             Path.GetExtension(filePath).Equals(string.Format(".{0}", CommunicationServerConstants.DatabaseFileExtension),
                                                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns without adding any node when the path is not an existing .sdf file.
    /// </summary>
    public void AddSystemTablesInfo(XmlElement parentElement)
    {
      if (!IsDatabaseFile(m_DatabaseFilePath))
        return;

      var fileName = Path.GetFileName(m_DatabaseFilePath);
      // The node type and the FileName attribute are the names DatabaseInfo queries by XPath, so
      // both sides must change together.
      var tableNameNode = AddNode(parentElement, SystemTableNodeType, "FileName", fileName, true);
      AddSystemTableInfo(tableNameNode);
    }

    void AddSystemTableInfo(XmlElement parentElement)
    {
      // Max database size is in megabytes for SQL Server Compact; the path is quoted, so a single
      // quote in it is doubled.
      var connectionString = string.Format("data source='{0}';max database size=4000", m_DatabaseFilePath.Replace("'", "''"));

      using (var connection = new SqlCeConnection(connectionString))
      {
        connection.Open();

        using (var dataReader = GetSystemTableReader(connection))
        {
          // Null means the table could not be opened; the file-name node then keeps no value
          // children.
          if (dataReader == null)
            return;

          while (dataReader.Read())
          {
            var name = dataReader.GetString(dataReader.GetOrdinal("Name"));
            var valueAsString = dataReader.GetString(dataReader.GetOrdinal("ValueAsString"));
            var valueType = dataReader.GetString(dataReader.GetOrdinal("ValueType"));

            var node = AddNode(parentElement, SystemTableValueNodeType, "Name", name, true);
            AddNodeAttribute(node, "ValueType", valueType);
            AddNodeAttribute(node, "ValueAsString", valueAsString);
          }
        }
      }
    }

    /// <summary>
    /// TableDirect opens the table by name without SQL, and CloseConnection makes closing the
    /// reader close the connection too.
    /// </summary>
    static IDataReader GetSystemTableReader(SqlCeConnection connection)
    {
      using (var command = connection.CreateCommand())
      {
        command.CommandText = SystemTableName;
        command.CommandType = CommandType.TableDirect;
        try
        {
          return command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.CloseConnection);
        }
        catch (SqlCeException)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Null and DBNull both become DateTime.MinValue, so callers need no separate check.
    /// </summary>
    public static DateTime ToDateTime(object dateTime)
    {
      if (dateTime == null || dateTime == DBNull.Value)
      {
        return DateTime.MinValue;
      }
      else
      {
        return Convert.ToDateTime(dateTime);
      }
    }

    public static String ToStr(object str)
    {
      if (str == null || str == DBNull.Value)
      {
        return String.Empty;
      }
      else
      {
        return Convert.ToString(str);
      }
    }
  }
}
