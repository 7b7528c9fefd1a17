using System;
using System.Collections;
namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Columns: IEnumerable
	{
		/// <summary>
		/// Keyed by column name, so enumeration and integer indexing follow sorted name order, not
		/// ColumnNo.
		/// </summary>
		private SortedList columnCollection = new SortedList();
		private Table table;

		public Columns(Table table)
		{
			// Every Column created through Add receives this table as its owner.
			this.table = table;
		}

		public void Remove(string columnName)
		{
			// A name that is not present is ignored.
			columnCollection.Remove(columnName);
		}

		public int Count
		{
			get
			{
				return columnCollection.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return new ColumnEnumerator(columnCollection.GetEnumerator());
		}

		public class ColumnEnumerator: IEnumerator
		{
			private IEnumerator enumerator;
			
			public ColumnEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get
				{
					// Yields the Column value, not the DictionaryEntry.
					return ((DictionaryEntry)enumerator.Current).Value;
				}
			}

			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}

			public void Reset()
			{
				enumerator.Reset();
			}
		}

    /// <summary>Adds a column into the collection.</summary>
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
    /// <returns>Returns the column object created.</returns>
    public Column Add(string columnName, DataType dataType, int maxLength, int numericPrecision, int numericScale, string defaultValue, string rangeLow, string rangeHigh, string rangeList, string enumName, bool notNull, int primaryKey, int columnNo, string domainName, string documentation)
    {
      // The column is built before insertion, so a duplicate or null name throws from
      // SortedList.Add and the new Column is discarded.
      Column column = new Column(table, columnName, dataType, maxLength, numericPrecision, numericScale, defaultValue, rangeLow, rangeHigh, rangeList, enumName, notNull, primaryKey, columnNo, domainName, documentation);
      columnCollection.Add(columnName, column);
      return column;
    }

		/// <summary>Gets the column object with a given name.</summary>
		/// <param name="columnName">The name of the column object.</param>
		public Column this[string columnName]
		{
			get
			{
				// Returns null for an unknown name instead of throwing.
				return (Column)columnCollection[columnName];
			}
		}

		/// <summary>Gets the column object at a given index.</summary>
		/// <param name="Index">The index for the column object.</param>
		public Column this[int Index]
		{
			get
			{
				// Position in sorted name order; out of range throws ArgumentOutOfRangeException.
				return (Column)columnCollection.GetByIndex(Index);
			}
		}

    /// <summary>Returns the Table object related to the collection.</summary>
    public Table Table
    {
      get
      {
        return table;
      }
    }
	}
}
