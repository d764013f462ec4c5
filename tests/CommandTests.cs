/*
 * Checks the receiver's answers to commands. DeleteFiles removes files in listed folders and their
 * subfolders, except names marked to keep. TransferReady and FileBackup answer with their response
 * type and one status each. A document lacking a known CommandType attribute answers with an error
 * text. Each test works in its own temporary folder, which is deleted on dispose.
 */
using System;
using System.IO;
using Xunit;

namespace CommunicationServer.Protocols.Tests
{
  public class CommandTests : IDisposable
  {
    /// <summary>
    /// A GUID folder name keeps separate test runs from touching each other's files.
    /// </summary>
    readonly string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public CommandTests()
    {
      Directory.CreateDirectory(Path.Combine(m_Folder, "Sub"));
    }

    public void Dispose()
    {
      Directory.Delete(m_Folder, true);
    }

    string CreateFile(string name)
    {
      var path = Path.Combine(m_Folder, name);
      // Each file's content is its own name. Only whether the file exists is checked.
      File.WriteAllText(path, name);
      return path;
    }

    [Fact]
    public void DeleteFilesDeletesUnkeptFilesInSubfoldersToo()
    {
      var deleted = new[] { CreateFile("Delete.txt"), CreateFile(Path.Combine("Sub", "Delete.txt")) };
      var kept = new[] { CreateFile("Keep.txt"), CreateFile(Path.Combine("Sub", "Keep.txt")) };
      var request = Receiver.NewCommand(CommandTypes.DeleteFiles);
      // The keyboard part acts on Windows CE only.
      request.AddCommand(CommandEnum.TerminalSettings, CommandDataType.Attribute, "DefaultIME", "Keyboard");
      var directoryInfo = Receiver.AddDirectoryInfo(request);
      // This folder does not exist, yet the test expects an empty Error, so a missing folder is
      // passed over.
      request.AddNode(directoryInfo, "Folder", "Name", Path.Combine(m_Folder, "Missing"), true);
      var folder = request.AddNode(directoryInfo, "Folder", "Name", m_Folder, true);
      // Keep.txt is listed only under the top folder, yet Sub/Keep.txt survives too, so a kept
      // name applies in subfolders.
      request.AddNode(folder, "File", "Name", "Keep.txt", false);

      var receiver = Receiver.Receive(Receiver.CommandOf(request));

      var response = Receiver.ParserOf(receiver.Messages[0]);
      Assert.Equal(CommandTypes.DeleteFiles, response.ResponseType);
      Assert.Equal(string.Empty, response.Error);
      // The whole request yields exactly one status, not one per file.
      Assert.Equal(new object[] { "Deleting files" }, receiver.Statuses);
      Assert.All(deleted, file => Assert.False(File.Exists(file)));
      Assert.All(kept, file => Assert.True(File.Exists(file)));
    }

    [Theory]
    [InlineData(CommandTypes.TransferReady, "Transfer Ready")]
    [InlineData(CommandTypes.FileBackup, "Sending files")]
    public void CommandAnswersWithItsResponseTypeAndStatus(CommandTypes commandType, string status)
    {
      var receiver = Receiver.Receive(Receiver.CommandOf(Receiver.NewCommand(commandType)));

      var response = Receiver.ParserOf(receiver.Messages[0]);
      // Every answer has CommandType Response. Its ResponseType repeats the request's type.
      Assert.Equal(CommandTypes.Response, response.CommandType);
      Assert.Equal(commandType, response.ResponseType);
      Assert.Equal(new object[] { status }, receiver.Statuses);
    }

    [Theory]
    [InlineData(null, "Corrupt document")]
    [InlineData("Backup", "Unknown command")]
    public void UnhandledCommandTypeAnswersWithError(string commandTypeAttribute, string error)
    {
      var request = Receiver.NewCommand(CommandTypes.FileTransfer);
      request.AddCommand(CommandEnum.TerminalSettings, CommandDataType.ChildNode, "Note", "weld line 2");
      // Without a CommandType attribute on the root, the answer is "Corrupt document". An
      // unrecognised value such as "Backup" gives "Unknown command".
      if (commandTypeAttribute != null)
        request.RootNode.SetAttribute("CommandType", commandTypeAttribute);

      var receiver = Receiver.Receive(Receiver.CommandOf(request));

      Assert.Equal(error, Receiver.ParserOf(receiver.Messages[0]).Error);
    }
  }
}
