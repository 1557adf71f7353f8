/*
 * Builds a snapshot repository on disk for the tests, with a root index-1 listing every added
 * index, one shard folder per index holding blobs, and a shard index mapping blobs to snapshots.
 * Segment creates blob contents that hold given _source documents. Export runs one index through a
 * fresh ExportContext, IndexOutput and ESIndexExportJob using the current Settings. Everything
 * lives under one temp folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

// ExportContext.Instance is one static: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ESBackupExporter.Tests
{
    /// <summary>
    /// A snapshot repository in a temp folder, in the layout of DESIGN.md, with snapshots snap-1 and
    /// snap-2; each index has one shard, 0.
    /// </summary>
    sealed class TestBackup : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's backup and export folders apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "esbe-" + Guid.NewGuid().ToString("N"));
        public readonly ExportSettings Settings;
        private readonly List<string> m_Indexes = new List<string>();

        public TestBackup()
        {
            // The 1 MB cache per thread lets a modest test export overflow into several sorted
            // parts. Tests may change these settings between calls to Export.
            Settings = new ExportSettings
            {
                ESBackupFolder = Path.Combine(Folder, "backup"),
                ExportFolder = Path.Combine(Folder, "export"),
                Query = "",
                IndexNameFilter = "",
                ThreadsCount = 2,
                MemoryCachePerThreadMB = 1,
                IncrementalExport = true,
                SortEvents = true,
                Deduplicate = true,
                ParseShardIndex = true,
                LastSnapshotOnly = true,
            };
        }

        public string ExportPath(string file)
        {
            return Path.Combine(Settings.ExportFolder, file);
        }

        public void AddIndex(string name)
        {
            m_Indexes.Add(name);
            // The root index is rewritten on every call, listing all indexes added so far in the
            // order they were added, each with folder id "id-" plus its name.
            var root = new JObject(
                new JProperty("snapshots", new JArray(new JObject(new JProperty("name", "snap-1")), new JObject(new JProperty("name", "snap-2")))),
                new JProperty("indices", new JObject(m_Indexes.Select(i => new JProperty(i, new JObject(new JProperty("id", "id-" + i)))))));
            Write("index-1", Encoding.UTF8.GetBytes(root.ToString()));
        }

        public void AddBlob(string index, string blob, byte[] data)
        {
            // Every blob goes to shard 0 of the index.
            Write("indices/id-" + index + "/0/" + blob, data);
        }

        /// <summary>
        /// The shard index: each blob "__N" is the file "_N.fdt"; snapshots name blob lists
        /// ("snap-2" : "__0 __1").
        /// </summary>
        public void WriteShardIndex(string index, params (string Snapshot, string Blobs)[] snapshots)
        {
            // Distinct lists a blob named by several snapshots only once in "files". For example,
            // "__1" becomes the physical name "_1.fdt".
            var blobs = snapshots.SelectMany(s => s.Blobs.Split(' ')).Distinct();
            var shardIndex = new JObject(
                new JProperty("files", new JArray(blobs.Select(b => new JObject(new JProperty("name", b), new JProperty("physical_name", "_" + b.TrimStart('_') + ".fdt"))))),
                new JProperty("snapshots", new JObject(snapshots.Select(s => new JProperty(s.Snapshot, new JObject(new JProperty("files", new JArray(s.Blobs.Split(' ')))))))));
            // The shard index is stored in the shard folder under the name index-1.
            AddBlob(index, "index-1", Encoding.UTF8.GetBytes(shardIndex.ToString()));
        }

        /// <summary>
        /// A stored-fields segment whose documents each hold a string field and the _source.
        /// </summary>
        public static byte[] Segment(params string[] documents)
        {
            // The data starts with a fixed header: these bytes, then a length-prefixed name and
            // four zero bytes.
            var data = new List<byte> { 0x3F, 0xD7, 0x6C, 0x17 };
            AddBytes(data, Encoding.ASCII.GetBytes("Lucene40StoredFieldsData"));
            data.AddRange(new byte[4]);
            foreach (var document in documents)
            {
                // Each document is the same fixed bytes around the length-prefixed field name
                // "uid", followed by the length-prefixed document text.
                data.AddRange(new byte[] { 2, 0, 0x00 });
                AddBytes(data, Encoding.UTF8.GetBytes("uid"));
                data.AddRange(new byte[] { 1, 0x02 });
                AddBytes(data, Encoding.UTF8.GetBytes(document));
            }
            return data.ToArray();
        }

        public ExportStats Export(string index)
        {
            var context = new ExportContext(Settings);
            var output = new IndexOutput(context.OutputStorage, context.Settings);
            // Single throws unless exactly one index with this name was added.
            return new ESIndexExportJob(context.Backup, output, context.Settings).ExportIndex(context.Indexes.Single(i => i.Name == index));
        }

        public static string ReadGzip(string path)
        {
            // The whole decompressed file is read as text.
            using (var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // This removes both the backup and the export folder with everything in them.
            Directory.Delete(Folder, true);
        }

        private static void AddBytes(List<byte> data, byte[] bytes)
        {
            // The length is written seven bits per byte, lowest group first, with the high bit set
            // on every byte but the last. For example, 300 gives 0xAC (44 | 0x80) and then 0x02.
            for (int n = bytes.Length; ; n >>= 7)
            {
                if (n < 0x80)
                {
                    data.Add((byte)n);
                    break;
                }
                data.Add((byte)(n & 0x7F | 0x80));
            }
            data.AddRange(bytes);
        }

        private void Write(string name, byte[] data)
        {
            var path = Path.Combine(Settings.ESBackupFolder, name);
            // Parent folders such as indices/id-x/0 are created as needed.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }
}
