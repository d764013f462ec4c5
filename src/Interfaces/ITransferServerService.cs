using System;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols.Interfaces
{
  /// <summary>
  /// The receiving side of a connection: reports received messages and sends answers.
  /// </summary>
  public interface ITransferServerService
  {
    event EventHandler<ObjectEventArgs> MessageReceiving;

    event EventHandler<MessageEventArgs> MessageReceived;

    event EventHandler<ErrorEventArgs> Error;

    event EventHandler Connected;

    event EventHandler Disconnected;

    void SendMessage( ITransferObject transferObject );
  }
}
