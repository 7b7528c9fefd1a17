using System;

namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Column
	{
		/// <summary>
		/// Every field except primaryKey is set only in the constructor, so a Column is read-only
		/// to callers outside the assembly.
		/// </summary>
		private Table table;
		private string columnName;
		private DataType dataType;
		private int maxLength;
		private int numericPrecision;
		private int numericScale;
		private string defaultValue;
		private string rangeLow;
		private string rangeHigh;
		private string rangeList;
		private string enumName;
		private bool notNull;
		private int primaryKey;
		private int columnNo;
		private string domainName;
		private string documentation;

    /// <summary>Constructor.</summary>
		/// <param name="columnName">Name of the column (camel case).</param>
    /// <param name="dataType">Type of data in column.</param>
    /// <param name="maxLength">Maximum length (characters) allowed in column.</param>
    /// <param name="numericPrecision">Total number of digits for NUMBER columns.</param>
    /// <param name="numericScale">Number of decimal places for NUMBER columns</param>
    /// <param name="defaultValue">Default value of column.</param>
    /// <param name="rangeLow">Low value used in validation for column.</param>
    /// <param name="rangeHigh">High value used in validation for column.</param>
    /// <param name="rangeList">List of valid values for column</param>
    /// <param name="enumName">ENUM set name for column.</param>
    /// <param name="notNull">True if column must not contain a NULL value.</param>
    /// <param name="primaryKey">Primary key sequence for the column.</param>
    /// <param name="columnNo">Column number.</param>
    /// <param name="domainName">DOMAIN name for column.</param>
    /// <param name="documentation">Documentation for column.</param>
		public Column(Table table, string columnName, DataType dataType, int maxLength, int numericPrecision, int numericScale, string defaultValue, string rangeLow, string rangeHigh, string rangeList, string enumName, bool notNull, int primaryKey, int columnNo, string domainName, string documentation)
		{
			// All arguments are stored as given; nothing checks that rangeLow does not exceed
			// rangeHigh or that scale fits within precision.
			this.table = table;
			this.columnName = columnName;
			this.dataType = dataType;
			this.maxLength = maxLength;
			this.numericPrecision = numericPrecision;
			this.numericScale = numericScale;
			this.defaultValue = defaultValue;
      this.rangeLow = rangeLow;
      this.rangeHigh = rangeHigh;
      this.rangeList = rangeList;
			this.enumName = enumName;
      this.notNull = notNull;
      this.primaryKey = primaryKey;
			this.columnNo = columnNo;
			this.domainName = domainName;
      this.documentation = documentation;
    }

    /// <summary>Returns the name of the column.</summary>
    public string Name
    {
      get
      {
        return columnName;
      }
    }

    /// <summary>Returns the data type for the column.</summary>
    public DataType DataType
    {
      get
      {
        return dataType;
      }
    }

    /// <summary>Returns the maximum number of characters for the column.</summary>
    public int MaxLength
    {
      get
      {
        return maxLength;
      }
    }

    /// <summary>Returns numeric precision (number of digits) for the column.</summary>
    public int NumericPrecision
    {
      get
      {
        return numericPrecision;
      }
    }

    /// <summary>Returns number of decimal places for the column.</summary>
    public int NumericScale
    {
      get
      {
        return numericScale;
      }
    }

		/// <summary>Returns the default value for the column.</summary>
		public string DefaultValue
		{
			get
			{
				return defaultValue;
			}
		}

    /// <summary>Returns the low value to use in validation for the column.</summary>
    public string RangeLow
    {
      get
      {
        return rangeLow;
      }
    }

    /// <summary>Returns the high value to use in validation for the column.</summary>
    public string RangeHigh
    {
      get
      {
        return rangeHigh;
      }
    }

    /// <summary>Returns the name of the list of valid values to use in validation for the column.</summary>
    public string RangeList
    {
      get
      {
        return rangeList;
      }
    }

    /// <summary>Returns the name of the ENUM constraint set for the column.</summary>
    public string EnumName
    {
      get
      {
        return enumName;
      }
    }

		/// <summary>Returns whether the column value must not be NULL.</summary>
		public bool NotNull
		{
			get
			{
				return notNull;
			}
		}

    /// <summary>Returns the primary key sequence number for this column.</summary>
    public int PrimaryKey
    {
      get
      {
        return primaryKey;
      }
    }

		/// <summary>Returns the column number for this column.</summary>
		public int ColumnNo
		{
			get
			{
				return columnNo;
			}
		}

    /// <summary>Returns the name of the domain for this column.</summary>
    public string DomainName
    {
      get
      {
        return domainName;
      }
    }

		/// <summary>Returns the documentation for this column.</summary>
		public string Documentation
		{
			get
			{
				return documentation;
			}
		}


    /// <summary>Returns the Table object that owns this column.</summary>
    public Table Table
    {
      get
      {
        return table;
      }
    }

    /// <summary>Sets the primary key value for this column.
	/// <para>Used when the database is reloaded.</para></summary>
    /// <param name="primaryKey">Sets the primary key value.</param>
    internal void SetPrimaryKeyValue(int primaryKey)
    {
      // The only mutation after construction, internal to this assembly.
      this.primaryKey = primaryKey;
    }
	}
}
