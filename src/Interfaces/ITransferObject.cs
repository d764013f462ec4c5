using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols.Interfaces
{
  /// <summary>
  /// A message that writes itself to a stream and reads itself back from one.
  /// </summary>
  public interface ITransferObject
  {
    string Name
    {
      get;
    }

    XmlDocument Xml
    {
      get;
    }

    string CommandType
    {
      get;
    }

    event EventHandler<ObjectEventArgs> MessageReceiving;

    void Receive( BinaryReader reader );

    void Send( BinaryWriter writer );
  }
}
