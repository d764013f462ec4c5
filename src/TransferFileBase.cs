/*
 * Base for file transfer objects that stream one file over a binary reader or writer and record
 * the outcome in a response command document. Send writes a header of message type, file name,
 * length, last write time, a reserved integer and target path, then the file bytes; Receive reads
 * the same fields from the name onward and hands the content to WriteFile. Subclasses supply the
 * message type and must override WriteFile for a receive to succeed.
 */
using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols {
    public abstract class TransferFileBase : ITransferObject {
        private const int BufferLength = 64*1024;

        protected string m_Name;
        protected string m_Path;
        protected CommandParser m_CommandParser;
        protected abstract MessageType MessageType { get; }

        /// <summary>
        /// A missing path with a known name, or a path of "\", is replaced by the directory part of
        /// the name and cached, e.g. name "\Temp\a.txt" gives "\Temp".
        /// </summary>
        protected string FilePath {
            get {
                if ((string.IsNullOrEmpty(m_Path) && !string.IsNullOrEmpty(m_Name)) || m_Path == @"\") {
                    m_Path = Path.GetDirectoryName(m_Name);
                }
                return m_Path;
            }
        }

        /// <summary>
        /// Stays null until Receive has created the response parser.
        /// </summary>
        protected XmlDocument Xml {
            get {
                if (m_CommandParser == null) {
                    return null;
                }
                return m_CommandParser.GetCommandDocument();
            }
        }

        protected event EventHandler<ObjectEventArgs> m_MessageReceiving;

        protected event EventHandler<ObjectEventArgs> MessageReceiving {
            add { m_MessageReceiving += value; }
            remove { m_MessageReceiving -= value; }
        }

        public TransferFileBase(string name, string target) {
            m_Name = name;
            m_Path = target;
        }

        public void FireMessageReceiving(ObjectEventArgs e) {
            if (m_MessageReceiving != null)
                m_MessageReceiving(this, e);
        }

        /// <summary>
        /// Reading starts at the file name, so the message type integer that Send writes first is
        /// not read here.
        /// </summary>
        protected virtual void Receive(BinaryReader reader) {
            var updateFileTime = DateTime.Now;
            long updateFileLength = 0;
            m_CommandParser = new CommandParser();
            m_CommandParser.CommandType = CommandTypes.Response;
            m_CommandParser.ResponseType = CommandTypes.FileTransfer;
            try {
                m_Name = reader.ReadString();


                FireMessageReceiving(new ObjectEventArgs("Receiving: " + m_Name));


                updateFileLength = reader.ReadInt64();

                var strFileTime = reader.ReadString();
                // The sent time text is parsed and converted to UTC, and that single value is
                // passed as both creation and write time.
                updateFileTime = Convert.ToDateTime(strFileTime).ToUniversalTime();

                // Reserved field, read only to keep the stream in step with Send.
                reader.ReadInt32(); //retain.


                m_Path = reader.ReadString();


                // Success is recorded only if WriteFile reports true; the base WriteFile always
                // returns false.
                if (WriteFile(reader, updateFileLength, updateFileTime, updateFileTime)) {
                    m_CommandParser.Success = m_Name;
                }
            }
            catch (Exception) {
                // Any failure while reading or writing marks the response as an error for this
                // file name.
                m_CommandParser.Error = m_Name;
            }
        }

        protected virtual bool WriteFile(BinaryReader reader, long filelength, DateTime fileCreationTime,
                                         DateTime fileWriteTime) {
            return false;
        }

        protected string GetFilePathAndName() {
            return Path.Combine(FilePath, m_Name);
        }

        protected virtual void Send(BinaryWriter writer) {
            // The file is opened before the try, so an open failure propagates without flushing
            // the writer.
            var infile = File.Open(m_Name, FileMode.Open, FileAccess.Read);
            try {
                long filelength = infile.Length;

                writer.Write((int) MessageType);

                // Only the file name is sent; the receiver's target folder comes from m_Path,
                // written after the reserved field.
                writer.Write(Path.GetFileName(infile.Name));

                writer.Write(filelength);

                // Send the last write time for the file, in UTC.
                DateTime lastWriteTimeUtc = File.GetLastWriteTime(m_Name).ToUniversalTime();
                writer.Write(lastWriteTimeUtc.ToString("o"));

                //retain for later.
                writer.Write(0);
                writer.Write(m_Path);
                CopyStream(infile, writer.BaseStream, filelength);
            }
            finally {
                // The file is closed and the writer flushed even when sending fails partway.
                infile.Close();
                writer.Flush();
            }
        }

        protected string Name {
            get {
                return new FileInfo(m_Name).Name;
            }
        }

        /// <summary>
        /// Copies exactly filelength bytes in chunks of at most 64 KB through the shared buffer; a
        /// source that ends early throws EndOfStreamException, and a null destination just consumes
        /// the bytes.
        /// </summary>
        protected void CopyStream(Stream inStream, Stream outStream, long filelength) {
            int length = 0;
            while (filelength > 0) {
                length = BufferLength < filelength ? BufferLength : (int) filelength;

                int numOfBytesRead = inStream.Read(m_Buffer, 0, length);
                if (numOfBytesRead == 0)
                    throw new EndOfStreamException();

                if (outStream != null)
                    outStream.Write(m_Buffer, 0, numOfBytesRead);

                filelength -= numOfBytesRead;
            }
        }

        /// <summary>
        /// One buffer per instance, reused by every CopyStream call on it.
        /// </summary>
        private byte[] m_Buffer = new byte[BufferLength];

        #region ITransferObject Members

        void ITransferObject.Receive(BinaryReader reader) {
            Receive(reader);
        }

        void ITransferObject.Send(BinaryWriter writer) {
            Send(writer);
        }

        string ITransferObject.Name {
            get { return Name; }
        }

        XmlDocument ITransferObject.Xml {
            get { return Xml; }
        }

        event EventHandler<ObjectEventArgs> ITransferObject.MessageReceiving {
            add { MessageReceiving += value; }
            remove { MessageReceiving -= value; }
        }

        string ITransferObject.CommandType {
            get { return ""; }
        }

        #endregion
    }
}
