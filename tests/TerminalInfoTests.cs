/*
 * Answers a TerminalInfo request against a prepared machine. The registry holds brand and hardware
 * values plus the active and default project paths. The project folder holds a project XML and
 * SQLite databases named .sdf. The tests read back brand and hardware ids, PC flags, the project
 * GUID, screen and drive details, per-file entries with dates, and database schema and data
 * versions. A version stays -1 when it is missing or not numeric.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

namespace CommunicationServer.Protocols.Tests
{
  public class TerminalInfoTests : IDisposable
  {
    readonly string m_ProjectFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public TerminalInfoTests()
    {
      Directory.CreateDirectory(m_ProjectFolder);
      // The hardware API factory reads brand and hardware values from this key, so they must exist
      // before the request.
      using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Beijers\HardwareInfo"))
      {
        key.SetValue("BrandTypeName", "Brand");
        key.SetValue("BrandID", 3);
        key.SetValue("HardwareID", 42);
      }
      using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Beijers\Project"))
      {
        // The request names the folder "activeproject", and the answer is expected to list this
        // project's folder.
        key.SetValue("ActiveProject", Path.Combine(m_ProjectFolder, "Project.neo"));
        key.SetValue("DefaultProjectPath", m_ProjectFolder);
      }
    }

    public void Dispose()
    {
      Directory.Delete(m_ProjectFolder, true);
    }

    void CreateDatabase(string name, bool withSystemTable, params string[] nameValuePairs)
    {
      using (var connection = new SqliteConnection("Data Source=" + Path.Combine(m_ProjectFolder, name)))
      {
        connection.Open();
        var command = connection.CreateCommand();
        // Without the system table no rows can be inserted. That works only because such calls
        // pass no name-value pairs, so the insert loop never runs.
        command.CommandText = withSystemTable
          ? "CREATE TABLE NEO_SYSTEMTABLE (Name TEXT, ValueAsString TEXT, ValueType TEXT)"
          : "CREATE TABLE Other (Name TEXT)";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO NEO_SYSTEMTABLE VALUES (@name, @value, 'Int64')";
        // The pairs are read two at a time. For example, "SchemaVersion","7","DataVersion","12"
        // gives two rows, at i=0 and i=2.
        for (int i = 0; i < nameValuePairs.Length; i += 2)
        {
          // Parameters are cleared before each row, so the same names are not added twice to the
          // reused command.
          command.Parameters.Clear();
          command.Parameters.AddWithValue("@name", nameValuePairs[i]);
          command.Parameters.AddWithValue("@value", nameValuePairs[i + 1]);
          command.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Sends the request to a receiver and reads its answer back as the PC tool does.
    /// </summary>
    static TerminalInfo RequestTerminalInfo()
    {
      var request = Receiver.NewCommand(CommandTypes.TerminalInfo);
      request.AddNode(Receiver.AddDirectoryInfo(request), "Folder", "Name", "activeproject", true);
      var receiver = Receiver.Receive(Receiver.CommandOf(request));
      // The loop meets the end of the stream as an EndOfStreamException, so only other errors fail
      // the test.
      Assert.Empty(receiver.Errors.FindAll(e => !(e is EndOfStreamException)));
      Assert.Equal(new object[] { "Sending terminal info" }, receiver.Statuses);

      receiver.Answers.Position = 0;
      // The first decoded answer is the TerminalInfo response written while the request was
      // handled.
      var answer = Receiver.Receive(receiver.Answers).Messages[0];
      var parser = Receiver.ParserOf(answer);
      Assert.Equal(CommandTypes.Response, parser.CommandType);
      Assert.Equal(CommandTypes.TerminalInfo, parser.ResponseType);
      return parser.TerminalInfo;
    }

    [Fact]
    public void TerminalInfoAnswersWithTerminalDataSystemInformationAndProjectListing()
    {
      File.WriteAllText(Path.Combine(m_ProjectFolder, "Project.xml"), "<Project><Guid>project-guid</Guid></Project>");
      CreateDatabase("Data.sdf", true, "SchemaVersion", "7", "DataVersion", "12");

      var terminalInfo = RequestTerminalInfo();

      Assert.Equal("Brand", terminalInfo.TerminalBrandName);
      // The ids come back as strings: registry value 3 reads as "3".
      Assert.Equal("3", terminalInfo.TerminalBrandID);
      Assert.Equal("42", terminalInfo.TerminalHwID);
      Assert.True(terminalInfo.IsPC);
      Assert.False(terminalInfo.IsWindowsCE);
      Assert.Equal("project-guid", terminalInfo.ActiveProjectProjectGuid);
      Assert.Equal(m_ProjectFolder, terminalInfo.DefaultProjectPath);
      var bounds = Screen.PrimaryScreen.Bounds;
      // Screen bounds are formatted as width, "x", height, for example "1920x1080".
      Assert.Equal(bounds.Width + "x" + bounds.Height, terminalInfo.SystemInformation["ScreenPrimaryScreenBounds"]);
      // On the machine running the tests the drive list is the root "/", then "@", then free space
      // in GB, for example "/@12.5 GB".
      Assert.Matches(@"^/@[0-9.]+ GB$", terminalInfo.SystemInformation["LogicalDrivesAndFreeSpace"]);

      var projectXml = terminalInfo.GetFileFromXml(Path.Combine(m_ProjectFolder, "Project.xml"));
      var date = File.GetLastWriteTime(Path.Combine(m_ProjectFolder, "Project.xml"));
      // The Date attribute holds the file's local last-write time in a form that DateTime.Parse
      // reads back to the same value.
      Assert.Equal(date, DateTime.Parse(projectXml.GetAttribute("Date")));

      var databaseInfo = terminalInfo.GetDatabaseInfo(Path.Combine(m_ProjectFolder, "Data.sdf"));
      Assert.Equal(7, databaseInfo.SchemaVersion);
      Assert.Equal(12, databaseInfo.DataVersion);
      // Name is the file name alone, without its folder.
      Assert.Equal("Data.sdf", databaseInfo.Name);
    }

    [Fact]
    public void DatabaseVersionsStayUnknownWithoutSystemTableOrParsableValues()
    {
      CreateDatabase("NoTable.sdf", false);
      CreateDatabase("Unparsable.sdf", true, "SchemaVersion", "seven");

      var terminalInfo = RequestTerminalInfo();

      var noTable = terminalInfo.GetFileFromXml(Path.Combine(m_ProjectFolder, "NoTable.sdf"));
      // A database without the system table still gets a SystemTableInfo node, but an empty one.
      Assert.False(noTable.SelectSingleNode("SystemTableInfo").HasChildNodes);
      var noTableInfo = terminalInfo.GetDatabaseInfo(Path.Combine(m_ProjectFolder, "NoTable.sdf"));
      // -1 marks a version that could not be read.
      Assert.Equal(-1, noTableInfo.SchemaVersion);
      var unparsable = terminalInfo.GetDatabaseInfo(Path.Combine(m_ProjectFolder, "Unparsable.sdf"));
      // "seven" does not parse, and no DataVersion row exists, so both stay -1.
      Assert.Equal(-1, unparsable.SchemaVersion);
      Assert.Equal(-1, unparsable.DataVersion);
    }
  }
}
