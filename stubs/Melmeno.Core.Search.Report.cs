// Stand-in for the maker's Melmeno.Core.Search.Report library: a hit keeps its own copy of a
// message's text. It holds none of the maker's report fields.
using System;
using Melmeno.Core.IO;

namespace Melmeno.Core.Search.Report
{
    public class ReportHit
    {
        private byte[] m_Text;

        public void Set(LogMessage message)
        {
            m_Text = message.Text.Buffer.AsSpan(message.Text.Start, message.Text.Length).ToArray();
        }

        /// <summary>
        /// True when the message's text holds the same bytes; false before any Set.
        /// </summary>
        public bool Equals(LogMessage message)
        {
            return m_Text != null && BufferOperations.Equals(m_Text, 0, m_Text.Length, message.Text.Buffer, message.Text.Start, message.Text.End);
        }
    }
}
