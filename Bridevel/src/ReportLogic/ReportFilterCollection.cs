/*
 * Keeps an ordered list of ReportFilter objects, each identified by a table name and a column
 * name. It builds on CollectionBase, so every change made here goes through the base class's List
 * view and its hooks. Filters can be added, inserted, removed, looked up by position or by table
 * and column, and copied out as a typed array.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.ReportLogic {
    [EditorBrowsable(EditorBrowsableState.Never),
    ListBindable(false)]
    public class ReportFilterCollection : CollectionBase
    {
        public ReportFilterCollection()
        {
        }

        public ReportFilter this[int index] {
            get { return (ReportFilter)this.List[index]; }
        }

        /// <summary>
        /// Both names must match with case-sensitive string comparison; the first such filter wins
        /// and null means no match, so filters repeated under the same pair stay unreachable here.
        /// </summary>
        public ReportFilter this[string tableName, string columnName] {
            get {
                foreach(ReportFilter filter in this.List) {
                    if (filter.TableName == tableName && filter.ColumnName == columnName)
                        return filter;
                }

                return null;
            }
        }

        public int Add(ReportFilter reportFilter) {
            return this.List.Add(reportFilter);
        }

        public void AddRange(ReportFilter[] reportFilters) {
            foreach (ReportFilter reportFilter in reportFilters) {
                this.List.Add(reportFilter);
            }
        } 

        public void Insert(int index, ReportFilter reportFilter) {
            this.List.Insert(index, reportFilter);
        }

        public bool Contains(ReportFilter reportFilter) {
            return this.List.Contains(reportFilter);
        }

        public int IndexOf(ReportFilter reportFilter) {
            return this.List.IndexOf(reportFilter);
        }

        public void CopyTo(Array array, int index) {
            this.List.CopyTo(array, index);
        }

        public void Remove(ReportFilter reportFilter) {
            this.List.Remove(reportFilter);
        }

        /// <summary>
        /// Reads InnerList directly and returns a new ReportFilter array in list order; an empty
        /// collection gives an empty array.
        /// </summary>
        public ReportFilter[] ToArray() {
            return (ReportFilter[])InnerList.ToArray(typeof(ReportFilter));
        }

        public bool ShouldPersistAll {
            get {
                return true;
            }
        }
    }
}
