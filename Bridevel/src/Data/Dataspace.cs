/*
 * Describes one named dataspace of a database instance and loads its table list lazily. The name,
 * schema version and documentation are fixed at construction. The table list is queried through
 * the owning Instance on the first access of Tables, then cached in the object for its lifetime,
 * so later schema changes are not seen. Where table names come from depends on whether the
 * instance reports a legacy connection.
 */
using System;
using System.Data;
using System.ComponentModel;

namespace Bridevel.Data {

	/// <summary>
	/// Hidden from editor IntelliSense listings, though the class is still public and usable from
	/// code.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Dataspace {
		private Instance instance;
		private string dataspaceName;
		private string schemaVersion;
		private string documentation;
		private Tables tables;

		public Dataspace(Instance instance, string dataspaceName, string schemaVersion, string documentation) {
			this.instance = instance;
			this.dataspaceName = dataspaceName;
			this.schemaVersion = schemaVersion;
			this.documentation = documentation;
		}

		public string Name {
			get {return dataspaceName;}
		}

		public string SchemaVersion {
			get {return schemaVersion;}
		}

		public string Documentation {
			get {return documentation;}
		}

		public Tables Tables {
			get {
				// The lock keeps two threads from loading the list at the same time. The field is
				// assigned only after the query completes, so other readers either wait for the load or see
				// the finished list.
				lock (this) {
					// If the query throws, tables stays null and the exception propagates, so the
					// next access retries the whole load.
					if (tables == null) {
						Tables loaded = new Tables(this);
						string commandText;
						// Legacy databases have no BRIDEVEL_TABLE. Table names come from the
						// system catalog instead, with empty documentation and no SQL command.
						if (instance.IsLegacyConnection) {
							// SQL Server legacy databases list user tables (XTYPE 'U') from
							// SYSOBJECTS. The other branches read SYSTABLES rows created by
							// SYSADM, and only the default branch also limits them to rows with
							// SYSTEM = 'N'.
							switch (instance.DbmsType) {
								case DbmsType.SqlServerLegacy:
									commandText = "select NAME from SYSOBJECTS where XTYPE = 'U' order by NAME";
									break;
								case DbmsType.OracleLegacy:
									commandText = "select NAME from SYSTABLES where CREATOR = 'SYSADM' order by NAME";
									break;
								default:
									commandText = "select NAME from SYSTABLES where CREATOR = 'SYSADM' and SYSTEM = 'N' order by NAME";
									break;
							}
							IDbCommand command = null;
							IDataReader reader = null;
							try {
								command = instance.GetNewCommand(commandText);
								reader = command.ExecuteReader();
								while (reader.Read()) {
									string tableName = reader["NAME"].ToString();
									string documentation = string.Empty;
									loaded.Add(tableName, documentation, string.Empty);
								}
							}
							finally {
								if (reader != null)
									reader.Close();
								if (command != null)
									instance.CloseCommand(command);
							}
						}
						else {
							IDbCommand command = null;
							IDataReader reader = null;
							try {
								// Quotes in the name are doubled so it stays a single SQL string
								// literal, and a null name is matched as the empty name.
								command = instance.GetNewCommand("select * from BRIDEVEL_TABLE where DATASPACE_NAME = '" + (dataspaceName ?? string.Empty).Replace("'", "''") + "' order by TABLE_NAME");
								reader = command.ExecuteReader();
								while (reader.Read()) {
									string tableName = reader["TABLE_NAME"].ToString();
									string documentation = reader["DOCUMENTATION"].ToString();
									string sqlCommand = reader["SQL_COMMAND"].ToString();
									loaded.Add(tableName, documentation, sqlCommand);
								}
							}
							finally {
								if (reader != null)
									reader.Close();
								if (command != null)
									instance.CloseCommand(command);
							}
						}
						tables = loaded;
					}
				}
				return tables;
			}
		}

		public Instance Instance {
			get {return instance;}
		}

	}

}
