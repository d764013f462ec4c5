/*
 * Builds the terminal-description part of a command XML document by reading hardware,
 * operating-system, registry and file-system facts and writing them into the nodes the base helper
 * manages. The constructor does all the gathering, and only for a TerminalInfo command; each part
 * is filled only when the incoming document does not already carry it, so values already present
 * are kept. The properties read and write attributes on the TerminalData and TerminalSettings
 * nodes, while system information, installed cabs and directory listings become child elements.
 * The Has* properties decide which parts still need gathering, and HasCabInfo also reloads the
 * cached cab list from the document as a side effect. Directory listings differ by platform: on a
 * PC only the active project folder is listed, while on Windows CE every requested folder is
 * listed by its own name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using BeHwApiProvider;
using Microsoft.Win32;
using Utilities;
using Utilities.Validation;

namespace CommunicationServer.Protocols {
    public class TerminalInfo : NodeHelper {
        /// <summary>
        /// Part names used as attribute names or element names in the document, through ToString().
        /// </summary>
        public enum TerminalInfoPart {
            TerminalBrandName,
            NeoProcessId,
            NeoProcessName,
            DirectoryInfo,
            FlashDriveProjectGuid,
            StorageCardProjectGuid,
            TerminalBrandID,
            TerminalHwID,
            ImageVersion,
            InstalledCabs,
            ActiveIME,
            IsWindowsCE,
            IsPC,
            SystemInformation,
            ActiveProjectProjectGuid,
            DefaultProjectPath
        }

        /// <summary>
        /// Keys of the system information dictionary, which also become child element names under
        /// the SystemInformation node.
        /// </summary>
        public enum SystemInformationEnum {
            SystemEnvironmentVersion,
            SystemEnvironmentOSVersionPlatform,
            SystemEnvironmentOSVersionVersion,
            ScreenPrimaryScreenBounds,
            LogicalDrivesAndFreeSpace
        }

        private const string TerminalDataNodeType = "TerminalData";

        [DllImport("BeHwApi", EntryPoint = "GetImageVersionString")]
        private static extern bool BeHWAPI_GetImageVersionString(ushort[] lpsz, Int32 nBufferSize);

        [DllImport("BeHwApi", EntryPoint = "GetImageVersion")]
        private static extern int
            BeHWAPI_GetImageVersion(ref int versionMajor, ref int versionMinor, ref int versionBuild);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetDiskFreeSpace(String lpRootPathName,
                                                    out UInt32 lpSectorsPerCluster,
                                                    out UInt32 lpBytesPerSector,
                                                    out UInt32 lpNumberOfFreeClusters,
                                                    out UInt32 lpTotalNumberOfClusters);

        [DllImport("kernel32.dll")]
        private static extern uint GetLogicalDriveStrings(uint nBufferLength, [Out] char[] lpBuffer);

        public const string FirstStorageCardPath = @"\Storage Card";
        public const string SecondStorageCardPath = @"\Storage Card2";

        public const string NoPreloadedIME = @"No preloaded IME";

        private const string FlashDriveProjectPath = @"\FlashDrive\Project\";
        private const string StorageCardProjectPath = @"\Storage Card\Project\";
        private const string ProjectXmlFileName = @"Project.xml";

        /// <summary>
        /// Set only when the document has a root node; when the constructor returns early it stays
        /// null.
        /// </summary>
        private readonly IBeHwApi m_BeHwApi;

        /// <summary>
        /// Cache filled from the document by HasCabInfo, which clears and refills it on every read.
        /// </summary>
        private List<string> m_InstalledCabs;
        /// <summary>
        /// Cache filled lazily from the document by SystemInformation; it is reloaded only while it
        /// is empty.
        /// </summary>
        private Dictionary<string, string> m_SystemInformation;
        private const string TerminalSettings = @"TerminalSettings";

        public TerminalInfo(ref XmlDocument xmlDocument, IBeHwApi hwApi)
            : base(ref xmlDocument) {
            // Without a root node there is nothing to fill, and the hardware API is not even
            // checked.
            if (RootNode == null) {
                return;
            }

            Assert.IsNotNull(hwApi);
            m_BeHwApi = hwApi;

            string xmlType = RootNode.GetAttribute("Type");
            // A document with no Type attribute is left untouched.
            if (string.IsNullOrEmpty(xmlType)) {
                return;
            }

            // The parse is case-sensitive and throws for a type name that is not a CommandTypes
            // member; only the TerminalInfo type gathers anything.
            var commandType = (CommandTypes) Enum.Parse(typeof (CommandTypes), xmlType, false);
            switch (commandType) {
                case CommandTypes.TerminalInfo:
                    // IsWindowsCE is written only together with the brand name, so a document that
                    // already has a brand name keeps whatever IsWindowsCE it has.
                    if (string.IsNullOrEmpty(TerminalBrandName)) {
                        IsWindowsCE = IsWinCEPlatform;
                        TerminalBrandName = m_BeHwApi.BrandTypeName;
                    }

                    if (string.IsNullOrEmpty(TerminalBrandID)) {
                        TerminalBrandID = m_BeHwApi.BrandId.ToString();
                    }

                    if (string.IsNullOrEmpty(TerminalHwID)) {
                        TerminalHwID = m_BeHwApi.HwType.ToString();
                    }

                    if (string.IsNullOrEmpty(ImageVersion)) {
                        ImageVersion = GetImageVersion();
                    }

                    if (string.IsNullOrEmpty(ActiveIME)) {
                        ActiveIME = GetActiveIME();
                    }


                    // On Windows CE HasSystemInformation is always true, so this block and the
                    // IsPC assignment run only on other platforms; on CE, IsPC then reads as false
                    // because the attribute is absent.
                    if (!HasSystemInformation) {
                        IsPC = IsWinCEPlatform == false;
                        XmlElement systemInformation = AddNode(RootNode, TerminalInfoPart.SystemInformation.ToString(),
                                                               "Name",
                                                               TerminalInfoPart.SystemInformation.ToString(), true);
                        Dictionary<string, string> systemInformationDictionary = GetSystemInformation();
                        foreach (KeyValuePair<string, string> aSystemInformation in systemInformationDictionary) {
                            AddNode(systemInformation, aSystemInformation.Key, "Value", aSystemInformation.Value, true);
                        }
                    }

                    // Listings are produced only for the folders the request placed under its
                    // DirectoryInfo element; IsPC here is the attribute value, written above or
                    // already present in the document.
                    if (!HasFileInfo) {
                        var xmlElement =
                            RootNode.SelectSingleNode(string.Format(TypeXPath,
                                                                    CommandEnum.DirectoryInfo.ToString())) as
                            XmlElement;
                        if (xmlElement != null) {
                            if (IsPC) {
                                DefaultProjectPath = RegistryHelper.GetRegistryKeyValuePC(Registry.LocalMachine,
                                                                                          @"SOFTWARE\Beijers\Project",
                                                                                          "DefaultProjectPath",
                                                                                          string.Empty);
                                GetPCFileInfo(xmlElement);
                            } else {
                                GetCEFileInfo(xmlElement);
                            }
                        }
                    }

                    // Reading HasCabInfo also refills InstalledCabs from any cab elements already
                    // in the document.
                    if (!HasCabInfo) {
                        XmlElement cabInfo = AddNode(RootNode,
                                                     TerminalInfoPart.InstalledCabs.ToString(),
                                                     "Name", TerminalInfoPart.InstalledCabs.ToString(), true);
                        List<string> installedCabs = RegistryHelper.GetInstalledCabs();
                        foreach (string cab in installedCabs) {
                            AddNode(cabInfo, "Cab", "Name", cab, true);
                        }
                    }

                    // A GUID is written only when the Project.xml file exists and yields exactly
                    // one Guid element; otherwise the attribute stays absent.
                    if (string.IsNullOrEmpty(FlashDriveProjectGuid)) {
                        var flashGuid = GetFlashDriveProjectGuid();
                        if (!string.IsNullOrEmpty(flashGuid)) {
                            FlashDriveProjectGuid = flashGuid;
                        }
                    }

                    if (string.IsNullOrEmpty(StorageCardProjectGuid)) {
                        var storageCardGuid = GetStorageCardProjectGuid();
                        if (!string.IsNullOrEmpty(storageCardGuid)) {
                            StorageCardProjectGuid = storageCardGuid;
                        }
                    }

                    if (string.IsNullOrEmpty(ActiveProjectProjectGuid)) {
                        var activeProjectGuid = GetActiveProjectProjectGuid();
                        if (!string.IsNullOrEmpty(activeProjectGuid)) {
                            ActiveProjectProjectGuid = activeProjectGuid;
                        }
                    }

                    break;
            }
        }

        private static bool IsWinCEPlatform {
            get { return Environment.OSVersion.Platform == PlatformID.WinCE; }
        }

        /// <summary>
        /// Tries the string form of the image version first and falls back to the numeric
        /// major.minor.build form; a missing native library or entry point makes the code move on
        /// to the next try, and off Windows CE the result is empty.
        /// </summary>
        private string GetImageVersion() {
            string imageVersion = string.Empty;
            if (IsWinCEPlatform) {
                try {
                    // The buffer holds UTF-16 code units; characters are copied up to the first
                    // zero unit, which ends the native string.
                    var nImageVResStrSize = 100;
                    var lpszImageVersionResource = new ushort[nImageVResStrSize];

                    if (BeHWAPI_GetImageVersionString(lpszImageVersionResource, nImageVResStrSize)) {
                        var sb = new StringBuilder();

                        for (int i = 0; lpszImageVersionResource[i] != 0; i++) {
                            sb.Append((char) lpszImageVersionResource[i]);
                        }
                        return sb.ToString();
                    }
                } catch (DllNotFoundException) {
                } catch (MissingMethodException) {
                }

                try {
                    int nMajorVersion = 0;
                    int nMinorVersion = 0;
                    int nBuildVersion = 0;
                    // The return value is ignored, so a failing call still yields the initial
                    // zeros as "0.0.0".
                    BeHWAPI_GetImageVersion(ref nMajorVersion, ref nMinorVersion, ref nBuildVersion);
                    return string.Format("{0}.{1}.{2}", nMajorVersion, nMinorVersion, nBuildVersion);
                } catch (DllNotFoundException) {
                } catch (MissingMethodException) {
                }
            }
            return imageVersion;
        }

        public bool IsWindowsCE {
            // A missing attribute makes bool.Parse throw ArgumentNullException and text other than
            // True or False makes it throw FormatException; both read as false.
            get {
                bool result = false;
                try {
                    result = bool.Parse(GetNodeAttribute(TerminalDataNodeType,
                                                         TerminalInfoPart.IsWindowsCE.ToString()));
                } catch (ArgumentNullException) {
                    result = false;
                } catch (FormatException) {
                    result = false;
                }
                return result;
            }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.IsWindowsCE.ToString(), value.ToString()); }
        }

        public bool IsPC {
            // Same parsing as IsWindowsCE: absent or unparsable text reads as false.
            get {
                bool result = false;
                try {
                    result = bool.Parse(GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.IsPC.ToString()));
                } catch (ArgumentNullException) {
                    result = false;
                } catch (FormatException) {
                    result = false;
                }
                return result;
            }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.IsPC.ToString(), value.ToString()); }
        }

        public string TerminalBrandName {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandName.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandName.ToString(), value); }
        }

        public string TerminalBrandID {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandID.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalBrandID.ToString(), value); }
        }

        public string TerminalHwID {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalHwID.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.TerminalHwID.ToString(), value); }
        }

        public string ImageVersion {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ImageVersion.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ImageVersion.ToString(), value); }
        }

        public string FlashDriveProjectGuid {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.FlashDriveProjectGuid.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.FlashDriveProjectGuid.ToString(), value); }
        }

        public string StorageCardProjectGuid {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.StorageCardProjectGuid.ToString()); }
            set { SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.StorageCardProjectGuid.ToString(), value); }
        }

        public string ActiveProjectProjectGuid {
            get { return GetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ActiveProjectProjectGuid.ToString()); }
            set {
                SetNodeAttribute(TerminalDataNodeType, TerminalInfoPart.ActiveProjectProjectGuid.ToString(), value);
            }
        }

        /// <summary>
        /// Stored on the TerminalSettings node instead of TerminalData, like DefaultProjectPath.
        /// </summary>
        public string ActiveIME {
            get { return GetNodeAttribute(TerminalSettings, TerminalInfoPart.ActiveIME.ToString()); }
            set { SetNodeAttribute(TerminalSettings, TerminalInfoPart.ActiveIME.ToString(), value); }
        }

        public string DefaultProjectPath {
            get {
                return GetNodeAttribute(TerminalSettings, TerminalInfoPart.DefaultProjectPath.ToString());
            }
            set {
                SetNodeAttribute(TerminalSettings, TerminalInfoPart.DefaultProjectPath.ToString(), value);
            }
        }

        /// <summary>
        /// Always reports true on Windows CE, so system information is never gathered there.
        /// </summary>
        public bool HasSystemInformation {
            get {
                if (IsWinCEPlatform) {
                    return true;
                }
                return SystemInformation.Count > 0;
            }
        }

        public Dictionary<string, string> SystemInformation {
            // An empty cache is reloaded from the document on each read, so information added to
            // the document after an empty read is picked up by the next read.
            get {
                if (m_SystemInformation == null) {
                    m_SystemInformation = new Dictionary<string, string>();
                }
                if (m_SystemInformation.Count == 0) {
                    XmlElement systemInformationElement = GetSystemInformationInfo();

                    if (systemInformationElement == null) {
                        return m_SystemInformation;
                    }

                    foreach (XmlElement systemInfo in systemInformationElement.ChildNodes) {
                        // Each child element contributes its element name as the key and its Value
                        // attribute as the value; Dictionary.Add throws if two children share a
                        // name.
                        m_SystemInformation.Add(systemInfo.Name, systemInfo.Attributes.GetNamedItem("Value").Value);
                    }
                }
                return m_SystemInformation;
            }
        }

        public List<string> InstalledCabs {
            get {
                if (m_InstalledCabs == null) {
                    m_InstalledCabs = new List<string>();
                }
                return m_InstalledCabs;
            }
        }

        /// <summary>
        /// True only if some listed folder already contains at least one File element; folders with
        /// no files count as no file info.
        /// </summary>
        public bool HasFileInfo {
            get {
                XmlElement directoryInfo = GetDirectoryInfo();
                if (directoryInfo == null) {
                    return false;
                }
                XmlNodeList folderList = directoryInfo.SelectNodes("Folder/File");

                return folderList.Count > 0;
            }
        }

        public bool HasCabInfo {
            // Clears first so the list reflects only the cab elements currently in the document
            // and does not build up across reads.
            get {
                InstalledCabs.Clear();
                XmlElement installedCabsInfo = GetInstalledCabsInfo();
                if (installedCabsInfo == null) {
                    return false;
                }
                XmlNodeList nodeList = installedCabsInfo.SelectNodes("Cab");
                foreach (XmlNode node in nodeList) {
                    InstalledCabs.Add(node.Attributes.GetNamedItem("Name").Value);
                }
                return nodeList.Count > 0;
            }
        }

        /// <summary>
        /// Returns null when the file has no entry in the directory listing.
        /// </summary>
        public DatabaseInfo GetDatabaseInfo(string databaseFilePath) {
            XmlElement fileElement = GetFileFromXml(databaseFilePath);
            if (fileElement != null) {
                return new DatabaseInfo(fileElement);
            }

            return null;
        }

        /// <summary>
        /// Finds the File element for a path within the listing that GetPCFileInfo or GetCEFileInfo
        /// produced.
        /// </summary>
        public XmlElement GetFileFromXml(string filePath) {
            string folder = Path.GetDirectoryName(filePath);
            // On CE the Folder elements are named by directory path with a trailing separator,
            // e.g. "\FlashDrive\Project\db.sdf" is looked up as folder "\FlashDrive\Project\" and
            // file "db.sdf".
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                folder = folder + Path.DirectorySeparatorChar;
            }

            string name = Path.GetFileName(filePath);
            // On a PC only the active project folder is listed, under the fixed name
            // "activeproject", so the directory part of the path is ignored.
            if (IsPC) {
                folder = "activeproject";
            }

            var folderElement = GetNode("Folder", "Name", folder, false);
            var fileElement = GetNode(folderElement, "File", "Name", name, false);
            return fileElement;
        }

        /// <summary>
        /// Reads the second preloaded keyboard layout from the current user's registry on Windows
        /// CE; an empty value is reported as the NoPreloadedIME text, and other platforms report an
        /// empty string.
        /// </summary>
        private string GetActiveIME() {
            if (Environment.OSVersion.Platform == PlatformID.WinCE) {
                const string preloadKeyboardKey = "keyboard layout\\Preload\\2";
                string preLoadedIme = RegistryHelper.GetRegistryKeyValue(Registry.CurrentUser,
                                                                         preloadKeyboardKey,
                                                                         "Default");
                if (string.IsNullOrEmpty(preLoadedIme)) {
                    return NoPreloadedIME;
                }
                return preLoadedIme;
            }
            return string.Empty;
        }

        /// <summary>
        /// Collects the runtime version, OS platform and version, primary screen size and drive
        /// free space under fixed key names; the screen size is formatted as width x height, e.g.
        /// "1920x1080".
        /// </summary>
        private Dictionary<string, string> GetSystemInformation() {
            var systemInformationDictionary = new Dictionary<string, string>();

            systemInformationDictionary.Add(SystemInformationEnum.SystemEnvironmentVersion.ToString(),
                                            Environment.Version.ToString());
            systemInformationDictionary.Add(SystemInformationEnum.SystemEnvironmentOSVersionPlatform.ToString(),
                                            Environment.OSVersion.Platform.ToString());
            systemInformationDictionary.Add(SystemInformationEnum.SystemEnvironmentOSVersionVersion.ToString(),
                                            string.Format("{0}.{1}.{2}.{3}", Environment.OSVersion.Version.Major,
                                                          Environment.OSVersion.Version.Minor,
                                                          Environment.OSVersion.Version.Build,
                                                          Environment.OSVersion.Version.Revision));
            systemInformationDictionary.Add(SystemInformationEnum.ScreenPrimaryScreenBounds.ToString(),
                                            string.Format("{0}x{1}", Screen.PrimaryScreen.Bounds.Width,
                                                          Screen.PrimaryScreen.Bounds.Height));
            systemInformationDictionary.Add(SystemInformationEnum.LogicalDrivesAndFreeSpace.ToString(),
                                            GetLogicalDrivesAndFreeSpaceAsString());

            return systemInformationDictionary;
        }

        private string GetLogicalDrivesAndFreeSpaceAsString() {
            var logicalDrives = GetLogicalDrives();
            if (logicalDrives.Count == 0) {
                return string.Empty;
            }

            var logicalDrivesAndFreeSpace = new StringBuilder();
            foreach (string logicalDrive in logicalDrives) {
                if (logicalDrivesAndFreeSpace.Length > 0) {
                    logicalDrivesAndFreeSpace.Append(@";");
                }
                logicalDrivesAndFreeSpace.Append(string.Format(@"{0}@{1}", logicalDrive,
                                                               GetSizeOfLogicalDrive(logicalDrive)));
            }
            return logicalDrivesAndFreeSpace.ToString();
        }

        /// <summary>
        /// The native call fills the buffer with zero-terminated drive roots and returns the
        /// character count without the final zero, so "C:\", zero, "D:\", zero gives 8 and splits
        /// into "C:\" and "D:\".
        /// </summary>
        private List<string> GetLogicalDrives() {
            var drives = new List<string>();
            try {
                var buffer = new char[512];
                uint returnValue = GetLogicalDriveStrings(512, buffer);
                if (returnValue == 0) {
                    return drives;
                }

                int i = 0;
                for (var j = 0; j < returnValue; j++) {
                    if (buffer[j] == 0) {
                        string s = new string(buffer, i, j - i);
                        drives.Add(s);
                        i = j + 1;
                    }
                }
            } catch (Exception) {
            }
            return drives;
        }

        /// <summary>
        /// Returns free space in gigabytes as text, or a fixed message when the native call fails
        /// or throws.
        /// </summary>
        private string GetSizeOfLogicalDrive(string drive) {
            UInt32 sectorsPerCluster, bytesPerSector, freeClusters, totalClusters;
            string freeSpaceInGb = "Could not retrieve free space";
            try {
                if (!GetDiskFreeSpace(drive, out sectorsPerCluster, out bytesPerSector, out freeClusters, out totalClusters)) {
                    return freeSpaceInGb;
                }

                // The cast to long comes before the multiplication so that the product of three
                // 32-bit values does not wrap around.
                var displayFreeSpaceInBytes = (long) freeClusters*sectorsPerCluster*bytesPerSector;

                // Example: 1,000,000 free clusters of 8 sectors of 512 bytes gives 4,096,000,000
                // bytes, which divides down to 3.814697265625 GB; decimal keeps the quotient
                // unrounded.
                decimal freeSpaceInKb = displayFreeSpaceInBytes/(decimal) 1024;
                decimal freeSpaceInMb = freeSpaceInKb/1024;
                decimal freeSpaceTotalInGb = freeSpaceInMb/1024;

                freeSpaceInGb = string.Format("{0} GB", freeSpaceTotalInGb.ToString());
            } catch (Exception) {
            }
            return freeSpaceInGb;
        }

        private XmlElement GetSystemInformationInfo() {
            return GetNode(TerminalInfoPart.SystemInformation.ToString(), "Name",
                           TerminalInfoPart.SystemInformation.ToString(), true);
        }

        /// <summary>
        /// Only a folder named "activeproject" is listed, using the registry's active project path;
        /// the first such folder with an empty registry value ends the whole loop.
        /// </summary>
        private void GetPCFileInfo(XmlElement xmlElement) {
            foreach (XmlNode childNode in xmlElement.ChildNodes) {
                var folderElement = childNode as XmlElement;
                if (folderElement != null) {
                    string name = folderElement.GetAttribute("Name");
                    if (name == "activeproject") {
                        string activeProjectPath = RegistryHelper.GetRegistryKeyValuePC(Registry.LocalMachine,
                                                                                        @"SOFTWARE\Beijers\Project",
                                                                                        "ActiveProject", string.Empty);
                        if (string.IsNullOrEmpty(activeProjectPath)) {
                            return;
                        }

                        // The registry value is a file path, so it is recorded as a Path attribute
                        // and its directory is what gets listed.
                        var pathAttribute = folderElement.OwnerDocument.CreateAttribute("Path");
                        pathAttribute.Value = activeProjectPath;
                        folderElement.Attributes.Append(pathAttribute);

                        GetFileListFromPath(folderElement, Path.GetDirectoryName(activeProjectPath));
                    }
                }
            }
        }

        /// <summary>
        /// Each Folder element's Name is used directly as the directory to list.
        /// </summary>
        private void GetCEFileInfo(XmlElement xmlElement) {
            foreach (XmlNode childNode in xmlElement.ChildNodes) {
                var folderElement = childNode as XmlElement;
                if (folderElement != null) {
                    string path = folderElement.GetAttribute("Name");

                    GetFileListFromPath(folderElement, path);
                }
            }
        }

        /// <summary>
        /// A directory that does not exist leaves the folder element without children, which
        /// HasFileInfo later treats as no file info.
        /// </summary>
        private void GetFileListFromPath(XmlElement folderElement, string path) {
            if (!Directory.Exists(path)) {
                return;
            }

            GetFilesInDirectory(folderElement, path);
            GetDirectoriesInDirectory(folderElement, path);
        }

        /// <summary>
        /// Adds a File element with a last-write Date attribute for each file, plus system-table
        /// details when DatabaseHelper recognises the file as a database.
        /// </summary>
        private void GetFilesInDirectory(XmlElement folderElement, string path) {
            if (!Directory.Exists(path)) {
                return;
            }

            string[] files = Directory.GetFiles(path);

            foreach (var file in files) {
                var shortFileName = Path.GetFileName(file);

                var newFileElement = AddNode(folderElement, "File", "Name", shortFileName, false);
                AddNodeAttribute(newFileElement, "Date", GetFileTimeInIsoFormat(file));

                if (DatabaseHelper.IsDatabaseFile(file)) {
                    var databaseHelper = new DatabaseHelper(newFileElement.OwnerDocument, file);
                    databaseHelper.AddSystemTablesInfo(newFileElement);
                }
            }
        }

        /// <summary>
        /// Off Windows CE the local write time is used, so the round-trip "o" format carries the
        /// local offset.
        /// </summary>
        private string GetFileTimeInIsoFormat(string file) {
            if (Environment.OSVersion.Platform != PlatformID.WinCE) {
                return File.GetLastWriteTime(file).ToString("o");
            }

            var lastWriteTimeUtc = TransferFile.GetLastWriteTimeUtc(file);
            return lastWriteTimeUtc.ToString("o");
        }

        /// <summary>
        /// Recurses depth first: each subdirectory gets a Folder element named by the full path
        /// Directory.GetDirectories returns, its own subfolders, then its files.
        /// </summary>
        private void GetDirectoriesInDirectory(XmlElement folderElement, string path) {
            if (!Directory.Exists(path)) {
                return;
            }
            string[] directories = Directory.GetDirectories(path);

            foreach (var directory in directories) {
                var directoryElement = AddNode(folderElement, "Folder", "Name", directory, false);
                GetDirectoriesInDirectory(directoryElement, Path.Combine(path, directory));
                GetFilesInDirectory(directoryElement, directory);
            }
        }

        private XmlElement GetDirectoryInfo() {
            return GetNode(TerminalInfoPart.DirectoryInfo.ToString(), "Name",
                           TerminalInfoPart.DirectoryInfo.ToString(), true);
        }

        private XmlElement GetInstalledCabsInfo() {
            return GetNode(TerminalInfoPart.InstalledCabs.ToString(), "Name",
                           TerminalInfoPart.InstalledCabs.ToString(), true);
        }

        private string GetFlashDriveProjectGuid() {
            return GetProjectGuid(FlashDriveProjectXmlFilePath);
        }

        /// <summary>
        /// Resolves to "\FlashDrive\Project\Project.xml".
        /// </summary>
        private string FlashDriveProjectXmlFilePath {
            get { return Path.Combine(FlashDriveProjectPath, ProjectXmlFileName); }
        }

        private string GetStorageCardProjectGuid() {
            return GetProjectGuid(StorageCardProjectXmlFilePath);
        }

        /// <summary>
        /// Resolves to "\Storage Card\Project\Project.xml".
        /// </summary>
        private string StorageCardProjectXmlFilePath {
            get { return Path.Combine(StorageCardProjectPath, ProjectXmlFileName); }
        }

        private string GetActiveProjectProjectGuid() {
            return GetProjectGuid(ActiveProjectProjectXmlFilePath);
        }

        /// <summary>
        /// The registry holds the active project's file path, so Project.xml is looked for beside
        /// it; an empty value gives an empty path, which GetProjectGuid treats as a missing file.
        /// </summary>
        private string ActiveProjectProjectXmlFilePath {
            get {
                string activeProjectPath = RegistryHelper.GetRegistryKeyValuePC(Registry.LocalMachine,
                                                                                @"SOFTWARE\Beijers\Project",
                                                                                "ActiveProject", string.Empty);
                if (string.IsNullOrEmpty(activeProjectPath)) {
                    return string.Empty;
                }
                string activeProjectDirectory = Path.GetDirectoryName(activeProjectPath);
                return Path.Combine(activeProjectDirectory, ProjectXmlFileName);
            }
        }

        /// <summary>
        /// Reads the Guid children directly under the root of a project file; zero or several of
        /// them give an empty string, and malformed XML makes XElement.Load throw out of the
        /// constructor.
        /// </summary>
        private string GetProjectGuid(string path) {
            if (!File.Exists(path)) {
                return string.Empty;
            }

            XElement root = XElement.Load(path);
            IEnumerable<string> guid = from guidElement in root.Elements("Guid")
                                       select guidElement.Value;
            if (guid.Count() == 1) {
                return guid.First();
            }
            return string.Empty;
        }
    }
}
