/*
 * Describes one table or view of a dataspace and loads its columns, indexes and relationships from
 * the database the first time each is asked for. Each collection property takes a lock on the
 * table, builds an empty collection, fills it through commands from the dataspace's Instance, and
 * keeps it for later calls. If loading throws, the field is reset to null so the next call tries
 * again. On a legacy connection, columns and primary keys are read from the DBMS system catalogs,
 * and indexes and relationships stay empty. Otherwise all four come from the BRIDEVEL_COLUMN,
 * BRIDEVEL_INDEX and BRIDEVEL_RELATIONSHIP tables, filtered by dataspace name and table name.
 */
namespace Bridevel.Data
{
	using System;
	using System.ComponentModel;

	using System.Data;
	using System.Data.Common;

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Table
	{
		/// <summary>
		/// Only stores its arguments and runs no queries. sqlCommand must not be null, because its
		/// Length is read. An empty string marks a plain table, and any other text marks a view.
		/// </summary>
		public Table(Dataspace dataspace, string tableName, string documentation, string sqlCommand)
		{
			this.dataspace = dataspace;
			this.tableName = tableName;
			this.documentation = documentation;
			this.sqlCommand = sqlCommand;
			// For example, a sqlCommand of "select * from A" gives isView true, and String.Empty
			// gives false.
			this.isView = sqlCommand.Length > 0;
		}

		/// <summary>
		/// Supplies the connection wrapper (Instance) used for every query, and the Name used to
		/// filter the Bridevel metadata tables.
		/// </summary>
		private Bridevel.Data.Dataspace dataspace;
		private string tableName;
		private string documentation;
		private string sqlCommand;
		private bool isView;

		/// <summary>
		/// These four collections are created lazily by their properties. They stay null until
		/// first read, and a failed load sets them back to null.
		/// </summary>
		private Bridevel.Data.Columns columns;
		private Bridevel.Data.Indexes indexes;
		private Bridevel.Data.Relationships parentRelationships;
		private Bridevel.Data.Relationships childRelationships;

		// Escapes a value for use inside a quoted SQL string literal.
		private static string EscapeLiteral(string value)
		{
			// Doubles each single quote so the name stays inside the quoted literal; for example,
			// it's becomes it''s. A null value becomes the empty string, so the filter then
			// matches an empty name.
			return value == null ? String.Empty : value.Replace("'", "''");
		}

		public string Name
		{
			get
			{
				return(this.tableName);
			}
		}

		public string Documentation
		{
			get
			{
				return(this.documentation);
			}
		}

		/// <summary>
		/// Holds the text the constructor received, which is empty for a plain table.
		/// </summary>
		public string SqlCommand
		{
			get
			{
				return(this.sqlCommand);
			}
		}

		public bool IsView
		{
			get
			{
				return(this.isView);
			}
		}

		/// <summary>
		/// Builds the column list once. A legacy connection reads catalog rows and then marks
		/// primary key order with a second query. Any other connection reads BRIDEVEL_COLUMN rows,
		/// which already carry the key position.
		/// </summary>
		public Bridevel.Data.Columns Columns
		{
			get
			{
				// All four lazy properties lock the same object, so their loads run one at a time
				// for a given table.
				lock(this)
				{
					// Need to obtain the columns from the bridevel tables or
					// from the system tables.
					if(columns == null)
					{
						// The collection is assigned before the queries run. If a query throws,
						// it is cleared again, so a later call retries the load.
						columns = new Bridevel.Data.Columns(this);
						try
						{

						// Legacy connections have no Bridevel metadata tables, so the column facts
						// are derived from the DBMS type system.
						if(dataspace.Instance.IsLegacyConnection)
						{
							// Build the query to get the column infomation.
							// Depending on the DBMSType, this query will vary.
							DbmsType dbmsType = dataspace.Instance.DbmsType;

							string query;
							// The SQL Server catalog query returns the same column aliases as the
							// other branch (NAME, COLTYPE, LENGTH, PREC, SCALE, NULLS, COLNO,
							// XTYPE), so one read loop serves both. Here COLTYPE is a numeric code
							// that the loop maps to a type name.
							if(dbmsType==DbmsType.SqlServerLegacy)
							{
								query = "select upper(C.NAME) as NAME, " +
										"C.USERTYPE as COLTYPE, " +
										"C.LENGTH, " +
										"C.XPREC as PREC, " +
										"C.XSCALE as SCALE, " +
										"CASE C.ISNULLABLE WHEN 0 THEN 'N' ELSE 'Y' END AS NULLS, " +
										"C.COLORDER as COLNO, " +
										"C.XTYPE as XTYPE " +
										"from SYSOBJECTS T, SYSCOLUMNS C " +
										"where T.NAME = '" + EscapeLiteral(tableName) + "' " +
										"and T.ID = C.ID " +
										"order by COLNO";
							}
							else
							{
								// Only columns owned by creator SYSADM are read. LENGTH is reused
								// as PREC and COLTYPE as XTYPE, so this result has the same shape
								// as the SQL Server one.
								query = "select NAME, COLTYPE, LENGTH, LENGTH AS PREC, SCALE, NULLS, COLNO, COLTYPE AS XTYPE " +
										"from SYSCOLUMNS " +
										"where TBCREATOR = 'SYSADM' " +
										"and TBNAME = '" + EscapeLiteral(tableName)  + "' " +
										"order by COLNO";
							}

							// Execute the query and add columns from result set.
							IDbCommand command = null;
							IDataReader dataReader = null;
							try
							{
								// Execute the query.
								command = dataspace.Instance.GetNewCommand(query);
								dataReader = command.ExecuteReader();

								// Read each column from the cursor and
								// add each column to the table.
								while(dataReader.Read())
								{
									// These defaults stay in force for any type name that no
									// branch below matches. Such a column becomes Character with
									// length 64.
									string name = ((IDataRecord)dataReader)["NAME"].ToString();
									DataType dataType = DataType.Character;
									int length = 64;
									int numPrecision = 0;
									int numScale = 0;
									// On SQL Server this holds the numeric code as text until the
									// switch replaces it. A code outside the switch, such as 3,
									// stays "3" and falls to the Character/64 default.
									string colType = ((IDataRecord)dataReader)["COLTYPE"].ToString();
									if(dbmsType==Data.DbmsType.SqlServerLegacy)
									{
										// Map the Sql Server user type code to a modeled type name.
										int colTypeValue = Convert.ToInt32(((IDataRecord)dataReader)["COLTYPE"]);
										switch(colTypeValue)
										{
											// A code of 0 is resolved through XTYPE. Only XTYPE
											// 231 or 239 yields VARCHAR; any other value leaves
											// colType as "0", which takes the default.
											case 0:
											{
												int typeValue = Convert.ToInt32(((IDataRecord)dataReader)["XTYPE"]);
												if(typeValue==231 || typeValue==239)
												{
													colType="VARCHAR";
												}
												break;
											}

											case 1:  { colType = "CHAR";     break; }
											case 2:  { colType = "VARCHAR";  break; }
											case 4:  { colType = "BLOB";     break; }
											case 6:  { colType = "SMALLINT"; break; }
											case 7:  { colType = "INTEGER";  break; }
											case 10: { colType = "NUMBER";   break; }
											case 12: { colType = "TIMESTMP"; break; }
											case 20: { colType = "LONGVAR";  break; }
											case 24: { colType = "DECIMAL";  break; }
										}
									}

									// Character types keep the length the catalog reports. Every
									// other type either keeps the default 64 or sets its own
									// length.
									if(colType=="VARCHAR" || colType=="VARCHAR2" || colType=="NVARCHAR2" || colType=="CHAR")
									{
										dataType = DataType.Character;
										length = Convert.ToInt32(((IDataRecord)dataReader)["LENGTH"]);
									}
									else if(colType=="DECIMAL" || colType=="NUMBER")
									{
										dataType = DataType.Decimal;
										length = Convert.ToInt32(((IDataRecord)dataReader)["LENGTH"]);
										// A null precision or scale leaves the value at 0 rather
										// than failing the conversion.
										if(((IDataRecord)dataReader)["PREC"]!=Convert.DBNull)
										{
											numPrecision = Convert.ToInt32(((IDataRecord)dataReader)["PREC"]);
										}
										if(((IDataRecord)dataReader)["SCALE"]!=Convert.DBNull)
										{
											numScale = Convert.ToInt32(((IDataRecord)dataReader)["SCALE"]);
										}
									}
									else if(colType=="TIMESTMP" || colType=="DATETIME")
									{
										dataType = DataType.Datetime;
									}
									else if(colType.StartsWith("TIMESTAMP"))
									{
										// A timestamp's type value could be logged as "TIMESTAMP 2"
										dataType = DataType.Datetime;
									}
									else if(colType=="DATE")
									{
										// The same DATE name maps to Datetime on Oracle legacy and
										// to Date on every other DBMS.
										if(dbmsType==Data.DbmsType.OracleLegacy)
										{
											dataType = DataType.Datetime;
										}
										else
										{
											dataType = DataType.Date;
										}
									}
									else if(colType=="TIME")
									{
										dataType = DataType.Time;
									}
									else if(colType=="INTEGER")
									{
										// Integer and Smallint ignore the catalog length and use
										// fixed display lengths of 10 and 5.
										dataType = DataType.Integer;
										length = 10;
									}
									else if(colType=="SMALLINT")
									{
										dataType = DataType.Smallint;
										length = 5;
									}
									else if(colType=="LONGVAR" || colType=="LONG RAW" || colType=="BLOB")
									{
										// Binary columns get length 0, and the catalog LENGTH is
										// not read for them.
										dataType = DataType.Binary;
										length = 0;
									}

									// The catalogs provide no metadata, defaults or ranges, so
									// these are empty. primaryKey starts at 0 and is set afterward
									// by the key queries below.
									string documentation = String.Empty;
									string defaultValue  = String.Empty;
									string rangeLow      = String.Empty;
									string rangeHigh     = String.Empty;
									string rangeList     = String.Empty;
									// Only the exact value "Y" makes a column optional; any other
									// NULLS value, including an empty one, makes it mandatory.
									bool mandatory = ((IDataRecord)dataReader)["NULLS"].ToString()=="Y" ? false : true;
									int primaryKey = 0;
									int columnNo = Convert.ToInt32(((IDataRecord)dataReader)["COLNO"]);
									string enumName = String.Empty;
									string domainName = String.Empty;
			
									// A column is defined here.  Add it to the table which is defined above.
									columns.Add(name,
												dataType,
												length,
												numPrecision,
												numScale,
												defaultValue,
												rangeLow,
												rangeHigh,
												rangeList,
												enumName,
												mandatory,
												primaryKey,
												columnNo,
												domainName,
												documentation);
								}
							}
							finally
							{
								// The reader and command are closed and nulled before the key
								// phase reuses the same variables. The key phase's finally block
								// then only closes what that phase opened.
								if(dataReader!=null)
								{
									dataReader.Close();
									dataReader = null;
								}
								if(command!=null)
								{
									dataspace.Instance.CloseCommand(command);
									command = null;
								}
							}

							// Get the pk values
							if(dbmsType!=DbmsType.SqlServerLegacy)
							{
								if(dbmsType!=DbmsType.OracleLegacy)
								{
									query = "select SK.COLNAME as COLNAME, SK.COLSEQ as PKCOLSEQNUM from " +
											"SYSINDEXES SI, SYSKEYS SK where " +
											"SI.TBNAME = '" + EscapeLiteral(tableName) + "' and " +
											"SI.CREATOR = 'SYSADM' and " +
											"SI.UNIQUERULE = 'U' and " +
											"SI.NAME = SK.IXNAME and " +
											"SI.CREATOR = SK.IXCREATOR " +
											"order by SK.IXNAME, SK.COLSEQ";
								}
								else
								{
									// Get the index name
									query = "select I.INDEX_NAME AS INDEX_NAME from USER_INDEXES I " +
											" where I.TABLE_NAME = '" + EscapeLiteral(tableName) + "' " +
											"and I.TABLE_OWNER = 'SYSADM' " +
											" and I.UNIQUENESS = 'UNIQUE'  " +
											"order by I.INDEX_NAME";										
								}
							}
							else
							{
								// On SQL Server, a status bit on the index marks the primary key.
								// Rows come out ordered by index name and then key position.
								query = "select upper(C.NAME) as COLNAME, K.KEYNO as PKCOLSEQNUM from " +
										"SYSOBJECTS T, SYSINDEXES I, SYSINDEXKEYS K, SYSCOLUMNS C " +
										"where T.NAME = '" + EscapeLiteral(tableName) + "' " +
										"and T.XTYPE = 'U' " +
										"and T.ID = I.ID " + 
 										"and (I.STATUS & 2048) <> 0 " + // flag indicates primary key
										"and I.ID = K.ID " +
										"and I.INDID = K.INDID " +
										"and K.ID = C.ID " +
										"and K.COLID = C.COLID " +
										"order by I.NAME, K.KEYNO";
							}


							// Read each primary key column from the cursor and
							// mark it on the table's columns.
							try
							{
								// Execute the query.
								command = dataspace.Instance.GetNewCommand(query);
								dataReader = command.ExecuteReader();
								// Oracle runs in two steps. It first counts the table's unique
								// indexes and remembers the last name read, then chooses a column
								// query from that result.
								if(dbmsType.Equals(DbmsType.OracleLegacy))
								{
									// Get the index name
									string indexName = "";
									// count tells one unique index apart from several, and
									// indexName stays empty when there are none.
									int count = 0;
									while(dataReader.Read())
									{
										indexName = ((IDataRecord)dataReader)["INDEX_NAME"].ToString();
										count = count + 1;
									}
									dataReader.Close();
									dataspace.Instance.CloseCommand(command);

									// With exactly one unique index, its columns in position order
									// are taken as the key.
									if( ( indexName.Length > 0 ) && ( count == 1 ) )
									{
										query = "select K.COLUMN_NAME as COLNAME, K.COLUMN_POSITION as PKCOLSEQNUM from " +
											" USER_IND_COLUMNS K " +
											" where K.INDEX_NAME = '" + EscapeLiteral(indexName) + "' " +
											"order by K.COLUMN_POSITION";
									}
									else if((indexName.Length < 1) || (count > 1))
									{
										// With no unique index or more than one, the declared
										// primary key constraint ('P') is used instead, matched
										// only by table name.
										query = "select cols.column_name as COLNAME, cols.position as PKCOLSEQNUM from " +
											 "all_constraints cons, all_cons_columns cols where " +
											 "cols.table_name = '" + EscapeLiteral(tableName) + "' " +
											 "and cons.constraint_type = 'P' and cons.constraint_name = cols.constraint_name " +
											 "and cons.owner = cols.owner order by cols.table_name, cols.position";
									}
									// Execute the query.
									command = dataspace.Instance.GetNewCommand(query);
									dataReader = command.ExecuteReader();
									// Positions are numbered from 1 in read order, not taken from
									// the PKCOLSEQNUM column.
									int pkCounter = 1;									
									while(dataReader.Read())
									{
										string name = ((IDataRecord)dataReader)["COLNAME"].ToString();		
										columns[name].SetPrimaryKeyValue(pkCounter);
										pkCounter = pkCounter + 1;
									}
								}
								else
								{
									// Every row returned is numbered in sequence. If there are two
									// SYSADM unique indexes, A on (X, Y) and B on (Z), the result
									// is X=1, Y=2 and Z=3.
									int pkCounter = 1;
									while(dataReader.Read())
									{
										// The first primary key column gets the value 1.
										string name = ((IDataRecord)dataReader)["COLNAME"].ToString();
										columns[name].SetPrimaryKeyValue(pkCounter);
										pkCounter = pkCounter + 1;
									}
								}
							}
							finally
							{
								// This closes whichever reader and command the key phase last
								// opened, including the second Oracle query.
								if(dataReader!=null)
								{
									dataReader.Close();
								}
								if(command!=null)
								{
									dataspace.Instance.CloseCommand(command);
								}
							}
						}
						else
						{
							// The modeled branch reads BRIDEVEL_COLUMN rows, which hold type,
							// ranges, enum, domain, key position and documentation directly. Rows
							// are in COLUMN_NO order.
							IDbCommand command = null;
							IDataReader dataReader = null;
							try
							{
								// Execute the 6.5 query.
								command = dataspace.Instance.GetNewCommand("select * from BRIDEVEL_COLUMN where DATASPACE_NAME = '" +
								                                           EscapeLiteral(dataspace.Name) + "' and TABLE_NAME = '" + EscapeLiteral(tableName) + "' order by COLUMN_NO");
								dataReader = command.ExecuteReader();
				
								// Read each column from the cursor and
								// add each column to the table.
								while(dataReader.Read())
								{
									string name = ((IDataRecord)dataReader)["COLUMN_NAME"].ToString();
									// DATA_TYPE holds a type name that Domain.ToDataType converts.
									// DATA_TYPE is cast straight to string, so it has to be a text
									// column.
									DataType dataType = Domain.ToDataType((string)((IDataRecord)dataReader)["DATA_TYPE"]);
									int length = DataRow.ConvertToInt32(((IDataRecord)dataReader)["MAX_LENGTH"]);
									int numPrecision = DataRow.ConvertToInt32(((IDataRecord)dataReader)["NUMERIC_PREC"]);
									int numScale = DataRow.ConvertToInt32(((IDataRecord)dataReader)["NUMERIC_SCALE"]);
									string defaultValue = ((IDataRecord)dataReader)["DEFAULT_VALUE"].ToString();
									string rangeLow = ((IDataRecord)dataReader)["RANGE_LOW"].ToString();
									string rangeHigh = ((IDataRecord)dataReader)["RANGE_HIGH"].ToString();
									string rangeList = ((IDataRecord)dataReader)["RANGE_LIST"].ToString();
									string enumName = ((IDataRecord)dataReader)["ENUM_NAME"].ToString();
									bool mandatory = DataRow.ConvertToBoolean(((IDataRecord)dataReader)["NOT_NULL"]);
									int primaryKey = DataRow.ConvertToInt32(((IDataRecord)dataReader)["PRIMARY_KEY"]);
									int columnNo = DataRow.ConvertToInt32(((IDataRecord)dataReader)["COLUMN_NO"]);
									string domainName = ((IDataRecord)dataReader)["DOMAIN_NAME"].ToString();
									string documentation = ((IDataRecord)dataReader)["DOCUMENTATION"].ToString();
			
									// Add the column to the columns collection.
									columns.Add(name,
												dataType,
												length,
												numPrecision,
												numScale,
												defaultValue,
												rangeLow,
												rangeHigh,
												rangeList,
												enumName,
												mandatory,
												primaryKey,
												columnNo,
												domainName,
												documentation);
								}
							}
							finally
							{
								if(dataReader!=null)
								{
									dataReader.Close();
								}
								if(command!=null)
								{
									dataspace.Instance.CloseCommand(command);
								}
							}
						}
						}
						catch
						{
							// Clearing the half-filled collection before rethrowing lets the next
							// read start a fresh load instead of returning partial data.
							columns = null;
							throw;
						}
					}
				}

				return(this.columns);
			}
		}


		/// <summary>
		/// Lists the relationships where this table is the child, meaning BRIDEVEL_RELATIONSHIP
		/// rows whose TABLE_NAME is this table. Each one is paired with the parent table's primary
		/// key columns.
		/// </summary>
		public Bridevel.Data.Relationships ParentRelationships
		{
			get
			{
				lock(this)
				{
					// Need to obtain the relationships from the bridevel tables
					if(parentRelationships == null)
					{
						parentRelationships = new Relationships(this);
						try
						{
						// Legacy connections leave the collection empty. It is still cached, so no
						// further query runs.
						if(dataspace.Instance.IsLegacyConnection)
						{
							// DBMS relationship support is not in legacy mode.
						}
						else
						{
							// The rows are buffered into a DataSet through a data adapter. The
							// "Table" mapping names the filled table BRIDEVEL_RELATIONSHIP, and
							// the loop reads it as Tables[0].
							DataSet dataSet = new DataSet();
							IDbCommand selectCommand =
								dataspace.Instance.GetNewCommand("select * from BRIDEVEL_RELATIONSHIP where DATASPACE_NAME = '" +
																 EscapeLiteral(dataspace.Name) + "' and TABLE_NAME = '" + EscapeLiteral(tableName) + "' order by RELATIONSHIP_NAME");
							DbDataAdapter dataAdapter = (DbDataAdapter)dataspace.Instance.GetNewDataAdapter(selectCommand);
							dataAdapter.TableMappings.Add("Table", "BRIDEVEL_RELATIONSHIP");
							dataAdapter.Fill(dataSet, "Table");
							foreach(System.Data.DataRow dataRow in dataSet.Tables[0].Rows)
							{
								string name = dataRow["RELATIONSHIP_NAME"].ToString();
								string indexName = dataRow["INDEX_NAME"].ToString();
								string parentDataspaceName = dataRow["PARENT_DATASPACE_NAME"].ToString();
								string parentTableName = dataRow["PARENT_TABLE_NAME"].ToString();
								// A relationship has a fixed 16 column slots on both sides.
								// COLUMN_1 through COLUMN_16 fill the child side in order.
								string[] childColumns = new string[16];
								string[] parentColumns = new string[16];
								childColumns[0] = dataRow["COLUMN_1"].ToString();
				                childColumns[1] = dataRow["COLUMN_2"].ToString();
				                childColumns[2] = dataRow["COLUMN_3"].ToString();
				                childColumns[3] = dataRow["COLUMN_4"].ToString();
				                childColumns[4] = dataRow["COLUMN_5"].ToString();
				                childColumns[5] = dataRow["COLUMN_6"].ToString();
				                childColumns[6] = dataRow["COLUMN_7"].ToString();
				                childColumns[7] = dataRow["COLUMN_8"].ToString();
				                childColumns[8] = dataRow["COLUMN_9"].ToString();
				                childColumns[9] = dataRow["COLUMN_10"].ToString();
				                childColumns[10] = dataRow["COLUMN_11"].ToString();
				                childColumns[11] = dataRow["COLUMN_12"].ToString();
				                childColumns[12] = dataRow["COLUMN_13"].ToString();
				                childColumns[13] = dataRow["COLUMN_14"].ToString();
				                childColumns[14] = dataRow["COLUMN_15"].ToString();
				                childColumns[15] = dataRow["COLUMN_16"].ToString();
								string documentation = dataRow["DOCUMENTATION"].ToString();

								// Fill the parent columns with values from the parent table.
								IDbCommand parentCommand =
									dataspace.Instance.GetNewCommand("select COLUMN_NAME from BRIDEVEL_COLUMN where DATASPACE_NAME = '" +
										EscapeLiteral(parentDataspaceName) + "' and TABLE_NAME = '" + EscapeLiteral(parentTableName) + "' and PRIMARY_KEY > 0 order by PRIMARY_KEY");
								// The parent side is rebuilt from the parent table's
								// BRIDEVEL_COLUMN rows with PRIMARY_KEY > 0, in key order. A
								// separate command runs for each relationship row.
								IDataReader parentReader = parentCommand.ExecuteReader();
								int columnIndex;
								for(columnIndex=0; columnIndex<16; columnIndex++)
								{
									if(!parentReader.Read())
										break;

									parentColumns[columnIndex] = ((IDataRecord)parentReader)["COLUMN_NAME"].ToString();
								}
								// Unused slots are padded with empty strings. A parent with 2 key
								// columns gives names in slots 0 to 1 and String.Empty in slots 2
								// to 15.
								for(; columnIndex<16; columnIndex++)
								{
									parentColumns[columnIndex] = String.Empty;
								}
								parentReader.Close();
								dataspace.Instance.CloseCommand(parentCommand);

								// Create a relationship to the child 
								parentRelationships.Add(name,
														dataspace.Name,
														tableName,
														childColumns,
														parentDataspaceName,
														parentTableName,
														parentColumns,
														indexName,
														documentation);
							}
							// The select command is closed after all rows are added. The adapter
							// has already buffered the results, so the loop did not depend on an
							// open reader.
							dataspace.Instance.CloseCommand(selectCommand);
						}
						}
						catch
						{
							parentRelationships = null;
							throw;
						}
					}
				}

				return(this.parentRelationships);
			}
		}


		/// <summary>
		/// Lists the relationships where this table is the parent, meaning rows whose
		/// PARENT_TABLE_NAME and PARENT_DATASPACE_NAME match this table. The child side comes from
		/// each row's own columns.
		/// </summary>
		public Bridevel.Data.Relationships ChildRelationships
		{
			get
			{
				lock(this)
				{
					// Need to obtain the relationships from the bridevel tables
					if(childRelationships == null)
					{
						childRelationships = new Relationships(this);
						try
						{
						if(dataspace.Instance.IsLegacyConnection)
						{
							// DBMS relationship support is not in legacy mode.
						}
						else
						{
							// Set the parent columns.
							string[] parentColumns = new string[16];
							// This table's own key columns are the parent side of every child
							// relationship. They are read once, padded to 16 slots, and the same
							// array is passed to each Add call.
							IDbCommand parentCommand =
								dataspace.Instance.GetNewCommand("select COLUMN_NAME from BRIDEVEL_COLUMN where DATASPACE_NAME = '" +
									EscapeLiteral(dataspace.Name) + "' and TABLE_NAME = '" + EscapeLiteral(tableName) +
									"' and PRIMARY_KEY > 0 order by PRIMARY_KEY");
							IDataReader parentReader = parentCommand.ExecuteReader();
							int columnIndex;
							for(columnIndex=0; columnIndex<16; columnIndex++)
							{
								if(!parentReader.Read())
									break;

								parentColumns[columnIndex] = ((IDataRecord)parentReader)["COLUMN_NAME"].ToString();
							}
							for(; columnIndex<16; columnIndex++)
							{
								parentColumns[columnIndex] = String.Empty;
							}
							parentReader.Close();
							dataspace.Instance.CloseCommand(parentCommand);

							// Load the child relationships.
							IDbCommand childCommand =
								dataspace.Instance.GetNewCommand("select * from BRIDEVEL_RELATIONSHIP where " +
																 "PARENT_DATASPACE_NAME = '" + EscapeLiteral(dataspace.Name) + "' and " +
																 "PARENT_TABLE_NAME = '" + EscapeLiteral(tableName) + "' order by RELATIONSHIP_NAME");
							// Each row names the child dataspace and table explicitly, because the
							// child may sit in another dataspace.
							IDataReader childReader = childCommand.ExecuteReader();
							while(childReader.Read())
							{
								string name = ((IDataRecord)childReader)["RELATIONSHIP_NAME"].ToString();
								string indexName = ((IDataRecord)childReader)["INDEX_NAME"].ToString();
								string[] childColumns = new string[16];
								string childDataspaceName = ((IDataRecord)childReader)["DATASPACE_NAME"].ToString();
								string childTableName = ((IDataRecord)childReader)["TABLE_NAME"].ToString();
								childColumns[0] = ((IDataRecord)childReader)["COLUMN_1"].ToString();
				                childColumns[1] = ((IDataRecord)childReader)["COLUMN_2"].ToString();
				                childColumns[2] = ((IDataRecord)childReader)["COLUMN_3"].ToString();
				                childColumns[3] = ((IDataRecord)childReader)["COLUMN_4"].ToString();
				                childColumns[4] = ((IDataRecord)childReader)["COLUMN_5"].ToString();
				                childColumns[5] = ((IDataRecord)childReader)["COLUMN_6"].ToString();
				                childColumns[6] = ((IDataRecord)childReader)["COLUMN_7"].ToString();
				                childColumns[7] = ((IDataRecord)childReader)["COLUMN_8"].ToString();
				                childColumns[8] = ((IDataRecord)childReader)["COLUMN_9"].ToString();
				                childColumns[9] = ((IDataRecord)childReader)["COLUMN_10"].ToString();
				                childColumns[10] = ((IDataRecord)childReader)["COLUMN_11"].ToString();
				                childColumns[11] = ((IDataRecord)childReader)["COLUMN_12"].ToString();
				                childColumns[12] = ((IDataRecord)childReader)["COLUMN_13"].ToString();
				                childColumns[13] = ((IDataRecord)childReader)["COLUMN_14"].ToString();
				                childColumns[14] = ((IDataRecord)childReader)["COLUMN_15"].ToString();
				                childColumns[15] = ((IDataRecord)childReader)["COLUMN_16"].ToString();
								string documentation = ((IDataRecord)childReader)["DOCUMENTATION"].ToString();

								// Create a relationship to the child 
								this.childRelationships.Add(name,
								                            childDataspaceName,
								                            childTableName,
								                            childColumns,
														    dataspace.Name,
														    tableName,
														    parentColumns,
															indexName,
															documentation);
							}
							childReader.Close();
							dataspace.Instance.CloseCommand(childCommand);
						}
						}
						catch
						{
							childRelationships = null;
							throw;
						}
					}
				}

				return(this.childRelationships);
			}
		}


		/// <summary>
		/// Loads this table's BRIDEVEL_INDEX rows in index name order. Each index has up to 16
		/// column slots and a unique flag.
		/// </summary>
		public Bridevel.Data.Indexes Indexes
		{
			get
			{
				lock(this)
				{
					if(indexes==null)
					{
						indexes = new Indexes(this);
						try
						{
						// Legacy connections leave the cached collection empty.
						if(dataspace.Instance.IsLegacyConnection)
						{
							// DBMS index support is not in legacy mode.
						}
						else
						{
							IDbCommand command = null;
							IDataReader dataReader = null;
							try
							{
								// Get the 6.5 indexes.
								command = dataspace.Instance.GetNewCommand("select * from BRIDEVEL_INDEX where DATASPACE_NAME = '" + EscapeLiteral(dataspace.Name) +
								                                           "' and TABLE_NAME = '" + EscapeLiteral(tableName) + "' order by INDEX_NAME");
								// Inside this loop, columns is a local 16-slot array of column
								// names that hides the Columns field.
								dataReader = command.ExecuteReader();

								// Add the 6.5 indexes.
								while(dataReader.Read())
								{
									string name = ((IDataRecord)dataReader)["INDEX_NAME"].ToString();
									string[] columns = new string[16];
									columns[0] = ((IDataRecord)dataReader)["COLUMN_1"].ToString();
									columns[1] = ((IDataRecord)dataReader)["COLUMN_2"].ToString();
									columns[2] = ((IDataRecord)dataReader)["COLUMN_3"].ToString();
									columns[3] = ((IDataRecord)dataReader)["COLUMN_4"].ToString();
									columns[4] = ((IDataRecord)dataReader)["COLUMN_5"].ToString();
									columns[5] = ((IDataRecord)dataReader)["COLUMN_6"].ToString();
									columns[6] = ((IDataRecord)dataReader)["COLUMN_7"].ToString();
									columns[7] = ((IDataRecord)dataReader)["COLUMN_8"].ToString();
									columns[8] = ((IDataRecord)dataReader)["COLUMN_9"].ToString();
									columns[9] = ((IDataRecord)dataReader)["COLUMN_10"].ToString();
									columns[10] = ((IDataRecord)dataReader)["COLUMN_11"].ToString();
									columns[11] = ((IDataRecord)dataReader)["COLUMN_12"].ToString();
									columns[12] = ((IDataRecord)dataReader)["COLUMN_13"].ToString();
									columns[13] = ((IDataRecord)dataReader)["COLUMN_14"].ToString();
									columns[14] = ((IDataRecord)dataReader)["COLUMN_15"].ToString();
									columns[15] = ((IDataRecord)dataReader)["COLUMN_16"].ToString();
									// UNIQUE_INDEX is converted by DataRow.ConvertToBoolean, which
									// is the same helper used for NOT_NULL above.
									bool unique = DataRow.ConvertToBoolean(((IDataRecord)dataReader)["UNIQUE_INDEX"]);
									string documentation = ((IDataRecord)dataReader)["DOCUMENTATION"].ToString();
									// The column slots are passed exactly as read, so empty
									// COLUMN_n values remain in the array.
									indexes.Add(name,
												unique,
												columns,
												documentation);
								}
							}
							finally
							{
								if(dataReader!=null)
								{
									dataReader.Close();
								}
								if(command!=null)
								{
									dataspace.Instance.CloseCommand(command);
								}
							}
						}
						}
						catch
						{
							// A failed load resets the field so the next read retries from
							// scratch.
							indexes = null;
							throw;
						}
					}
				}

				return(this.indexes);
			}
		}

		/// <summary>
		/// Returns the dataspace passed to the constructor, which Tables.Add fills in with its own
		/// dataspace.
		/// </summary>
		public Bridevel.Data.Dataspace Dataspace
		{
			get
			{
				return(this.dataspace);
			}
		}
	}
}
