/*
 * Base class for report filters, each naming the table and column it restricts.
 * GetWhereClauseFragment checks the runtime subclass and builds a standalone SQL condition with
 * the values written in as literals. ReportData renders the same filters with ? placeholders
 * instead. A fragment has no leading where or and, and an empty string means no condition.
 */
namespace Bridevel.ReportLogic {

	using Bridevel.DataLogic;
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.Xml.Serialization;

	[ Serializable ]
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportFilter {
		private string tableName;
		private string columnName;

		public ReportFilter( string tableName, string columnName ) {
			this.tableName = tableName;
			this.columnName = columnName;
		}

		public string TableName {
			get { return tableName; }
			set { tableName = value; }
		}

		public string ColumnName {
			get { return columnName; }
			set { columnName = value; }
		}

		/// <summary>
		/// A plain ReportFilter, or any type not tested here, gives an empty string.
		/// </summary>
		public string GetWhereClauseFragment() {
			if ( this is ReportRange ) {
				return DoReportRange( (ReportRange)this );
			} else if ( this is ReportValue ) {
				return DoReportValue( (ReportValue)this );
			} else if ( this is ReportValueList ) {
				return DoReportValueList( (ReportValueList)this );
			} else if ( this is ReportRangeExpression ) {
				return DoReportRangeExpression( (ReportRangeExpression)this );
			} else if ( this is ReportPattern ) {
				return DoReportPattern( (ReportPattern)this );
			}
			return string.Empty;
		}

		/// <summary>
		/// For column QTY with start 10 and end 20 this gives "QTY between 10 and 20"; with only a
		/// start it gives "QTY &gt;= 10"; with neither it gives an empty string.
		/// </summary>
		private string DoReportRange( ReportRange reportRange ) {
			if ( !ValueIsNull( reportRange.StartValue ) && !ValueIsNull( reportRange.EndValue ) ) {
				return ColumnName + " between " + ValueAsString( reportRange.StartValue ) + " and " + ValueAsString( reportRange.EndValue );
			} else if ( !ValueIsNull( reportRange.StartValue ) ) {
				return ColumnName + " >= " + ValueAsString( reportRange.StartValue );
			} else if ( !ValueIsNull( reportRange.EndValue ) ) {
				return ColumnName + " <= " + ValueAsString( reportRange.EndValue );
			}
			return string.Empty;
		}

		private string DoReportValue( ReportValue reportValue ) {
			// IsNull and IsNotNull pass even without a value. Any other operator with an absent
			// value, or an operator not listed, falls through to the empty string.
			if ( !ValueIsNull( reportValue.Value ) || reportValue.Operator == FilterOperator.IsNull || reportValue.Operator == FilterOperator.IsNotNull ) {
				switch ( reportValue.Operator ) {
					case FilterOperator.IsEqual:
						return ColumnName + " = " + ValueAsString( reportValue.Value );
					case FilterOperator.IsNotEqual:
						return ColumnName + " <> " + ValueAsString( reportValue.Value );
					case FilterOperator.IsNull:
						return ColumnName + " is null";
					case FilterOperator.IsNotNull:
						return ColumnName + " is not null";
					case FilterOperator.IsGreaterThan:
						return ColumnName + " > " + ValueAsString( reportValue.Value );
					case FilterOperator.IsGreaterThanOrEqual:
						return ColumnName + " >= " + ValueAsString( reportValue.Value );
					case FilterOperator.IsLessThan:
						return ColumnName + " < " + ValueAsString( reportValue.Value );
					case FilterOperator.IsLessThanOrEqual:
						return ColumnName + " <= " + ValueAsString( reportValue.Value );
				}
			}
			return string.Empty;
		}

		private string DoReportValueList( ReportValueList reportValueList ) {
			string returnValue = string.Empty;
			// Each value goes through ValueAsString, so "A" and 3 give "COL in ('A',3)". An empty
			// array gives the empty string.
			if ( reportValueList.Values.Length != 0 ) {
				returnValue = ColumnName + " in (";
				for ( int i = 0; i < reportValueList.Values.Length; i++ ) {
					if ( i > 0 ) {
						returnValue += ",";
					}
					returnValue += ValueAsString( reportValueList.Values[i] );
				}
				returnValue += ")";
			}
			return returnValue;
		}

		/// <summary>
		/// The whole phrase comes from RangeParser, built from the column and the expression.
		/// </summary>
		private string DoReportRangeExpression( ReportRangeExpression reportRangeExpression ) {
			RangeParser rangeParser = new RangeParser( reportRangeExpression.ColumnName, reportRangeExpression.Expression );
			return rangeParser.WherePhrase;
		}

		private string DoReportPattern( ReportPattern reportPattern ) {
			RangeParser rangeParser = new RangeParser( reportPattern.ColumnName, reportPattern.Pattern );
			return rangeParser.WherePhrase;
		}

		/// <summary>
		/// Null, DBNull and the empty string all count as no value, the same test ReportData
		/// applies.
		/// </summary>
		private bool ValueIsNull( object value ) {
			return value == null || value == DBNull.Value || ( value is string && ( (string)value ).Length == 0 );
		}

		private string ValueAsString( object value ) {
			if ( ValueIsNull( value ) ) {
				// An absent value, such as a null element inside a value list, becomes an empty
				// quoted string.
				return "''";
			} else if ( value is string ) {
				// Single quotes are doubled, so it's becomes 'it''s' and the literal stays closed.
				return "'" + value.ToString().Replace( "'", "''" ) + "'";
			} else if ( value is DateTime ) {
				// Dates use a fixed invariant format, and numbers use IFormattable with the
				// invariant culture, so decimal 1.5 is written as 1.5 whatever the current
				// culture.
				return "'" + ( (DateTime)value ).ToString( "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture ) + "'";
			} else if ( value is IFormattable ) {
				return ( (IFormattable)value ).ToString( null, CultureInfo.InvariantCulture );
			} else {
				return value.ToString();
			}
		}
	}
}
