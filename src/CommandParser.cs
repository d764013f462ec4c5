/*
 * Reads and writes the command protocol's XML. The root element carries Type and ResponseType
 * attributes that hold CommandTypes names, and each command is a child element found by its Type
 * attribute, holding values as attributes or child elements. The parser either builds a fresh
 * document with an empty CommandRoot root or wraps an existing one, keeping the caller's
 * XmlDocument object. In both cases it creates a TerminalInfo over that document with a hardware
 * API from BeHwApiFactory. Success and Error are stored as message attributes on elements whose
 * Type is Success or Error.
 */
using System;
using System.Xml;
using BeHwApiProvider;

namespace CommunicationServer.Protocols
{
    public class CommandParser : NodeHelper
    {
        #region Strings
        private const string TypeString = "Type";
        private const string ResponseTypeString = "ResponseType";

        private const string RootNodeName = "CommandRoot";

        //READ WRITE
        private const string SuccessMessageString = "SuccessMessage";
        private const string ErrorMessageString = "ErrorMessage";
        #endregion
        private TerminalInfo m_TerminalInfo;
        /// <summary>
        /// The field initializer runs before either constructor body, so the factory exists when
        /// TerminalInfo is created.
        /// </summary>
        IBeHwApiFactory m_HwApiFactory = new BeHwApiFactory();

        public CommandParser()
        {
            // The no-argument base constructor leaves m_XmlDocument null, so the document must be
            // built here before TerminalInfo receives it.
            m_XmlDocument = InitializeCommandDocument();
            m_TerminalInfo = new TerminalInfo(ref m_XmlDocument, m_HwApiFactory.Create());
        }

        public CommandParser(ref XmlDocument xmlDocument) : base(ref xmlDocument)
        {
            m_TerminalInfo = new TerminalInfo(ref m_XmlDocument, m_HwApiFactory.Create());
        }

        private XmlDocument InitializeCommandDocument()
        {
            var xmlDocument = new XmlDocument();
            XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement rootElement = xmlDocument.CreateElement(RootNodeName);
            // The declaration is inserted while DocumentElement is still null, which places it as
            // the document's first node. The root is then appended after it, giving an xml
            // declaration followed by an empty CommandRoot.
            xmlDocument.InsertBefore(xmldecl, xmlDocument.DocumentElement);

            xmlDocument.AppendChild(rootElement);
            return xmlDocument;
        }

        public XmlDocument GetCommandDocument()
        {
            return m_XmlDocument;
        }

        #region Properties
        public CommandTypes CommandType 
        {
            get
            {
                return GetCommandTypeInAttribute(TypeString);
            }
            set
            {
                SetCommandTypeAttribute(TypeString, value);
            }
        }

        public CommandTypes ResponseType
        {
            get
            {
                return GetCommandTypeInAttribute(ResponseTypeString);
            }
            set
            {
                SetCommandTypeAttribute(ResponseTypeString, value);
            }
        }

        public TerminalInfo TerminalInfo
        {
            get
            {
                return m_TerminalInfo;
            }
        }

        public string Success
        {
            get
            {
                return GetCommandValue(CommandEnum.Success, SuccessMessageString);
            }
            set
            {
                AddCommand(CommandEnum.Success, CommandDataType.Attribute, SuccessMessageString, value);
            }
        }

        public string Error
        {
            get
            {
                return GetCommandValue(CommandEnum.Error, ErrorMessageString);
            }
            set
            {
                AddCommand(CommandEnum.Error, CommandDataType.Attribute, ErrorMessageString, value);
            }
        }            
        #endregion

        #region Methods
        public void AddCommand(CommandEnum command, CommandDataType dataType, string name, string value)
        {
            // When no element has a Type equal to the command's name, one is created with that
            // Type and appended to LastChild, then the value is written. For example, setting
            // Error on an empty CommandRoot yields CommandRoot containing Error Type="Error"
            // ErrorMessage="...".
            if (RootNode == null)
                return;

            string commandString = command.ToString();
            var xmlElement = GetXmlElement(commandString);
            if (xmlElement == null)
            {
                xmlElement = m_XmlDocument.CreateElement(commandString);
                xmlElement.SetAttribute(TypeString, commandString);
                LastChild.AppendChild(xmlElement);
            }
            SetCommand(command, dataType, name, value);
        }



