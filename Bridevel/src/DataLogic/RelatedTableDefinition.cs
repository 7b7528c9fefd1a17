/*
 * Holds the settings for one link from a table definition to a related table. The table
 * definition, relationship name, dataspace and table name are fixed when the object is built, and
 * the other options can be set afterwards. The three column-name arrays start empty rather than
 * null. Their setters keep a copy of the array they are given, so a later change to the caller's
 * array does not reach this object. Their getters hand back the stored array itself.
 */
namespace Bridevel.DataLogic
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class RelatedTableDefinition {
		private TableDefinition tableDefinition;
		private string relationshipName;
		private string dataspaceName;
		private string tableName;
		/// <summary>
		/// The optional strings default to empty rather than null, so readers can test Length or
		/// compare them without checking for null first.
		/// </summary>
		private string additionalWhereClause = string.Empty;
		private string notFoundErrorMessageName = string.Empty;
		private string notAvailableErrorMessageName = string.Empty;
		private string[] parentColumnNames = new string[0];
		private string[] keyColumnNames = new string[0];
		private string[] dataColumnNames = new string[0];
		/// <summary>
		/// Verification is on unless a caller turns it off, while ClearRightKeys starts off.
		/// </summary>
		private bool enableVerify = true;
		private bool clearRightKeys = false;
	  
		public RelatedTableDefinition(TableDefinition tableDefinition, string relationshipName, 
									string dataspaceName, string tableName) {
			this.tableDefinition = tableDefinition;
			this.relationshipName = relationshipName;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
		}
		
		public TableDefinition TableDefinition {
			get { return this.tableDefinition; }
		}
		public string DataspaceName {
			get { return this.dataspaceName; }
		}
		public string RelationshipName {
			get { return this.relationshipName; }
		}
		public string TableName {
			get { return this.tableName; }
		}
		
		public string AdditionalWhereClause {
			get { return this.additionalWhereClause; }
			set { this.additionalWhereClause = value; }
		}
		public string NotFoundErrorMessageName {
			get { return this.notFoundErrorMessageName; }
			set { this.notFoundErrorMessageName = value; }
		}
		public string NotAvailableErrorMessageName {
			get { return this.notAvailableErrorMessageName; }
			set { this.notAvailableErrorMessageName = value; }
		}
		public string[] ParentColumnNames {
			get { return this.parentColumnNames; }
			// The assigned array must not be null, because Clone is called on it; a null value
			// throws NullReferenceException and leaves the old array in place.
			set { this.parentColumnNames = (string[])value.Clone(); }
		}
		public string[] KeyColumnNames {
			get { return this.keyColumnNames; }
			set { this.keyColumnNames = (string[])value.Clone(); }
		}
		public string[] DataColumnNames {
			get { return this.dataColumnNames; }
			set { this.dataColumnNames = (string[])value.Clone(); }
		}
		public bool EnableVerify {
			get { return this.enableVerify; }
			set { this.enableVerify = value; }
		}
		public bool ClearRightKeys {
			get { return this.clearRightKeys; }
			set { this.clearRightKeys = value; }
		}
	}
}
