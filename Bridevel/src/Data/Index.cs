/*
 * Holds one index definition for a table: its name, uniqueness flag, column names and
 * documentation, all fixed at construction.
 */
using System;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Index
	{
		Table		table;
		string		indexName;
		Boolean		isUnique;
		string[]	columnNames;
		string		documentation;

		public Index(Table table, string indexName, Boolean isUnique, string[] columnNames, string documentation)
		{
			this.table			= table;
			this.indexName		= indexName;
			this.isUnique		= isUnique;
			// Cloning keeps the caller's later changes out of this index; a null array throws
			// NullReferenceException here. The ColumnNames getter returns this clone itself.
			this.columnNames	= (string[])columnNames.Clone();
			this.documentation	= documentation;
		}

		public string		Name			{get {return indexName;}}
		public Boolean		IsUnique		{get {return isUnique;}}
		public string[]		ColumnNames		{get {return columnNames;}}
		public string		Documentation	{get {return documentation;}}
		public Table		Table			{get {return table;}}

	}
}
