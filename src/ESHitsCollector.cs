/*
 * Accumulates log message texts in one pooled byte buffer, keeping for each only a timestamp,
 * offset and length, then writes them out as CRLF-terminated lines into an in-memory gzip blob.
 * Callers check CanAddMessage before each AddMessage, may call Sort, and call FlushToFileText
 * once. The flush returns the buffer to ExportContext's pool and nulls both the buffer and the
 * list, so the instance cannot be used after it. Deduplication during the flush drops only
 * adjacent identical texts, so it depends on the comparer grouping equal texts within a timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melmeno.Core;
using System.IO.Compression;
using Melmeno.Core.IO;
using Melmeno.Core.Utils;

namespace ESBackupExporter
{
    public class ESHitsCollector
    {
        /// <summary>
        /// References into m_Buffer rather than copies of the text.
        /// </summary>
        List<MessageRef> m_Events = new List<MessageRef>(128);
        /// <summary>
        /// Taken from the pool in the constructor and released in FlushToFileText's finally block.
        /// </summary>
        byte[] m_Buffer;
        int m_PositionInBuffer;
        bool m_Deduplicate;
        /// <summary>
        /// Set when FlushToFileText starts, so a later AddMessage throws instead of recording a
        /// reference.
        /// </summary>
        bool flushing;

        public int EventsCount
        {
            get
            {
                return m_Events.Count;
            }
        }

        public ESHitsCollector(bool deduplicate)
        {
            m_Buffer = ExportContext.Instance.BuffersPool.Get();
            m_Deduplicate = deduplicate;
        }

        /// <summary>
        /// Counts only the text bytes, because the CRLF is written to the gzip stream and not to
        /// the buffer. For example, with a 1000-byte buffer at position 990, a 10-byte text fits
        /// and an 11-byte text does not.
        /// </summary>
        public bool CanAddMessage(LogMessage entry)
        {
            return m_PositionInBuffer + entry.Text.Length <= m_Buffer.Length;
        }

        /// <summary>
        /// The caller must have checked CanAddMessage, since the text is copied at the current
        /// position with no room check here.
        /// </summary>
        public void AddMessage(LogMessage entry)
        {
            // MemoryStream is slower because it does extra byte copy of new buffer
            BufferOperations.Copy(entry.Text.Buffer, entry.Text.Start, m_Buffer, m_PositionInBuffer, entry.Text.Length);
            
            var msgRef = new MessageRef {
                Timestamp = entry.ID.Timestamp,
                StartOffset = m_PositionInBuffer,
                Length = entry.Text.Length,
            };

            m_PositionInBuffer += entry.Text.Length;

            if (flushing)
            {
                throw new Exception("Cannot add events because collector is being flushed");
            }

            m_Events.Add(msgRef);
        }

        public void Sort()
        {
            // Orders by timestamp. When deduplicating, ties are ordered by text bytes.
            m_Events.Sort(new MessageRefComparer(m_Buffer, m_Deduplicate));
        }

        /// <summary>
        /// The deduplicate argument is independent of the constructor flag, which only affects sort
        /// order. Min and max timestamps come from the first and last list entries, so they are
        /// true extremes only after Sort. With no events, both stay 0 and Data holds an empty gzip
        /// stream.
        /// </summary>
        public FlushData FlushToFileText(bool optimalCompression, bool deduplicate)
        {
            try
            {
                flushing = true;
                var result = new FlushData();
                
                var compressedData = new MemoryStream();
                using (var stream = new BufferedStream(new GZipStream(compressedData, optimalCompression ? 
                    CompressionLevel.Optimal : CompressionLevel.Fastest, true), 64 * 1024)) // leaveOpen: true
                {
                    // Deduplication drops only adjacent equal texts, so it relies on Sort having
                    // grouped duplicates together. A length of -1 matches no message, not even an
                    // empty first one.
                    MessageRef prev = new MessageRef { Length = -1 };
                    foreach (var msg in m_Events)
                    {
                        if (deduplicate)
                        {
                            if (prev.Equals(m_Buffer, msg))
                            {
                                continue;
                            }

                            prev = msg;
                        }

                        stream.Write(m_Buffer, msg.StartOffset, msg.Length);
                        stream.WriteByte((byte)'\r');
                        stream.WriteByte((byte)'\n');

                        result.EventsCount++;
                        // Each line adds its length plus 2 for CRLF, so a 10-byte text adds 12.
                        result.UncompressedSize += msg.Length + 2;
                    }

                    // Closing flushes the BufferedStream into gzip and writes the gzip trailer.
                    // This must happen before ToArray, and leaveOpen keeps compressedData readable
                    // afterwards.
                    stream.Close();
                }

                result.Data = compressedData.ToArray();

                if (m_Events.Count > 0)
                {
                    result.MinTimestamp = m_Events[0].Timestamp;
                    result.MaxTimestamp = m_Events[m_Events.Count - 1].Timestamp;
                }

                return result;
            }
            finally
            {
                // Runs even when writing throws, so the pooled buffer always goes back.
                ExportContext.Instance.BuffersPool.Release(m_Buffer);
                m_Buffer = null;
                m_Events = null;
            }
        }

        public class FlushData
        {
            public byte[] Data;
            public long UncompressedSize;
            public long EventsCount;
            public long MinTimestamp;
            public long MaxTimestamp;

            public long CompressedSize {
                get
                {
                    return Data.Length;
                }
            }
        }

        private struct MessageRef
        {
            public long Timestamp;
            public int StartOffset;
            public int Length;

            /// <summary>
            /// Compares lengths first, then the bytes of both ranges, which lie in the same buffer.
            /// </summary>
            public bool Equals(byte[] buffer, MessageRef other)
            {
                return Length == other.Length &&
                       BufferOperations.Equals(buffer, StartOffset, StartOffset + Length, buffer, other.StartOffset, other.StartOffset + other.Length);
            }
        }

        class MessageRefComparer : IComparer<MessageRef>
        {
            private byte[] m_Buffer;
            private bool m_Deduplicate;

            public MessageRefComparer(byte[] buffer, bool deduplicate)
            {
                m_Buffer = buffer;
                m_Deduplicate = deduplicate;
            }

            /// <summary>
            /// Returns 0 for equal timestamps when not deduplicating or when the timestamp is 0, so
            /// texts without a timestamp are never compared. List.Sort is not stable, so their
            /// relative order is unspecified.
            /// </summary>
            public int Compare(MessageRef x, MessageRef y)
            {
                if (x.Timestamp != y.Timestamp)
                {
                    return x.Timestamp > y.Timestamp ? 1 : -1;
                }
                
                if (!m_Deduplicate || x.Timestamp == 0)
                {
                    return 0;
                }

                // Equal timestamps - let's do sort by message text to achieve deduplication
                // This will bring us to a stable sort order for equal timestamps
                // It will be hard to deduplicate messages if this is not done
                return BufferOperations.Compare(m_Buffer, x.StartOffset, x.StartOffset + x.Length, 
                                                m_Buffer, y.StartOffset, y.StartOffset + y.Length);
            }
        }
    }
}
