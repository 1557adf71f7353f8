using System.IO;
using System.Linq;
using System.Text;
using Melmeno.Core.Parser.Elasticsearch;
using Melmeno.LogpadServer.Database;
using Newtonsoft.Json.Linq;

namespace ESBackupExporter
{
    /// <summary>
    /// The snapshot repository: its snapshots and indexes, read from the highest root index-N. A
    /// repository without a root index has no indexes.
    /// </summary>
    public class ESBackup
    {
        public readonly IDatabaseStorage Storage;
        public readonly BackupSnapshots Snapshots;
        public readonly ESBackupIndex[] Indexes;

        public ESBackup(IDatabaseStorage storage)
        {
            Storage = storage;

            var root = ReadIndexFile("");
            if (root == null)
            {
                Snapshots = new BackupSnapshots(new JArray());
                Indexes = new ESBackupIndex[0];
                return;
            }

            Snapshots = new BackupSnapshots(root["snapshots"]);
            Indexes = ((JObject)root["indices"]).Properties()
                .Select(p => new ESBackupIndex(p.Name, (string)p.Value["id"]))
                .ToArray();
        }

        /// <summary>
        /// The JSON of the folder's index-N with the highest N, or null when it has none.
        /// </summary>
        public JObject ReadIndexFile(string folder)
        {
            var file = Storage.ListFiles(folder, "index-")
                .OrderBy(f => long.Parse(Path.GetFileName(f.Name).Substring("index-".Length)))
                .LastOrDefault();
            if (file == null)
            {
                return null;
            }

            var data = new byte[file.Length];
            int length = Storage.ReadFile(file.Name, 0, data, data.Length);
            return JObject.Parse(Encoding.UTF8.GetString(data, 0, length));
        }
    }
}
