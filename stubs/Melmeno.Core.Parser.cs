// Stand-in for the maker's Melmeno.Core.Parser library: splits a text stream into lines. It knows no
// multi-line records and no encodings: lines end at LF, bytes are kept as they are.
using System;
using System.IO;
using Melmeno.Core.Timestamp;

namespace Melmeno.Core.Parser
{
    public class TextLogParser : IDisposable
    {
        private readonly Stream m_Stream;
        private byte[] m_Buffer = new byte[64 * 1024];
        private int m_Position;
        private int m_End;
        private bool m_EndOfStream;
        private long m_LineNumber;
        private ITimestampParser m_TimestampParser;

        public TextLogParser(Stream stream)
        {
            m_Stream = stream;
        }

        /// <summary>
        /// The next line with its terminator; the message points into this parser's buffer until
        /// the next call.
        /// </summary>
        public bool Next(LogMessage message)
        {
            int lineEnd;
            while ((lineEnd = Array.IndexOf(m_Buffer, (byte)'\n', m_Position, m_End - m_Position)) < 0)
            {
                if (m_EndOfStream)
                {
                    if (m_Position == m_End)
                    {
                        return false;
                    }
                    lineEnd = m_End - 1;
                    break;
                }
                FillBuffer();
            }

            message.Text.Buffer = m_Buffer;
            message.Text.Start = m_Position;
            message.Text.End = lineEnd + 1;
            m_Position = lineEnd + 1;

            // The timestamp format is taken from the first line
            if (m_TimestampParser == null)
            {
                m_TimestampParser = TimestampFactory.Create(message.Text.Buffer, message.Text.Start, message.Text.End, out message.ID.Timestamp);
            }
            message.ID.Timestamp = m_TimestampParser.Parse(message.Text.Buffer, message.Text.Start, message.Text.End);
            message.ID.LineNumber = m_LineNumber++;
            return true;
        }

        private void FillBuffer()
        {
            // Keep the unfinished line at the start of the buffer, growing it for a long line
            int kept = m_End - m_Position;
            var target = kept == m_Buffer.Length ? new byte[m_Buffer.Length * 2] : m_Buffer;
            Buffer.BlockCopy(m_Buffer, m_Position, target, 0, kept);
            m_Buffer = target;
            m_Position = 0;
            m_End = kept;

            int read = m_Stream.Read(m_Buffer, m_End, m_Buffer.Length - m_End);
            m_EndOfStream = read == 0;
            m_End += read;
        }

        public void Dispose()
        {
            m_Stream.Dispose();
        }
    }
}