        public string GetCommand(CommandEnum command, CommandDataType dataType, string attribute)
        {
            if (RootNode == null)
                return string.Empty;

            var xmlElement = GetXmlElement(command.ToString());
            if (xmlElement == null)
                return string.Empty;

            switch (dataType)
            {
                // Attribute returns one attribute of the command element, empty when absent.
                // ChildNode returns the element's whole inner XML and ignores the attribute
                // argument. Any other value gives an empty string.
                case CommandDataType.Attribute:
                    return xmlElement.GetAttribute(attribute);

                case CommandDataType.ChildNode:
                    return xmlElement.InnerXml;
            }
            return string.Empty;
        }

        public string GetCommandAttribute(string identifier, string name)
        {
            if (RootNode != null)
            {
                // TypeXPath starts with //, so this finds the first element anywhere in the
                // document whose Type matches. It returns an empty string when there is none.
                var node = RootNode.SelectSingleNode(String.Format(TypeXPath, identifier));
                var element = node as XmlElement;
                if (element != null)
                {
                    return element.GetAttribute(name);                    
                }                
            }
            return "";
        }

        public string GetNodeAttribute(
            XmlElement xmlElement, 
            string nodeType, 
            string nodeID, 
            string nodeValue, 
            string attributeName)
        {
            // Searches case-sensitively below xmlElement for a nodeType element whose nodeID
            // attribute equals nodeValue. It returns that element's attributeName value, or an
            // empty string if no such element exists.
            var element = GetNode(xmlElement, nodeType, nodeID, nodeValue, true);

            if (element == null)
                return String.Empty;

            return element.GetAttribute(attributeName);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Gets the Command Type from the CommandRoot Element
        /// </summary>
        /// <param name="attribute"></param>
        /// <returns></returns>
        private CommandTypes GetCommandTypeInAttribute(string attribute)
        {
            if (RootNode == null || RootNode.GetAttribute(attribute) == String.Empty)
                return CommandTypes.None;

            // Enum.Parse is case-sensitive here, so a root value such as "terminalinfo" throws
            // ArgumentException rather than mapping to TerminalInfo.
            return (CommandTypes)Enum.Parse(typeof(CommandTypes), RootNode.GetAttribute(attribute), false);
        }

        /// <summary>
        /// Sets the Command Type in the CommandRoot Element
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="commandType"></param>
        private void SetCommandTypeAttribute(string attribute, CommandTypes commandType)
        {
            if (RootNode == null)
                return;

            RootNode.SetAttribute(attribute, commandType.ToString());
        }

        private string GetCommandValue(CommandEnum command, string message)
        {
            var xmlElement = GetXmlElement(command.ToString());
            if (xmlElement == null)
            {
                return string.Empty;
            }
            return xmlElement.GetAttribute(message);
        }

        private XmlElement GetXmlElement(string elementName)
        {
            var node = RootNode.SelectSingleNode(String.Format(TypeXPath, elementName));
            return node as XmlElement;
        }

        private void SetCommand(CommandEnum command, CommandDataType dataType, string name, string value)
        {
            // Attribute sets name=value on the element with the command's Type. ChildNode instead
            // appends a new child element called name, so repeated calls add siblings rather than
            // replacing one.
            switch (dataType)
            {
                case CommandDataType.Attribute:
                    SetNodeAttribute(command.ToString(), name, value);
                    break;

                case CommandDataType.ChildNode:
                    SetCommandNode(command.ToString(), name, value);
                    break;
            }
        }

        private void SetCommandNode(string parentName, string name, string value)
        {
            if (RootNode == null)
                return;

            var newNode = m_XmlDocument.CreateElement(name);
            newNode.SetAttribute(TypeString, name);  //Hardcoded attribute type.
            // InnerXml parses value as markup: plain text works, but text that is not a
            // well-formed XML fragment makes this throw XmlException.
            newNode.InnerXml = value;

            var parentNode = GetXmlElement(parentName);
            if (parentNode == null)
                return;

            parentNode.AppendChild(newNode);
        }

        #endregion
    }
}
