// Stand-in for the maker's Melmeno.Core.Parser.Elasticsearch library. ESSegmentReader reads stored
// fields in the uncompressed Lucene 4.0 layout only (no compressed codecs, no .fdx index); the shard
// and root indexes are read as the JSON of the stand-in repository (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Melmeno.Core.Parser.Elasticsearch
{
    public class ESSegmentReader
    {
        private const int CodecMagic = 0x3FD76C17;
        private const string CodecName = "Lucene40StoredFieldsData";
        private const int FieldIsBinary = 0x02;
        private const int FieldTypeMask = 0x38;

        private readonly Stream m_Stream;

        public bool IsValid { get; private set; }
        public long TotalDocuments { get; private set; }

        /// <summary>
        /// Reads the header; IsValid is false for any other header, or a stream too short for one.
        /// </summary>
        public ESSegmentReader(Stream stream)
        {
            m_Stream = new BufferedStream(stream, 64 * 1024);
            try
            {
                IsValid = ReadInt() == CodecMagic &&
                          Encoding.ASCII.GetString(ReadBytes(ReadVInt())) == CodecName &&
                          ReadInt() == 0;
            }
            catch (EndOfStreamException)
            {
                IsValid = false;
            }
        }

        /// <summary>
        /// The next document's binary field (its _source); documents without one are skipped. A
        /// document cut short throws.
        /// </summary>
        public bool Next(LogMessage message)
        {
            int first;
            while (IsValid && (first = m_Stream.ReadByte()) >= 0)
            {
                byte[] text = null;
                int fields = ReadVInt(first);
                for (int i = 0; i < fields; i++)
                {
                    ReadVInt();
                    int bits = ReadByte();
                    byte[] value = ReadBytes((bits & FieldIsBinary) != 0 ? ReadVInt() : FieldLength(bits & FieldTypeMask));
                    if ((bits & FieldIsBinary) != 0 && text == null)
                    {
                        text = value;
                    }
                }

                TotalDocuments++;
                if (text != null)
                {
                    message.Text.Buffer = text;
                    message.Text.Start = 0;
                    message.Text.End = text.Length;
                    return true;
                }
            }

            return false;
        }

        private int FieldLength(int type)
        {
            switch (type)
            {
                case 0x00: return ReadVInt();
                case 0x08: return 4;
                case 0x10: return 8;
                case 0x18: return 4;
                case 0x20: return 8;
                default: throw new InvalidDataException("Unknown stored field type " + type);
            }
        }

        private int ReadByte()
        {
            int value = m_Stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException("Segment is cut short");
            }
            return value;
        }

        private int ReadInt()
        {
            var bytes = ReadBytes(4);
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        private int ReadVInt(int first = -1)
        {
            int b = first >= 0 ? first : ReadByte();
            int value = b & 0x7F;
            for (int shift = 7; (b & 0x80) != 0; shift += 7)
            {
                b = ReadByte();
                value |= (b & 0x7F) << shift;
            }
            return value;
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            int read = m_Stream.ReadAtLeast(bytes, count, false);
            if (read < count)
            {
                throw new EndOfStreamException("Segment is cut short");
            }
            return bytes;
        }
    }

    /// <summary>
    /// The shard index: every blob of the shard and the blobs that each snapshot lists.
    /// </summary>
    public class ShardIndexInfo
    {
        public readonly BlobInfo[] AllBlobs;
        public readonly Dictionary<string, string[]> Snapshots;

        public ShardIndexInfo(JToken shardIndex)
        {
            AllBlobs = shardIndex["files"].Select(f => new BlobInfo((string)f["name"], (string)f["physical_name"])).ToArray();
            Snapshots = ((JObject)shardIndex["snapshots"]).Properties()
                .ToDictionary(p => p.Name, p => p.Value["files"].Select(f => (string)f).ToArray());
        }

        public class BlobInfo
        {
            public readonly string BlobName;
            public readonly string SegmentName;

            public BlobInfo(string blobName, string segmentName)
            {
                BlobName = blobName;
                SegmentName = segmentName;
            }
        }
    }

    /// <summary>
    /// The snapshots of the repository in the order of the root index, oldest first.
    /// </summary>
    public class BackupSnapshots
    {
        public readonly string[] Names;

        public BackupSnapshots(JToken snapshots)
        {
            Names = snapshots.Select(s => (string)s["name"]).ToArray();
        }

        /// <summary>
        /// Sorts in place, oldest first; a name the root index does not list comes first.
        /// </summary>
        public void SortSnapshots(string[] snapshotNames)
        {
            Array.Sort(snapshotNames, (a, b) => Array.IndexOf(Names, a).CompareTo(Array.IndexOf(Names, b)));
        }
    }
}
