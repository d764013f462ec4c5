/*
 * Shared string constants: the database file extension checked by DatabaseHelper.IsDatabaseFile, a
 * keyboard marker, and fixed status and error texts.
 */
namespace CommunicationServer.Protocols
{
  public class CommunicationServerConstants
  {
    public const string DatabaseFileExtension = "sdf";

    public const string NoKeyboardInstalled = "NoKeyboardInstalled";

    public class Texts
    {
      public const string SendingTerminalInfo = "Sending terminal info";
      public const string DeletingFiles = "Deleting files";
      /// <summary>
      /// Composite format with two placeholders, so it must go through string.Format with two
      /// arguments.
      /// </summary>
      public const string ErrorDeleting = "Error deleting {0} ({1}).";
      public const string SendingFiles = "Sending files";
      public const string TransferReady = "Transfer Ready";
      public const string CorruptDocument = "Corrupt document";
      public const string UnknownCommand = "Unknown command";
      public const string MemoryCardNotFound = "Memory card not found!";
      public const string TerminalOutOfDiskSpace = "Terminal out of disk space!";
      /// <summary>
      /// Ends with a space, so the caller appends the subject straight after it.
      /// </summary>
      public const string ErrorWriting = "Error writing ";
    }
  }
}
