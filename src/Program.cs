/*
 * Runs the command-line export of an ElasticSearch backup. It reads settings from the application
 * configuration, builds a shared ExportContext that lists the indexes to export, and runs one
 * export action per index on the context's exporter thread pool. Each finished index reports its
 * ExportStats to a single TotalExportStats instance, which serializes updates with a lock and
 * prints per-index progress. That instance prints the totals once the pool's Execute returns.
 * Passing the single argument -test switches the settings to test mode before the context is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Melmeno.Core.Utils;
using Melmeno.LogpadServer.Database;
using Melmeno.Core.Search.Report;
using Melmeno.Logging;

namespace ESBackupExporter
{
    class Program
    {
        /// <summary>
        /// Set once in Main before any worker starts; RunIndexing only reads it.
        /// </summary>
        private static ExportContext context;
        private static readonly object m_SyncRoot = new object();
        private static Queue<ESBackupIndex> indexQueue;
        private static ExportSettings settings;
        private static TotalExportStats totalExportStats = new TotalExportStats();
        static void Main(string[] args)
        {
            Log.SetLogger(new FileLogger("./exportlog.txt"));
            Console.WriteLine("ElasticSearch backup exporter v1.4");
            Console.WriteLine("Usage:");
            Console.WriteLine("ESBackupeExporter -test");
            Console.WriteLine("        Scans backup and determines indexes to export without actual export");
            Console.WriteLine("ESBackupExporter");
            Console.WriteLine("        Exports ES backup according to settings in ESBackupSearcher.config");
            Console.WriteLine("");
            settings = new ExportSettings(ConfigurationManager.AppSettings);

            // The configured thread count is capped: a value of 8 is lowered to 2, while 1 or 2
            // stays as set.
            if (settings.ThreadsCount > 2)
            {
                settings.ThreadsCount = 2;

                Console.WriteLine("** WARNING *** Free version is limited to 2 threads only! Please contact FensaNia support for full version!");
                Log.Warn("** WARNING *** Free version is limited to 2 threads only! Please contact FensaNia support for full version!");
            }

            // Only exactly one argument equal to -test enables test mode; any other arguments run
            // a full export.
            if (args.Length == 1 && args[0] == "-test")
                settings.TestMode = true;

            // The settings, test mode included, are complete before the context is built from
            // them.
            context = new ExportContext(settings);
            // totalIndexes is written before any worker starts, so the n/total progress lines read
            // a fixed total.
            totalExportStats.totalIndexes = context.Indexes.Length;
            if (context.Indexes.Length == 0)
            {
                Console.WriteLine("No ElasticSearch indexes found to export");
                return;
            }
            context.PrintIndexAndSnapshotInformation();

            DateTime startTime = DateTime.UtcNow;
            indexQueue = new Queue<ESBackupIndex>(context.Indexes);
            const int MaxTime = -1;
            // Each action exports one index on its own, sharing only context and totalExportStats
            // with the others.
            var exporterThreadPoolActions = context.Indexes.Select(index => new Action(() => RunIndexing(index))).ToArray();
            context.ExporterThreadPool.Execute(exporterThreadPoolActions, MaxTime);
            // The totals are read without the lock, after Execute has returned.
            totalExportStats.PrintTotalExportStats();

            DateTime endTime = DateTime.UtcNow;
            Console.WriteLine("Processed time: {0}", endTime - startTime);
        }

        private static void RunIndexing(ESBackupIndex index)
        {
            // A fresh output and job for each index, so concurrent actions share no writer state.
            var output = new IndexOutput(context.OutputStorage, context.Settings);
            var job = new ESIndexExportJob(context.Backup, output, context.Settings);
            // If ExportIndex throws, Update is never reached and the index is missing from every
            // total.
            var stats = job.ExportIndex(index);

            // All OK
            totalExportStats.Update(stats);
        }
    }

    /// <summary>
    /// Running totals across all indexes, written by worker threads through Update and read by
    /// PrintTotalExportStats.
    /// </summary>
    public class TotalExportStats
    {
        public long processedDocuments;
        public long processedUncompressedBytes;
        public long processedCompressedBytes;

        public long backupBytes;
        public int processedIndexes;
        public int totalIndexes;
        public int failedIndexes;
        public int indexesWithWarnings;
        public int notModifiedIndexes;
        private object syncRoot = new object();


        public void PrintTotalExportStats()
        {
            // Byte totals are shown in whole megabytes by integer division: 3,670,016 bytes is 3.5
            // MB and prints as 3.
            Console.WriteLine("TOTAL: {0} indexes, {1} documents, backup: {2} MB, exported: {3} MB ({4} MB uncompressed)", processedIndexes, processedDocuments, backupBytes / 1024 / 1024, processedCompressedBytes / 1024 / 1024, processedUncompressedBytes / 1024 / 1024);
            Console.WriteLine("Failed indexes: {0}\nIndexes with warnings: {1}\nNot modified (skipped): {2}", failedIndexes, indexesWithWarnings, notModifiedIndexes);
            if (failedIndexes >0 || indexesWithWarnings > 0)
            {
                // The number of indexes to retry is the failed count plus the warning count; an
                // index is in one group at most.
                Console.WriteLine("Run the tool in incremental mode to try to re-index {0} indexes", failedIndexes + indexesWithWarnings);
            }
        }

        public void Update(ExportStats stats)
        {
            // Workers call Update concurrently, so every counter change and its progress line
            // happen under one lock, which keeps the n/total numbering in order.
            lock (syncRoot)
            {
                UpdateInternal(stats);
            }
        }

        private void UpdateInternal(ExportStats stats)
        {
            // Counts every index that reaches Update, failed ones included, and gives the running
            // number in the progress line.
            processedIndexes++;

            processedDocuments += stats.TotalDocuments;
            processedCompressedBytes += stats.CompressedBytes;
            processedUncompressedBytes += stats.UncompressedBytes;

            backupBytes += stats.ESBackupBytes;

            // An index with an error counts as failed only, even with failed segments, as Info
            // shows it.
            if (stats.Error != null)
                failedIndexes++;
            else if (stats.FailedSegments > 0)
                indexesWithWarnings++;
            // Not-modified is counted apart from the failed and warning counts, so one index can
            // add to both.
            if (stats.IndexNotModified)
                ++notModifiedIndexes;

            // In test mode, unchanged indexes are kept off the console but still logged, with end
            // minus start as the processing time.
            if (!(stats.TestMode && stats.IndexNotModified))
                Console.WriteLine("{0}/{1}: {2}", processedIndexes, totalIndexes, stats.Info());
            Log.Info("{0}/{1}: {2} in {3}", processedIndexes, totalIndexes, stats.Info(), stats.EndProcessingTime - stats.StartProcessingTime);
        }
    }
}
