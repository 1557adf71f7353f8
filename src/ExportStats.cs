/*
 * Per-index counters gathered during an export, which Info formats into one summary line.
 */
using Melmeno.Core;
using Melmeno.Core.Parser;
using Melmeno.Core.Utils;
using Melmeno.Logging;
using System;

namespace ESBackupExporter
{
    /// <summary>
    /// Counters for unpacking stats
    /// </summary>
    public class ExportStats
    {
        public string IndexName;
        public string IndexId;

        public long TotalDocuments;
        public long CompressedBytes;
        public long UncompressedBytes;
        public long ESBackupBytes;

        public long ESSegments;
        public long FailedSegments;

        public DateTime StartProcessingTime;
        public DateTime EndProcessingTime;

        public string Error;
        public bool HasDocumentsWithoutTimestamps;
        public bool IndexNotModified;
        public bool TestMode;

        /// <summary>
        /// Error, when set, replaces the whole summary. Otherwise only the first matching note is
        /// used, in this order: failed segments, not modified, test mode, no documents, missing
        /// timestamps. For example, 2 failed segments together with 0 documents yields only the
        /// failed-segments warning.
        /// </summary>
        public string Info()
        {
            if (Error != null)
            {
                return String.Format("ERROR {0}: {1}", IndexName, Error);
            }

            string note = "";
            if (FailedSegments != 0)
            {
                note = "Warning: " + FailedSegments + " failed segments";
            }
            else if (IndexNotModified)
            {
                note = "Index was not modified since the last run";
            }
            else if (TestMode)
            {
                note = "Index was changed";
            }
            else if (TotalDocuments == 0)
            {
                note = "Note: no json documents found in the index";
            }
            else if (HasDocumentsWithoutTimestamps)
            {
                note = "Note: timestamps were not detected";
            }

            // Sizes use integer division down to whole MB: 3,000,000 bytes becomes 2929 and then
            // 2.
            return String.Format("{0}: {1} documents, backup: {2} MB; Exported: {3} MB ({4} MB uncompressed). {5}",
                IndexName,
                TotalDocuments,
                ESBackupBytes / 1024 / 1024,
                CompressedBytes / 1024 / 1024,
                UncompressedBytes / 1024 / 1024,
                note);
        }
    }
}
