namespace CommunicationServer.Protocols
{
  /// <summary>
  /// The Int32 that starts every message on the stream.
  /// </summary>
  public enum MessageType
  {
    TransferFile,
    TransferMemoryStreamFile,
    Command
  }
}
