/*
 * Extends the framework row with state checks, child-row lookup through named relations, typed
 * getters for current and original values, and static conversion helpers. Every typed getter
 * resolves the name through GetColumnIndex, which throws DataManagerException for unknown columns.
 * It then hands the raw value to a Convert helper that swallows errors and returns a default:
 * empty string, zero, MinValue or false. The setters rethrow ArgumentException from the base row
 * as DataManagerException. Casts to this library's DataTable, DataColumn and DataRow assume the
 * table was built from these classes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
namespace Bridevel.Data
{
[Serializable()]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never) ]
public class DataRow : System.Data.DataRow
{
    public DataRow(System.Data.DataRowBuilder builder) : base(builder)
    {
    }

	public bool IsModified
	{
		get
		{
			return this.RowState == DataRowState.Modified;
		}
	}

	public bool IsNew
	{
		get
		{
			return this.RowState == DataRowState.Added;
		}
	}

	/// <summary>
	/// Detached covers rows made by NewRow but not yet added to a table.
	/// </summary>
	public bool IsNewOrDetached
	{
		get
		{
			return this.RowState == DataRowState.Added || 
				   this.RowState == DataRowState.Detached;
		}
	}

	public bool IsNewOrModified
	{
		get
		{
			return this.RowState == DataRowState.Added || 
				   this.RowState == DataRowState.Modified;
		}
	}

	public bool IsDeleted
	{
		get
		{
			return this.RowState == DataRowState.Deleted;
		}
	}

	public bool IsDetached
	{
		get
		{
			return this.RowState == DataRowState.Detached;
		}
	}

	public bool IsUnchanged
	{
		get
		{
			return this.RowState == DataRowState.Unchanged;
		}
	}

	public DataRow[] GetChildRows(string relationName)
	{
		return this.GetChildRows(relationName, 
			null, null);
	}

	public DataRow[] GetChildRows(string relationName, string additionalFilter)
	{
		return this.GetChildRows(relationName, 
			additionalFilter, null);
	}

	/// <summary>
	/// Builds a filter matching each child column of the relation to the parent's value, ANDs in
	/// the formatted extra filter, and selects from the child table. Example: a numeric key of 42
	/// with extra filter "Qty &gt; {0}" and parameter 5 gives "OrderId = 42 and Qty &gt; 5".
	/// </summary>
	public DataRow[] GetChildRows(string relationName, string additionalFilter, 
									string sort, params object[] parameters)
	{
		// An unknown relation name comes back as null and is turned into a DataManagerException
		// naming the relation and table.
		DataRelation relation = this.Table.ChildRelations[relationName];
		if ( relation == null )
		{
			throw new DataManagerException("RelationshipNotFound", 
							new object[] {relationName, this.Table.TableName});
		}

		System.Text.StringBuilder  childFilter = new System.Text.StringBuilder();
		DataColumn dataColumn;
		// A deleted parent no longer exposes a Current version, so each key value is read from its
		// Original version.
		for ( int i = 0; i < relation.ParentColumns.Length; i++ )
		{
		    if ( childFilter.Length > 0 )
		    {
		        childFilter.Append(" and ");
		    }
			// The cast requires the relation's child columns to be this library's DataColumn.
			dataColumn = (DataColumn) relation.ChildColumns[i];
			if (dataColumn.DataType == typeof(string))
			{
				// FormatExpression doubles single quotes, so a key of a'b becomes = 'a''b' and
				// stays inside the literal.
				childFilter.Append(dataColumn.ColumnName + 
					Bridevel.Data.DataTable.FormatExpression(" = '{0}'", 
											(this.IsDeleted ? this[relation.ParentColumns[i], DataRowVersion.Original].ToString() : this[relation.ParentColumns[i]].ToString())));
			}
			else if (dataColumn.DataType == typeof(DateTime))
			{
				// Dates go between # marks, the date literal form of DataColumn expressions, and
				// are formatted with the invariant culture.
				childFilter.Append(dataColumn.ColumnName + 
					Bridevel.Data.DataTable.FormatExpression(" = #{0}#",
											(this.IsDeleted ? this[relation.ParentColumns[i], DataRowVersion.Original] : this[relation.ParentColumns[i]])));
			}
			else
			{
				// Other types are inserted unquoted using their current-culture ToString.
				childFilter.Append(dataColumn.ColumnName + " = " + 
					(this.IsDeleted ? this[relation.ParentColumns[i], DataRowVersion.Original].ToString() : this[relation.ParentColumns[i]].ToString()));
			}
		}

		if ( additionalFilter != null && additionalFilter.Length > 0 )
		{
			string filter = Bridevel.Data.DataTable.FormatExpression(additionalFilter, 
															parameters);
		    childFilter.Append((" and " + filter));
		}

		System.Data.DataRow[] resultDataRows = null;
		// Children of a deleted parent are searched among deleted rows only, matching the Original
		// key values in the filter.
		if ( this.IsDeleted )
		{
			resultDataRows = relation.ChildTable.Select(childFilter.ToString(), 
														   sort, 
														   DataViewRowState.Deleted);
		}
		else
		{
			resultDataRows = relation.ChildTable.Select(childFilter.ToString(), 
													    sort);
		}

		// Copies into a typed array, which throws unless the child table creates this library's
		// DataRow objects.
		System.Array casted = Array.CreateInstance(typeof(DataRow), 
													resultDataRows.Length);
		resultDataRows.CopyTo(casted, 0);
		return (DataRow[])casted;
	}

	public bool IsNull(System.Data.DataColumn dataColumn)
	{
		int columnIndex = this.GetColumnIndex(dataColumn.ColumnName);
		return this.IsNull(columnIndex);
	}

	public bool IsNull(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return this.IsNull( columnIndex );
	}

	/// <summary>
	/// Counts DBNull and any value whose string form is empty as null. An empty string reads as
	/// null, while a single space does not.
	/// </summary>
	public bool IsNull(int columnIndex)
	{
		if ( base.IsNull(columnIndex) )
		{
			return true;
		}

		if ( ConvertToString(this[columnIndex]).Length == 0 )
		{
			return true;
		}
		return false;
	}

	public bool IsNotNull(System.Data.DataColumn dataColumn)
	{
		return !this.IsNull(dataColumn);
	}

	public bool IsNotNull(string columnName)
	{
		return !this.IsNull(columnName);
	}

	public bool IsNotNull(int columnIndex)
	{
		return !this.IsNull(columnIndex);
	}

	public bool IsChangedValue(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		
		// An added row has no Original version, so it is compared with the column's default
		// instead. Compare returns -2 for values it can't compare, and that also counts as a
		// change here.
		if ( this.IsNew && 
			 this.HasVersion(DataRowVersion.Current) && 
			 Compare(this.Table.Columns[columnIndex].DefaultValue, 
			 this[columnIndex]) != 0)
		{
			return true;
		}

		// Rows lacking either version, such as deleted rows without Current, fall through to
		// false.
		if ( this.HasVersion(DataRowVersion.Current) && 
			 this.HasVersion(DataRowVersion.Original) && 
			 Compare(this[columnIndex, DataRowVersion.Current], 
			 this[columnIndex, DataRowVersion.Original]) != 0)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns null for DBNull and, through IsNull, for empty strings too.
	/// </summary>
	public object ToObject(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( this.IsNull( columnIndex ) )
		{
			return null;
		}
		else
		{
			return this[columnIndex];
		}
	}

	public string ToString(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToString(this[columnIndex]);
	}

	public string ToInvariantString(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToInvariantString(this[columnIndex]);
	}

	public decimal ToDecimal(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToDecimal(this[columnIndex]);
	}

	public DateTime ToDateTime(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToDateTime(this[columnIndex]);
	}

	public int ToInt32(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToInt32(this[columnIndex]);
	}

	public short ToInt16(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToInt16(this[columnIndex]);
	}

	public bool ToBoolean(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		return ConvertToBoolean(this[columnIndex]);
	}

	public object ToOrigObject(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		// Added rows have no Original version, so each ToOrig getter returns its type's default
		// instead of throwing.
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return null;
		}
		
		if ( Convert.IsDBNull(this[columnIndex, DataRowVersion.Original]) )
		{
			return null;
		}
		else
		{
			return this[columnIndex, DataRowVersion.Original];
		}
	}

	public string ToOrigString(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return string.Empty;
		}

		return ConvertToString(this[columnIndex, DataRowVersion.Original]);
	}
	
	public string ToOrigInvariantString(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return string.Empty;
		}

		return ConvertToInvariantString(this[columnIndex, DataRowVersion.Original]);
	}
	
	public decimal ToOrigDecimal(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return 0.0M;
		}
		
		return ConvertToDecimal(this[columnIndex, DataRowVersion.Original]);
	}

	public DateTime ToOrigDateTime(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return DateTime.MinValue;
		}
		
		return ConvertToDateTime(this[columnIndex, DataRowVersion.Original]);
	}

	public int ToOrigInt32(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return 0;
		}
		
		return ConvertToInt32(this[columnIndex, DataRowVersion.Original]);
	}

	public short ToOrigInt16(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return 0;
		}
		
		return ConvertToInt16(this[columnIndex, DataRowVersion.Original]);
	}

	public bool ToOrigBoolean(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		if ( !this.HasVersion(DataRowVersion.Original) )
		{
			return false;
		}
		
		return ConvertToBoolean(this[columnIndex, DataRowVersion.Original]);
	}

	/// <summary>
	/// Current minus original as decimal. Example: original 10 and current 12.5 give 2.5. For an
	/// added row the original reads as 0, so the whole current value is returned.
	/// </summary>
	public decimal ChangeInValue(string columnName)
	{
		int columnIndex = this.GetColumnIndex(columnName);
		decimal newValue = this.ToDecimal(columnName);
		decimal oldValue = this.ToOrigDecimal(columnName);
		return  newValue - oldValue;
	}

	public new object this[int columnIndex, DataRowVersion version]
	{
		get
		{
			return base[columnIndex, version];
		}
	}
	
	public new object this[string columnName, DataRowVersion version]
	{
		get
		{
			int columnIndex = this.GetColumnIndex(columnName);
			return this[columnIndex, version];
		}
	}

	public object this[DataColumn dataColumn, DataRowVersion version]
	{
		get
		{
			return base[dataColumn, version];
		}
	}
	
	public new object this[int columnIndex]
	{
		get
		{
			return base[columnIndex];
		}
		set
		{
			// Requires the row's table and columns to be this library's types; otherwise the casts
			// throw InvalidCastException.
			DataColumn dataColumn = (DataColumn)((DataTable)this.Table).Columns[columnIndex];
			try
			{
                // A bool written to a decimal column is stored as 1 or 0.
                if (dataColumn.DataType == typeof(decimal) && value is bool)
                {
                    base[columnIndex] = (bool)value == true ? 1 : 0;
                }
                else
                {
                    base[columnIndex] = value;
                }
			}
			catch (ArgumentException)
			{
				// The base setter raises ArgumentException for a value the column can't hold; it
				// is rethrown with the column name and the offending value.
				throw new Bridevel.Data.DataManagerException("ValueOutOfRange", 
													new object[]{dataColumn.ColumnName, 
													value});
			}
		}
	}

	/// <summary>
	/// Setting by name goes through the integer indexer. The decimal-from-bool rule applies, but
	/// not the Boolean conversion of the DataColumn indexer.
	/// </summary>
	public new object this[string columnName]
	{
		get
		{
			int columnIndex = this.GetColumnIndex(columnName);
			return this[columnIndex];
		}
		set
		{
			int columnIndex = this.GetColumnIndex(columnName);
			this[columnIndex] = value;
		}
	}

	public object this[DataColumn dataColumn]
	{
		get
		{
			return base[dataColumn];
		}
		set
		{
			try
			{
				// Boolean columns store ConvertToBoolean of the value, so nonzero numbers give
				// true and anything not convertible to an integer gives false.
				if ( dataColumn.ColumnDataType == DataType.Boolean )
				{
					base[dataColumn] = ConvertToBoolean(value);
				}
				else
				{
					base[dataColumn] = value;
				}
			}
			catch (ArgumentException)
			{
				throw new Bridevel.Data.DataManagerException("ValueOutOfRange", 
													new object[]{dataColumn.ColumnName, 
													value});
			}
		}
	}

	/// <summary>
	/// Names are split on commas without trimming, so "A,B" works but "A, B" looks up " B". Values
	/// pair with names by position; extra values are ignored, and too few throw
	/// IndexOutOfRangeException.
	/// </summary>
	public void SetColumnValues( string columnNames, params object[] columnValues )
	{
		int valueIndex = 0;
		foreach ( string columnName in columnNames.Split(',') )
		{
			this[columnName] = columnValues[valueIndex++];
		}
	}

	int GetColumnIndex(string columnName)
	{
		int columnIndex = this.Table.Columns.IndexOf(columnName);
		if ( columnIndex < 0 )
		{
			throw new Bridevel.Data.DataManagerException("DataColumnNotFound", 
													new object[]{columnName, 
													this.Table.TableName});
		}
	
		return columnIndex;
	}

	// Return the first argument that isn't null
	public static object CoalesceToObject( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return item;
			}
		}
		return null;
	}

	/// <summary>
	/// Each typed Coalesce stops at the first non-null, non-DBNull value and converts only that
	/// one. A failed conversion returns the converter's default rather than trying the next value:
	/// CoalesceToInt32(DBNull.Value, "abc", 5) returns 0. With no usable value, the type's default
	/// is returned.
	/// </summary>
	public static string CoalesceToString( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToString(item);
			}
		}
		return string.Empty;
	}

	public static decimal CoalesceToDecimal( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToDecimal(item);
			}
		}
		return 0.0M;
	}

	public static short CoalesceToInt16( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToInt16(item);
			}
		}
		return (short)0;
	}

	public static int CoalesceToInt32( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToInt32(item);
			}
		}
		return (int)0;
	}

	public static DateTime CoalesceToDateTime( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToDateTime(item);
			}
		}
		return System.DateTime.MinValue;
	}

	public static bool CoalesceToBoolean( params object[] values )
	{
		foreach ( object item in values )
		{
			if ( item != null && item != System.Convert.DBNull )
			{
				return ConvertToBoolean(item);
			}
		}
		return false;
	}

	/// <summary>
	/// Rounds halves away from zero: 2.345 to 2 places gives 2.35 and -2.345 gives -2.35, where the
	/// default to-even rounding would give 2.34.
	/// </summary>
	public static decimal DecimalRound( decimal inputValue, int places )
	{
		return System.Math.Round( inputValue, places, MidpointRounding.AwayFromZero );
	}

	public static bool IsDBNull( object obj )
	{
		return (obj == null || obj == System.Convert.DBNull);
	}

	/// <summary>
	/// Convert.ToString yields an empty string for null and DBNull, which IsNull relies on.
	/// </summary>
	public static string ConvertToString( object obj )
	{
		try
		{
			return System.Convert.ToString( obj );
		}
		catch
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Produces culture-independent text: booleans as True/False, and decimals with up to 15
	/// fraction digits and no trailing zeros (3.1400 gives 3.14). Integers have no grouping, dates
	/// use the sortable pattern, and byte arrays become Base64. A null argument makes GetType
	/// throw, and the catch turns that into an empty string.
	/// </summary>
	public static string ConvertToInvariantString( object obj )
	{
		try
		{
			if ( obj == System.Convert.DBNull)
			{
				return string.Empty;
			}
			
			switch (Type.GetTypeCode(obj.GetType()))
			{
				case TypeCode.Boolean:
					return ((System.Convert.ToInt32( obj ) == 1 ? true : false)).ToString();
				case TypeCode.Decimal:
					return ((Decimal)obj).ToString("#0.###############", CultureInfo.InvariantCulture.NumberFormat);
				case TypeCode.Int32:
					return ((Int32)obj).ToString(CultureInfo.InvariantCulture.NumberFormat);
				case TypeCode.Int64:
				    return ((Int64)obj).ToString(CultureInfo.InvariantCulture.NumberFormat);
				case TypeCode.Int16:
				    return ((Int16)obj).ToString(CultureInfo.InvariantCulture.NumberFormat);
				case TypeCode.DateTime:
				    return ((DateTime)obj).ToString(CultureInfo.InvariantCulture.DateTimeFormat.SortableDateTimePattern, CultureInfo.InvariantCulture.DateTimeFormat);
                case TypeCode.Byte:
                    return ((Byte)obj).ToString(CultureInfo.InvariantCulture.NumberFormat);
                case TypeCode.Object:
                    byte[] barray = obj as byte[];
                    if ( barray == null )
                    {
                        return obj.ToString();
                    }
 				    return System.Convert.ToBase64String(barray, 0, barray.Length);
                default:
					return obj.ToString();
			}
		}
		catch
		{
			return string.Empty;
		}
	}

	public static decimal ConvertToDecimal( object obj )
	{
		try
		{
			return System.Convert.ToDecimal( obj );
		}
		catch
		{
			return decimal.Zero;
		}
	}

	public static DateTime ConvertToDateTime( object obj )
	{
		try
		{
			return System.Convert.ToDateTime( obj );
		}
		catch
		{
			return System.DateTime.MinValue;
		}
	}

	public static int ConvertToInt32( object obj )
	{
		try
		{
			return System.Convert.ToInt32( obj );
		}
		catch
		{
			return 0;
		}
	}

	public static short ConvertToInt16( object obj )
	{
		try
		{
			return System.Convert.ToInt16( obj );
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Goes through an integer, so 0 gives false and any nonzero value true. Text such as "True"
	/// that Convert.ToInt32 can't parse also gives false.
	/// </summary>
	public static bool ConvertToBoolean( object obj )
	{
		try
		{
			int result = System.Convert.ToInt32( obj );
			return (result == 0 ? false : true);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Returns 0 for equal, otherwise the IComparable result. It returns -2 when the values can't
	/// be brought to one type or the left value isn't IComparable.
	/// </summary>
	public static int Compare( object lhs, object rhs )
	{
		// Two nulls or two DBNulls are equal. A DBNull against any other value reaches the
		// conversion step, which fails both ways and gives -2.
		if ( (lhs == null && rhs == null) ||
			 (lhs is DBNull && rhs is DBNull) )
		{
			return 0;
		}
		if ( lhs == null )
		{
			return -1;
		}
		else if ( rhs == null )
		{
			return 1;
		}

		// Tries lhs to rhs's type first, then the reverse. Example: Compare(5, 5m) converts 5 to
		// 5m and returns 0. Compare("abc", 3) fails the first way, turns 3 into "3" and compares
		// strings.
		if ( lhs.GetType() != rhs.GetType() )
		{
            bool converted = false;

			try
			{
				lhs = Convert.ChangeType( lhs, rhs.GetType() );
                converted = true;
			}
			catch 
			{
			}

            if (!converted)
            {
				try
				{
					rhs = Convert.ChangeType( rhs, lhs.GetType() );
                    converted = true;
				}
				catch 
				{
				}
			}

            if ( !converted )
			{
				return -2;
			}
		}
        if ( lhs is IComparable )
        {
            return ((IComparable)lhs).CompareTo( rhs );
        }
        else 
        {
            return -2;
        }
	}
}
}
