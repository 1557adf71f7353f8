/*
 * End-to-end tests that build a snapshot repository with TestBackup, run one index export through
 * the program's own classes, and check the returned ExportStats and the gzip files written to the
 * export folder. Most tests start from BackupWithSegment, which gives one index whose shard index
 * lists one blob in snap-2. They then change Settings, blobs or the shard index between calls to
 * Export. Each call rebuilds its context, so earlier runs affect later ones only through what sits
 * on disk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ESBackupExporter.Tests
{
    /// <summary>
    /// One test a job of DESIGN.md, through the program's own classes as Program.RunIndexing joins
    /// them.
    /// </summary>
    public class JobTests
    {
        const string Index = "logs-2017-01-01";
        /// <summary>
        /// The tests expect the export for a one-day index at this path under the export folder.
        /// </summary>
        const string ExportFile = "logs/2017/01/01/logs-2017-01-01.txt.gz";

        static string Doc(int minute, string message = "m")
        {
            // The minute is padded to two digits, so Doc(3) gives "2017-01-01T10:03:00Z" and
            // timestamp order matches minute order.
            return "{\"@timestamp\":\"2017-01-01T10:" + minute.ToString("00") + ":00Z\",\"message\":\"" + message + "\"}";
        }

        /// <summary>
        /// The index gets one blob __0 in shard 0, listed only by snap-2, which is the snapshot
        /// read while LastSnapshotOnly is true.
        /// </summary>
        static TestBackup BackupWithSegment(params string[] documents)
        {
            var backup = new TestBackup();
            backup.AddIndex(Index);
            backup.AddBlob(Index, "__0", TestBackup.Segment(documents));
            backup.WriteShardIndex(Index, ("snap-2", "__0"));
            return backup;
        }

        [Fact]
        public void ExportWritesSourceLinesInTimestampOrder()
        {
            // The documents are stored out of order (3, 1, 2), so a correct result shows that the
            // export sorted them.
            using (var backup = BackupWithSegment(Doc(3), Doc(1), Doc(2)))
            {
                var stats = backup.Export(Index);

                Assert.Null(stats.Error);
                Assert.Equal(3, stats.TotalDocuments);
                // Each _source is written as one line ending in "\r\n", including the last one.
                Assert.Equal(Doc(1) + "\r\n" + Doc(2) + "\r\n" + Doc(3) + "\r\n", TestBackup.ReadGzip(backup.ExportPath(ExportFile)));
            }
        }

        [Fact]
        public void ScanReportsChangedIndexAndWritesNothing()
        {
            using (var backup = BackupWithSegment(Doc(1)))
            {
                // In test mode the export only reports that the index changed, and it must not
                // even create the export folder.
                backup.Settings.TestMode = true;
                var stats = backup.Export(Index);

                Assert.EndsWith("Index was changed", stats.Info());
                Assert.False(Directory.Exists(backup.Settings.ExportFolder));
            }
        }

        [Fact]
        public void IncrementalExportSkipsUnchangedIndexOnly()
        {
            using (var backup = BackupWithSegment(Doc(1)))
            {
                // The first run has no stored state, so the index counts as modified; an immediate
                // second run over the same blobs must be skipped.
                Assert.False(backup.Export(Index).IndexNotModified);
                Assert.True(backup.Export(Index).IndexNotModified);

                backup.AddBlob(Index, "__1", TestBackup.Segment(Doc(2)));
                // Snap-2 now lists both blobs, so the index has changed. The whole index is
                // exported again and counts two documents, not just the new one.
                backup.WriteShardIndex(Index, ("snap-2", "__0 __1"));
                var stats = backup.Export(Index);

                Assert.False(stats.IndexNotModified);
                Assert.Equal(2, stats.TotalDocuments);
            }
        }

        [Fact]
        public void QueryExportsMatchingDocumentsOnly()
        {
            using (var backup = BackupWithSegment(Doc(1, "disk error"), Doc(2, "disk ok"), Doc(3, "ERROR on DISK")))
            {
                // The double space and the word order test that terms are split on whitespace and
                // matched in any order, and the third document shows that case is ignored; "disk
                // ok" lacks "error" and is dropped.
                backup.Settings.Query = "error  disk";
                backup.Export(Index);

                Assert.Equal(Doc(1, "disk error") + "\r\n" + Doc(3, "ERROR on DISK") + "\r\n", TestBackup.ReadGzip(backup.ExportPath(ExportFile)));
            }
        }

        [Fact]
        public void SortingMergesPartsInOrderWithoutDuplicates()
        {
            // About 1.4 MiB of documents with a 1 MiB cache: several temp parts to merge
            var documents = Enumerable.Range(0, 1400)
                .Select(i => "{\"@timestamp\":\"" + new DateTime(2017, 1, 1).AddSeconds(i).ToString("s") + "\",\"pad\":\"" + new string('x', 1000) + "\"}")
                .ToArray();
            // A fixed seed keeps the shuffle the same on every run. The first 100 documents are
            // added twice, and each must still appear once in the output.
            var random = new Random(1);
            var shuffled = documents.Concat(documents.Take(100)).OrderBy(d => random.Next()).ToArray();
            using (var backup = BackupWithSegment(shuffled))
            {
                var stats = backup.Export(Index);

                // All timestamps fall within the first 24 minutes of one day, so every part lands
                // in the same folder. Ordinal name order must equal timestamp order for the
                // concatenation to match.
                var files = Directory.GetFiles(Path.GetDirectoryName(backup.ExportPath(ExportFile))).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                Assert.True(files.Length > 1);
                // No temporary part may be left behind once the merge finishes.
                Assert.DoesNotContain(files, f => f.Contains(".temp"));
                Assert.Equal(string.Concat(documents.Select(d => d + "\r\n")), string.Concat(files.Select(TestBackup.ReadGzip)));
                // The count excludes the 100 duplicates: 1400, not 1500.
                Assert.Equal(documents.Length, stats.TotalDocuments);
            }
        }

        [Fact]
        public void SnapshotSelectionFollowsShardIndexSettings()
        {
            using (var backup = new TestBackup())
            {
                // Incremental export is off, so repeated runs over an unchanged index are not
                // skipped and each setting below is actually exported.
                backup.Settings.IncrementalExport = false;
                backup.AddIndex(Index);
                backup.AddBlob(Index, "__0", TestBackup.Segment(Doc(1)));
                backup.AddBlob(Index, "__1", TestBackup.Segment(Doc(2)));
                // Listed newest first: the order of the root index counts
                backup.WriteShardIndex(Index, ("snap-2", "__1"), ("snap-1", "__0 __1"));

                // Only snap-2 is read here, and it lists only __1, so one document is found.
                Assert.Equal(1, backup.Export(Index).TotalDocuments);
                backup.Settings.LastSnapshotOnly = false;
                // With all snapshots, __0 and __1 are both read, giving two documents.
                Assert.Equal(2, backup.Export(Index).TotalDocuments);
                backup.Settings.LastSnapshotOnly = true;
                backup.Settings.ParseShardIndex = false;
                // With shard-index parsing off, both documents are found even though
                // LastSnapshotOnly is set.
                Assert.Equal(2, backup.Export(Index).TotalDocuments);
            }
        }

        [Fact]
        public void IndexNameFilterSelectsMatchingIndexes()
        {
            using (var backup = new TestBackup())
            {
                backup.AddIndex("logs-a");
                backup.AddIndex("web-a");
                backup.AddIndex("logs-b");
                // The filter is a pattern anchored at the start, so web-a is left out. The indexes
                // must come back in the order they were added to the root index.
                backup.Settings.IndexNameFilter = "^logs-";

                Assert.Equal(new[] { "logs-a", "logs-b" }, new ExportContext(backup.Settings).Indexes.Select(i => i.Name));
            }
        }

        [Fact]
        public void FailedSegmentStoresNoHashAndMissingShardIndexIsAnError()
        {
            var segment = TestBackup.Segment(Doc(2));
            using (var backup = BackupWithSegment(Doc(1)))
            {
                // The blob is cut short by three bytes, which damages the last document's text.
                backup.AddBlob(Index, "__1", segment.Take(segment.Length - 3).ToArray());
                backup.WriteShardIndex(Index, ("snap-2", "__0 __1"));

                var stats = backup.Export(Index);
                Assert.EndsWith("Warning: 1 failed segments", stats.Info());
                Assert.Equal(1, stats.TotalDocuments);
                // A run with a failed segment stores no hash, so the next run still treats the
                // index as modified.
                Assert.False(backup.Export(Index).IndexNotModified);

                // Removing the shard index turns the run into an error whose Info starts with the
                // index name.
                File.Delete(Path.Combine(backup.Settings.ESBackupFolder, "indices/id-" + Index + "/0/index-1"));
                Assert.StartsWith("ERROR " + Index + ": ", backup.Export(Index).Info());
            }
        }
    }
}
