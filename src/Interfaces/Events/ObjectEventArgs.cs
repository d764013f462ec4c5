/*
 * Event data holding any read-only object, passed along by the MessageReceiving events.
 */
using System;

namespace CommunicationServer.Protocols.Interfaces.Events
{
  public class ObjectEventArgs : EventArgs
  {
	readonly object m_Object;

	public ObjectEventArgs( object obj )
	{
	  m_Object = obj;
	}

	public object Object
	{
	  get
	  {
		return m_Object;
	  }
	}
  }
}
