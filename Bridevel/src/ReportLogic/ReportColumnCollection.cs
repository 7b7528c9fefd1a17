/*
 * Keeps an ordered list of ReportColumn objects. It builds on CollectionBase, so every change made
 * here goes through the base class's List view and its validation hooks. Columns can be built from
 * a name and type and appended in one call, added ready-made, inserted, removed, or read by
 * position or by name. Nothing stops two columns from having the same name.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.ReportLogic {
    [EditorBrowsable(EditorBrowsableState.Never),
    ListBindable(false)]
    public class ReportColumnCollection : CollectionBase
    {
        public ReportColumnCollection()
        {
        }

        public ReportColumn this[int index] {
            get { return (ReportColumn)this.List[index]; }
        }

        /// <summary>
        /// Scans from the start and returns the first column whose name matches with a
        /// case-sensitive string comparison, or null if none does, so a later duplicate name is
        /// never reached.
        /// </summary>
        public ReportColumn this[string columnName] {
            get {
                foreach(ReportColumn column in this.List) {
                    if (column.ColumnName == columnName)
                        return column;
                }

                return null;
            }
        }

        /// <summary>
        /// Creates the column, sets its name and type, appends it and returns it, so the caller can
        /// keep setting it up after it is already in the list.
        /// </summary>
        public ReportColumn Add(String columnName, Type dataType) {
            ReportColumn column = new ReportColumn();
            column.ColumnName = columnName;
            column.DataType = dataType;
            this.List.Add(column);
            return column;
        }

        public int Add(ReportColumn reportColumn) {
            return this.List.Add(reportColumn);
        }

        /// <summary>
        /// Adds the items one at a time in array order; a null array throws before anything is
        /// added.
        /// </summary>
        public void AddRange(ReportColumn[] reportColumns) {
            foreach (ReportColumn reportColumn in reportColumns) {
                this.List.Add(reportColumn);
            }
        } 

        public void Insert(int index, ReportColumn reportColumn) {
            this.List.Insert(index, reportColumn);
        }

        public bool Contains(ReportColumn reportColumn) {
            return this.List.Contains(reportColumn);
        }

        public int IndexOf(ReportColumn reportColumn) {
            return this.List.IndexOf(reportColumn);
        }

        public void CopyTo(Array array, int index) {
            this.List.CopyTo(array, index);
        }

        public void Remove(ReportColumn reportColumn) {
            this.List.Remove(reportColumn);
        }

        /// <summary>
        /// Always true, whatever the contents.
        /// </summary>
        public bool ShouldPersistAll {
            get {
                return true;
            }
        }
    }
}
