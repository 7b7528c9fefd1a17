/*
 * A filter bounding one column by start and end values. A bound that is null, DBNull or empty is
 * dropped, so one bound gives >= or <=, and no bounds gives no condition.
 */
namespace Bridevel.ReportLogic {

	using System;
	using System.ComponentModel;
	using System.Xml.Serialization;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportRange : ReportFilter {
		private object startValue;
		private object endValue;

		public ReportRange( string tableName, string columnName, object startValue, object endValue )
			: base( tableName, columnName ) {
			this.startValue = startValue;
			this.endValue = endValue;
		}

		public object StartValue {
			get { return startValue; }
			set { startValue = value; }
		}

		public object EndValue {
			get { return endValue; }
			set { endValue = value; }
		}
	}
}
