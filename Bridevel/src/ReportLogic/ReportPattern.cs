/*
 * A filter that holds a pattern string for one column. Both ReportFilter and ReportData hand it,
 * with the column, to RangeParser to build the condition.
 */
namespace Bridevel.ReportLogic {

	using System;
	using System.ComponentModel;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportPattern : ReportFilter {
		private string pattern;

		public ReportPattern( string tableName, string columnName, string pattern )
			: base( tableName, columnName ) {
			this.pattern = pattern;
		}

		public string Pattern {
			get { return pattern; }
			set { pattern = value; }
		}
	}
}
