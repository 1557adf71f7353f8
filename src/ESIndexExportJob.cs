/*
 * Exports one index of the backup into its output. It lists the shard folders under indices/<id>
 * and their "__" blobs, then hashes their names and lengths, and skips the index when incremental
 * or test mode finds that hash already stored in the output. Otherwise it clears the output's
 * files and passes each selected blob through the parser, or through the filtered parser when a
 * query is set. Every message read goes to the output, which is then committed, and its totals are
 * copied into the returned stats. Errors are reported in stats.Error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Melmeno.Core;
using Melmeno.Core.Parser.Elasticsearch;
using Melmeno.LogpadServer.Database;
using Melmeno.Logging;

namespace ESBackupExporter
{
    /// <summary>
    /// Exports one index: reads the documents of its shards' segments and writes them to the output.
    /// </summary>
    public class ESIndexExportJob
    {
        /// <summary>
        /// Chunk size of 1 MiB (1,048,576 bytes), given to every BlobStream that reads a blob part.
        /// </summary>
        private const int ChunkSize = 1024 * 1024;

        private readonly ESBackup m_Backup;
        private readonly IndexOutput m_Output;
        private readonly ExportSettings m_Settings;

        public ESIndexExportJob(ESBackup backup, IndexOutput output, ExportSettings settings)
        {
            m_Backup = backup;
            m_Output = output;
            m_Settings = settings;
        }

        public ExportStats ExportIndex(ESBackupIndex index)
        {
            // Start time is taken before any storage access, so a failed export still shows how
            // long it ran.
            var stats = new ExportStats
            {
                IndexName = index.Name,
                IndexId = index.Id,
                StartProcessingTime = DateTime.UtcNow,
                TestMode = m_Settings.TestMode,
            };

            try
            {
                m_Output.SetIndex(index.Name);

                // Keyed by shard folder path; the same listing also feeds the hash, so the blobs
                // that are hashed are the ones that can be read.
                var shards = m_Backup.Storage.ListFolders("indices/" + index.Id)
                    .ToDictionary(shard => shard, shard => new ShardBlobs(m_Backup.Storage.ListFiles(shard, "__")));
                var blobs = shards.Values.SelectMany(b => b.Files.Values).ToArray();
                stats.ESBackupBytes = blobs.Sum(b => b.Length);
                // Computed before any export work, because it is compared with the stored hash and
                // stored only after success.
                string hash = GetHash(blobs);

                // In test mode an unchanged index is flagged here, and a changed one returns at
                // the next check with IndexNotModified still false, so nothing is written either
                // way.
                if ((m_Settings.IncrementalExport || m_Settings.TestMode) && m_Output.GetIndexHash() == hash)
                {
                    stats.IndexNotModified = true;
                    return stats;
                }
                if (m_Settings.TestMode)
                {
                    return stats;
                }

                // The index is rebuilt from nothing, so older files must go before the first Add.
                m_Output.DeleteAllIndexFiles();

                var parser = new ESSegmentParser();
                var filteredParser = string.IsNullOrEmpty(m_Settings.Query) ? null : new FilteredESSegmentParser(parser, m_Settings.Query);
                // The delegates are picked once so the segment loop never branches on the query;
                // the plain parser is still passed on for its TotalDocuments.
                Func<Stream, bool> setSegment = filteredParser == null ? parser.SetSegment : filteredParser.SetSegment;
                Func<LogMessage, bool> next = filteredParser == null ? parser.Next : filteredParser.Next;

                foreach (var shard in shards)
                {
                    // GetBlobsToRead throws outside ExportSegment's catch, so a missing shard
                    // index aborts the whole index into stats.Error without a commit.
                    foreach (var blob in GetBlobsToRead(shard.Key, shard.Value))
                    {
                        ExportSegment(blob, setSegment, next, parser, stats);
                    }
                }

                m_Output.Commit();
                stats.TotalDocuments = m_Output.TotalDocuments;
                stats.CompressedBytes = m_Output.CompressedBytes;
                stats.UncompressedBytes = m_Output.UncompressedBytes;
                stats.HasDocumentsWithoutTimestamps = m_Output.HasNoTimestampMessages;

                // A failed segment leaves the index changed, so the next incremental run tries it again
                if (stats.FailedSegments == 0)
                {
                    m_Output.SetIndexHash(hash);
                }
            }
            catch (Exception e)
            {
                stats.Error = e.Message;
            }
            finally
            {
                stats.EndProcessingTime = DateTime.UtcNow;
            }

            return stats;
        }

        /// <summary>
        /// SHA-1 of the sorted names and lengths of the index's data blobs.
        /// </summary>
        private static string GetHash(IEnumerable<ShardBlob> blobs)
        {
            // Ordinal sorting makes the hash independent of listing order; blobs "__b" of 5 bytes
            // and "__a" of 10 bytes give the text "__a:10\n__b:5" whichever comes first.
            var lines = blobs.Select(b => b.Name + ":" + b.Length).OrderBy(l => l, StringComparer.Ordinal);
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines)))).ToLowerInvariant();
        }

        /// <summary>
        /// With parseShardIndex, the blobs of the segments that the shard index selects; else every
        /// data blob of the shard.
        /// </summary>
        private IEnumerable<ShardBlob> GetBlobsToRead(string shard, ShardBlobs blobs)
        {
            if (!m_Settings.ParseShardIndex)
            {
                return blobs.Files.Values;
            }

            // Reads the shard folder's index-N with the highest N.
            var shardIndex = m_Backup.ReadIndexFile(shard);
            if (shardIndex == null)
            {
                throw new Exception("No shard index in " + shard);
            }

            var map = new SegmentToBlobMap(shard, new ShardIndexInfo(shardIndex), m_Settings.LastSnapshotOnly, m_Backup.Snapshots);
            // Lazy, so a GetBlob failure surfaces during the loop in ExportIndex and is caught
            // there, not in ExportSegment.
            return map.GetSegments().Select(segment => blobs.GetBlob(map.GetBlobName(segment)));
        }

        private void ExportSegment(ShardBlob blob, Func<Stream, bool> setSegment, Func<LogMessage, bool> next, ESSegmentParser parser, ExportStats stats)
        {
            try
            {
                // The parts of a multipart blob are chained in order; a single blob becomes a
                // one-element array.
                using (var stream = new PartsStream((blob.IsMultipart ? blob.Parts : new[] { blob.File })
                    .Select(f => new BlobStream(m_Backup.Storage, f.Name, f.Length, 0, f.Length, ChunkSize)).ToArray()))
                {
                    // A segment the parser rejects is skipped without counting as read or as
                    // failed.
                    if (!setSegment(stream))
                    {
                        return;
                    }

                    stats.ESSegments++;
                    // One LogMessage is reused for every document, so the output receives the same
                    // instance on every Add.
                    var message = new LogMessage();
                    while (next(message))
                    {
                        m_Output.Add(message);
                    }
                }

                if (m_Settings.Verbose)
                {
                    Log.Info("{0}: segment {1} read, {2} documents so far", stats.IndexName, blob.DisplayName, parser.TotalDocuments);
                }
            }
            catch (Exception e)
            {
                // The failure is counted and the next segment still runs; any failure keeps the
                // hash from being stored.
                stats.FailedSegments++;
                Log.Warn("{0}: segment {1} failed: {2}", stats.IndexName, blob, e.Message);
            }
        }

        /// <summary>
        /// The parts of a blob read one after another as one stream.
        /// </summary>
        private class PartsStream : Stream
        {
            private readonly Stream[] m_Parts;
            /// <summary>
            /// Index of the part now being read; it only moves forward.
            /// </summary>
            private int m_Current;

            public PartsStream(Stream[] parts)
            {
                m_Parts = parts;
            }

            /// <summary>
            /// A read never spans two parts, so it can return fewer bytes than requested before the
            /// end: with parts of 3 and 5 bytes, reads of 8 return 3, then 5, then 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                for (; m_Current < m_Parts.Length; m_Current++)
                {
                    int read = m_Parts[m_Current].Read(buffer, offset, count);
                    if (read > 0)
                    {
                        return read;
                    }
                }
                return 0;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
