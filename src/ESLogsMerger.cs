/*
 * Merges several log readers into one stream ordered by message timestamp, earliest first. Each
 * reader is wrapped in an ESLogStreamForMerge, which prefetches one message and compares in
 * reverse time order, so the heap hands back the earliest pending message on each Put. A reader
 * that runs dry gets the maximum timestamp as an end marker, which sorts it last. With
 * deduplication on, equal timestamps are ordered by text so that identical messages come out next
 * to each other.
 */
using System;
using System.Linq;
using Melmeno.Core.Utils;
using Melmeno.Core;
using Melmeno.Core.IO;

namespace ESBackupExporter
{
    public class ESLogsMerger : ILogReader, IDisposable
    {
        /// <summary>
        /// The merger owns these readers: Dispose disposes each of them.
        /// </summary>
        private ILogReader[] m_Readers;
        private Heap<ESLogStreamForMerge> m_Heap;
        private ESLogStreamForMerge m_Current;
        private bool m_Deduplicate;

        public ESLogsMerger(ILogReader[] readers, bool deduplicate)
        {
            m_Readers = readers;
            m_Deduplicate = deduplicate;
        }

        public bool Next(LogMessage message)
        {
            // A null heap marks the first call, which builds the heap; later calls advance the
            // stream that produced the last message.
            if (m_Heap == null)
            {
                // Init
                ESLogStreamForMerge[] allPrefetchedReaders = m_Readers.Select(p => new ESLogStreamForMerge(p, m_Deduplicate)).ToArray();
                // Readers that are empty from the start are left out; if every reader is empty,
                // the merger reports no messages.
                var prefetchedReaders = allPrefetchedReaders.Where(p => !p.IsFinished()).ToArray();
                if (prefetchedReaders.Length == 0)
                    return false;

                // The heap is built with a capacity one less than the number of readers. Once it
                // is full, Put returns the greatest stream, which in the reversed order is the
                // earliest message, so the last returned value becomes the first message.
                m_Heap = new Heap<ESLogStreamForMerge>(prefetchedReaders.Length - 1);
                foreach (var reader in prefetchedReaders)
                {
                    m_Current = m_Heap.Put(reader);
                }

                message.Set(m_Current.Message);
                return true;
            }

            // Advance the stream just returned and push it back; Put hands back the stream now
            // holding the earliest message.
            m_Current.Next();
            m_Current = m_Heap.Put(m_Current);

            // Finished streams carry the maximum timestamp, so one comes out of the heap only when
            // no stream holds an earlier message.
            if (m_Current.IsFinished())
                return false;

            message.Set(m_Current.Message);
            return true;
        }

        public void Dispose()
        {
            // Each reader must implement IDisposable, since the cast throws otherwise.
            foreach (var reader in m_Readers)
                ((IDisposable)reader).Dispose();
        }
    }

    class ESLogStreamForMerge : IComparable<ESLogStreamForMerge>
    {
        ILogReader m_Reader;
        LogMessage m_Message;
        bool m_Deduplicate;

        public ESLogStreamForMerge(ILogReader reader, bool deduplicate)
        {
            this.m_Reader = reader;
            this.m_Deduplicate = deduplicate;
            this.m_Message = new LogMessage();
            // Prefetches the first message so that CompareTo has a timestamp before the stream
            // enters the heap.
            NextMessage();
        }

        public LogMessage Message { get { return m_Message; } }

        public void Next() { NextMessage(); }

        public bool IsFinished()
        {
            return m_Message.ID.Timestamp == TimestampUtil.MaxTimestamp;
        }

        private void NextMessage()
        {
            // The one LogMessage instance is refilled on every read; the end of the reader is
            // marked through its timestamp rather than a separate flag.
            if (!m_Reader.Next(m_Message))
                m_Message.ID.Timestamp = TimestampUtil.MaxTimestamp;
        }

        #region IComparable<ESLogStreamForMerge> Members

        /// <summary>
        /// An earlier timestamp ranks as greater: with this at 100 and other at 200, the result is
        /// 1.
        /// </summary>
        public int CompareTo(ESLogStreamForMerge other)
        {
            long thisTime = this.m_Message.ID.Timestamp;
            long otherTime = other.m_Message.ID.Timestamp;
            if (otherTime != thisTime)
            {
                if (otherTime > thisTime)
                    return 1;
                else
                    return -1;
            }
            else
            {
                if (!m_Deduplicate || thisTime == 0) // Sentinel 0
                    return 0;

                // Negating only fixes some order by text; what matters is that equal texts compare
                // as 0 and therefore leave the heap together.
                return -BufferOperations.Compare(m_Message.Text.Buffer, m_Message.Text.Start, m_Message.Text.End, other.m_Message.Text.Buffer, other.m_Message.Text.Start, other.m_Message.Text.End);
            }
        }
        #endregion
    }
}
