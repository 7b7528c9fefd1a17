/*
 * Holds an in-memory model of a schema: tables and views, relationships, indexes, statements with
 * their data rows, and templates with their columns, relationships and indexes, each kept in a
 * collection built on one keyed base class. Each collection files an item under a string key made
 * by joining its parts with a slash and also keeps insertion order, so items can be fetched by key
 * or position and enumerate in the order added. Tables, relationships and indexes track a
 * SchemaItemState: structural setters mark Modified, while a documentation change marks
 * CatalogModified and only from Unchanged. Template items and statements expose no public setters.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	/// <summary>
	/// Keyed collection of schema items: lookups by "key/key/..." (case-sensitive, like
	/// SchemaColumns), enumeration and integer index in insertion order.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public abstract class SchemaItemCollection : IEnumerable
	{
		/// <summary>
		/// keyed and items hold the same objects, one for lookup and one for order; AddItem is the
		/// only writer, which keeps them in step.
		/// </summary>
		private SortedList keyed = new SortedList();
		private ArrayList items = new ArrayList();

		public int Count
		{
			get { return items.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		protected object AddItem(string key, object item)
		{
			// Adding to keyed first means a duplicate or null key throws before items changes, so
			// the two lists never disagree.
			keyed.Add(key, item);
			items.Add(item);
			return item;
		}

		protected object GetItem(string key)
		{
			// The non-generic SortedList returns null for an unknown key, so the typed indexers
			// return null for missing items instead of throwing.
			return keyed[key];
		}

		protected object GetItem(int index)
		{
			// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException.
			return items[index];
		}

		protected static string Key(params string[] parts)
		{
			// Key("DS", "ORDERS") gives "DS/ORDERS"; a null part is joined as an empty string.
			return String.Join("/", parts);
		}
	}

	/// <summary>A table or view of the schema.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTable
	{
		private string dataspaceName;
		private string tableName;
		private string documentation;
		private string sqlCommand;
		/// <summary>
		/// Not set by the constructor, so it starts at the enum's default value until a caller
		/// assigns State.
		/// </summary>
		private SchemaItemState state;
		/// <summary>
		/// No other member of this class changes this flag; it is read and written only through
		/// PrimaryKeyModified.
		/// </summary>
		private bool primaryKeyModified;

		public SchemaTable(string dataspaceName, string tableName, string documentation, string sqlCommand)
		{
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
			this.documentation = documentation;
			this.sqlCommand = sqlCommand;
		}

		public string DataspaceName { get { return dataspaceName; } }
		public string Name { get { return tableName; } }
		/// <summary>
		/// Name and TableName return the same field.
		/// </summary>
		public string TableName { get { return tableName; } }
		/// <summary>The view's query; null or empty for a table.</summary>
		public string SqlCommand
		{
			get { return sqlCommand; }
			set
			{
				// A new query marks an Unchanged table Modified; a table already in another state,
				// such as CatalogModified, keeps that state.
				if (sqlCommand != value)
				{
					sqlCommand = value;
					if (state == SchemaItemState.Unchanged) state = SchemaItemState.Modified;
				}
			}
		}
		/// <summary>
		/// Null and empty both count as a table, so setting SqlCommand to an empty string makes
		/// IsView false.
		/// </summary>
		public bool IsView { get { return sqlCommand != null && sqlCommand.Length > 0; } }
		public string Documentation
		{
			get { return documentation; }
			set
			{
				if (documentation != value)
				{
					documentation = value;
					// A documentation change marks CatalogModified, apart from the Modified used
					// for structural changes, and only moves the state from Unchanged.
					if (state == SchemaItemState.Unchanged) state = SchemaItemState.CatalogModified;
				}
			}
		}
		public SchemaItemState State { get { return state; } set { state = value; } }
		public bool PrimaryKeyModified { get { return primaryKeyModified; } set { primaryKeyModified = value; } }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTables : SchemaItemCollection
	{
		public SchemaTable Add(string dataspaceName, string tableName, string documentation)
		{
			return Add(dataspaceName, tableName, documentation, null);
		}

		public SchemaTable Add(string dataspaceName, string tableName, string documentation, string sqlCommand)
		{
			// Keyed by dataspace and table, so the same table name may appear in several
			// dataspaces; adding the same pair twice throws.
			return (SchemaTable)AddItem(Key(dataspaceName, tableName), new SchemaTable(dataspaceName, tableName, documentation, sqlCommand));
		}

		public SchemaTable this[string dataspaceName, string tableName] { get { return (SchemaTable)GetItem(Key(dataspaceName, tableName)); } }
		public SchemaTable this[int index] { get { return (SchemaTable)GetItem(index); } }
	}

	/// <summary>A foreign key from a child table to its parent's index.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaRelationship
	{
		private string name;
		private string dataspaceName;
		private string tableName;
		private string parentDataspaceName;
		private string parentTableName;
		private string indexName;
		private string[] columnNames;
		private string documentation;
		private SchemaItemState state;

		public SchemaRelationship(string name, string dataspaceName, string tableName, string parentDataspaceName,
			string parentTableName, string indexName, string[] columnNames, string documentation)
		{
			this.name = name;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
			this.parentDataspaceName = parentDataspaceName;
			this.parentTableName = parentTableName;
			this.indexName = indexName;
			this.columnNames = columnNames;
			this.documentation = documentation;
		}

		public string Name { get { return name; } }
		public string RelationshipName { get { return name; } }
		public string DataspaceName { get { return dataspaceName; } }
		public string TableName { get { return tableName; } }
		/// <summary>
		/// The child names return the same fields as DataspaceName and TableName; the relationship
		/// is stored on its child table.
		/// </summary>
		public string ChildDataspaceName { get { return dataspaceName; } }
		public string ChildTableName { get { return tableName; } }
		public string ParentDataspaceName
		{
			get { return parentDataspaceName; }
			// Unlike SchemaTable, these structural setters set Modified from any state, so they
			// also replace CatalogModified.
			set { if (parentDataspaceName != value) { parentDataspaceName = value; state = SchemaItemState.Modified; } }
		}
		public string ParentTableName
		{
			get { return parentTableName; }
			set { if (parentTableName != value) { parentTableName = value; state = SchemaItemState.Modified; } }
		}
		public string IndexName
		{
			get { return indexName; }
			set { if (indexName != value) { indexName = value; state = SchemaItemState.Modified; } }
		}
		public string[] ColumnNames
		{
			get { return columnNames; }
			// Compared with SameNames, so a new array with the same non-empty names in the same
			// order, such as {A, B, ""} against {A, B}, leaves the state alone.
			set { if (!SchemaIndex.SameNames(columnNames, value)) { columnNames = value; state = SchemaItemState.Modified; } }
		}
		public string Documentation
		{
			get { return documentation; }
			set { if (documentation != value) { documentation = value; if (state == SchemaItemState.Unchanged) state = SchemaItemState.CatalogModified; } }
		}
		public SchemaItemState State { get { return state; } set { state = value; } }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaRelationships : SchemaItemCollection
	{
		public SchemaRelationship Add(string relationshipName, string dataspaceName, string tableName, string parentDataspaceName,
			string parentTableName, string indexName, string[] columnNames, string documentation)
		{
			// Keyed by child dataspace, child table and name, so a relationship name only has to
			// be unique within its table.
			return (SchemaRelationship)AddItem(Key(dataspaceName, tableName, relationshipName),
				new SchemaRelationship(relationshipName, dataspaceName, tableName, parentDataspaceName, parentTableName, indexName, columnNames, documentation));
		}

		public SchemaRelationship this[string dataspaceName, string tableName, string relationshipName]
		{
			get { return (SchemaRelationship)GetItem(Key(dataspaceName, tableName, relationshipName)); }
		}
		public SchemaRelationship this[int index] { get { return (SchemaRelationship)GetItem(index); } }
	}

	/// <summary>An index of a table.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaIndex
	{
		private string name;
		private string dataspaceName;
		private string tableName;
		private bool isUnique;
		private string[] columnNames;
		private string documentation;
		private SchemaItemState state;

		public SchemaIndex(string name, string dataspaceName, string tableName, bool isUnique, string[] columnNames, string documentation)
		{
			this.name = name;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
			this.isUnique = isUnique;
			// The caller's array is stored as the same reference, so changing its elements later
			// bypasses the ColumnNames setter and the state.
			this.columnNames = columnNames;
			this.documentation = documentation;
		}

		public string Name { get { return name; } }
		public string IndexName { get { return name; } }
		public string DataspaceName
		{
			get { return dataspaceName; }
			set { if (dataspaceName != value) { dataspaceName = value; state = SchemaItemState.Modified; } }
		}
		public string TableName
		{
			get { return tableName; }
			set { if (tableName != value) { tableName = value; state = SchemaItemState.Modified; } }
		}
		public bool IsUnique
		{
			get { return isUnique; }
			set { if (isUnique != value) { isUnique = value; state = SchemaItemState.Modified; } }
		}
		public string[] ColumnNames
		{
			get { return columnNames; }
			set { if (!SameNames(columnNames, value)) { columnNames = value; state = SchemaItemState.Modified; } }
		}
		public string Documentation
		{
			get { return documentation; }
			set { if (documentation != value) { documentation = value; if (state == SchemaItemState.Unchanged) state = SchemaItemState.CatalogModified; } }
		}
		public SchemaItemState State { get { return state; } set { state = value; } }

		/// <summary>Same names in the same order; null/empty entries (unused slots) are ignored.</summary>
		internal static bool SameNames(string[] a, string[] b)
		{
			// Two null arrays compare equal, and null equals an array holding only empty entries.
			// The comparison is ordinal and case-sensitive: {A, B} and {B, A} differ, as do {a}
			// and {A}.
			ArrayList x = new ArrayList(), y = new ArrayList();
			if (a != null) foreach (string s in a) if (s != null && s.Length > 0) x.Add(s);
			if (b != null) foreach (string s in b) if (s != null && s.Length > 0) y.Add(s);
			if (x.Count != y.Count) return false;
			for (int i = 0; i < x.Count; i++) if ((string)x[i] != (string)y[i]) return false;
			return true;
		}
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaIndexes : SchemaItemCollection
	{
		public SchemaIndex Add(string indexName, string dataspaceName, string tableName, bool isUnique, string[] columnNames, string documentation)
		{
			// Keyed by the index name alone, unlike the per-table keys of the other collections,
			// so a second index with the same name on another table throws.
			return (SchemaIndex)AddItem(indexName,
				new SchemaIndex(indexName, dataspaceName, tableName, isUnique, columnNames, documentation));
		}

		/// <summary>Index names are unique in the whole schema, so indexes are found by name alone.</summary>
		public SchemaIndex this[string indexName]
		{
			get { return (SchemaIndex)GetItem(indexName); }
		}
		public SchemaIndex this[int index] { get { return (SchemaIndex)GetItem(index); } }
	}

	/// <summary>One data line of an #EXEC statement.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaStatementDataRow
	{
		private string rowNo;
		private string statementData;

		public SchemaStatementDataRow(string rowNo, string statementData)
		{
			this.rowNo = rowNo;
			this.statementData = statementData;
		}

		public string RowNo { get { return rowNo; } }
		public string StatementData { get { return statementData; } }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaStatementDataRows : SchemaItemCollection
	{
		public SchemaStatementDataRow Add(string rowNo, string statementData)
		{
			// Keyed by rowNo as text, so "1" and "01" are different rows; enumeration follows
			// insertion order, not numeric order.
			return (SchemaStatementDataRow)AddItem(rowNo, new SchemaStatementDataRow(rowNo, statementData));
		}

		public SchemaStatementDataRow this[string rowNo] { get { return (SchemaStatementDataRow)GetItem(rowNo); } }
		public SchemaStatementDataRow this[int index] { get { return (SchemaStatementDataRow)GetItem(index); } }
	}

	/// <summary>An #EXEC statement of the schema: SQL for a provider, run before or after the schema changes.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaStatement
	{
		private string statementNo;
		private string provider;
		private string command;
		private bool runBefore;
		/// <summary>
		/// Each statement creates its own data-row collection, which callers fill through DataRows.
		/// </summary>
		private SchemaStatementDataRows dataRows = new SchemaStatementDataRows();

		public SchemaStatement(string statementNo, string provider, string command, bool runBefore)
		{
			this.statementNo = statementNo;
			this.provider = provider;
			this.command = command;
			this.runBefore = runBefore;
		}

		public string StatementNo { get { return statementNo; } }
		/// <summary>The provider the statement runs on (ALL, SQLSERVER, ORACLE) or TRANSACTION.</summary>
		public string StatementType { get { return provider; } }
		public string Command { get { return command; } }
		public bool ExecuteBefore { get { return runBefore; } }
		public SchemaStatementDataRows DataRows { get { return dataRows; } }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaStatements : SchemaItemCollection
	{
		public SchemaStatement Add(string statementNo, string provider, string command, bool runBefore)
		{
			// Keyed by statementNo as text; a repeated number throws.
			return (SchemaStatement)AddItem(statementNo, new SchemaStatement(statementNo, provider, command, runBefore));
		}

		public SchemaStatement this[string statementNo] { get { return (SchemaStatement)GetItem(statementNo); } }
		public SchemaStatement this[int index] { get { return (SchemaStatement)GetItem(index); } }
	}

	/// <summary>A #TEMPLATE: columns and relationships that #USE copies into tables.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplate
	{
		private string name;
		private string documentation;

		public SchemaTemplate(string name, string documentation)
		{
			this.name = name;
			this.documentation = documentation;
		}

		public string Name { get { return name; } }
		public string Documentation { get { return documentation; } }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplates : SchemaItemCollection
	{
		public SchemaTemplate Add(string templateName, string documentation)
		{
			return (SchemaTemplate)AddItem(templateName, new SchemaTemplate(templateName, documentation));
		}

		public SchemaTemplate this[string templateName] { get { return (SchemaTemplate)GetItem(templateName); } }
		public SchemaTemplate this[int index] { get { return (SchemaTemplate)GetItem(index); } }
	}

	/// <summary>A column of a template.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateColumn
	{
		/// <summary>
		/// Stores the full column definition as given, including its key position, default and
		/// range values.
		/// </summary>
		public SchemaTemplateColumn(string templateName, string columnName, DataType dataType, int maxLength,
			int numericPrecision, int numericScale, string defaultValue, string rangeLow, string rangeHigh,
			string rangeList, string enumName, bool notNull, int primaryKey, int columnNo, string domainName, string documentation)
		{
			TemplateName = templateName;
			Name = columnName;
			DataType = dataType;
			MaxLength = maxLength;
			NumericPrecision = numericPrecision;
			NumericScale = numericScale;
			DefaultValue = defaultValue;
			RangeLow = rangeLow;
			RangeHigh = rangeHigh;
			RangeList = rangeList;
			EnumName = enumName;
			NotNull = notNull;
			PrimaryKey = primaryKey;
			ColumnNo = columnNo;
			DomainName = domainName;
			Documentation = documentation;
		}

		public string TemplateName { get; private set; }
		public string Name { get; private set; }
		/// <summary>
		/// ColumnName returns Name.
		/// </summary>
		public string ColumnName { get { return Name; } }
		public DataType DataType { get; private set; }
		public int MaxLength { get; private set; }
		public int NumericPrecision { get; private set; }
		public int NumericScale { get; private set; }
		public string DefaultValue { get; private set; }
		public string RangeLow { get; private set; }
		public string RangeHigh { get; private set; }
		public string RangeList { get; private set; }
		public string EnumName { get; private set; }
		public bool NotNull { get; private set; }
		public int PrimaryKey { get; private set; }
		public int ColumnNo { get; private set; }
		public string DomainName { get; private set; }
		public string Documentation { get; private set; }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateColumns : SchemaItemCollection
	{
		public SchemaTemplateColumn Add(string templateName, string columnName, DataType dataType, int maxLength,
			int numericPrecision, int numericScale, string defaultValue, string rangeLow, string rangeHigh,
			string rangeList, string enumName, bool notNull, int primaryKey, int columnNo, string domainName, string documentation)
		{
			// Keyed by template and column, so the same column name may appear in several
			// templates.
			return (SchemaTemplateColumn)AddItem(Key(templateName, columnName),
				new SchemaTemplateColumn(templateName, columnName, dataType, maxLength, numericPrecision, numericScale,
					defaultValue, rangeLow, rangeHigh, rangeList, enumName, notNull, primaryKey, columnNo, domainName, documentation));
		}

		public SchemaTemplateColumn this[string templateName, string columnName]
		{
			get { return (SchemaTemplateColumn)GetItem(Key(templateName, columnName)); }
		}
		public SchemaTemplateColumn this[int index] { get { return (SchemaTemplateColumn)GetItem(index); } }
	}

	/// <summary>A relationship of a template; the child table is the one the template is used in.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateRelationship
	{
		public SchemaTemplateRelationship(string templateName, string relationshipName, string[] columnNames,
			string parentDataspaceName, string parentTableName, string documentation)
		{
			TemplateName = templateName;
			RelationshipName = relationshipName;
			ColumnNames = columnNames;
			ParentDataspaceName = parentDataspaceName;
			ParentTableName = parentTableName;
			Documentation = documentation;
		}

		public string TemplateName { get; private set; }
		public string RelationshipName { get; private set; }
		/// <summary>
		/// Kept as the caller's array reference; the private setter only prevents replacing the
		/// reference from outside.
		/// </summary>
		public string[] ColumnNames { get; private set; }
		public string ParentDataspaceName { get; private set; }
		public string ParentTableName { get; private set; }
		public string Documentation { get; private set; }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateRelationships : SchemaItemCollection
	{
		public SchemaTemplateRelationship Add(string templateName, string relationshipName, string[] columnNames,
			string parentDataspaceName, string parentTableName, string documentation)
		{
			// Keyed by template and relationship name, so relationship names only have to be
			// unique within a template.
			return (SchemaTemplateRelationship)AddItem(Key(templateName, relationshipName),
				new SchemaTemplateRelationship(templateName, relationshipName, columnNames, parentDataspaceName, parentTableName, documentation));
		}

		public SchemaTemplateRelationship this[string templateName, string relationshipName]
		{
			get { return (SchemaTemplateRelationship)GetItem(Key(templateName, relationshipName)); }
		}
		public SchemaTemplateRelationship this[int index] { get { return (SchemaTemplateRelationship)GetItem(index); } }
	}

	/// <summary>An index of a template.</summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateIndex
	{
		public SchemaTemplateIndex(string templateName, string indexName, bool isUnique, string[] columnNames, string documentation)
		{
			TemplateName = templateName;
			IndexName = indexName;
			IsUnique = isUnique;
			ColumnNames = columnNames;
			Documentation = documentation;
		}

		public string TemplateName { get; private set; }
		public string IndexName { get; private set; }
		public bool IsUnique { get; private set; }
		public string[] ColumnNames { get; private set; }
		public string Documentation { get; private set; }
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaTemplateIndexes : SchemaItemCollection
	{
		public SchemaTemplateIndex Add(string templateName, string indexName, bool isUnique, string[] columnNames, string documentation)
		{
			// Keyed by template and index name, unlike SchemaIndexes, which keys by index name
			// alone.
			return (SchemaTemplateIndex)AddItem(Key(templateName, indexName),
				new SchemaTemplateIndex(templateName, indexName, isUnique, columnNames, documentation));
		}

		public SchemaTemplateIndex this[string templateName, string indexName]
		{
			get { return (SchemaTemplateIndex)GetItem(Key(templateName, indexName)); }
		}
		public SchemaTemplateIndex this[int index] { get { return (SchemaTemplateIndex)GetItem(index); } }
	}
}
