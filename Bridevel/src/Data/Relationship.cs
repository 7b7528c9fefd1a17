/*
 * Holds one relationship's definition as read-only data: the child dataspace, table and columns,
 * the parent dataspace, table and columns, an index name, documentation and the owning Table.
 * Every value is fixed by the constructor and only read back through the properties.
 */
namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Relationship
	{
		private Table table;
		private string relationshipName;
		private string childDataspaceName;
		private string childTableName;
		private string[] childColumnNames;
		private string parentDataspaceName;
		private string parentTableName;
		private string[] parentColumnNames;
		private string indexName;
		private string documentation;

		public Relationship(Table table, string relationshipName, string childDataspaceName, string childTableName, string[] childColumnNames, string parentDataspaceName, string parentTableName, string[] parentColumnNames, string indexName, string documentation)
		{
			this.table = table;
			this.relationshipName = relationshipName;
			this.childDataspaceName = childDataspaceName;
			this.childTableName = childTableName;
			// Both column arrays are cloned, so later edits to the caller's arrays don't change
			// this relationship; a null array throws a NullReferenceException here.
			this.childColumnNames = (string[])childColumnNames.Clone();
			this.parentDataspaceName = parentDataspaceName;
			this.parentTableName = parentTableName;
			this.parentColumnNames = (string[])parentColumnNames.Clone();
			this.indexName = indexName;
			this.documentation = documentation;
		}

		public string Name
		{
			get {return(relationshipName);}
		}

		public string ChildDataspaceName
		{
			get {return(childDataspaceName);}
		}

		public string ChildTableName
		{
			get {return(childTableName);}
		}

		/// <summary>
		/// Returns the stored copy itself, so changes made through the returned array are seen by
		/// every later reader of this relationship.
		/// </summary>
		public string[] ChildColumnNames
		{
			get {return(childColumnNames);}
		}

		public string ParentDataspaceName
		{
			get {return(parentDataspaceName);}
		}

		public string ParentTableName
		{
			get {return(parentTableName);}
		}

		public string[] ParentColumnNames
		{
			get {return(parentColumnNames);}
		}

		public string IndexName
		{
			get {return(indexName);}
		}

		public string Documentation
		{
			get {return(documentation);}
		}
		
		public Table Table
		{
			get {return(table);}
		}
	}
}
