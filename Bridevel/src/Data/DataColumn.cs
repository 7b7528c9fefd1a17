/*
 * Extends the framework data column with schema attributes (ranges, precision, scale, nullability,
 * key and column number) and a library DataType, filled from a Column, a Domain or a CLR type. The
 * Column and Domain constructors copy by the same rules. Ranges are skipped for Boolean, and the
 * range list is also skipped for Enumerated. Text gets an unbounded MaxLength. A non-empty default
 * string is parsed into the column's CLR type. IsMetaData ends false for columns built from a
 * Column and true for the other constructors, unless a caller passes a flag.
 */
using System;
using System.Data;

namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class DataColumn : System.Data.DataColumn
	{
		private int columnNo;
		private int primaryKey = 0;
		private int numericPrecision = 0;
		private int numericScale = 0;
		private DataType columnDataType;
		private string rangeLow = string.Empty;
		private string rangeHigh = string.Empty;
		private string rangeList = string.Empty;
		private bool notNull = false;
		/// <summary>
		/// Starts true, so the parameterless and name/DataType constructors leave a column marked
		/// as metadata.
		/// </summary>
		private bool isMetaData = true;
		private bool isForeignKey = false;
	
		public DataColumn() : base()
		{
		}

		public DataColumn(Column column, bool isMetaData) : this( column )
		{
		    // Runs after the chained Column constructor has set IsMetaData to false, so the
		    // caller's flag wins.
		    this.IsMetaData = isMetaData;
		}

		public DataColumn(Column column) : 
							base( column.Name, Domain.ToType( column.DataType ) )
		{
			this.ColumnDataType = column.DataType;

			// Boolean columns keep the empty-string range defaults.
			if ( column.DataType != Bridevel.Data.DataType.Boolean )
			{
				this.RangeLow = column.RangeLow;
				this.RangeHigh = column.RangeHigh;
			}

			if ( column.DataType != Bridevel.Data.DataType.Boolean &&
				 column.DataType != Bridevel.Data.DataType.Enumerated )
			{
				this.RangeList = column.RangeList;
			}

			// Text maps to unlimited length. Other string-backed types take the source's
			// MaxLength, and non-string columns keep the framework default.
			if ( column.DataType == Bridevel.Data.DataType.Text )
			{
				this.MaxLength = int.MaxValue;
			}
			else if ( this.DataType == typeof(string) )
			{
				this.MaxLength = column.MaxLength;
			}

			// Precision, scale, nullability, key and column number are copied for every data type.
			this.NumericPrecision = column.NumericPrecision;
			this.NumericScale = column.NumericScale;
			this.NotNull = column.NotNull;
			this.PrimaryKey = column.PrimaryKey;
			this.ColumnNo = column.ColumnNo;

			if ( column.DefaultValue.Length > 0 )
			{
				if ( column.DataType == Bridevel.Data.DataType.Boolean ) 
				{		
					// Case-insensitive match: "true" or "TRUE" give true, and any other non-empty
					// text gives false.
					bool result = ( string.Compare( column.DefaultValue, 
						"TRUE", true ) == 0 ? true : false
						);
					this.DefaultValue = result;
				}
				else
				{
					// Parses the text into the CLR type chosen by Domain.ToType. Text that doesn't
					// parse makes Convert.ChangeType throw, and the constructor fails.
					this.DefaultValue = Convert.ChangeType(
						column.DefaultValue, 
						this.DataType );
				}
			}

			this.IsMetaData = false;
		}

		public DataColumn(string name, Type type) : this( name, type, true )
		{
		}

		public DataColumn(string name, Type type, bool isMetaData) : 
							base( name, type )
		{
			// Any CLR type not listed below, for example long or double, is recorded as Character.
			DataType dataType = Bridevel.Data.DataType.Character;

			switch ( Type.GetTypeCode(type) )
			{
				case TypeCode.Decimal:
					dataType = Bridevel.Data.DataType.Decimal;
					break;

				case TypeCode.Boolean:
					dataType = Bridevel.Data.DataType.Boolean;
					break;

				case TypeCode.DateTime:
					dataType = Bridevel.Data.DataType.Datetime;
					break;

				case TypeCode.Int32:
					dataType = Bridevel.Data.DataType.Integer;
					break;

				case TypeCode.Int16:
					dataType = Bridevel.Data.DataType.Smallint;
					break;
			}

			this.ColumnDataType = dataType;
			this.IsMetaData = isMetaData;
		}

		public DataColumn(string name, DataType columnDataType) : 
							base( name, Domain.ToType( columnDataType ) )
		{
			// Writes the field directly; IsMetaData stays at its default of true.
			this.columnDataType = columnDataType;
		}
	
		public DataColumn(string name, Domain domain) : 
							this( name, domain.DataType )
		{
			if ( domain.DataType != Bridevel.Data.DataType.Boolean )
			{
				this.RangeLow = domain.RangeLow;
				this.RangeHigh = domain.RangeHigh;
			}

			if ( domain.DataType != Bridevel.Data.DataType.Boolean &&
				domain.DataType != Bridevel.Data.DataType.Enumerated )
			{
				this.RangeList = domain.RangeList;
			}

			if ( domain.DataType == Bridevel.Data.DataType.Text )
			{
				this.MaxLength = int.MaxValue;
			}
			else if ( this.DataType == typeof(string) )
			{
				this.MaxLength = domain.MaxLength;
			}

			this.NumericPrecision = domain.NumericPrecision;
			this.NumericScale = domain.NumericScale;

			if ( domain.DefaultValue.Length > 0 )
			{
				if ( domain.DataType == Bridevel.Data.DataType.Boolean ) 
				{		
					bool result = ( string.Compare( domain.DefaultValue, 
						"TRUE", true ) == 0 ? true : false
						);
					this.DefaultValue = result;
				}
				else
				{
					this.DefaultValue = Convert.ChangeType(
						domain.DefaultValue, 
						this.DataType );
				}
			}

			this.IsMetaData = true;
		}

		public int NumericPrecision
		{
			get
			{
				return this.numericPrecision;
			}
			set
			{
                this.numericPrecision = value;
			}
		}
		public int NumericScale
		{
			get
			{
				return this.numericScale;
			}
			set
			{
				this.numericScale = value;
			}
		}

		public string RangeLow
		{
			get
			{
				return this.rangeLow;
			}
			set
			{
				this.rangeLow = value;
			}
		}

		public string RangeHigh
		{
			get
			{
				return this.rangeHigh;
			}
			set
			{
				this.rangeHigh = value;
			}
		}

		public string RangeList
		{
			get
			{
				return this.rangeList;
			}
			set
			{
				this.rangeList = value;
			}
		}

		public DataType ColumnDataType
		{
			get
			{
				return this.columnDataType;
			}
			set
			{
				this.columnDataType = value;
			}
		}

		public bool NotNull
		{
			get
			{
				return this.notNull;
			}
			set
			{
				this.notNull = value;
			}
		}

		public int PrimaryKey
		{
			get
			{
				return this.primaryKey;
			}
			set
			{
				this.primaryKey = value;
			}
		}

		public int ColumnNo
		{
			get
			{
				return this.columnNo;
			}
			set
			{
				this.columnNo = value;
			}
		}

		public bool IsMetaData
		{
			get
			{
				return this.isMetaData;
			}
			set
			{
				this.isMetaData = value;
			}
		}

		public bool IsForeignKey
		{
			get
			{
				return this.isForeignKey;
			}
			set
			{
				this.isForeignKey = value;
			}
		}
	}
}
