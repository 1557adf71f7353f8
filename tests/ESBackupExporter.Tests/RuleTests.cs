/*
 * Unit tests for single classes the export relies on: merging readers by timestamp, grouping
 * multipart blobs, mapping segment files to blobs, keeping index hashes apart and counting totals.
 * Each test builds its inputs in memory, except the hash test, which uses a temp folder it deletes
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Melmeno.Core;
using Melmeno.Core.Parser.Elasticsearch;
using Melmeno.LogpadServer.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ESBackupExporter.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, where the job tests do not reach them.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A reader that yields one message per given timestamp, with the text "line N" in a fresh
        /// buffer, and returns false once all are used.
        /// </summary>
        class LinesReader : ILogReader
        {
            private readonly long[] m_Timestamps;
            private int m_Next;

            public LinesReader(params long[] timestamps)
            {
                m_Timestamps = timestamps;
            }

            public bool Next(LogMessage message)
            {
                if (m_Next == m_Timestamps.Length)
                {
                    return false;
                }
                message.ID.Timestamp = m_Timestamps[m_Next++];
                message.Text.Buffer = Encoding.ASCII.GetBytes("line " + message.ID.Timestamp);
                message.Text.Start = 0;
                message.Text.End = message.Text.Buffer.Length;
                return true;
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void MergerSkipsEmptyReaderAndMergesByTimestamp()
        {
            var merged = new List<long>();
            // The middle reader is empty from the start, so the merger must cope with a source
            // that ends at once.
            using (var merger = new ESLogsMerger(new ILogReader[] { new LinesReader(1, 4), new LinesReader(), new LinesReader(2, 3, 5) }, true))
            {
                var message = new LogMessage();
                while (merger.Next(message))
                {
                    merged.Add(message.ID.Timestamp);
                }
            }

            Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, merged);
        }

        [Fact]
        public void ShardBlobsJoinPartsInNumericOrder()
        {
            // Ordinal order would put part10 before part2, so the expected list shows the parts
            // are ordered by their numbers instead.
            var parts = new[] { "__2.part10", "__2.part2", "__2.part0", "__1" }.Select(n => new DBFile("s/" + n, 1, DateTime.UtcNow)).ToArray();
            var blobs = new ShardBlobs(parts);

            Assert.Equal(new[] { "s/__2.part0", "s/__2.part2", "s/__2.part10" }, blobs.GetBlob("s/__2").Parts.Select(p => p.Name));
            // A blob with no part suffix stands alone.
            Assert.False(blobs.GetBlob("s/__1").IsMultipart);
        }

        [Fact]
        public void SegmentToBlobMapRejectsTwoBlobsOfOneSegment()
        {
            // Two blobs of one snapshot both claim the physical file _0.fdt.
            var shardIndex = JObject.Parse("{'files':[{'name':'__0','physical_name':'_0.fdt'},{'name':'__1','physical_name':'_0.fdt'}]," +
                                           "'snapshots':{'snap-1':{'files':['__0','__1']}}}");
            var snapshots = new BackupSnapshots(JArray.Parse("[{'name':'snap-1'}]"));

            // Assert.Throws passes only for exactly System.Exception, not for a derived type.
            Assert.Throws<Exception>(() => new SegmentToBlobMap("s", new ShardIndexInfo(shardIndex), true, snapshots));
        }

        [Fact]
        public void IndexHashIgnoresIndexWhoseNameExtendsThisOne()
        {
            var folder = Path.Combine(Path.GetTempPath(), "esbe-" + Guid.NewGuid().ToString("N"));
            try
            {
                var storage = new FolderStorage(folder);
                // "logs-a" begins with "logs", so its stored hash must not be taken as the hash of
                // index "logs".
                var longer = new IndexOutput(storage, new ExportSettings());
                longer.SetIndex("logs-a");
                longer.SetIndexHash("abc");
                var output = new IndexOutput(storage, new ExportSettings());
                output.SetIndex("logs");

                Assert.Null(output.GetIndexHash());
                output.SetIndexHash("def");
                Assert.Equal("def", output.GetIndexHash());
                // Setting the hash of "logs" leaves the hash of "logs-a" unchanged.
                Assert.Equal("abc", longer.GetIndexHash());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TotalsCountIndexWithErrorAndFailedSegmentsOnceAsFailed()
        {
            var totals = new TotalExportStats();
            // An index with both an error and failed segments counts once, as failed and not as a
            // warning. An index with only failed segments counts as a warning.
            totals.Update(new ExportStats { IndexName = "a", Error = "broken", FailedSegments = 2 });
            totals.Update(new ExportStats { IndexName = "b", FailedSegments = 1 });

            Assert.Equal(1, totals.failedIndexes);
            Assert.Equal(1, totals.indexesWithWarnings);
        }
    }
}
