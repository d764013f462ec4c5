/*
 * Handles a received command document. ProcessCommand runs after the base class has loaded the
 * XML, reads the command type from the parser and dispatches to a handler. Each handler raises a
 * status message and turns the root into a response: CommandType becomes Response and ResponseType
 * names the handled command. Some handlers also act on the device. The delete-files path
 * uninstalls listed cabs, updates the preload IME registry value and rewrites font link registry
 * values, then deletes files under the listed directories except those on a keep list. Per-file
 * errors go into the document's Error element instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunicationServer.Protocols.Interfaces.Events;
using System.Xml;

namespace CommunicationServer.Protocols
{
    public class Command : InformationDocument
    {
        /// <summary>
        /// Created on first use by CommandsParser over this document's XmlDocument, so every change
        /// made through the parser lands in the same document object.
        /// </summary>
        private CommandParser m_CommandParser;

        public Command(XmlDocument xmlDocument) : base(xmlDocument, MessageType.Command)
        {
        }

        protected override void ProcessCommand()
        {
            // None and Response need no action, so an already answered document passes through
            // unchanged. Any type not listed here goes to UnknownCommand.
            switch (CommandsParser.CommandType)
            {
                case CommandTypes.None:
                case CommandTypes.Response:
                    break;

                case CommandTypes.TerminalInfo:
                    GetTerminalInfo();
                    break;

                case CommandTypes.DeleteFiles:
                    DeleteFiles();
                    break;

                case CommandTypes.TransferReady:
                    TransferReady();
                    break;

                case CommandTypes.FileBackup:
                    BackupFile();
                    break;

                default:
                    UnknownCommand();
                    break;
            }
        }

        private CommandParser CommandsParser
        {
            get
            {
                if (m_CommandParser == null)
                {
                    m_CommandParser = new CommandParser(ref m_XmlDocument);
                }
                return m_CommandParser;
            }
        }

        private string SendingTerminalInfoText { get { return "Sending terminal info"; } }
        private string DeletingFilesText { get { return "Deleting files"; } }
        private string ErrorDeletingFilesText { get { return "Error deleting {0} ({1})."; } }
        private string SendingFilesText { get { return "Sending files"; } }
        private string TransferReadyText { get { return "Transfer Ready"; } }
        private string CorruptDocumentText { get { return "Corrupt document"; } }
        private string UnknownCommandText { get { return "Unknown command"; } }

        private void GetTerminalInfo()
        {
            FireMessageReceiving(new ObjectEventArgs(SendingTerminalInfoText));
            // Only the root attributes change. The document becomes a Response, and its
            // ResponseType tells the other side which request it answers.
            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.TerminalInfo;
        }

        private void DeleteFiles()
        {
            FireMessageReceiving(new ObjectEventArgs(DeletingFilesText));
            // The response attributes are set before any work starts, so the reply is a
            // DeleteFiles response even when later steps add an Error.
            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.DeleteFiles;            

            UninstallCabs();

            //Update IME only if changed.
            UpdatePreloadIMEValue();

            //Resore the font keyboard cab's linked fonts.
            SetFontLinkRegistryData();

            // Each child of the DirectoryInfo element names a directory in its Name attribute, and
            // directories that don't exist are skipped. For the rest, every file in the tree is
            // collected first and then deleted unless that directory element lists it to keep.
            var directoryInfo = GetDirectoryInfo();
            if (directoryInfo == null)
                return;

            foreach (XmlNode directoryNode in directoryInfo.ChildNodes)
            {
                var directoryElement = directoryNode as XmlElement;
                if (directoryElement != null)
                {
                    var directory = directoryElement.GetAttribute("Name");
                    if (!Directory.Exists(directory))
                        continue;

                    var fileList = new List<string>();
                    GetFiles(directory, fileList);

                    DeleteFiles(directoryElement, fileList.ToArray());
                }
            }
        }

        private void SetFontLinkRegistryData()
        {
            var fontLinkParent = GetFontLinkParentElement();
            // Without a FontLinkData element the registry is left alone. Otherwise all existing
            // font link values are removed first, so only the Font/Data pairs of the Link children
            // here are written back.
            if (fontLinkParent == null)
            {
                return;
            }

            //Remove all font link registry keys.
            RegistryHelper.DeleteAllFontLinkRegistryValues();

            foreach (XmlNode node in fontLinkParent.ChildNodes)
            {
                var element = node as XmlElement;
                if (element != null && element.Name == "Link")
                {
                    RegistryHelper.WriteFontLinkRegistryValues(element.GetAttribute("Font"), element.GetAttribute("Data"));
                }
            }
        }

        private void UpdatePreloadIMEValue()
        {
            //Update IME only if changed.
            var defaultIME = GetDefaultIMEInfo();
            // Compares the document's DefaultIME attribute with the Default value under HKCU
            // keyboard layout\Preload\2, and writes and flushes only when they differ. Without a
            // TerminalSettings element GetDefaultIMEInfo returns an empty string, which is
            // compared like any other value.
            var oldIME = RegistryHelper.GetRegistryKeyValue(Microsoft.Win32.Registry.CurrentUser, @"keyboard layout\Preload\2", "Default");

            if (defaultIME != oldIME)
            {
                RegistryHelper.SetRegistryKeyValue(Microsoft.Win32.Registry.CurrentUser, @"keyboard layout\Preload\2", "Default", defaultIME);
                RegistryHelper.FlushRegistry();
            }
        }

        private void UninstallCabs() {
            var uninstallCabsElement = GetUninstallCabInfo();
            if (uninstallCabsElement == null)
                return;

            // A cab is removed only if an Uninstall attribute names it and it is also in the
            // installed list. Children without the attribute, or with an empty value, are skipped.
            var installedCabs = RegistryHelper.GetInstalledCabs();            

            foreach (XmlNode directoryNode in uninstallCabsElement.ChildNodes)
            {
                var attribute = directoryNode.Attributes.GetNamedItem("Uninstall");               

                if (attribute != null)
                {
                    string cabName = attribute.Value;
                    if (String.IsNullOrEmpty(cabName))
                        continue;

                    if (installedCabs.Contains(cabName))
                    {
                        UninstallCab(cabName);
                    }
                }
            }
        }

        private static void UninstallCab(string cabName)
        {
            if (String.IsNullOrEmpty(cabName))
                return;

            var path = RegistryHelper.GetUnloadFilePath(cabName);
            var cabStatus = RegistryHelper.GetCabMarkedForDeleteValue(cabName);
            // An empty or "1" marker uninstalls the cab now. Any other marker leaves it installed
            // and, if its unload file is still present, marks it for deletion again.
            if (String.IsNullOrEmpty(cabStatus) || cabStatus == "1")
            {
                CabHelper.Uninstall(path, cabName);
            }
            else
            {
                //If a keyboard is marked for deletion, now try to remove it and reset marking if not possible.
                if (!String.IsNullOrEmpty(path) && File.Exists(path))
                    RegistryHelper.MarkKeyboardForDelete(cabName);
            }
        }

        private void GetFiles(string directory, List<string> fileList)
        {
            // Works depth first: files of subdirectories are added before the directory's own
            // files. For a tree a/x and a/b/y the list is y, then x.
            string[] directories = Directory.GetDirectories(directory);
            foreach (string dir in directories)
            {
                GetFiles(dir, fileList);
            }

            string[] directoryFiles = Directory.GetFiles(directory);
            foreach (string file in directoryFiles)
            {
                fileList.Add(file);
            }
        }

        private void DeleteFiles(XmlElement directoryElement, String[] files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file) && !IsInKeepList(directoryElement, file))
                {
                    try
                    {
                        // Each file is first loaded as a module. If it exports DllRegisterServer,
                        // its self-unregistration is called so that its COM registration is
                        // removed. The using block disposes the helper, which frees the module,
                        // before File.Delete runs.
                        using (var comHelper = COMHelperFactory.CreateComHelper(file))
                        {
                            if (comHelper.ShouldSelfRegister())
                            {
                                comHelper.SelfUnregister();
                            }
                        }
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // A failure records an Error message and the loop moves on to the next
                        // file. Each new error overwrites the same ErrorMessage attribute, so only
                        // the last one is kept.
                        CommandsParser.Error = string.Format(ErrorDeletingFilesText, file, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// A file is kept when the directory element has a File child whose Name matches the file's
        /// short name. The folder part of the path is ignored.
        /// </summary>
        private bool IsInKeepList(XmlElement directoryElement, string fileWithPath)
        {
            if (directoryElement == null)
                return false;

            // Verify that the file to remove is not to be stored.
            var fileName = Path.GetFileName(fileWithPath);

            var fileElement = GetFileElement(directoryElement, fileName);
            if (fileElement == null)
                return false;

            var name = fileElement.GetAttribute("Name");
            return !String.IsNullOrEmpty(name);
        }

        private XmlElement GetUninstallCabInfo()
        {
            // Looks anywhere under the root for an UninstallCab element with Uninstall="Cab". Its
            // children carry the cab names in their own Uninstall attributes.
            return CommandsParser.GetNode(CommandEnum.UninstallCab.ToString(), "Uninstall", "Cab", true);
        }

        private String GetDefaultIMEInfo()
        {
            return CommandsParser.GetNodeAttributeFromName(CommandEnum.TerminalSettings.ToString(), "DefaultIME");
        }

        private XmlElement GetDirectoryInfo()
        {
            // Looks for a DirectoryInfo element whose Name attribute is also "DirectoryInfo",
            // compared case-sensitively.
            return CommandsParser.GetNode(CommandEnum.DirectoryInfo.ToString(), "Name", CommandEnum.DirectoryInfo.ToString(), true);
        }

        private XmlElement GetFontLinkParentElement()
        {
            return CommandsParser.GetNode(CommandEnum.FontLinkData.ToString(), "Name", CommandEnum.FontLinkData.ToString(), true);
        }

        /// <summary>
        /// The short name is lowercased before the XPath match, so file A.TXT matches File
        /// Name="a.txt" but not Name="A.txt". Only direct or nested File descendants of this
        /// directory element are searched.
        /// </summary>
        private XmlElement GetFileElement(XmlElement directoryElement, string shortName)
        {
            return CommandsParser.GetNode(directoryElement, "File", "Name", shortName, false);
        }

        private void BackupFile()
        {
            FireMessageReceiving(new ObjectEventArgs(SendingFilesText));

            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.FileBackup;
        }

        protected virtual void TransferReady()
        {
            FireMessageReceiving(new ObjectEventArgs(TransferReadyText));

            CommandsParser.CommandType = CommandTypes.Response;
            CommandsParser.ResponseType = CommandTypes.TransferReady;

            // Besides answering, writes the preload registry keys through RegistryHelper.
            RegistryHelper.SetPreloadRegistryKeys();
        }

        private void UnknownCommand()
        {
            // CommandType here is the base class's string from the root's CommandType attribute,
            // not the parser's Type. An empty value, including a missing attribute, is reported as
            // a corrupt document.
            if (CommandType == String.Empty)
            {
                CommandsParser.Error = CorruptDocumentText;
            }
            else
            {
                CommandsParser.Error = UnknownCommandText;
            }
        }
    }
}
