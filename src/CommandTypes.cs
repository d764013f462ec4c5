namespace CommunicationServer.Protocols
{
  /// <summary>
  /// The Type and ResponseType attributes of a command document's root.
  /// </summary>
  public enum CommandTypes
  {
    None,
    Response,
    TerminalInfo,
    DeleteFiles,
    TransferReady,
    FileBackup,
    FileTransfer
  }
}
