// Stand-in for the maker's Melmeno.Core.IO.Zip library: reads one gzip member's header and inflates
// its data through the framework's DeflateStream. It does not check the CRC or read further members.
using System;
using System.IO;
using System.IO.Compression;

namespace Melmeno.Core.IO.Zip
{
    public static class GzipParser
    {
        private const int FlagHeaderCrc = 0x02;
        private const int FlagExtra = 0x04;
        private const int FlagName = 0x08;
        private const int FlagComment = 0x10;

        /// <summary>
        /// Reads the gzip header (RFC 1952) and leaves the stream at the compressed data.
        /// </summary>
        public static GzipEntry Parse(Stream stream)
        {
            var header = ReadBytes(stream, 10);
            if (header[0] != 0x1F || header[1] != 0x8B || header[2] != 8)
            {
                throw new InvalidDataException("Not a gzip stream");
            }

            int flags = header[3];
            if ((flags & FlagExtra) != 0)
            {
                var length = ReadBytes(stream, 2);
                ReadBytes(stream, length[0] | (length[1] << 8));
            }
            if ((flags & FlagName) != 0)
            {
                SkipZeroTerminated(stream);
            }
            if ((flags & FlagComment) != 0)
            {
                SkipZeroTerminated(stream);
            }
            if ((flags & FlagHeaderCrc) != 0)
            {
                ReadBytes(stream, 2);
            }

            return new GzipEntry();
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        private static void SkipZeroTerminated(Stream stream)
        {
            while (ReadBytes(stream, 1)[0] != 0)
            {
            }
        }
    }

    public class GzipEntry
    {
        /// <summary>
        /// The inflated data of the member whose header Parse has read from the stream.
        /// </summary>
        public Stream Open(Stream stream)
        {
            return new DeflateStream(stream, CompressionMode.Decompress, true);
        }
    }
}
