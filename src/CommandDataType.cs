namespace CommunicationServer.Protocols
{
  /// <summary>
  /// Whether a command part holds its value in an attribute or in a child node.
  /// </summary>
  public enum CommandDataType
  {
    Attribute,
    ChildNode
  }
}
