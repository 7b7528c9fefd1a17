/*
 * Describes one report column by its name and .NET type. ReportData adds each one to a DataTable
 * as a DataColumn.
 */
namespace Bridevel.ReportLogic {
	using System;
	using System.ComponentModel;

	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportColumn {
		private string columnName;
		/// <summary>
		/// Defaults to string, so a column whose type is never set holds text.
		/// </summary>
		private Type dataType = typeof( string );

		public ReportColumn() {
		}

		public string ColumnName {
			get { return columnName; }
			set { columnName = value; }
		}

		public Type DataType {
			get { return dataType; }
			set { dataType = value; }
		}
	}
}
