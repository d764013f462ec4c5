using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;

namespace CommunicationServer.Protocols.Tests
{
  /// <summary>
  /// The caller's part: a MessageReceiverBase subclass that reads a stream and answers each message.
  /// </summary>
  class Receiver : MessageReceiverBase
  {
    public readonly List<ITransferObject> Messages = new List<ITransferObject>();
    public readonly List<object> Statuses = new List<object>();
    public readonly List<Exception> Errors = new List<Exception>();
    public readonly MemoryStream Answers = new MemoryStream();

    public Receiver()
    {
      MessageReceiving += (sender, e) => Statuses.Add(e.Object);
      MessageReceived += (sender, e) =>
      {
        Messages.Add(e.transferObject);
        SendMessage(new Command(e.transferObject.Xml));
      };
      m_Error += (sender, e) => Errors.Add(e.Error);
      SetupBinaryWriter(Answers);
    }

    /// <summary>
    /// Writes the messages with the library's own Send and receives them until the stream ends.
    /// </summary>
    public static Receiver Receive(params ITransferObject[] messages)
    {
      return Receive(StreamOf(messages));
    }

    public static MemoryStream StreamOf(params ITransferObject[] messages)
    {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      foreach (var message in messages)
        message.Send(writer);
      stream.Position = 0;
      return stream;
    }

    public static Receiver Receive(Stream stream)
    {
      return new Receiver().Run(stream);
    }

    /// <summary>
    /// Receives until the loop ends; a loop still running after ten seconds fails the test instead of hanging it.
    /// </summary>
    public Receiver Run(Stream stream)
    {
      Xunit.Assert.True(Task.Run(() => ReceiveMessage(stream)).Wait(10000), "The receive loop did not end");
      return this;
    }

    public static Command CommandOf(CommandParser parser)
    {
      return new Command(parser.GetCommandDocument());
    }

    public static CommandParser NewCommand(CommandTypes commandType)
    {
      var parser = new CommandParser();
      parser.CommandType = commandType;
      return parser;
    }

    /// <summary>
    /// Adds the DirectoryInfo part that terminal info and delete files read their folders from.
    /// </summary>
    public static XmlElement AddDirectoryInfo(CommandParser parser)
    {
      var name = CommandEnum.DirectoryInfo.ToString();
      parser.AddCommand(CommandEnum.DirectoryInfo, CommandDataType.Attribute, "Name", name);
      return parser.GetNode(name, "Name", name, true);
    }

    public static CommandParser ParserOf(ITransferObject message)
    {
      var document = message.Xml;
      return new CommandParser(ref document);
    }
  }
}
