/*
 * Stores one grant of Authority flags to a role for a dataspace, table and column, set once in the
 * constructor and only read back afterwards.
 */
using System;

namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class RoleAuthority
	{
		private Role role;
		private string dataspaceName;
		private string tableName;
		private string columnName;
		private Authority flags;

		public RoleAuthority(Role role, string dataspaceName, string tableName, string columnName, Authority flags)
		{
			this.role = role;
			this.dataspaceName = dataspaceName;
			this.tableName = tableName;
			this.columnName = columnName;
			this.flags = flags;
		}

		public string DataspaceName
		{
			get {return(dataspaceName);}
		}

		public string TableName
		{
			get {return(tableName);}
		}

		public string ColumnName
		{
			get {return(columnName);}
		}

		/// <summary>
		/// When loaded by Role, these are the integer FLAGS column value cast to Authority.
		/// </summary>
		public Authority Flags
		{
			get {return(flags);}
		}

		public Role Role
		{
			get {return(role);}
		}
	}
}
