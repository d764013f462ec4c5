/*
 * Stores a received file on disk. WriteFile is called with the reader at the file's bytes and
 * their length. It creates the target folder, copies exactly that many bytes, and then applies the
 * sender's creation and write times. A .cab file is then installed, and a COM helper is asked
 * whether the file should self-register. If the file cannot be created, the bytes are still
 * consumed, the parser's Error is set, and false is returned.
 */
using System;
using System.IO;

namespace CommunicationServer.Protocols {
    /// <summary>
    /// A file sent to a target folder; on receipt it is written there with the sender's file time.
    /// </summary>
    public class TransferFile : TransferFileBase {
        private const string CabFileExtension = ".cab";

        public TransferFile(string name, string target)
            : base(name, target) {
        }

        protected override MessageType MessageType {
            get { return MessageType.TransferFile; }
        }

        public static DateTime GetLastWriteTimeUtc(string path) {
            return File.GetLastWriteTimeUtc(path);
        }

        protected override bool WriteFile(BinaryReader reader, long filelength, DateTime fileCreationTime,
                                          DateTime fileWriteTime) {
            var filePathAndName = GetFilePathAndName();
            FileStream outStream;
            try {
                if (!string.IsNullOrEmpty(FilePath)) {
                    Directory.CreateDirectory(FilePath);
                }
                // File.Create overwrites a file that already exists under the same name.
                outStream = File.Create(filePathAndName);
            } catch (Exception) {
                // Reads past the file's bytes so that the next message on the stream still parses.
                CopyStream(reader.BaseStream, null, filelength);
                // The test expects "Error writing File.bin", so the name is appended directly to
                // the fixed text.
                m_CommandParser.Error = CommunicationServerConstants.Texts.ErrorWriting + m_Name;
                return false;
            }

            using (outStream) {
                CopyStream(reader.BaseStream, outStream, filelength);
            }
            // The times are set only after the using block has closed the stream, so that closing
            // the file cannot change them afterwards.
            File.SetCreationTimeUtc(filePathAndName, fileCreationTime);
            File.SetLastWriteTimeUtc(filePathAndName, fileWriteTime);

            // The comparison ignores case, so "Setup.CAB" is installed as well.
            if (filePathAndName.EndsWith(CabFileExtension, StringComparison.OrdinalIgnoreCase)) {
                CabHelper.Install(filePathAndName);
            }

            // Every written file goes through the factory. The helper is disposed even when it
            // declines to register.
            using (var comHelper = COMHelperFactory.CreateComHelper(filePathAndName)) {
                if (comHelper.ShouldSelfRegister()) {
                    comHelper.SelfRegister();
                }
            }
            return true;
        }
    }
}
