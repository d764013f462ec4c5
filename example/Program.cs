/*
 * A command-line example of the protocol over loopback TCP. With "serve" it accepts one client at
 * a time and hands each connection to a new Server, which answers every received message and logs
 * its events. With the other verbs it connects, sends one message and prints the XML of the single
 * answer. The message is an XML command, a file for a target folder, or a file to be kept in
 * memory. The client reads the answer's leading Int32 type and then always decodes the body as a
 * Command.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols.Example
{
  /// <summary>
  /// The library's caller over loopback TCP: serves connections with a MessageReceiverBase subclass, or
  /// sends one message to such a server and prints its answer.
  /// </summary>
  class Program
  {
    const string Usage = "serve PORT | send PORT FILE.xml | sendfile PORT FILE TARGETFOLDER | sendmemory PORT FILE";

    static void Main(string[] args)
    {
      // Every verb needs PORT in args[1], so with fewer than two arguments the verb is empty and
      // only the usage line is printed.
      var verb = args.Length > 1 ? args[0] : string.Empty;
      switch (verb)
      {
        case "serve":
          Serve(int.Parse(args[1]));
          break;
        case "send":
          var document = new XmlDocument();
          document.Load(args[2]);
          Send(int.Parse(args[1]), new Command(document));
          break;
        case "sendfile":
          Send(int.Parse(args[1]), new TransferFile(args[2], args[3]));
          break;
        case "sendmemory":
          Send(int.Parse(args[1]), new TransferMemoryStreamFile(args[2]));
          break;
        default:
          Console.WriteLine(Usage);
          break;
      }
    }

    static void Serve(int port)
    {
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine("Serving on 127.0.0.1:{0}", port);
      while (true)
      {
        // AcceptTcpClient is not called again until Serve returns, so a second client waits until
        // the first connection's stream ends.
        using (var client = listener.AcceptTcpClient())
        {
          new Server().Serve(client.GetStream());
        }
      }
    }

    /// <summary>
    /// Sends the message, then reads the one answer: its type, then a Command that receives it.
    /// </summary>
    static void Send(int port, ITransferObject message)
    {
      using (var client = new TcpClient(IPAddress.Loopback.ToString(), port))
      {
        var stream = client.GetStream();
        message.Send(new BinaryWriter(stream));
        var reader = new BinaryReader(stream);
        // This skips the MessageType that precedes every message, and the body is decoded as a
        // Command whatever that value was.
        reader.ReadInt32();
        ITransferObject answer = new Command(null);
        answer.Receive(reader);
        Console.WriteLine(answer.Xml.OuterXml);
      }
    }
  }

  class Server : MessageReceiverBase
  {
    public Server()
    {
      m_Connected += (sender, e) => Console.WriteLine("Connected");
      m_Disconnected += (sender, e) => Console.WriteLine("Disconnected: {0}", sender);
      m_Error += (sender, e) => Console.WriteLine("Error: {0}", e.Error.Message);
      MessageReceiving += (sender, e) => Console.WriteLine(e.Object);
      MessageReceived += OnMessageReceived;
    }

    public void Serve(Stream stream)
    {
      // The writer must be set up before ReceiveMessage runs, because OnMessageReceived answers
      // through SendMessage during the loop.
      SetupBinaryWriter(stream);
      FireConnected();
      ReceiveMessage(stream);
      FireDisconnected("the stream ended");
    }

    void OnMessageReceived(object sender, MessageEventArgs e)
    {
      var memoryFile = e.transferObject as TransferMemoryStreamFile;
      if (memoryFile != null)
        Console.WriteLine("{0} bytes arrived in memory", memoryFile.MemoryStream.Length);

      // The answer carries the received object's XML. As the tests check, that XML already holds
      // the response type and a success or error text.
      var answer = new Command(e.transferObject.Xml);
      SendMessage(answer);
      Console.WriteLine(e.transferObject.Xml.OuterXml);
    }
  }
}
