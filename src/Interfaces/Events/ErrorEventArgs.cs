/*
 * Event data carrying the exception raised through a transfer service's Error event.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
  public class ErrorEventArgs : EventArgs
  {
    public ErrorEventArgs( Exception error )
    {
      Error = error;
    }

    public Exception Error
    {
      get;
      set;
    }
  }
}
