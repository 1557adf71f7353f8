/*
 * Merges an index's gzip-compressed text parts into one time-ordered output in the same storage
 * folder, then deletes the inputs. MergeLogs opens a file reader per input, feeds them through
 * ESLogsMerger and passes each message to Add. Add drops empty messages and, optionally, repeated
 * ones, and packs the rest as lines into pooled byte buffers. Each full buffer goes to
 * FlushToDatabase, which compresses and stores it on the IO thread pool without waiting. MergeLogs
 * calls Close for the last buffer and waits for every flush before removing the input files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmeno.Core;
using System.IO;
using Melmeno.Core.Utils;
using Melmeno.Core.IO;
using System.IO.Compression;
using Melmeno.Core.Search.Report;
using Melmeno.LogpadServer.Database;
using Melmeno.Logging;

namespace ESBackupExporter
{
    public class SortedLogsWriter
    {
        IDatabaseStorage m_Output;

        readonly string m_IndexFolder;
        readonly string m_IndexName;
        int m_Part;
        readonly ExportSettings m_Settings;
        public long TotalDocuments { get; private set; }
        public long CompressedBytes { get; private set; }
        public long UncompressedBytes { get; private set; }
        readonly ReportHit m_LastMessage = new ReportHit();

        public SortedLogsWriter(IDatabaseStorage output, string indexFolder, string indexName, ExportSettings settings)
        {
            // Names containing ".." or ':' are rejected before any file path is built from them.
            if (indexName.Contains("..") || indexName.Contains(':'))
                throw new Exception("Invalid file name");
            this.m_Output = output;
            this.m_IndexFolder = indexFolder;
            this.m_IndexName = indexName;
            this.m_Settings = settings;
        }

        public void MergeLogs()
        {
            var timer = new MetrTimer();
            var files = m_Output.ListFiles(this.m_IndexFolder, this.m_IndexName);

            files = files.Where(f => f.Name.EndsWith(".txt.gz")).ToArray();
            // Fewer than two .txt.gz files, none included, throws.
            if (files.Length < 2)
                throw new Exception("Sort files should only be applied to two or more files!");

            // The per-thread memory is split across the inputs plus one output, then clamped to
            // 128 KB..4 MB. With 64 MB and 7 files, 67,108,864 / 8 = 8,388,608 is cut to 4 MB;
            // with 16 MB and 31 files, 16,777,216 / 32 = 524,288 is kept.
            int chunkSize = m_Settings.MemoryCachePerThreadMB * 1024 * 1024 / (files.Length + 1); // one for destination
            if (chunkSize > 4 * 1024 * 1024)
                chunkSize = 4 * 1024 * 1024;
            if (chunkSize < 128 * 1024)
                chunkSize = 128 * 1024;

            Log.Info("SortedLogsWriter: {0} files will be merged with chunk size {1} for index {2}", files.Length,
                     chunkSize, m_IndexName);

            #region Merge of log files
            ILogReader[] readers = files.Select(f => new ESLogsFileReader(m_Output, f, chunkSize)).ToArray();
            // The using block disposes the merger, and through it every file reader, before Close
            // runs.
            using (var merger = new ESLogsMerger(readers, m_Settings.Deduplicate))
            {
                var message = new LogMessage();

                while (merger.Next(message))
                {
                    Add(message);
                }
            }
            #endregion

            // Close writes the final, possibly partial, buffer as the last part.
            Close();

            // Inputs are deleted only after every queued flush has finished, so the merged parts
            // have been stored first.
            MetrTask.WaitAll(m_CurrentFlushes.ToArray(), -1);
            foreach (var file in files)
                m_Output.DeleteFile(file.Name);

            Log.Info("SortedLogsWriter: Merged {0} files of {1} MB total into {2} documents, {3} MB ({4} MB uncompressed) in {5} for index {6}", files.Length, files.Sum(f => f.Length) / 1024 / 1024, TotalDocuments, CompressedBytes / 1024 / 1024, UncompressedBytes / 1024 / 1024, timer, m_IndexName);
        }

        void Add(LogMessage message)
        {
            // Empty messages are dropped before deduplication and counting, so they never reach
            // the buffer.
            if (message.Text.Length == 0)
                return;

            if (m_Settings.Deduplicate)
            {
                // Only the previous kept message is compared; this catches duplicates because the
                // merger places identical messages with equal timestamps next to each other.
                if (m_LastMessage.Equals(message))
                {
                    // Deduplicate
                    return;
                }
                m_LastMessage.Set(message);
            }

            // The first message, and the first after a flush, takes a fresh buffer from the shared
            // pool.
            if (m_Buffer == null)
            {
                m_Buffer = ExportContext.Instance.BuffersPool.Get();
                m_BufferPosition = 0;
            }
            else if (m_BufferPosition + message.Text.Length + 2 > m_Buffer.Length)
            {
                // The 2 extra bytes reserve room for a CRLF. With a 1,048,576-byte buffer at
                // position 1,048,000, a 600-byte message needs 1,048,602 bytes, so the current
                // buffer is flushed first.
                FlushToDatabase(false);
                m_Buffer = ExportContext.Instance.BuffersPool.Get();
                m_BufferPosition = 0;
            }

            TotalDocuments++;
            UncompressedBytes += message.Text.Length;

            BufferOperations.Copy(message.Text.Buffer, message.Text.Start, m_Buffer, m_BufferPosition, message.Text.Length);
            m_BufferPosition += message.Text.Length;
            // A CRLF is appended only when the text does not already end in '\n' or '\r', and
            // those two bytes count as uncompressed output.
            if (message.Text.Length == 0 || (message.Text.Buffer[message.Text.End - 1] != '\n' &&
                message.Text.Buffer[message.Text.End - 1] != '\r'))
            {
                m_Buffer[m_BufferPosition++] = (byte)'\r';
                m_Buffer[m_BufferPosition++] = (byte)'\n';

                UncompressedBytes += 2;
            }
        }

        public void Close()
        {
            // Nothing is written when no message was buffered, for example when every message was
            // empty.
            if (m_BufferPosition != 0)
            {
                FlushToDatabase(true);
            }
        }

        // Output variables
        private byte[] m_Buffer = null;
        /// <summary>
        /// The writer owns the buffer until FlushToDatabase hands it to a flush task, which returns
        /// it to the pool.
        /// </summary>
        private int m_BufferPosition = 0;

        /// <summary>
        /// Every queued flush, awaited at the end of MergeLogs.
        /// </summary>
        readonly List<MetrTask> m_CurrentFlushes = new List<MetrTask>();

        void FlushToDatabase(bool lastFile)
        {
            m_Part++;
            // The plain name without a part number is used only when the whole index fits in one
            // buffer; otherwise parts are numbered -01, -02 and so on, and from part 100 the
            // number prints with three digits.
            bool firstFile = lastFile && m_Part == 1;

            var fileName = firstFile ? (m_IndexFolder + "/" + m_IndexName + ".txt.gz") : (m_IndexFolder + "/" + m_IndexName + "-" + m_Part.ToString("00") + ".txt.gz");
            // Copied into locals so that the task keeps this buffer after the fields are reset
            // below.
            var buffer = m_Buffer;
            var bufferPosition = m_BufferPosition;
            MetrTask flushTask = ExportContext.Instance.IOThreadPool.Start(() => FlushFile(fileName, buffer, bufferPosition));
            m_CurrentFlushes.Add(flushTask);

            // Do not wait (see ESDocument::Add why)

            m_Buffer = null;
            // The buffer now belongs to the flush task; clearing the fields makes the next Add
            // take a new one.
            m_BufferPosition = 0;
        }

        /// <summary>
        /// Guards CompressedBytes, which several flush tasks may update at once on the IO pool.
        /// </summary>
        private readonly object syncRoot = new object();
        private void FlushFile(string fileName, byte[] buffer, int length)
        {
            try
            {
                MemoryStream outStream = new MemoryStream();
                // leaveOpen keeps outStream usable after the gzip stream closes, and closing it
                // writes the gzip footer before ToArray reads the bytes.
                using (var gzip = new GZipStream(outStream, CompressionLevel.Optimal, true))
                {
                    gzip.Write(buffer, 0, length);
                    gzip.Flush();
                    gzip.Close();
                }
                outStream.Flush();

                m_Output.AddFile(fileName, outStream.ToArray());
                lock (syncRoot)
                {
                    CompressedBytes += outStream.Length;
                }

                outStream.Close();
            }
            finally
            {
                // The buffer goes back to the pool even when compression or AddFile throws.
                ExportContext.Instance.BuffersPool.Release(buffer);
            }
        }
    }
}
