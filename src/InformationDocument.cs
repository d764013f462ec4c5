/*
 * Base for XML messages sent over a binary stream. Send writes the message type as a 32-bit
 * integer, then the document's byte length as a 64-bit integer, then the serialized XML. Receive
 * reads a 64-bit length, copies that many bytes, loads them as the new document and calls the
 * virtual ProcessCommand. Subclasses report progress through FireMessageReceiving, which raises
 * the event exposed as ITransferObject.MessageReceiving.
 */
using System;
using System.IO;
using System.Xml;
using CommunicationServer.Protocols.Interfaces;
using CommunicationServer.Protocols.Interfaces.Events;

namespace CommunicationServer.Protocols
{
    public abstract class InformationDocument : ITransferObject
    {
        private const int BufferLength = 1024;

        protected XmlDocument m_XmlDocument;
        private MessageType m_MessageType;
        /// <summary>
        /// A single buffer is reused by every CopyStream call on this instance, so one instance
        /// must not send and receive at the same time.
        /// </summary>
        private byte[] m_Buffer = new byte[BufferLength];

        #region Constructors
        public InformationDocument(XmlDocument xmlDocument, MessageType messageType)
        {
            m_XmlDocument = xmlDocument;
            m_MessageType = messageType;
        }
        #endregion

        protected virtual XmlDocument Document
        {
            get
            {
                return m_XmlDocument;
            }
        }

        protected virtual XmlElement RootElement
        {
            get
            {
                return m_XmlDocument.DocumentElement;
            }
        }

        protected virtual string CommandType
        {
            get
            {
                if (m_XmlDocument != null)
                {
                    XmlElement rootElement = m_XmlDocument.DocumentElement;
                    if (rootElement != null)
                    {
                        return rootElement.GetAttribute("CommandType");
                    }
                }
                return "";
            }
        }

        protected void Send(BinaryWriter writer)
        {
            var outStream = new MemoryStream();
            m_XmlDocument.Save(outStream);
            var length = outStream.Length;

            writer.Write((Int32) m_MessageType);
            // length is a long, so BinaryWriter writes 8 bytes, matching ReadInt64 in Receive. A
            // 300-byte document goes out as 4 type bytes, 8 length bytes and 300 XML bytes.
            writer.Write(length);

            try
            {
                outStream.Position = 0;
                CopyStream(outStream, writer.BaseStream, length);
            }
            finally
            {
                outStream.Close();
                writer.Flush();
            }
        }

        protected void Receive(BinaryReader reader)
        {
            var inStream = new MemoryStream();
            try
            {
                long length = reader.ReadInt64();
                CopyStream(reader.BaseStream, inStream, length);
            }
            catch (Exception)
            {
                // Clearing inStream makes the finally block skip loading and ProcessCommand, and
                // the read exception propagates to the caller.
                inStream = null;
                throw;
            }
            finally
            {
                if (inStream != null)
                {
                    m_XmlDocument = new XmlDocument();
                    inStream.Position = 0;
                    try
                    {
                        m_XmlDocument.Load(inStream);
                    }
                    finally
                    {
                        inStream.Flush();
                        inStream.Close();

                        #region Command
                        // Runs once the stream has been handed to Load and closed. Because it sits
                        // in a finally block, it also runs when Load throws, before that exception
                        // leaves Receive.
                        ProcessCommand();                        
                        #endregion
                    }
                }
            }
        }

        private void CopyStream(Stream inStream, Stream outStream, long filelength)
        {
            Int32 bufferSize = 0;
            // Each pass asks for at most 1024 bytes and subtracts what was actually read, so short
            // reads just take another pass. With full reads, 2500 bytes take passes of 1024, 1024
            // and 452. A read returning 0 before the count is reached throws EndOfStreamException.
            while (filelength > 0)
            {
                bufferSize = BufferLength < filelength ? BufferLength : (int)filelength;
                int readBytes = inStream.Read(m_Buffer, 0, bufferSize);
                if (readBytes == 0)
                    throw new EndOfStreamException();
                outStream.Write(m_Buffer, 0, readBytes);

                filelength -= readBytes;
            }
        }

        protected virtual void ProcessCommand()
        {
        }

        #region Events
        event EventHandler<ObjectEventArgs> ITransferObject.MessageReceiving
        {
            add
            {
                MessageReceiving += value;
            }
            remove
            {
                MessageReceiving -= value;
            }
        }

        protected event EventHandler<ObjectEventArgs> m_MessageReceiving;

        protected event EventHandler<ObjectEventArgs> MessageReceiving
        {
            add
            {
                m_MessageReceiving += value;
            }
            remove
            {
                m_MessageReceiving -= value;
            }
        }

        public void FireMessageReceiving(ObjectEventArgs e)
        {
            // Handlers added through ITransferObject or through the protected event all end up in
            // m_MessageReceiving. With none attached, firing does nothing.
            if (m_MessageReceiving != null)
            {
                m_MessageReceiving(this, e);
            }
        }
        #endregion

        #region ITransferObject Members
        string ITransferObject.Name
        {
            // Reading Name through ITransferObject always throws.
            get { throw new Exception("The method or operation is not to be implemented."); }
        }

        void ITransferObject.Receive(BinaryReader reader)
        {
            Receive(reader);
        }

        void ITransferObject.Send(BinaryWriter writer)
        {
            Send(writer);
        }

        XmlDocument ITransferObject.Xml
        {
            get { return Document; }
        }

        string ITransferObject.CommandType
        {
            get { return CommandType; }
        }

        #endregion
    }
}
