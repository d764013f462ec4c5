/*
 * Receives a file into an in-memory stream instead of onto disk. The MemoryStream property exposes
 * the bytes once WriteFile has copied them.
 */
using System;
using System.IO;

namespace CommunicationServer.Protocols {
    /// <summary>
    /// A file whose received bytes are kept in memory; nothing is written to disk.
    /// </summary>
    public class TransferMemoryStreamFile : TransferFileBase {
        private readonly MemoryStream m_MemoryStream = new MemoryStream();

        /// <summary>
        /// The target is empty because nothing is written to a folder.
        /// </summary>
        public TransferMemoryStreamFile(string name)
            : base(name, string.Empty) {
        }

        protected override MessageType MessageType {
            get { return MessageType.TransferMemoryStreamFile; }
        }

        public MemoryStream MemoryStream {
            get { return m_MemoryStream; }
        }

        protected override bool WriteFile(BinaryReader reader, long filelength, DateTime fileCreationTime,
                                          DateTime fileWriteTime) {
            CopyStream(reader.BaseStream, m_MemoryStream, filelength);
            // The stream is rewound so that a consumer reads from the first received byte and not
            // from the end.
            m_MemoryStream.Position = 0;
            return true;
        }
    }
}
