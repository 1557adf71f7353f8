using Melmeno.Core;
using Melmeno.Core.Parser;
using Melmeno.Core.IO.Zip;
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using Melmeno.LogpadServer.Database;

namespace ESBackupExporter
{
    /// <summary>
    /// Reads logs from .gz file
    /// </summary>
    public class ESLogsFileReader : ILogReader
    {
        private Stream m_FileStream;
        private Stream m_Stream;
        private TextLogParser m_LogParser;

        /// <summary>
        /// The extension is checked only after BlobStream has been opened; on a non-.gz name or a
        /// bad gzip header the stream is closed here before the exception leaves.
        /// </summary>
        public ESLogsFileReader(IDatabaseStorage storage, DBFile file, int chunkSize)
        {
            m_FileStream = new BlobStream(storage, file.Name, file.Length, 0, file.Length, chunkSize);

            try
            {
                if (!file.Name.EndsWith(".gz"))
                {
                    throw new Exception(".gz file expected");
                }

                var zipEntry = GzipParser.Parse(m_FileStream);
                m_Stream = zipEntry.Open(m_FileStream);

                m_LogParser = new TextLogParser(m_Stream);
            }
            catch
            {
                m_FileStream.Close();
                throw;
            }
        }

        /// <summary>
        /// Trailing CR and LF are trimmed, so lines arrive without line terminators.
        /// </summary>
        public bool Next(LogMessage message)
        {
            var next = m_LogParser.Next(message);
            if (next)
            {
                while (message.Text.Length > 0 && (message.Text.Buffer[message.Text.End - 1] == '\n' ||
                       message.Text.Buffer[message.Text.End - 1] == '\r'))
                {
                    message.Text.End--;
                }
            }

            return next;
        }

        public void Dispose()
        {
            m_LogParser.Dispose();
            m_Stream.Close();
            m_FileStream.Close(); 
        }
    }
}
