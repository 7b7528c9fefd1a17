/*
 * Collects per-file sync results and renders them as a plain-text report. SyncResult.SetStatus
 * only moves a result toward a more severe status, so a later success cannot hide an earlier
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalraVan.Models.Import
{
    public class SyncSummary
    {
        private List<SyncResult> _results = new List<SyncResult>();

        public void AddResult(SyncResult result)
        {
            _results.Add(result);
        }

        public string GetSummaryText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Summary:");
            sb.AppendLine($"Total files: {_results.Count}");
            sb.AppendLine($"Processed successfully: {_results.Count(x => x.Status == SyncResultStatus.Success)}");
            // Crashed results count as failures here and are listed together with them below.
            sb.AppendLine($"Failed: {_results.Count(x => x.Status == SyncResultStatus.Failed || x.Status == SyncResultStatus.Crashed)}");

            sb.AppendLine("Files:");
            foreach (var res in _results.Where(x => x.Status == SyncResultStatus.Success))
            {
                sb.AppendLine(res.Source + " - success.");
            }

            // Each failed entry is followed by its error lines.
            foreach (var res in _results.Where(x => x.Status == SyncResultStatus.Failed || x.Status == SyncResultStatus.Crashed))
            {
                sb.AppendLine(res.Source + " - failure.");
                foreach (string s in res.Errors)
                    sb.AppendLine(s);
            }

            // Only the first crashed result is named.
            var crashed = _results.FirstOrDefault(x => x.Status == SyncResultStatus.Crashed);
            if (crashed != null)
                sb.AppendLine($"Import crashed on file {crashed.Source}. The other files (if any) were not processed.");

            sb.Append(new string('-', 40));

            string result = sb.ToString();

            return result;
        }

    }

    public class SyncResult
    {
        public string SyncName { get; set; }
        public string Source { get; set; }
        public int? FileIndex { get; set; }
        public SyncResultStatus Status { get; set; }
        public List<string> Errors { get; set; }

        /// <summary>
        /// Order of severity is None, Success, Failed, Crashed. Example: Failed followed by Success
        /// stays Failed, while Crashed always replaces the current status.
        /// </summary>
        public void SetStatus(SyncResultStatus newStatus)
        {
            // Resetting to None is rejected, so a status that has been set can never be cleared.
            if (newStatus == SyncResultStatus.None)
                throw new ArgumentException($"Changing SyncResultState to {nameof(SyncResultStatus.None)} is prohibited.");

            switch (newStatus)
            {
                case SyncResultStatus.Success:
                    if (Status == SyncResultStatus.None)
                        Status = newStatus;

                    break;
                case SyncResultStatus.Failed:
                    if (Status == SyncResultStatus.None || Status == SyncResultStatus.Success)
                        Status = newStatus;

                    break;
                case SyncResultStatus.Crashed:
                    Status = newStatus;
                    break;
            }
        }
    }
}
