/*
 * Describes a relation from a parent table to a table in a named dataspace, identified by parent
 * table and relationship name, with the column lists, extra where clause, error message names and
 * flags that go with it. The four identity values are fixed at construction; everything else is
 * settable, defaulting to empty strings, zero-length arrays, verification on and right-key
 * clearing off.
 */
using System;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ForeignDataRelation
	{
		string			parentTableName;
		string			relationshipName;
		string			dataspaceName;
		string			tableName;
		Boolean			clearRightKeys;
		string			additionalWhereClause = string.Empty;

		string			notFoundErrorMessageName = string.Empty;
		string			notAvailableErrorMessageName = string.Empty;

		string[]		parentColumnNames = new string[0];
		string[]		keyColumnNames = new string[0];
		string[]		dataColumnNames = new string[0];
		Boolean			enableVerify = true;

		public ForeignDataRelation(string parentTableName, string relationshipName, string dataspaceName, string tableName)
		{
			this.parentTableName = parentTableName;
			this.relationshipName = relationshipName;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
		}
		public string ParentTableName
		{
			get {return parentTableName;}
		}

		public string DataspaceName
		{
			get {return dataspaceName;}
		}

		public string RelationshipName
		{
			get {return relationshipName;}
		}

		public string TableName
		{
			get {return tableName;}
		}

		public string AdditionalWhereClause
		{
			get {return additionalWhereClause;}
			set {additionalWhereClause = value;}
		}

		public string NotFoundErrorMessageName
		{
			get {return notFoundErrorMessageName;}
			set {notFoundErrorMessageName = value;}
		}

		public string NotAvailableErrorMessageName
		{
			get {return notAvailableErrorMessageName;}
			set {notAvailableErrorMessageName = value;}
		}

		public string[] ParentColumnNames
		{
			get {return parentColumnNames;}
			// The array setters store a clone, so later edits to the caller's array do not reach
			// this object, while the getters return the stored array itself, so edits made through
			// a getter do. Assigning null throws NullReferenceException from Clone.
			set {parentColumnNames = (string[])value.Clone();}
		}

		public string[] KeyColumnNames
		{
			get {return keyColumnNames;}
			set {keyColumnNames = (string[])value.Clone();}
		}

		public string[] DataColumnNames
		{
			get {return dataColumnNames;}
			set {dataColumnNames = (string[])value.Clone();}
		}
		public Boolean EnableVerify
		{
			get {return enableVerify;}
			set {enableVerify = value;}
		}

		public Boolean ClearRightKeys
		{
			get {return clearRightKeys;}
			set {clearRightKeys = value;}
		}
	}
}
