/*
 * Wraps an ESSegmentParser and passes on only the messages that match a text query, parsed once at
 * construction.
 */
using Melmeno.Core;
using Melmeno.Core.Parser;
using Melmeno.Core.Search.Query;
using System.IO;

namespace ESBackupExporter
{
    public class FilteredESSegmentParser
    {
        private ESSegmentParser m_Parser;
        private TextQuery m_Query;

        public FilteredESSegmentParser(ESSegmentParser parser, string query)    
        {
            m_Parser = parser;
            m_Query = TextQueryParser.ParseTextQuery(query);
        }

        public bool SetSegment(Stream segmentStream)
        {
            return m_Parser.SetSegment(segmentStream);
        }

        public bool Next(LogMessage message)
        {
            // Skips messages that do not match; false means the wrapped parser has no more
            // messages.
            while (m_Parser.Next(message))
            {
                if (m_Query.ContainsIn(message))
                {
                    return true;
                }
            }

            return false;
        }

        public void Dispose()
        {     
        }
    }
}
