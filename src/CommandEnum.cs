namespace CommunicationServer.Protocols
{
  /// <summary>
  /// The Type of a command document's parts.
  /// </summary>
  public enum CommandEnum
  {
    UninstallCab,
    TerminalSettings,
    DirectoryInfo,
    FontLinkData,
    Success,
    Error
  }
}
