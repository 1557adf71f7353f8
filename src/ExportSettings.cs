/*
 * Holds the export run's settings, filled either field by field or from a NameValueCollection.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;

namespace ESBackupExporter
{
    public class ExportSettings
    {
        public string ESBackupFolder;
        public string Query;
        public string ExportFolder;
        public string IndexNameFilter;
        public int ThreadsCount;
        public int MemoryCachePerThreadMB;        
        public bool Verbose;
        public bool IncrementalExport;
        public bool SortEvents;
        public bool Deduplicate;
        public bool ParseShardIndex;
        public bool LastSnapshotOnly;
        public bool TestMode;

        public ExportSettings()
        {
        }

        /// <summary>
        /// String keys are left null when absent. int.Parse and bool.Parse throw if a numeric or
        /// boolean key is missing or malformed. TestMode is not read here and stays false.
        /// </summary>
        public ExportSettings(NameValueCollection app)
        {
            ESBackupFolder = app["repository"];
            Query = app["query"];
            ExportFolder = app["output"];
            IndexNameFilter = app["indexNameFilter"];
            ThreadsCount = int.Parse(app["threads"]);
            MemoryCachePerThreadMB = int.Parse(app["memoryCachePerThreadMB"]);
            Verbose = bool.Parse(app["verbose"]);
            IncrementalExport = bool.Parse(app["incrementalExport"]);
            SortEvents = bool.Parse(app["sortEvents"]);
            Deduplicate = bool.Parse(app["deduplicate"]);
            ParseShardIndex = bool.Parse(app["parseShardIndex"]);
            LastSnapshotOnly = bool.Parse(app["lastSnapshotOnly"]);
        }
    }
}
