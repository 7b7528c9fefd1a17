using System;
using System.Collections;
using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.ReportLogic
{
	/// <summary>Comparison of a report filter.</summary>
	public enum FilterOperator
	{
		IsEqual,
		IsNotEqual,
		IsNull,
		IsNotNull,
		IsGreaterThan,
		IsGreaterThanOrEqual,
		IsLessThan,
		IsLessThanOrEqual,
	}

	public enum ReportSortDirection
	{
		Ascending,
		Descending,
	}

	/// <summary>Server side of a report: runs the report's queries with filters and sorts.</summary>
	public interface IReportData
	{
		DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns);
		DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns, bool nativeSyntax);
	}

	/// <summary>The tables (or sub-tables) of a report, in the order they were added.</summary>
	[EditorBrowsable(EditorBrowsableState.Never), ListBindable(false)]
	public class ReportTableCollection : CollectionBase
	{
		public ReportTable this[int index]
		{
			get { return (ReportTable)this.List[index]; }
		}

		/// <summary>The first table of that name, or null.</summary>
		public ReportTable this[string tableName]
		{
			get
			{
				foreach (ReportTable table in this.List)
				{
					if (table.TableName == tableName)
						return table;
				}
				return null;
			}
		}

		public int Add(ReportTable reportTable)
		{
			return this.List.Add(reportTable);
		}

		public ReportTable Add(string tableName, string commandText)
		{
			ReportTable reportTable = new ReportTable(tableName, commandText);
			this.List.Add(reportTable);
			return reportTable;
		}

		public void Remove(ReportTable reportTable)
		{
			this.List.Remove(reportTable);
		}

		public ReportTable[] ToArray()
		{
			ReportTable[] tables = new ReportTable[this.List.Count];
			this.List.CopyTo(tables, 0);
			return tables;
		}
	}

	/// <summary>The sort columns of a report, in sort order.</summary>
	[EditorBrowsable(EditorBrowsableState.Never), ListBindable(false)]
	public class ReportSortColumnCollection : CollectionBase
	{
		public ReportSortColumn this[int index]
		{
			get { return (ReportSortColumn)this.List[index]; }
		}

		public int Add(ReportSortColumn reportSortColumn)
		{
			return this.List.Add(reportSortColumn);
		}

		public void Remove(ReportSortColumn reportSortColumn)
		{
			this.List.Remove(reportSortColumn);
		}

		public ReportSortColumn[] ToArray()
		{
			ReportSortColumn[] columns = new ReportSortColumn[this.List.Count];
			this.List.CopyTo(columns, 0);
			return columns;
		}
	}
}
