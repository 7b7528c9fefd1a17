/*
 * A filter that holds a free-form range expression for one column, which RangeParser turns into a
 * where phrase. ReportData skips it when null or empty.
 */
namespace Bridevel.ReportLogic {

	using System;
	using System.ComponentModel;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportRangeExpression : ReportFilter {
		private string expression;

		public ReportRangeExpression( string tableName, string columnName, string expression )
			: base( tableName, columnName ) {
			this.expression = expression;
		}

		public string Expression {
			get { return expression; }
			set { expression = value; }
		}
	}
}
