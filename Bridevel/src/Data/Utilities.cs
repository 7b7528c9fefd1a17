using System;
using System.Collections;
using System.ComponentModel;



namespace Bridevel.Data
{
	/// <summary>
	/// Event argument that carries a message text.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
 	public class SchemaGeneratorEventArgs : EventArgs
	{
		/// <summary>
		/// May be null; it is stored and returned as given.
		/// </summary>
		string messageText;

		/// <summary>
		/// Constructor to create event argument object.
		/// </summary>
		/// <param name="messageText">Message text</param>
		public SchemaGeneratorEventArgs(string messageText)
		{
			this.messageText = messageText;

		}

		/// <summary>
		/// Returns the message text of the event.
		/// </summary>
		/// <value>Retrieves the message text of the event argument.</value>
		public string MessageText
		{
			get
			{
				return messageText;
			}
		}
	
	}

	/// <summary>
	/// Collection of columns that are defined in the Bridevel Catalog.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
 	public class SchemaColumns : System.Collections.IEnumerable
	{

		private System.Collections.SortedList columnCollection = new System.Collections.SortedList();
		private System.Collections.ArrayList columnArray = new System.Collections.ArrayList();

		public SchemaColumns() {}


		/// <summary>
		/// Gets the number of columns in the collection.
		/// </summary>
		/// <value>Returns the number of columns in the collection.</value>
		public int Count
		{
			get
			{
				return columnCollection.Count;
			}
		}

		/// <summary>
		/// Returns an enumerator for the collection so it can be enumerated. (usually used in a foreach statement)
		/// </summary>
		/// <returns>Returns an enumerator to walk through the collection</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			// Enumerates columnArray, so a foreach yields columns in the order they were added,
			// not in key order.
			return new ColumnEnumerator(columnArray.GetEnumerator());
		}


		public SchemaColumn Add(string columnName, string dataspaceName, string tableName, 
			DataType dataType, int maxLength, int numericPrecision, int numericScale,
			string defaultValue, string rangeLow, string rangeHigh, 
			string rangeList, string enumName, bool notNull, int primaryKey, 
			int columnNo, string domainName, string documentation)
		{
			SchemaColumn newColumn = new SchemaColumn(columnName, dataspaceName, tableName, dataType, maxLength, numericPrecision, numericScale,
				defaultValue, rangeLow, rangeHigh, rangeList, enumName, notNull, primaryKey, columnNo, domainName, documentation);
			// Positional order and enumeration follow insertion order through columnArray, while
			// Count and name lookup use the sorted keyed list.
			columnArray.Add(newColumn);
			// The key is "dataspace/table/column", so adding the same three names twice throws
			// from SortedList.Add; the column was already appended to columnArray by then, so
			// Count and the index/enumeration views would disagree. A name containing "/" can also
			// collide with another triple, e.g. ("a/b","c","d") and ("a","b/c","d") both give
			// "a/b/c/d".
			columnCollection.Add(dataspaceName + "/" + tableName + "/" + columnName, newColumn);
			return newColumn;
		}

		/// <summary>
		/// Gets SchemaColumn object in the collection by its name, the name of its table and the name of its dataspace.
		/// </summary>
		public SchemaColumn this[string dataspaceName, string tableName, string columnName]
		{
			get
			{
				// Returns null when no column has that key; the lookup is case-sensitive because
				// the SortedList uses the default comparer.
				return (SchemaColumn)columnCollection[dataspaceName + "/" + tableName + "/" + columnName];
			}

		}

		/// <summary>
		/// Get a SchemaColumn object in the collection by its index.
		/// </summary>
		/// <param name="index">Index of the column to retrieve. Valid range is from 0 upto Count-1</param>
		/// <value>Retrieves a SchemaColumn object</value>
		public SchemaColumn this[int index]
		{
			get
			{
				// Index runs over insertion order, unlike the other collections here, whose
				// integer indexers follow sorted key order.
				return (SchemaColumn)columnArray[index];
			}
		}

