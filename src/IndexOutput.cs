/*
 * Writes one index's exported messages to storage as gzip text files, starting a new part whenever
 * a collector's buffer fills. Add fills the current ESHitsCollector. A full collector is handed to
 * the IO thread pool to be sorted, compressed and stored, while a fresh collector takes new
 * messages. Commit flushes the last collector and waits for all flush tasks. When SortEvents is on
 * and there is more than one part, Commit also merges the parts through SortedLogsWriter and
 * adopts its counters. SetIndex must run before any member that uses the index name.
 */
using System;
using System.Linq;
using Melmeno.LogpadServer.Database;
using Newtonsoft.Json.Linq;
using Melmeno.Core.Parser;
using System.IO;
using System.Collections.Generic;
using Melmeno.Core.Utils;
using Melmeno.Logging;
using System.IO.Compression;
using Melmeno.Core;
using Melmeno.Core.IO;

namespace ESBackupExporter
{
    public class IndexOutput
    {
        public long TotalDocuments { get; private set; }
        public long CompressedBytes { get; private set; }
        public long UncompressedBytes { get; private set; }
        public bool HasNoTimestampMessages { get; private set; }

        private IDatabaseStorage m_Output;
        private string m_Index;
        private string m_IndexFolder;
        private Logger m_Log = Log.GetLogger("IndexOutput");

        /// <summary>
        /// Pending flush tasks, also used as the lock for counter updates made from flush threads.
        /// </summary>
        private readonly List<MetrTask> m_Tasks = new List<MetrTask>();

        /// <summary>
        /// Number of the next part to flush, which is also the count already flushed.
        /// </summary>
        private int m_Part;

        ESHitsCollector m_Collector;
        private ExportSettings m_Settings;

        public IndexOutput(IDatabaseStorage output, ExportSettings settings)
        {
            m_Settings = settings;

            if (settings.MemoryCachePerThreadMB > 2040)
            {
                throw new Exception("Memory cache cannot exceed 2040 MB");
            }

            m_Output = output;
        }

        public void SetIndex(string index) 
        {
            m_Index = index;
            // Replaces "..", slashes, ";" and ":" with underscores. Hyphens then become folder
            // levels, so "logs-app-web" is stored under "logs/app/web".
            m_Index = m_Index.Replace("..", "__").Replace("/", "_").Replace("\\", "_").Replace(";", "_").Replace(":", "_");
            m_IndexFolder = m_Index.Replace('-', '/');

            TotalDocuments = 0;
            CompressedBytes = 0;
            UncompressedBytes = 0;
            HasNoTimestampMessages = false;

            m_Part = 0;
        }

        /// <summary>
        /// Newlines become spaces so each message stays a single output line. When the buffer is
        /// full, the current collector is flushed and a new one takes this message.
        /// </summary>
        public void Add(LogMessage message)
        {
            if (m_Collector == null)
            {
                m_Collector = new ESHitsCollector(m_Settings.Deduplicate);
            }

            ESSegmentParser.RemoveNewlines(message);

            if (message.ID.Timestamp == 0)
            {
                HasNoTimestampMessages = true;
            }

            if (!m_Collector.CanAddMessage(message))
            {
                Flush(false);
                m_Collector = new ESHitsCollector(m_Settings.Deduplicate);
            }

            m_Collector.AddMessage(message);
        }

        /// <summary>
        /// Does nothing before SetIndex. Otherwise it removes the hash markers, then files listed
        /// under both the folder form and the plain index name.
        /// </summary>
        public void DeleteAllIndexFiles()
        {
            if (m_Index == null)
            {
                return;
            }

            DeleteIndexHash();

            foreach (var f in m_Output.ListFiles(m_IndexFolder, ""))
            {
                m_Output.DeleteFile(f.Name);
            }

            foreach (var f in m_Output.ListFiles(m_Index, ""))
            {
                m_Output.DeleteFile(f.Name);
            }
        }

