/*
 * Reads a database's name and its schema and data versions back out of the XML written by
 * DatabaseHelper. The constructor sets defaults of -1, -1 and an empty name before parsing. The
 * versions are looked up only when a SystemTableInfo child exists, so any value that is absent or
 * unparsable keeps its default.
 */
using System.Xml;

namespace CommunicationServer.Protocols
{
  public class DatabaseInfo
  {
    public long SchemaVersion { get; private set; }

    public long DataVersion { get; private set; }

    public string Name { get; private set; }

    internal DatabaseInfo(XmlElement xmlElement)
    {
      SchemaVersion = -1;
      DataVersion = -1;
      Name = string.Empty;

      Parse(xmlElement);
    }

    void Parse(XmlElement xmlElement)
    {
      if (!SetUpName(xmlElement))
        return;

      SetUpSchemaVersion(xmlElement);
      SetUpDataVersion(xmlElement);
    }

    bool SetUpName(XmlElement xmlElement)
    {
      // The XPath is relative, so the SystemTableInfo node must be a direct child of the element;
      // the first match wins.
      var nameNode = xmlElement.SelectSingleNode(DatabaseHelper.SystemTableNodeType);
      if (nameNode == null)
        return false;

      // The system table node names the database file it was read from.
      Name = ((XmlElement)nameNode).GetAttribute("FileName");

      return true;
    }

    bool SetUpSchemaVersion(XmlElement xmlElement)
    {
      // Selects the ValueAsString attribute of the SystemTableValue whose Name is SchemaVersion,
      // inside SystemTableInfo.
      var xpath = string.Format("{0}/{1}[@Name='SchemaVersion']/@ValueAsString",
                                DatabaseHelper.SystemTableNodeType,
                                DatabaseHelper.SystemTableValueNodeType);

      var schemaVersionNode = xmlElement.SelectSingleNode(xpath);
      if (schemaVersionNode == null)
        return false;

      // A value of "12" gives 12. A value of "abc" throws, the exception is swallowed and -1
      // stays, yet the method still returns true.
      try
      {
        SchemaVersion = long.Parse(schemaVersionNode.Value);
      }
      catch (System.Exception)
      {
      }

      return true;
    }

    bool SetUpDataVersion(XmlElement xmlElement)
    {
      var xpath = string.Format("{0}/{1}[@Name='DataVersion']/@ValueAsString",
                                DatabaseHelper.SystemTableNodeType,
                                DatabaseHelper.SystemTableValueNodeType);

      var dataVersionNode = xmlElement.SelectSingleNode(xpath);
      if (dataVersionNode == null)
        return false;

      try
      {
        DataVersion = long.Parse(dataVersionNode.Value);
      }
      catch (System.Exception)
      {
      }

      return true;
    }
  }
}
