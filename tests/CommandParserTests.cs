/*
 * Builds a DeleteFiles command with one attribute part, one child-node part, and success and error
 * texts. It then parses the generated document with a second parser and checks that each getter
 * returns what was set.
 */
using Xunit;

namespace CommunicationServer.Protocols.Tests
{
  public class CommandParserTests
  {
    [Fact]
    public void CommandsAreAddedAndReadBack()
    {
      var parser = Receiver.NewCommand(CommandTypes.DeleteFiles);
      parser.AddCommand(CommandEnum.TerminalSettings, CommandDataType.Attribute, "DefaultIME", "Keyboard");
      parser.Success = "Done";
      parser.Error = "Failed";
      parser.AddCommand(CommandEnum.UninstallCab, CommandDataType.ChildNode, "Cab", "Package");

      var document = parser.GetCommandDocument();
      var read = new CommandParser(ref document);
      Assert.Equal(CommandTypes.DeleteFiles, read.CommandType);
      // ResponseType was never set, so it reads back as None.
      Assert.Equal(CommandTypes.None, read.ResponseType);
      Assert.Equal("Keyboard", read.GetCommand(CommandEnum.TerminalSettings, CommandDataType.Attribute, "DefaultIME"));
      Assert.Equal("Keyboard", read.GetCommandAttribute("TerminalSettings", "DefaultIME"));
      // A child-node part reads back as the child's outer XML, Type attribute included. The
      // attribute name is not used here, so it is passed as null.
      Assert.Equal("<Cab Type=\"Cab\">Package</Cab>", read.GetCommand(CommandEnum.UninstallCab, CommandDataType.ChildNode, null));
      // This reaches the same value by node name, a matching Type attribute and the attribute
      // name.
      Assert.Equal("Keyboard", read.GetNodeAttribute(read.RootNode, "TerminalSettings", "Type", "TerminalSettings", "DefaultIME"));
      Assert.Equal("Done", read.Success);
      Assert.Equal("Failed", read.Error);
    }
  }
}
