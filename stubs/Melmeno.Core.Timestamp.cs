// Stand-in for the maker's Melmeno.Core.Timestamp library: knows one format only, the first ISO-8601
// date and time of a text (yyyy-MM-ddTHH:mm:ss or with a space for the T, an optional fraction and an
// optional Z or +hh:mm). It detects no other formats.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Melmeno.Core.Timestamp
{
    public interface ITimestampParser
    {
        /// <summary>
        /// UTC ticks of the timestamp in the text, or 0 when there is none.
        /// </summary>
        long Parse(byte[] buffer, int start, int end);
    }

    public static class TimestampFactory
    {
        /// <summary>
        /// Picks the parser for the format of this text and parses the text with it.
        /// </summary>
        public static ITimestampParser Create(byte[] buffer, int start, int end, out long timestamp)
        {
            var parser = new IsoTimestampParser();
            timestamp = parser.Parse(buffer, start, end);
            return parser;
        }
    }

    class IsoTimestampParser : ITimestampParser
    {
        private static readonly Regex s_Pattern = new Regex(
            @"(\d{4})-(\d{2})-(\d{2})[T ](\d{2}):(\d{2}):(\d{2})(\.\d+)?(Z|([+-])(\d{2}):(\d{2}))?", RegexOptions.Compiled);

        public long Parse(byte[] buffer, int start, int end)
        {
            var match = s_Pattern.Match(Encoding.Latin1.GetString(buffer, start, end - start));
            if (!match.Success)
            {
                return 0;
            }

            var g = match.Groups;
            try
            {
                long ticks = new DateTime(Number(g[1]), Number(g[2]), Number(g[3]), Number(g[4]), Number(g[5]), Number(g[6]), DateTimeKind.Utc).Ticks;
                if (g[7].Success)
                {
                    ticks += (long)(double.Parse("0" + g[7].Value, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond);
                }
                if (g[9].Success)
                {
                    long offset = (Number(g[10]) * 60 + Number(g[11])) * TimeSpan.TicksPerMinute;
                    ticks -= g[9].Value == "+" ? offset : -offset;
                }
                return ticks;
            }
            catch (ArgumentOutOfRangeException)
            {
                // Not a real date, such as month 13
                return 0;
            }
        }

        private static int Number(Group group)
        {
            return int.Parse(group.Value, CultureInfo.InvariantCulture);
        }
    }
}