		/// <summary>
		/// Wraps the ArrayList enumerator directly, since the items are stored unwrapped there.
		/// </summary>
		public class ColumnEnumerator : System.Collections.IEnumerator
		{
			private System.Collections.IEnumerator enumerator;

			public ColumnEnumerator(System.Collections.IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get
				{
					return enumerator.Current;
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
	
	}


	/// <summary>
	/// Encapsulates the structure of a table column. Columns are found in SchemaColumns collections.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
 	public class SchemaColumn 
	{
		public SchemaColumn(string columnName, string dataspaceName, string tableName,
			DataType dataType, int maxLength, int numericPrecision, int numericScale,
			string defaultValue, string rangeLow, string rangeHigh, string rangeList,
			string enumName, bool notNull, int primaryKey, int columnNo, string domainName, string documentation)
		{
			this.columnName = columnName;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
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


		private string columnName;
		private string dataspaceName;
		private string tableName;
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
		private SchemaItemState state;




		public string Name
		{
			get
			{
				return columnName;
			}
		}

		public string DataspaceName
		{
			get
			{
				return dataspaceName;
			}
		}

		public string TableName
		{
			get
			{
				return tableName;
			}
		}

		public DataType DataType
		{
			get
			{
				return dataType;
			}
			// Changes to type, length, precision, scale, nullability or primary key mark the
			// column Modified, meaning a physical change, and overwrite any earlier state, Added
			// included.
			set
			{
				if (dataType != value) {
					dataType = value;
					state = SchemaItemState.Modified;
				}
			}

		}


		public int MaxLength
		{
			get
			{
				return maxLength;
			}
			set
			{
				if (maxLength != value) {
					maxLength = value;
					state = SchemaItemState.Modified;
				}
			}
		}

		public int NumericPrecision
		{
			get
			{
				return numericPrecision;
			}
			set
			{
				if (numericPrecision != value) {
					numericPrecision = value;
					state = SchemaItemState.Modified;
				}
			}

		}

		public int NumericScale
		{
			get
			{
				return numericScale;
			}
			set
			{
				if (numericScale != value) {
					numericScale = value;
					state = SchemaItemState.Modified;
				}
			}

		}

		public string DefaultValue
		{
			get
			{
				return defaultValue;
			}
			// Changing a catalog-only attribute never downgrades Modified, so a pending physical
			// change is kept; from any other state, including Added, it becomes CatalogModified.
			set
			{
				if (defaultValue != value) {
					defaultValue = value;
					// Without this guard, editing a default after a type change would hide the
					// type change from whoever reads State.
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}

		}

		public string RangeLow
		{
			get
			{
				return rangeLow;
			}
			set
			{
				if (rangeLow != value) {
					rangeLow = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		public string RangeHigh
		{
			get
			{
				return rangeHigh;
			}
			set
			{
				if (rangeHigh != value) {
					rangeHigh = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		public string RangeList
		{
			get
			{
				return rangeList;
			}
			set
			{
				if (rangeList != value) {
					rangeList = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		public string EnumName
		{
			get
			{
				return enumName;
			}
			set
			{
				if (enumName != value) {
					enumName = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}

		}

		public bool NotNull
		{
			get
			{
				return notNull;
			}
			set
			{
				if (notNull != value) {
					notNull = value;
					state = SchemaItemState.Modified;
				}
			}
		}

		/// <summary>
		/// Held as an int rather than a flag; its meaning is not fixed here, and any change counts
		/// as a physical change.
		/// </summary>
		public int PrimaryKey
		{
			get
			{
				return primaryKey;
			}
			set
			{
				if (primaryKey != value) {
					primaryKey = value;
					state = SchemaItemState.Modified;
				}
			}
		}

		public int ColumnNo
		{
			get
			{
				return columnNo;
			}
			set
			{
				if (columnNo != value) {
					columnNo = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		public string DomainName
		{
			get
			{
				return domainName;
			}
			set
			{
				if (domainName != value) {
					domainName = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}

		}

		public string Documentation
		{
			get
			{
				return documentation;
			}
			set
			{
				if (documentation != value) {
					documentation = value;
					if (state != SchemaItemState.Modified) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		/// <summary>
		/// The setter stores any value unchecked; callers use it to reset an item once its change
		/// has been applied or to mark it Added or Deleted.
		/// </summary>
		public SchemaItemState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

    }

	/// <summary>
	/// Collection of dataspaces. Dataspaces only exist in the syscat schema, rather than being a 
	/// database object themselves. The Bridevel uses dataspaces to identify a collection of tables and views.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  	public class SchemaDataspaces : System.Collections.IEnumerable
	{
		private SortedList dataspaceCollection = new SortedList();

		public SchemaDataspaces() {}

		public SchemaDataspace Add(string dataspaceName, string schemaVersion, string documentation)
		{
			SchemaDataspace newDataspace = new SchemaDataspace(dataspaceName, schemaVersion, documentation);
			// Names must be unique; a duplicate throws and nothing is added.
			dataspaceCollection.Add(dataspaceName, newDataspace);
			return newDataspace;
		}

		/// <summary>
		/// Gets the number of dataspaces in the collection.
		/// </summary>
		/// <value>Returns the number of dataspaces in the collection.</value>
		public int Count
		{
			get
			{
				return dataspaceCollection.Count;
			}
		}

		/// <summary>
		/// Returns an enumerator for the collection so it can be enumerated. (usually used in a foreach statement)
		/// </summary>
		/// <returns>Returns an enumerator to walk through the collection</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return new DataspaceEnumerator(dataspaceCollection.GetEnumerator());
		}

		/// <summary>
		/// Gets SchemaDataspace object in the collection by its name.
		/// </summary>
		public SchemaDataspace this[string dataspaceName]
		{
			get
			{
				return (SchemaDataspace)dataspaceCollection[dataspaceName];
			}
		}

		public SchemaDataspace this[int Index]
		{
			get
			{
				// The index follows the sorted order of dataspace names, not insertion order.
				return (SchemaDataspace)dataspaceCollection.GetByIndex(Index);
			}
		}

		public class DataspaceEnumerator : System.Collections.IEnumerator
		{
			private IEnumerator enumerator;

			public DataspaceEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get
				{
					// SortedList enumerates DictionaryEntry pairs; this returns only the stored
					// object, so foreach yields SchemaDataspace items.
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
	}

	/// <summary>
	/// Encapsulates the struture of an Bridevel dataspace, which contains a set of tables and views.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  	public class SchemaDataspace 
	{
		public SchemaDataspace(string dataspaceName, string schemaVersion, string documentation)
		{
			this.dataspaceName = dataspaceName;
			this.schemaVersion = schemaVersion;
			this.documentation = documentation;
		}

		private string dataspaceName;
		private string schemaVersion;
		private string documentation;
		private SchemaItemState state;
		/// <summary>
		/// Starts as "0.0.0" until a loader sets it, separate from SchemaVersion, which may be
		/// edited afterwards.
		/// </summary>
		private string originalVersion = "0.0.0";

		public string Name
		{
			get
			{
				return dataspaceName;
			}
		}


		public string SchemaVersion
		{
			get
			{
				return schemaVersion;
			}
			set
			{
				if (schemaVersion != value) {
					schemaVersion = value;
					// Version and documentation changes only touch the catalog, because a
					// dataspace exists only there and not as a database object.
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		public string Documentation
		{
			get
			{
				return documentation;
			}
			set
			{
				if (documentation != value) {
					documentation = value;
					state = SchemaItemState.CatalogModified;
				}	
			}
		}

		public SchemaItemState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

		public string OriginalSchemaVersion
		{
			get
			{
				return originalVersion;
			}
			set
			{
				originalVersion = value;
			}
		}


	}

	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
 	public class SchemaDomains : System.Collections.IEnumerable
	{
		private SortedList domainCollection = new SortedList();

		public SchemaDomains() {}
	
		/// <summary>
		/// Gets the number of domains in the collection.
		/// </summary>
		/// <value>Returns the number of domains in the collection.</value>
		public int Count
		{
			get
			{
				return domainCollection.Count;
			}

		}
	
		/// <summary>
		/// Returns an enumerator for the collection so it can be enumerated. (usually used in a foreach statement)
		/// </summary>
		/// <returns>Returns an enumerator to walk through the collection</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return new DomainEnumerator(domainCollection.GetEnumerator());
		}

		public SchemaDomain Add(string domainName, DataType dataType, int maxLength,
			int numericPrecision, int numericScale, string defaultValue, string rangeLow, 
			string rangeHigh, string rangeList, bool isEnum, string documentation)
		{
			SchemaDomain newDomain = new SchemaDomain(domainName, dataType, maxLength, numericPrecision, 
				numericScale, defaultValue, rangeLow, rangeHigh, rangeList, isEnum, documentation);
			// Domain names must be unique; a duplicate throws.
			domainCollection.Add(domainName, newDomain);
			return newDomain;
		}

		/// <summary>
		/// Gets SchemaDomain object in the collection by its name.
		/// </summary>
		public SchemaDomain this[string domainName]
		{
			get
			{
				return (SchemaDomain)domainCollection[domainName];
			}
		}

		/// <summary>
		/// Gets SchemaDomain object in the collection by its ordinal position in the collection.
		/// </summary>
		/// <param name="Index">Specifies ordinal position of SchemaDomain object to return</param>
		public SchemaDomain this[int Index]
		{
			get
			{
				return (SchemaDomain)domainCollection.GetByIndex(Index);
			}
		}

		public class DomainEnumerator : System.Collections.IEnumerator
		{
			private IEnumerator enumerator;

			public DomainEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get
				{
					// Unwraps the DictionaryEntry so callers see SchemaDomain objects in name
					// order.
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

	}

	/// <summary>
	/// Encapsulates the structure of a domain that describes either user-defined enumerations
	/// or re-usable data types. SchemaDomain objects are kept in the SchemaDomains collection.
	/// <seealso cref="SchemaDomain"/>
	/// <seealso cref="SchemaDomains"/>
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
 	public class SchemaDomain 
	{
		public SchemaDomain(string domainName, DataType dataType, int maxLength,
			int numericPrecision, int numericScale, string defaultValue, string rangeLow, 
			string rangeHigh, string rangeList, bool isEnum, string documentation)
		{
			this.domainName = domainName;
			this.dataType = dataType;
			this.maxLength = maxLength;
			this.numericPrecision = numericPrecision;
			this.numericScale = numericScale;
			this.defaultValue = defaultValue;
			this.rangeLow = rangeLow;
			this.rangeHigh = rangeHigh;
			this.rangeList = rangeList;
			this.isEnum = isEnum;
			this.documentation = documentation;
			
		}

		private string domainName;
		private DataType dataType;
		private int maxLength;
		private int numericPrecision;
		private int numericScale;
		private string defaultValue;
		private string rangeLow;
		private string rangeHigh;
		private string rangeList;
		private bool isEnum;
		private string documentation;
		private SchemaItemState state;

		/// <summary>
		/// Gets the name of the domain.
		/// </summary>
		public string Name
		{
			get
			{
				return domainName;
			}
		}

		/// <summary>
		/// Gets the data type enumeration.
		/// </summary>
		/// <value>Returns the DataType value.</value>
		public DataType DataType
		{
			// Read-only, so a domain's type can only be fixed when it is constructed.
			get
			{
				return dataType;
			}
		}


		/// <summary>
		/// Gets and sets the maximum number of characters in the column.
		/// </summary>
		/// <value>Returns the maximum size of a string data type column.</value>
		public int MaxLength
		{
			get
			{
				return maxLength;
			}
			set
			{
				if (maxLength != value) {
					maxLength = value;
					// Every domain change is catalog-only and overwrites the current state,
					// including Added and Modified.
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the number of significant digits in the data value before the decimal
		/// point.
		/// </summary>
		public int NumericPrecision
		{
			get
			{
				return numericPrecision;
			}
			set
			{
				if (numericPrecision != value) {
					numericPrecision = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the number of significant digits in the data value after the decimal
		/// point.
		/// </summary>
		public int NumericScale
		{
			get
			{
				return numericScale;
			}
			set
			{
				if (numericScale != value) {
					numericScale = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the default value of the column.
		/// </summary>
		public string DefaultValue
		{
			get
			{
				return defaultValue;
			}
			set
			{
				if (defaultValue != value) {
					defaultValue = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the low end of interval within which a value must lie.
		/// </summary>
		public string RangeLow
		{
			get
			{
				return rangeLow;
			}
			set
			{
				if (rangeLow != value)	{
					rangeLow = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the high end of interval within which a value must lie.
		/// </summary>
		public string RangeHigh
		{
			get
			{
				return rangeHigh;
			}
			set
			{
				if (rangeHigh != value)	{
					rangeHigh = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the comma-delimited list of values that are allowed for a column data type.
		/// </summary>
		public string RangeList
		{
			get
			{
				return rangeList;
			}
			set
			{
				if (rangeList != value) {
					rangeList = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		public bool IsEnum
		{
			get
			{
				return isEnum;
			}
			set
			{
				if (isEnum != value) {
					isEnum = value;
					// Unlike the other domain setters, an Added domain stays Added when IsEnum
					// changes, so it is still created rather than only updated.
					if (state != SchemaItemState.Added) {
						state = SchemaItemState.CatalogModified;
					}
				}
			}
		}

		public string Documentation
		{
			get
			{
				return documentation;
			}
			set
			{
				if (documentation != value) {
					documentation = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		public SchemaItemState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

		public static DataType ToDataType(string dataTypeName)
		{
			if (String.Compare(dataTypeName, "CHARACTER", true) == 0) {
				return DataType.Character;
			}
			else if (String.Compare(dataTypeName, "DECIMAL", true) == 0) {
				return DataType.Decimal;
			}
			else if (String.Compare(dataTypeName, "BOOLEAN", true) == 0) {
				return DataType.Boolean;
			}
			else if (String.Compare(dataTypeName, "DATETIME", true) == 0) {
				return DataType.Datetime;
			}
			else if (String.Compare(dataTypeName, "DATE", true) == 0) {
				return DataType.Date;
			}
			else if (String.Compare(dataTypeName, "TIME", true) == 0) {
				return DataType.Time;
			}
			else if (String.Compare(dataTypeName, "INTEGER", true) == 0) {
				return DataType.Integer;
			}
			else if (String.Compare(dataTypeName, "SMALLINTEGER", true) == 0) {
				// The catalog names are SMALLINTEGER and BIGINTEGER; "SMALLINT" or "BIGINT" fall
				// through to Character.
				return DataType.Smallint;
			}
			else if (String.Compare(dataTypeName, "BIGINTEGER", true) == 0) {
				return DataType.Bigint;
			}
			else if (String.Compare(dataTypeName, "TEXT", true) == 0) {
				return DataType.Text;
			}
			else if (String.Compare(dataTypeName, "BINARY", true) == 0) {
				return DataType.Binary;
			}
			else if (String.Compare(dataTypeName, "ENUM", true) == 0) {
				return DataType.Enumerated;
			}
			else {
				// Any unrecognised name, null included, maps to Character, so a typo is never
				// reported. Matching ignores case, e.g. "decimal" gives Decimal.
				return DataType.Character;
			}
		}
	}

	/// <summary>
	/// Collection of SchemaEnumeration objects.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
  	public class SchemaEnumerations : System.Collections.IEnumerable
	{
		private SortedList enumerationCollection = new SortedList();

		public SchemaEnumerations() {}

		/// <summary>
		/// Gets the number of enumerations in the collection.
		/// </summary>
		/// <value>Returns the number of enumerations in the collection.</value>
		public int Count
		{
			get
			{
				return enumerationCollection.Count;
			}
		}

		/// <summary>
		/// Returns an enumerator for the collection so it can be enumerated. (usually used in a foreach statement)
		/// </summary>
		/// <returns>Returns an enumerator to walk through the collection</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return new EnumerationEnumerator(enumerationCollection.GetEnumerator());
		}

		public SchemaEnumeration Add(string domainName, string symbolicName, int numericValue, string userValue)
		{
			SchemaEnumeration newEnumeration = new SchemaEnumeration(domainName, symbolicName, numericValue, userValue);
			// The key is "domain::numericValue", so each numeric value may appear only once per
			// domain and a duplicate throws. Sorting is by string, so "D::10" comes before "D::2"
			// in index and enumeration order.
			enumerationCollection.Add(domainName + "::" + numericValue, newEnumeration);
			return newEnumeration;
		}

		/// <summary>
		/// Gets a reference to SchemaEnumeration object stored in the collection given the 
		/// domain name and the numeric value of the enumeration.
		/// </summary>
		/// <param name="domainName">Name of the domain of the enumeration</param>
		/// <param name="numericValue">Numeric value of the enumeration</param>
		public SchemaEnumeration this[string domainName, int numericValue]
		{
			get
			{
				// Returns null when the domain has no enumerated value with that number.
				return (SchemaEnumeration)enumerationCollection[domainName + "::" + numericValue];
			}
		}

		/// <summary>
		/// Gets a reference to SchemaEnumeration object stored in the collection given the
		/// ordinal position in the collection.
		/// </summary>
		/// <param name="Index">Ordinal position in the collection.</param>
		public SchemaEnumeration this[int Index]
		{
			get
			{
				return (SchemaEnumeration)enumerationCollection.GetByIndex(Index);
			}
		}

		public class EnumerationEnumerator : System.Collections.IEnumerator
		{
			private IEnumerator enumerator;

			public EnumerationEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get
				{
					// Unwraps the DictionaryEntry so callers see SchemaEnumeration objects in key
					// order.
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
	}

	/// <summary>
	/// Encapsulates one enumerated value of a domain.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class SchemaEnumeration
	{
		public SchemaEnumeration(string domainName, string symbolicName, 
			int numericValue, string userValue)
		{
			this.domainName = domainName;
			this.symbolicName = symbolicName;
			this.numericValue = numericValue;
			this.userValue = userValue;
		}

		private string domainName;
		private string symbolicName;
		private int numericValue;
		private string userValue;
		private SchemaItemState state;

		public string DomainName
		{
			get
			{
				return domainName;
			}
		}

		public int NumericValue
		{
			get
			{
				return numericValue;
			}
		}

		/// <summary>
		/// Gets and sets the symbolic name of an enumerated value.
		/// </summary>
		/// <value>Returns or sets the symbolic name of an enumerated value.</value>
		public string SymbolicName
		{
			get
			{
				return symbolicName;
			}
			set
			{
				if (symbolicName != value) {
					symbolicName = value;
					// Enumerated values only change the catalog; their identity, domain plus
					// number, cannot be changed after creation.
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		/// <summary>
		/// Gets and sets the user-defined text value of the symbolic value of the enumeration.
		/// </summary>
		/// <value>Gets or sets the user-defined text value of the symbolic name.</value>
		public string UserValue
		{
			get
			{
				return userValue;
			}
			set
			{
				if (userValue != value) {
					userValue = value;
					state = SchemaItemState.CatalogModified;
				}
			}
		}

		public SchemaItemState State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}
	}
}
