/*
 * Base for a server-side transfer endpoint that reads typed messages from a stream, raises events
 * for them, and writes messages through a writer that a subclass sets up. ReceiveMessage runs a
 * blocking loop on the caller's thread. Each pass reads an Int32 type code, gets an empty object
 * from MessageObjectFactory, lets that object read its own body, then raises MessageReceived.
 * MessageReceiving events from the object being read are relayed to this class's listeners. The
 * ITransferServerService events are implemented explicitly and forward to the protected events and
 * fields, so subscribers reach the same handlers either way.
 */
using System;
using System.IO;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;
using ErrorEventArgs = CommunicationServer.Protocols.Interfaces.Events.ErrorEventArgs;

namespace CommunicationServer.Protocols
{
  public abstract class MessageReceiverBase : ITransferServerService
  {
    /// <summary>
    /// Number of consecutive counted failures allowed before ReceiveMessage stops; the count is
    /// reset after each good message.
    /// </summary>
    const int RECEIVE_RETRIES = 3;
    /// <summary>
    /// Null until a subclass calls SetupBinaryWriter, which SendMessage needs first.
    /// </summary>
    BinaryWriter m_Writer;
    BinaryReader m_Reader;

    bool m_Disconnecting = false;
    bool m_Abort = false;
    #region Events

    protected event EventHandler<ObjectEventArgs> m_MessageReceiving;
    protected event EventHandler<MessageEventArgs> m_MessageReceived;
    protected event EventHandler<ErrorEventArgs> m_Error;
    protected event EventHandler m_Connected;
    protected event EventHandler m_Disconnected;

    #endregion Events

    #region Properties

    public bool Disconnecting
    {
      get
      {
		  return m_Disconnecting;
      }
      set
      {
        m_Disconnecting = value;
      }
    }

    /// <summary>
    /// Setting this ends ReceiveMessage only at the top of the loop, so a read that is already
    /// blocked is not interrupted.
    /// </summary>
    protected bool Abort
    {
      get
      {
        return m_Abort;
      }
      set
      {
        m_Abort = value;
      }
    }

    #endregion Properties

    #region Methods

    void SetupBinaryReader(Stream stream)
    {
      m_Reader = new BinaryReader(stream);
    }

    protected void SetupBinaryWriter(Stream stream)
    {
      m_Writer = new BinaryWriter(stream);
    }

    protected void FireConnected()
    {
      if (m_Connected != null)
        m_Connected.Invoke(this, new EventArgs());
    }

    /// <summary>
    /// Handlers receive the reason string as the sender argument, not this object.
    /// </summary>
    protected void FireDisconnected(string reason)
    {
      if (m_Disconnected != null)
        m_Disconnected.Invoke(reason, new EventArgs());
    }

    public void FireMessageReceiving(ObjectEventArgs e)
    {
	  if (m_MessageReceiving != null )
		  m_MessageReceiving.Invoke(this, e);
    }

    public void FireMessageReceived(MessageEventArgs e)
    {
	  if (m_MessageReceived != null)
    	  m_MessageReceived.Invoke(this, e);
    }

    protected void FireError(ErrorEventArgs e)
    {
      if ( m_Error != null )
        m_Error.Invoke(this, e);
    }

    protected void SendMessage(ITransferObject transferObject)
    {
	  transferObject.Send(m_Writer);
    }

    /// <summary>
    /// Returns only when Abort is set or three counted failures occur with no good message between
    /// them. For example, fail, succeed, fail, fail keeps running, because the success resets the
    /// count to three.
    /// </summary>
    protected void ReceiveMessage(Stream networkStream)
    {
      SetupBinaryReader(networkStream);
      if (m_Reader == null)
      {
        throw new InvalidOperationException("The MessageReceiver has not been setup");
      }

      // Only IOException and ObjectDisposedException count against the three retries; any
      // successful message resets the count, and other exceptions loop with no limit until Abort
      // is set.
      for (int retries = RECEIVE_RETRIES; !Abort && retries > 0; )
      {
        ITransferObject message = null;
        try
        {
          message = MessageObjectFactory.CreateTransferObject((MessageType)m_Reader.ReadInt32());
          // Subscribed only for this message, so the object's receiving events reach this class's
          // MessageReceiving listeners.
          message.MessageReceiving += OnTransferObjectMessageReceiving;
          message.Receive(m_Reader);
          message.MessageReceiving -= OnTransferObjectMessageReceiving;
          FireMessageReceived(new MessageEventArgs(message));
          retries = RECEIVE_RETRIES; // Reset number of retries
		}
        catch (InvalidOperationException e)
        {
          FireError( new ErrorEventArgs( e ) );

          if (e is ObjectDisposedException)
            retries--;  // A closed stream fails on every read
        }
        catch (IOException e)
        {
          FireError( new ErrorEventArgs( e ) );

          retries--;  // Decrease number of retries
        }
        catch (Exception e)
        {
          FireError( new ErrorEventArgs( e ) );
        }
      }
    }

    void OnTransferObjectMessageReceiving(object sender, ObjectEventArgs e)
    {
        FireMessageReceiving( e );
    }

    #endregion Methods

    #region ITransferServerService members

    protected event EventHandler<ObjectEventArgs> MessageReceiving
    {
      add { m_MessageReceiving += value; }
      remove { m_MessageReceiving -= value; }
    }

    protected event EventHandler<MessageEventArgs> MessageReceived
    {
      add { m_MessageReceived += value; }
      remove { m_MessageReceived -= value; }
    }

    /// <summary>
    /// Explicit interface events route through the protected accessors to the same backing events.
    /// </summary>
    event EventHandler<ObjectEventArgs> ITransferServerService.MessageReceiving
    {
      add { MessageReceiving += value; }
      remove { MessageReceiving -= value; }
    }

    event EventHandler<MessageEventArgs> ITransferServerService.MessageReceived
    {
      add { MessageReceived += value; }
      remove { MessageReceived -= value; }
    }

    event EventHandler<ErrorEventArgs> ITransferServerService.Error
    {
      add { m_Error += value; }
      remove { m_Error -= value; }
    }

    event EventHandler ITransferServerService.Connected
    {
      add { m_Connected += value; }
      remove { m_Connected -= value; }
    }

    event EventHandler ITransferServerService.Disconnected
    {
      add { m_Disconnected += value; }
      remove { m_Disconnected -= value; }
    }

    void ITransferServerService.SendMessage(ITransferObject transferObject)
    {
      SendMessage(transferObject);
    }

    #endregion ITransferServerService members
  }
}
