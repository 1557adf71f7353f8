// Stand-in for the maker's Melmeno.Core library: a log message as a range of a byte buffer with its
// ID, and the reader interface. It holds no other fields of the maker's message.
using System;

namespace Melmeno.Core
{
    public struct LogText
    {
        public byte[] Buffer;
        public int Start;
        public int End;

        public int Length { get { return End - Start; } }
    }

    public struct LogMessageID
    {
        public long Timestamp;
        public long LineNumber;
        public long FileId;
    }

    public class LogMessage
    {
        public LogText Text;
        public LogMessageID ID;

        /// <summary>
        /// Copies the text range and the ID; the buffer itself is shared.
        /// </summary>
        public void Set(LogMessage other)
        {
            Text = other.Text;
            ID = other.ID;
        }
    }

    public interface ILogReader : IDisposable
    {
        bool Next(LogMessage message);
    }
}
