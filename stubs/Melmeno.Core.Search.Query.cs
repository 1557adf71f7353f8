// Stand-in for the maker's Melmeno.Core.Search.Query library: a query is a list of terms separated
// by white space, and a text matches when it holds every term, ignoring case. It has no operators,
// phrases, fields or wildcards.
using System;
using System.Linq;
using System.Text;

namespace Melmeno.Core.Search.Query
{
    public class TextQuery
    {
        private readonly string[] m_Terms;

        internal TextQuery(string[] terms)
        {
            m_Terms = terms;
        }

        public bool ContainsIn(LogMessage message)
        {
            string text = Encoding.UTF8.GetString(message.Text.Buffer, message.Text.Start, message.Text.Length);
            return m_Terms.All(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class TextQueryParser
    {
        public static TextQuery ParseTextQuery(string query)
        {
            return new TextQuery(query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
