/*
 * Buffers CSV output so that a group of fields and records reaches the underlying writer only if
 * the caller keeps it. WriteField(string) and NextRecord are recorded in call order instead of
 * being written; Commit replays them through the base CsvWriter and clears the buffer, while
 * RollBack throws them away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Отложенная запись.
    /// </summary>
    public class CsvBuffWriter : CsvWriter
    {
        /// <summary>
        /// Были добавлены колонки до вызова CSV.Commit().
        /// </summary>
        public bool HasLinesWritten { get; private set; }

        /// <summary>
        /// Pending calls in call order; both Commit and RollBack empty it.
        /// </summary>
        private readonly List<CsvAction> _actions = new List<CsvAction>();

        /// <summary>
        /// The false argument is CsvHelper's leaveOpen, so disposing this writer also disposes the
        /// given TextWriter.
        /// </summary>
        public CsvBuffWriter(TextWriter writer)
            : base(writer, CultureInfo.InvariantCulture, false)
        {
        }

        public CsvBuffWriter(TextWriter writer, CsvConfiguration configuration)
            : base(writer, configuration, false)
        {

        }

        public void RollBack()
        {
            _actions.Clear();
        }

        public void Commit()
        {
            foreach (var action in _actions)
            {
                switch (action.Action)
                {
                    case CsvActionType.WriteField:
                        base.WriteField(action.Field);
                        break;
                    case CsvActionType.NextRecord:
                        base.NextRecord();
                        break;
                    default:
                        // Only the two recorded action kinds are ever added, so this branch is not
                        // reached by calls made through this class.
                        throw new ArgumentOutOfRangeException();
                }
            }

            _actions.Clear();

            // Set after any Commit, even one with an empty buffer.
            HasLinesWritten = true;
        }

        public override void WriteField(string field)
        {
            // Records the field instead of writing it; nothing reaches the TextWriter until
            // Commit.
            _actions.Add(new CsvAction {Action = CsvActionType.WriteField, Field = field});
        }

        public override void NextRecord()
        {
            _actions.Add(new CsvAction {Action = CsvActionType.NextRecord});
        }
    }

    internal class CsvAction
    {
        public CsvActionType Action;
        public string Field;
    }
}
