/*
 * A filter that matches one column against a set of values, rendered as an in list with one entry
 * per value.
 */
namespace Bridevel.ReportLogic {

	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportValueList : ReportFilter {
		private object[] filterValues;

		/// <summary>
		/// ReportValueList(t, c, 1, 2) stores two values. With none, the array is empty and no
		/// condition is produced.
		/// </summary>
		public ReportValueList( string tableName, string columnName, params object[] filterValues )
			: base( tableName, columnName ) {
			this.filterValues = filterValues;
		}

		public object[] Values {
			get { return filterValues; }
			set { filterValues = value; }
		}
	}
}
