/*
 * Builds the state that export jobs share and publishes it through the static Instance; each new
 * context replaces the previous one. The backup is read from ESBackupFolder when the constructor
 * runs. The indexes to export are then filtered from it by the name pattern.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Melmeno.Core.Utils;
using Melmeno.LogpadServer.Database;

namespace ESBackupExporter
{
    /// <summary>
    /// What every export job shares: the settings, the backup, the output storage, the selected
    /// indexes, the buffers and the thread pools.
    /// </summary>
    public class ExportContext
    {
        public static ExportContext Instance { get; private set; }

        public readonly ExportSettings Settings;
        public readonly ESBackup Backup;
        public readonly IDatabaseStorage OutputStorage;
        public readonly ESBackupIndex[] Indexes;
        public readonly BuffersPool BuffersPool;
        public readonly MetrThreadPool IOThreadPool;
        public readonly MetrThreadPool ExporterThreadPool;

        public ExportContext(ExportSettings settings)
        {
            Instance = this;
            Settings = settings;
            // Converts megabytes to bytes; 64 gives buffers of 67,108,864 bytes.
            BuffersPool = new BuffersPool(settings.MemoryCachePerThreadMB * 1024 * 1024);
            // Both pools get the same thread count.
            IOThreadPool = new MetrThreadPool(settings.ThreadsCount);
            ExporterThreadPool = new MetrThreadPool(settings.ThreadsCount);
            Backup = new ESBackup(new FolderStorage(settings.ESBackupFolder));
            OutputStorage = new FolderStorage(settings.ExportFolder);

            // An empty filter selects every index
            Indexes = Backup.Indexes
                .Where(i => string.IsNullOrEmpty(settings.IndexNameFilter) || Regex.IsMatch(i.Name, settings.IndexNameFilter))
                .ToArray();
        }

        public void PrintIndexAndSnapshotInformation()
        {
            var snapshots = Backup.Snapshots.Names;
            // With no snapshots, the first and last names are null and print as empty.
            Console.WriteLine("Snapshots in the backup: {0} (first: {1}, last: {2})", snapshots.Length, snapshots.FirstOrDefault(), snapshots.LastOrDefault());
            Console.WriteLine("Indexes to export: {0} of {1}", Indexes.Length, Backup.Indexes.Length);
            Console.WriteLine("");
        }
    }
}
