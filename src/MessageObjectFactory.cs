/*
 * Maps a message type code read from the stream to an empty transfer object, which then fills
 * itself through Receive. An unknown code throws InvalidOperationException showing the raw number;
 * MessageReceiverBase reports this without counting it against its retries.
 */
using System;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols
{
  class MessageObjectFactory
  {
    public static ITransferObject CreateTransferObject(MessageType messageType)
    {
      switch (messageType)
      {
        case MessageType.TransferFile:
          return new TransferFile(string.Empty, string.Empty);
        case MessageType.TransferMemoryStreamFile:
          return new TransferMemoryStreamFile(string.Empty);
        case MessageType.Command:
          return new Command(null);
        default:
          throw new InvalidOperationException(string.Format("Unknown message type, {0}", (int)messageType));
      }
    }
  }
}
