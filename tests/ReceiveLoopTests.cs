/*
 * Drives the receive loop with in-memory streams. The cases are two commands with their statuses
 * and answers, an unknown message type, a message cut short, and a stream closed from a handler.
 * The loop goes on after an unknown type and stops after three stream failures.
 */
using System;
using System.IO;
using CommunicationServer.Protocols.Interfaces;
using Xunit;

namespace CommunicationServer.Protocols.Tests
{
  public class ReceiveLoopTests
  {
    [Fact]
    public void MessagesArriveInOrderWithTheirStatusesAndAreAnswered()
    {
      var receiver = Receiver.Receive(Receiver.CommandOf(Receiver.NewCommand(CommandTypes.TransferReady)),
                                      Receiver.CommandOf(Receiver.NewCommand(CommandTypes.FileBackup)));

      Assert.Equal(new object[] { "Transfer Ready", "Sending files" }, receiver.Statuses);
      // Answers are rewound and decoded by a second Receiver. This shows they are written in the
      // same framed form as requests, and in the same order.
      receiver.Answers.Position = 0;
      var answers = Receiver.Receive(receiver.Answers).Messages;
      Assert.Equal(2, answers.Count);
      Assert.Equal(CommandTypes.TransferReady, Receiver.ParserOf(answers[0]).ResponseType);
      Assert.Equal(CommandTypes.FileBackup, Receiver.ParserOf(answers[1]).ResponseType);
    }

    [Fact]
    public void UnknownTypeRaisesErrorAndTheLoopGoesOnUntilThreeStreamFailures()
    {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      // 99 is no MessageType. After the InvalidOperationException the loop reads the command's own
      // type Int32 next, so the command still arrives.
      writer.Write(99);
      ((ITransferObject)Receiver.CommandOf(Receiver.NewCommand(CommandTypes.TransferReady))).Send(writer);
      stream.Position = 0;

      var receiver = Receiver.Receive(stream);

      Assert.Single(receiver.Messages);
      Assert.IsType<InvalidOperationException>(receiver.Errors[0]);
      // The 4 errors are the one unknown type plus three IOExceptions from reading past the end.
      Assert.Equal(4, receiver.Errors.Count);
      Assert.All(receiver.Errors.GetRange(1, 3), error => Assert.IsAssignableFrom<IOException>(error));
    }

    [Fact]
    public void AMessageCutShortIsNotReceivedAndCountsAsAStreamFailure()
    {
      var stream = Receiver.StreamOf(Receiver.CommandOf(Receiver.NewCommand(CommandTypes.TransferReady)));
      // Removing 5 bytes leaves the command's body incomplete. It is never reported, and its
      // EndOfStreamException is the first of the three failures.
      stream.SetLength(stream.Length - 5);

      var receiver = Receiver.Receive(stream);

      Assert.Empty(receiver.Messages);
      Assert.Equal(3, receiver.Errors.Count);
      Assert.All(receiver.Errors, error => Assert.IsType<EndOfStreamException>(error));
    }

    [Fact]
    public void AClosedStreamEndsTheLoopAfterThreeFailures()
    {
      var stream = Receiver.StreamOf(Receiver.CommandOf(Receiver.NewCommand(CommandTypes.TransferReady)));
      var receiver = new Receiver();
      ((ITransferServerService)receiver).MessageReceived += (sender, e) => stream.Close();

      receiver.Run(stream);

      Assert.Single(receiver.Messages);
      Assert.Equal(3, receiver.Errors.Count);
      Assert.All(receiver.Errors, error => Assert.IsType<ObjectDisposedException>(error));
    }
  }
}
