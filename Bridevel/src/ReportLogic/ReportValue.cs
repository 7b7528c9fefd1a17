/*
 * A filter that compares one column with a single value using a FilterOperator.
 */
namespace Bridevel.ReportLogic {

	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportValue : ReportFilter {
		private object filterValue;
		/// <summary>
		/// With IsNull or IsNotNull the value is ignored and ReportData binds no parameter for it.
		/// Any other operator with an absent value drops the condition.
		/// </summary>
		private FilterOperator filterOperator;

		public ReportValue( string tableName, string columnName, FilterOperator filterOperator, object filterValue )
			: base( tableName, columnName ) {
			this.filterOperator = filterOperator;
			this.filterValue = filterValue;
		}

		public FilterOperator Operator {
			get { return filterOperator; }
			set { filterOperator = value; }
		}

		public object Value {
			get { return filterValue; }
			set { filterValue = value; }
		}
	}
}
