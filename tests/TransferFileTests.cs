/*
 * Sends files through the receiver and checks the results. A disk file lands in a target folder
 * with the sender's time, status and answer. A memory file keeps its bytes in memory. A failed
 * write answers with an error while the next message still parses. A cut-short file answers with
 * an error. A .cab and a library file are stored on a PC without failures. Every source file gets
 * the same fixed write time, and the temporary folder is deleted on dispose.
 */
using System;
using System.IO;
using Xunit;

namespace CommunicationServer.Protocols.Tests
{
  public class TransferFileTests : IDisposable
  {
    /// <summary>
    /// A fixed UTC time lets the written file's time be compared exactly.
    /// </summary>
    static readonly DateTime FileTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    readonly string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string m_Target;

    public TransferFileTests()
    {
      Directory.CreateDirectory(m_Folder);
      // The target folder is not created here, so the receiver has to create it.
      m_Target = Path.Combine(m_Folder, "Target");
    }

    public void Dispose()
    {
      Directory.Delete(m_Folder, true);
    }

    string CreateFile(string name, byte[] bytes)
    {
      var path = Path.Combine(m_Folder, name);
      File.WriteAllBytes(path, bytes);
      File.SetLastWriteTimeUtc(path, FileTime);
      return path;
    }

    [Fact]
    public void FileIsWrittenInTheTargetFolderWithTheSendersTime()
    {
      // A seeded Random gives the same 100000 bytes on every run.
      var bytes = new byte[100000];
      new Random(1).NextBytes(bytes);

      var receiver = Receiver.Receive(new TransferFile(CreateFile("File.bin", bytes), m_Target));

      var written = Path.Combine(m_Target, "File.bin");
      Assert.Equal(bytes, File.ReadAllBytes(written));
      Assert.Equal(FileTime, File.GetLastWriteTimeUtc(written));
      // The status names the file without its folder.
      Assert.Equal(new object[] { "Receiving: File.bin" }, receiver.Statuses);
      var response = Receiver.ParserOf(receiver.Messages[0]);
      Assert.Equal(CommandTypes.FileTransfer, response.ResponseType);
      // Success holds the received file's name.
      Assert.Equal("File.bin", response.Success);
    }

    [Fact]
    public void MemoryFileKeepsTheBytesInMemory()
    {
      var bytes = new byte[] { 1, 2, 3 };
      // A GUID name makes the later File.Exists check, relative to the working directory, show
      // that nothing was written to disk.
      var name = Guid.NewGuid() + ".bin";

      var receiver = Receiver.Receive(new TransferMemoryStreamFile(CreateFile(name, bytes)));

      var received = (TransferMemoryStreamFile)receiver.Messages[0];
      Assert.Equal(bytes, received.MemoryStream.ToArray());
      Assert.Equal(name, Receiver.ParserOf(received).Success);
      Assert.False(File.Exists(name));
    }

    [Fact]
    public void FailedWriteAnswersErrorAndTheNextMessageStillArrives()
    {
      // A file at the target path makes creating the folder fail, which sends WriteFile down its
      // error path.
      File.WriteAllText(m_Target, "a file where the target folder should be");

      var receiver = Receiver.Receive(new TransferFile(CreateFile("File.bin", new byte[5000]), m_Target),
                                      Receiver.CommandOf(Receiver.NewCommand(CommandTypes.TransferReady)));

      Assert.Equal("Error writing File.bin", Receiver.ParserOf(receiver.Messages[0]).Error);
      // The second message still parses, showing that the 5000 skipped bytes kept the stream
      // aligned.
      Assert.Equal(CommandTypes.TransferReady, Receiver.ParserOf(receiver.Messages[1]).ResponseType);
    }

    [Fact]
    public void FileCutShortAnswersError()
    {
      var stream = Receiver.StreamOf(new TransferMemoryStreamFile(CreateFile("File.bin", new byte[5000])));
      // With 1000 of the 5000 bytes missing, the answer's Error holds just the file's name.
      stream.SetLength(stream.Length - 1000);

      var receiver = Receiver.Receive(stream);

      Assert.Equal("File.bin", Receiver.ParserOf(receiver.Messages[0]).Error);
    }

    [Fact]
    public void CabAndLibraryFilesAreLeftAloneOnAPC()
    {
      // A real library file from the test output folder is sent under the name Library.so.
      var library = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libkernel32.so"));

      var receiver = Receiver.Receive(new TransferFile(CreateFile("Setup.cab", new byte[] { 1 }), m_Target),
                                      new TransferFile(CreateFile("Library.so", library), m_Target));

      Assert.Empty(receiver.Errors.FindAll(e => !(e is EndOfStreamException)));
      Assert.Equal("Setup.cab", Receiver.ParserOf(receiver.Messages[0]).Success);
      Assert.Equal("Library.so", Receiver.ParserOf(receiver.Messages[1]).Success);
      Assert.Equal(library, File.ReadAllBytes(Path.Combine(m_Target, "Library.so")));
      // The .cab file stays in the target folder after it is received.
      Assert.True(File.Exists(Path.Combine(m_Target, "Setup.cab")));
    }
  }
}