        public void Commit()
        {
            if (m_Collector != null)
            {
                Flush(true);
            }

            // Every flush task for this index must finish before counters are read, replaced or
            // merged.
            MetrTask.WaitAll(m_Tasks.ToArray(), -1);

            if (!m_Settings.SortEvents)
            {
                return;
            }

            // A single part was written without a part number, so there is nothing to merge.
            if (m_Part <= 1)
            {
                // When we have only one part, it is already sorted
                return;
            }

            // Open files again and merge them in right order
            var sortedLogsWriter = new SortedLogsWriter(m_Output, m_IndexFolder, m_Index, m_Settings);
            sortedLogsWriter.MergeLogs();

            // CompactOnce makes the next full blocking collection compact the large object heap
            // one time.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;

            // To avoid updating all counters, just re-read them
            TotalDocuments = sortedLogsWriter.TotalDocuments;
            CompressedBytes = sortedLogsWriter.CompressedBytes;
            UncompressedBytes = sortedLogsWriter.UncompressedBytes;
        }

        public void SetIndexHash(string hash)
        {
            string hashPrefix = ".hash." + m_Index + "-";
            // The marker name is ".index-hashes/.hash.<index>-<hash>" and the file is empty.
            m_Output.AddFile(".index-hashes/" + hashPrefix + hash, new byte[0]);
        }

        public string GetIndexHash()
        {
            string prefix = ".hash." + m_Index + "-";

            // Takes the valid marker with the latest LastModified.
            var file = m_Output.ListFiles(".index-hashes", prefix)
                .Where(f => GetValidHash(prefix, f.Name) != null)
                .OrderBy(f => f.LastModified)
                .LastOrDefault();

            if (file == null)
            {
                return null;
            }

            return GetValidHash(prefix, file.Name);
        }

        private void DeleteIndexHash()
        {
            var prefix = ".hash." + m_Index + "-";

            foreach (var f in
                m_Output.ListFiles(".index-hashes", prefix)
                .Where(f => GetValidHash(prefix, f.Name) != null).ToArray())
            {
                m_Output.DeleteFile(f.Name);
            }
        }

        /// <summary>
        /// Returns file name after prefix, or null if file is partial or extra like current bucket
        /// </summary>
        private string GetValidHash(string prefix, string fileName)
        {
            // With prefix ".hash.logs-", the file ".hash.logs-abc" yields "abc". A file
            // ".hash.logs-x-abc" yields null, which also keeps the markers of an index named
            // "logs-x" out of the results for "logs".
            string result = Path.GetFileName(fileName).Substring(prefix.Length);
            if (result.Contains('-'))
            {
                return null;
            }
            return result;
        }

        private void Flush(bool lastChunk)
        {
            // The collector is captured in a local so the task keeps it after m_Collector is
            // nulled. The part number advances on every flush.
            string file = GetFileName(m_Part++, lastChunk);
            var collector = m_Collector;
            var task = ExportContext.Instance.IOThreadPool.Start(() => FlushFile(file, collector));
            m_Tasks.Add(task);
            m_Collector = null;
        }

        private void FlushFile(string file, ESHitsCollector collector)
        {
            var timer = new MetrTimer();

            collector.Sort();
            bool optimalCompression = !m_Settings.SortEvents; // We're going to sort events later and touch them, so they have to be decompressed
            var flushData = collector.FlushToFileText(optimalCompression, m_Settings.Deduplicate);

            // Flush tasks may run at once, so the counter updates are serialized.
            lock (m_Tasks)
            {
                TotalDocuments += flushData.EventsCount;
                CompressedBytes += flushData.CompressedSize;
                UncompressedBytes += flushData.UncompressedSize;
            }

            m_Output.AddFile(file, flushData.Data);

            m_Log.WriteInfo("Flushed {0} events in {1} in {2}", flushData.EventsCount, file, timer);
        }

        private string GetFileName(int part, bool lastChunk)
        {
            // A file is a single part only when the final flush is part 0.
            var singlePart = lastChunk && part == 0; // There was only one chunk and no need to name it with part number
            if (m_Settings.SortEvents)
            {
                if (!singlePart)
                {
                    // In sorted mode, parts are temporary four-digit files, for example
                    // "logs/app/logs-app-part0003.temp.txt.gz" for part 3, before merging.
                    return m_IndexFolder + "/" + m_Index + "-part" + part.ToString("0000") + ".temp.txt.gz";
                }
                else
                { 
                    return m_IndexFolder + "/" + m_Index + ".txt.gz";
                }
            }
            
            if (!singlePart)
            {
                // Unsorted parts are final and use three digits, for example "-part003.txt.gz".
                return m_IndexFolder + "/" + m_Index + "-part" + part.ToString("000") + ".txt.gz";
            }
            else
            {
                return m_IndexFolder + "/" + m_Index + ".txt.gz";
            }
        }
    }
}
