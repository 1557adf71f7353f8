/*
 * Builds a map from the segments of one shard to blob paths, using a ShardIndexInfo. Each blob's
 * segment is tagged with the last snapshot, in SortSnapshots order, that references it. The map
 * key is the segment name plus that snapshot. With lastSnapshotOnly, only segments whose last
 * referencing snapshot is the final one are kept.
 */
using Melmeno.Core.Parser;
using Melmeno.Core.Parser.Elasticsearch;
using Melmeno.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESBackupExporter
{
    /// <summary>
    /// Encapsulates all data that can be extracted from shard index.
    /// Checks if snapshot is valid.
    /// </summary>
    public class SegmentToBlobMap
    {
        private Dictionary<Segment, string> m_SegmentToBlobMap = new Dictionary<Segment, string>();

        public SegmentToBlobMap()
        {
        }

        public SegmentToBlobMap(string shard, ShardIndexInfo shardIndex, bool lastSnapshotOnly, BackupSnapshots snapshots)
        {
            // Ensures that shard plus a blob name forms a path.
            if (!shard.EndsWith("/"))
            {
                shard = shard + "/";
            }

            var blobs = new Dictionary<string, Segment>();
            foreach (var blob in shardIndex.AllBlobs)
            {
                blobs[blob.BlobName] = new Segment(blob.SegmentName);
            }

            var lastSuccessfulSnapshots = shardIndex.Snapshots.Keys.ToArray();
            // Later snapshots overwrite LastSnapshot in the loop below. A blob referenced by s1
            // and s3, sorted s1, s2, s3, ends up tagged s3.
            snapshots.SortSnapshots(lastSuccessfulSnapshots);

            foreach (var snapshotName in lastSuccessfulSnapshots)
            {
                foreach (var indexBlobName in shardIndex.Snapshots[snapshotName])
                {
                    if (!blobs.ContainsKey(indexBlobName))
                    {
                        // A snapshot may list blobs absent from AllBlobs; those are logged and
                        // skipped.
                        Log.Warn("Blob {0} not found", indexBlobName);
                        continue;
                    }

                    blobs[indexBlobName].LastSnapshot = snapshotName;
                }
            }

            string lastSnapshot = null;

            if (lastSnapshotOnly)
            {
                if (lastSuccessfulSnapshots.Length == 0)
                {
                    Log.Warn("No successful snapshots found in {0}", shard);
                }
                else
                {
                    lastSnapshot = lastSuccessfulSnapshots.Last();
                    Log.Info("Last snapshot for {0} is {1}", shard, lastSnapshot);
                }
            }

            // Blobs never referenced keep a null LastSnapshot. Two blobs with the same segment
            // name and last snapshot form equal keys and raise the exception.
            foreach (var kv in blobs)
            {
                if (m_SegmentToBlobMap.ContainsKey(kv.Value))
                {
                    throw new Exception("Invalid segment in snapshot");
                }

                // When no snapshot was chosen, including with lastSnapshotOnly and no snapshots,
                // every blob is kept.
                if (lastSnapshot == null || kv.Value.LastSnapshot == lastSnapshot)
                {
                    m_SegmentToBlobMap[kv.Value] = shard + kv.Key;
                }
            }
        }

        public Segment[] GetSegments()
        {
            return m_SegmentToBlobMap.Keys.ToArray();
        }

        public string GetBlobName(Segment segment)
        {
            string blobName;
            // Leaves blobName null for an unknown segment.
            m_SegmentToBlobMap.TryGetValue(segment, out blobName);
            return blobName;
        }

        public class Segment
        {
            public string Name;
            public string LastSnapshot;

            public Segment(string name)
            {
                Name = name;
            }

            public Segment(string name, string lastSnapshot)
            {
                Name = name;
                LastSnapshot = lastSnapshot;
            }

            public override bool Equals(object obj)
            {
                var other = (Segment)obj;
                // Equality on Name and LastSnapshot matches GetHashCode, so both fields identify a
                // dictionary key.
                return this.Name == other.Name && this.LastSnapshot == other.LastSnapshot;
            }

            public override int GetHashCode()
            {
                // A null LastSnapshot contributes 0 to the XOR.
                return this.Name.GetHashCode() ^ (this.LastSnapshot == null ? 0 : this.LastSnapshot.GetHashCode());
            }

            public override string ToString()
            {
                return Name + " (" + LastSnapshot + ")";
            }
        }
    }
}
