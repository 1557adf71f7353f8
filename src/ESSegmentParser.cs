/*
 * Reads documents from a sequence of Elasticsearch segment streams through ESSegmentReader and
 * turns each into a LogMessage. Each message has trailing CR/LF trimmed, a parsed timestamp, a
 * per-segment line number and a file number. SetSegment must be called before Next yields
 * anything. Each SetSegment call folds the previous reader's document count into the running total
 * and resets the per-segment state.
 */
using Melmeno.Core;
using Melmeno.Core.IO;
using Melmeno.Core.Parser.Elasticsearch;
using Melmeno.Core.Timestamp;
using System;
using System.IO;

namespace ESBackupExporter
{
    public class ESSegmentParser
    {
        ESSegmentReader m_Reader;
        ITimestampParser m_TimestampParser;
        long m_TotalDocuments = 0;

        long m_LineNumber = 0;
        long m_FileNumber = 0;

        public ESSegmentParser()
        {
        }

        public long TotalDocuments
        {
            get
            {
                // Finished segments plus whatever the current reader has counted so far.
                return m_TotalDocuments + (m_Reader == null ? 0 : m_Reader.TotalDocuments);
            }
        }

        public bool SetSegment(Stream segmentStream)
        {
            if (m_Reader != null)
            {
                m_TotalDocuments += m_Reader.TotalDocuments;
            }

            m_Reader = new ESSegmentReader(segmentStream);
            m_FileNumber++;
            m_LineNumber = 0;
            // Cleared so that the first document of the new segment chooses its timestamp format
            // afresh.
            m_TimestampParser = null;
            return m_Reader.IsValid;
        }

        /// <summary>
        /// Dereferences m_Reader, so it needs SetSegment to have been called first.
        /// </summary>
        public bool IsValid { get { return m_Reader.IsValid; } }

        public bool Next(LogMessage message)
        {
            if (m_Reader == null)
            {
                return false;
            }

            if (!m_Reader.Next(message))
            {
                return false;
            }

            // Trims any mix of trailing CR and LF; "abc\r\n" becomes "abc".
            while(message.Text.Length > 0 && (message.Text.Buffer[message.Text.End - 1] == '\n' ||
                   message.Text.Buffer[message.Text.End - 1] == '\r'))
            {
                message.Text.End--;
            }

            if (m_TimestampParser == null)
            {
                // The timestamp this call writes out is overwritten by the Parse call just below.
                m_TimestampParser = TimestampFactory.Create(message.Text.Buffer, message.Text.Start, message.Text.End, out message.ID.Timestamp);
            }

            message.ID.Timestamp = m_TimestampParser.Parse(message.Text.Buffer, message.Text.Start, message.Text.End);
            // Line numbers restart at 0 for each segment. File numbers start at 1, because
            // SetSegment increments before first use.
            message.ID.LineNumber = m_LineNumber++;
            message.ID.FileId = m_FileNumber;

            return true;
        }

        /// <summary>
        /// Rewrites every CR and LF inside the text to a space, in place. It returns early when
        /// FindNewline reports End, meaning no newline was found.
        /// </summary>
        public static void RemoveNewlines(LogMessage message)
        {
            if (BufferOperations.FindNewline(message.Text.Buffer, message.Text.Start, message.Text.End) == message.Text.End)
            {
                return;
            }

            for (int i = message.Text.Start; i < message.Text.End; i++)
            {
                if (message.Text.Buffer[i] == '\r' || message.Text.Buffer[i] == '\n')
                {
                    message.Text.Buffer[i] = (byte)' ';
                }
            }
        }
    }
}
