using System;
using System.Collections.Generic;
using TalraVan.Models;
using TalraVan.Models.Import;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Task changes.
    /// </summary>
    public class ChangesInTask
    {
        /// <summary>
        /// Stores the arrays and dictionary as given; the processor later overwrites RowId values
        /// inside Changes, so the caller's objects are changed too.
        /// </summary>
        public ChangesInTask(SyncResult syncResult, int lineNo, Dictionary<int, int> addedNewRow, Tuple<int, FormFieldValue>[] changes)
        {
            SyncResult = syncResult;
            LineNo = lineNo;
            Changes = changes;
            // AddedNewRow maps a table id to a row count. For the first line of a task that count
            // seeds the numbering, and every later line adds one row.
            AddedNewRow = addedNewRow;
        }

        /// <summary>
        /// Result of the current import line.
        /// </summary>
        public SyncResult SyncResult { get; private set; }

        /// <summary>
        /// Import line in input file (0 based).
        /// </summary>
        public int LineNo { get; private set; }

        /// <summary>
        /// Information about added rows in the current line.
        /// </summary>
        public Dictionary<int, int> AddedNewRow { get; private set; }

        /// <summary>
        /// List of single changes in the current line.
        /// <para>tabe id, changes</para>
        /// </summary>
        public Tuple<int, FormFieldValue>[] Changes { get; private set; }

        /// <summary>
        /// Need to reopen the task before sending changes.
        /// </summary>
        public bool NeedToReopen { get; set; }
    }
}
