/*
 * Event data carrying one fully received transfer object, raised after each complete message.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
  public class MessageEventArgs : EventArgs
  {
    public ITransferObject transferObject;

    public MessageEventArgs( ITransferObject transferObject )
    {
      this.transferObject = transferObject;
    }
  }
}
