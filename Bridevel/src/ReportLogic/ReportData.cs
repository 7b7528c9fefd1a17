namespace Bridevel.ReportLogic {

	using Bridevel.Data;
	using Bridevel.DataLogic;
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Text;

	/// <summary>
	/// Provides the data for ReportObject.
	/// </summary>
	[ EditorBrowsable( EditorBrowsableState.Never ) ]
	public class ReportData : IReportData {
		private string databaseInstanceName;
		private ReportSchema reportSchema;
		private Query query;
		private Query columnQuery;
		private StringBuilder commandText;
		private StringBuilder whereClause;
		private StringBuilder sortClause;
		/// <summary>
		/// Next positional parameter slot while binding filter values; reset for each table.
		/// </summary>
		private int parameter;
		/// <summary>
		/// Set once per top-level table before its filters are appended. It decides whether the
		/// first filter opens with "where" or "and".
		/// </summary>
		private bool whereClauseExists;
		/// <summary>
		/// One entry per recorded row combination: a copy of rowIndexMap holding the row index for
		/// each slot of the row-table map, with -1 where no row applies.
		/// </summary>
		private ArrayList rowIndexMapArray;
		protected DataSet dataSet;

		/// <summary>
		/// Initializes a new instance of the ReportData class.
		/// </summary>
		/// <param name="reportSchema"></param>
		public ReportData( ReportSchema reportSchema ) {
			this.reportSchema = reportSchema;
		}

		public ReportSchema ReportSchema {
			get { return reportSchema; }
		}

		public string DatabaseInstanceName {
			get { return databaseInstanceName; }
			set { databaseInstanceName = value; }
		}

		/// <summary>
		/// Uses the instance name last set, either through the property or by Execute.
		/// </summary>
		public Query NewQuery() {
			return Dbms.Query( databaseInstanceName );
		}

		/// <summary>
		/// Builds one DataSet for the schema. Each top-level table is filled from its command text
		/// or from the GetTableData override. Its subtables are then filled per parent row, and the
		/// row combinations are stored on the top-level table.
		/// </summary>
		public virtual DataSet Execute( string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns ) {
			this.databaseInstanceName = databaseInstanceName;
			dataSet = new DataSet();
			dataSet.DataSetName = reportSchema.SchemaName;

			query = Dbms.Query( databaseInstanceName );

			foreach ( ReportTable reportTable in reportSchema.ReportTables ) {
				// determine how many subtables there are including the subtables of the subtable
				// the number of tables will be used to create the rowMap, which is utiliszed for 
				// determining the subtable selection criteria
				int subTableCount = 1;
				// subTableCount starts at 1 for the top-level table and ends as the number of
				// tables in its whole tree. For example, a table with two subtables, one of which
				// has one child, gives 4.
				DetermineSubTableDepth( reportTable.SubTables, ref subTableCount );

				DataRow[] rowMap = new DataRow[subTableCount];
				string[] rowTableMap = new string[subTableCount];
				int[] rowIndexMap = new int[subTableCount];

				int item = 0;
				// This also creates each table's schema in the dataset, so the top-level table
				// exists before it is filled or read below.
				GetSubTableMap( ref item, reportTable, rowTableMap );


				// Without command text, data comes only from the GetTableData override, and only
				// when columns are declared.
				if ( reportTable.CommandText == null || reportTable.CommandText.Length == 0 ) {
					if ( reportTable.Columns.Count > 0 ) {
						// Fetch the top-level table using the report filters.
						GetTableData( reportTable.TableName, reportFilters, reportSortColumns );
					}
				} else {
					// Must be computed from the original text before filters are appended, so that
					// the first filter starts with "and" rather than a second "where".
					whereClauseExists = ContainsWhereClause( reportTable.CommandText );

					// Finish the command statement for the top-level table.
					// Pass in the report filters and use them to construct a where clause.
					commandText = new StringBuilder( reportTable.CommandText );
					// Filters are appended before sorts so that ORDER BY stays at the end of the
					// statement.
					ExtendCommandFromFilters( reportTable.TableName, reportFilters );

					// Sorting is refused for such a table as soon as any sort column is passed,
					// even one aimed at another table.
					if ( !reportTable.AllowSorting && reportSortColumns.Length != 0 ) {
						throw new DataManagerException( "ReportSortsNotAllowed", new object[] { reportTable.TableName } );
					}
					ExtendCommandFromSorts( reportTable.TableName, reportSortColumns );

					// Prepare the query and set the parameters from the report filters
					query.Prepare( commandText.ToString() );
					// Parameters are bound after Prepare, in the same filter order that wrote the
					// placeholders; the two passes must stay in step.
					SetParametersFromFilters( reportTable.TableName, reportFilters );

					// Execute the query and fill the top-level table.
					query.FillDataSet( dataSet, reportTable.TableName );
				}

				if ( reportTable.SubTables.Count > 0 ) { //execute sub-table only when subtables exist
					rowIndexMapArray = new System.Collections.ArrayList();
					// Execute the subtable(s).
					DataTable dataTable = (DataTable)dataSet.Tables[reportTable.TableName];
					int rowCount = dataTable.Rows.Count;
					for ( int i = 0; i < rowCount; i++ ) {
						// Slot 0 of the maps is always the top-level table, because GetSubTableMap
						// fills it first.
						rowIndexMap[0] = i;
						rowMap[0] = (DataRow)dataTable.Rows[i];
						// A false return means nothing below recorded this row, so the row is
						// recorded alone. Clone keeps later writes to rowIndexMap out of the
						// stored entry.
						if ( !ExecuteSubTable( rowMap, rowIndexMap, rowTableMap, reportTable ) ) {
							rowIndexMapArray.Add( rowIndexMap.Clone() );
						}
					}
					// The slot-to-table map and the combinations are stored on the top-level table
					// under these keys.
					dataTable.ExtendedProperties["RowTableMap"] = rowTableMap;
					dataTable.ExtendedProperties["RowIndexMapArray"] = rowIndexMapArray;
				}

			}
			query.Dispose();

			return dataSet;
		}

		/// <summary>
		/// On non-Oracle instances this defers to the three-argument overload. On Oracle, a command
		/// selecting "alias.*" is rewritten into an explicit column list taken from the
		/// BRIDEVEL_COLUMN catalog.
		/// </summary>
		public virtual DataSet Execute( string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns, bool nativeSyntax ) {
			Instance instanceCont = new Instance( databaseInstanceName );
			if ( !Dbms.GetInstanceInfo( databaseInstanceName ).IsOracleConnection )
				return Execute( databaseInstanceName, reportFilters, reportSortColumns );


			this.databaseInstanceName = databaseInstanceName;
			dataSet = new DataSet();
			dataSet.DataSetName = reportSchema.SchemaName;

			query = Dbms.Query( databaseInstanceName );
			columnQuery = Dbms.Query( databaseInstanceName );

			DataSet columns_dataset = new DataSet();
			// The whole column catalog is read once and filtered per column in memory.
			columnQuery.Prepare( "NATIVE_SYNTAX:select TABLE_NAME, COLUMN_NAME, DATASPACE_NAME, DATA_TYPE from BRIDEVEL_COLUMN " );
			columnQuery.FillDataSet( columns_dataset, "COLUMNS" );
			columnQuery.Dispose();

			foreach ( ReportTable reportTable in reportSchema.ReportTables ) {
				// determine how many subtables there are including the subtables of the subtable
				// the number of tables will be used to create the rowMap, which is utiliszed for 
				// determining the subtable selection criteria
				int subTableCount = 1;
				DetermineSubTableDepth( reportTable.SubTables, ref subTableCount );

				DataRow[] rowMap = new DataRow[subTableCount];
				string[] rowTableMap = new string[subTableCount];
				int[] rowIndexMap = new int[subTableCount];

				int item = 0;
				GetSubTableMap( ref item, reportTable, rowTableMap );


				if ( reportTable.CommandText == null || reportTable.CommandText.Length == 0 ) {
					if ( reportTable.Columns.Count > 0 ) {
						// Fetch the top-level table using the report filters.
						GetTableData( reportTable.TableName, reportFilters, reportSortColumns );
					}
				} else {
					whereClauseExists = ContainsWhereClause( reportTable.CommandText );

					// Finish the command statement for the top-level table.
					// Pass in the report filters and use them to construct a where clause.

					string comText = reportTable.CommandText.ToUpper().Replace( " AS ", "   " );//remove ' as ' phrases
					// Schema-qualified names become underscore names; for example, LEDGER.ACCOUNT
					// becomes LEDGER_ACCOUNT.
					comText = comText.Replace( "CASHMGMT.", "CASHMGMT_" ).Replace( "LEDGER.", "LEDGER_" ).Replace( "BRIDEVEL.", "BRIDEVEL_" ).Replace( "PAYABLES.", "PAYABLES_" ).Replace( "RECEIVABLES.", "RECEIVABLES_" ).Replace( "SHARED.", "SHARED_" );

					// "'.*' marks a select of the form "alias.*"; only then is the column list
					// rebuilt.
					string subsel = ".*";
					string columns = string.Empty;
					string tabels = string.Empty;
					string wher = string.Empty;
					string ordr = string.Empty;

					// The first occurrence of each keyword is used. If FROM is absent, tableIndex
					// is -1 and the Substring below throws.
					int tableIndex = comText.IndexOf( "FROM" );

					int wherepos = comText.IndexOf( "WHERE" );
					String[] tbls;
					// Every select item after the first is kept as text and placed after the
					// rebuilt columns. For example, "SELECT A.*, B.X, B.Y FROM" gives ordr ", B.X,
					// B.Y ".
					tbls = comText.Substring( 0, tableIndex ).Split( ',' );
					for ( int j = 1; j < tbls.Length; j++ ) {
						if ( j == 1 )
							ordr = ordr + ",";
						ordr = ordr + tbls[j];
						if ( j < tbls.Length - 1 )
							ordr = ordr + ",";
					}

					// A missing WHERE gives -1 and is treated as absent. The WHERE tail keeps any
					// ORDER BY that follows it.
					if ( wherepos > 0 ) {
						tabels = comText.Substring( tableIndex, wherepos - tableIndex );
						wher = comText.Substring( wherepos );
					} else {
						wher = "";
						tabels = comText.Substring( tableIndex );
					}
					if ( comText.Contains( subsel ) ) {
						// The prefix is the second space-separated word of the first select item
						// with "*" removed, so "SELECT A.*" gives "A.".
						subsel = comText.Split( ',' )[0];
						string prefix = subsel.Split( ' ' )[1];
						prefix = prefix.Replace( "*", "" );
						// Uses the schema GetSubTableMap loaded from the original command. Only
						// columns also found in the catalog are selected.
						foreach ( DataColumn column in dataSet.Tables[reportTable.TableName].Columns ) {
							string table_name = reportTable.TableName;
							// this code until the comment below should go away once we're qualifying datasets.
							if ( table_name == "TAX_SUMMARY" )
								table_name = "RECEIVABLE_TAX";
							if ( table_name == "INSTALLMENT" )
								table_name = "RECEIVABLE_SCHED";

							DataRow[] drCol = ( (DataTable)columns_dataset.Tables[0] ).Select( DataTable.FormatExpression( "TABLE_NAME = '{0}' and COLUMN_NAME = '{1}'", table_name, column.ColumnName ), "" );//specify dataspace here
							if ( drCol.Length != 0 ) {
								// TEXT columns are read as their first 4000 characters and aliased
								// back to the column name, so the dataset column still matches.
								if ( drCol[0].ToString( "DATA_TYPE" ) == "TEXT" )
									columns = columns + " dbms_lob.substr(" + prefix + column.ColumnName + ", 4000, 1) as " + column.ColumnName + ",";
								else
									columns = columns + prefix + column.ColumnName + ",";
							}
						}
						// Drops the trailing comma. If no column matched the catalog, columns is
						// empty and Remove(-1) throws.
						columns = columns.Remove( columns.Length - 1 );
						// The rewritten command carries the NATIVE_SYNTAX: prefix, as the catalog
						// query does. Filters and sorts are then appended to it as in the other
						// overload.
						commandText = new StringBuilder( "NATIVE_SYNTAX:Select " + columns + " " + ordr + " " + tabels + " " + wher );
					} else {
						// Without "'.*" the original, unrewritten command text is used.
						commandText = new StringBuilder( reportTable.CommandText );
					}
					ExtendCommandFromFilters( reportTable.TableName, reportFilters );

					if ( !reportTable.AllowSorting && reportSortColumns.Length != 0 ) {
						throw new DataManagerException( "ReportSortsNotAllowed", new object[] { reportTable.TableName } );
					}
					ExtendCommandFromSorts( reportTable.TableName, reportSortColumns );

					// Prepare the query and set the parameters from the report filters
					query.Prepare( commandText.ToString() );
					SetParametersFromFilters( reportTable.TableName, reportFilters );

					// Execute the query and fill the top-level table.
					query.FillDataSet( dataSet, reportTable.TableName );
				}

				// Same subtable pass as in the three-argument overload.
				if ( reportTable.SubTables.Count > 0 ) { //execute sub-table only when subtables exist
					rowIndexMapArray = new System.Collections.ArrayList();
					// Execute the subtable(s).
					DataTable dataTable = (DataTable)dataSet.Tables[reportTable.TableName];
					int rowCount = dataTable.Rows.Count;
					for ( int i = 0; i < rowCount; i++ ) {
						rowIndexMap[0] = i;
						rowMap[0] = (DataRow)dataTable.Rows[i];
						if ( !ExecuteSubTable( rowMap, rowIndexMap, rowTableMap, reportTable ) ) {
							rowIndexMapArray.Add( rowIndexMap.Clone() );
						}
					}
					dataTable.ExtendedProperties["RowTableMap"] = rowTableMap;
					dataTable.ExtendedProperties["RowIndexMapArray"] = rowIndexMapArray;
				}

			}
			query.Dispose();
			return dataSet;
		}

		/// <summary>
		/// Executes the subreport by adding a row to the appropriate report table.
		/// </summary>
		/// <param name="rowMap"></param>
		/// <param name="rowTableMap"></param>
		/// <param name="rowIndexMap"></param>
		/// <param name="reportTable"></param>
		private bool ExecuteSubTable( DataRow[] rowMap, int[] rowIndexMap, string[] rowTableMap, ReportTable reportTable ) {
			bool executed = false;
			// Slots after this table are reset to -1, so a recorded combination carries no indexes
			// left over from a previous row.
			for ( int x = GetTableIndex( reportTable.TableName, rowTableMap ) + 1; x < rowIndexMap.Length; x++ ) {
				rowIndexMap[x] = -1;
			}

			for ( int i = 0; i < reportTable.SubTables.Count; i++ ) {

				ReportTable subReportTable = reportTable.SubTables[i];

				int tableIndex = GetTableIndex( subReportTable.TableName, rowTableMap );

				int rowCountBeforeSubQuery = 0;

				// Rows for earlier parent rows accumulate in the same DataTable, so only rows
				// added past this count belong to the current parent.
				if ( dataSet.Tables.Contains( subReportTable.TableName ) ) {
					rowCountBeforeSubQuery = dataSet.Tables[subReportTable.TableName].Rows.Count;
				}


				if ( subReportTable.CommandText == null || subReportTable.CommandText.Length == 0 ) {
					if ( subReportTable.Columns.Count > 0 ) {
						// A stored procedure will be executed using the selection criteria.
						GetSubTableData( rowMap, subReportTable.TableName );
					}
				} else {
					// Finish the command statement for the subtable.
					// Use the expression identified for the subreport to determine the parameter maps.
					ArrayList tableList = new ArrayList(); // List of intermediate table names in expression
					ArrayList columnList = new ArrayList(); // List of column names within intermediate tables

					// Start where clause with the additional and onto the end of the commandText
					StringBuilder whereClause = new StringBuilder();
					// The expression is joined with AND when the command already has a WHERE.
					if ( ContainsWhereClause( subReportTable.CommandText ) ) {
						whereClause.Append( " AND" );
					} else {
						whereClause.Append( " WHERE" );
					}

					// Parse the expression and construct the selection criteria
					Lex lex = new Lex( subReportTable.Expression );
					string item = lex.Next();
					while ( item.Length > 0 ) {
						string[] nameParts = item.Split( '.' );
						if ( nameParts.Length == 2 ) {
							// There may be a parameter reference or a self-table reference
							bool refExists = false;
							// If the expression references either the subtable or an immediate parent table, it will
							// be added as a parameter. A reference to a table above an immediate parent will be an error.
							ReportTable parentReportTable = subReportTable.ParentTable;
							// The walk goes up through every ancestor until one matches.
							while ( parentReportTable != null ) {
								if ( parentReportTable.TableName.ToUpper() == nameParts[0] ) {
									tableList.Add( nameParts[0] );
									columnList.Add( nameParts[1] );
									refExists = true;
									break;
								}
								parentReportTable = parentReportTable.ParentTable;
							}
							if ( refExists ) {
								whereClause.Append( " ?" );
							} else {
								if ( nameParts[0] == subReportTable.TableName.ToUpper() ) {
									// This is dicey: only the item is being added to the whereClause.
									whereClause.Append( " " + nameParts[1] );
								} else {
									throw new DataManagerException( "ReportBadExpression", new object[0] );
								}
							}
						} else if ( nameParts.Length == 3 ) {
							// There may be a parameter reference or a self-table reference
							bool refExists = false;
							// If the expression references either the subtable or an immediate parent table, it will
							// be added as a parameter. A reference to a table above an immediate parent will be an error.
							ReportTable parentReportTable = subReportTable.ParentTable;
							while ( parentReportTable != null ) {
								if ( parentReportTable.TableName.ToUpper() == nameParts[0] ) {
									tableList.Add( nameParts[0] );
									columnList.Add( nameParts[2] );
									refExists = true;
									break;
								}
								parentReportTable = parentReportTable.ParentTable;
							}
							if ( refExists ) {
								whereClause.Append( " ?" );
							} else {
								if ( nameParts[0] == subReportTable.TableName.ToUpper() ) {
									// There can't be a database name here, but because it did no harm in the
									// original code, it will be left as is
									whereClause.Append( " " + nameParts[1] + "." + nameParts[2] );
								} else {
									throw new DataManagerException( "ReportBadExpression", new object[0] );
								}
							}
						} else {
							whereClause.Append( " " + item );
						}
						item = lex.Next();
					}

					// The sort comes after the expression so that ORDER BY ends the statement.
					if ( subReportTable.Sort != null && subReportTable.Sort.Length > 0 ) {
						whereClause.Append( " ORDER BY " + subReportTable.Sort );
					}

					// Prepare the query and set the parameters from the expression parameter maps
					int parameter = 0;
					query.Prepare( subReportTable.CommandText + whereClause.ToString() );
					for ( int x = 0; x < tableList.Count; x++ ) {
						string tableName = (string)tableList[x];
						string columnName = (string)columnList[x];
						DataRow tableRow = null;
						// The last instance of table tableName will be used for the parameter
						for ( int y = rowMap.Length - 1; y >= 0; y-- ) {
							// tableName is in upper case, so this matches only a DataTable whose
							// name is itself upper case.
							if ( rowMap[y] != null && rowMap[y].Table.TableName == tableName ) {
								tableRow = rowMap[y];
								break;
							}
						}
						query.Parameters[parameter++] = tableRow[columnName];
					}

					// Execute the query and fill the table.
					query.FillDataSet( dataSet, subReportTable.TableName );
				}

				// See if this subtable name exists. Nested subtables won't have already been created;
				// consequently, the following lines might fail because the table name won't exist.
				DataTable dataTable = (DataTable)dataSet.Tables[subReportTable.TableName];
				int rowCount = dataTable.Rows.Count;
				// Each new row becomes the current row for this table's slot before its own
				// subtables run.
				for ( int j = rowCountBeforeSubQuery; j < rowCount; j++ ) {
					rowIndexMap[tableIndex] = j;
					rowMap[tableIndex] = (DataRow)dataTable.Rows[j];
					bool executedsubTable = ExecuteSubTable( rowMap, rowIndexMap, rowTableMap, subReportTable );
					// A combination is recorded here only for the last subtable, and only if
					// nothing deeper recorded it. executed ends up reflecting the last row
					// processed.
					if ( !executedsubTable && ( i == reportTable.SubTables.Count - 1 ) ) {
						rowIndexMapArray.Add( rowIndexMap.Clone() );
						executed = true;
					} else
						executed = executedsubTable;

				}

				// An inner-join subtable with no rows for this parent returns true at once. The
				// caller then records nothing, and later subtables are not queried.
				if ( !subReportTable.OuterJoin && rowCountBeforeSubQuery == rowCount ) {
					//inner join dataset is empty do not continue
					return true;
				}
			}

			return executed;
		}

		/// <summary>
		/// Determine if there's a where clause in the commandText.
		/// </summary>
		/// <param name="commandText"></param>
		/// <returns></returns>
		private bool ContainsWhereClause( string commandText ) {
			// The match is made per token and is exact, so WHERE inside a longer token does not
			// count.
			Lex lex = new Lex( commandText );
			string item = lex.Next();
			while ( item.Length > 0 ) {
				if ( item == "WHERE" ) {
					return true;
				}
				item = lex.Next();
			}
			return false;
		}

		/// <summary>
		/// Recursively determine the depth of subtables.
		/// </summary>
		/// <param name="subTables"></param>
		/// <param name="depth"></param>
		private void DetermineSubTableDepth( ReportTableCollection subTables, ref int depth ) {
			// Adds one for every table in the tree at any depth; the result is a count, not the
			// nesting depth.
			foreach ( ReportTable subTable in subTables ) {
				depth++;
				DetermineSubTableDepth( subTable.SubTables, ref depth );
			}
		}

		/// <summary>
		/// Constructs a row-to-table map to determine the table names associated with a rowMap.
		/// Note the search is in depth-first order. 
		/// </summary>
		/// <param name="item"></param>
		/// <param name="reportTable"></param>
		/// <param name="rowTableMap"></param>
		private void GetSubTableMap( ref int item, ReportTable reportTable, string[] rowTableMap ) {
			// Assigns slots in depth-first pre-order, matching the count from
			// DetermineSubTableDepth. For example, A with children B (which has child C) and D
			// gives A, B, C, D in slots 0-3.
			if ( reportTable.CommandText != null && reportTable.CommandText.Length > 0 ) {
				// Only the schema is loaded here, so the table exists before any data is fetched.
				query.Prepare( reportTable.CommandText );
				query.FillDataSetSchema( dataSet, reportTable.TableName );
			}
			if ( reportTable.Columns.Count > 0 ) {
				DataTable dataTable = (DataTable)dataSet.Tables[reportTable.TableName];
				if ( dataTable == null ) {
					dataTable = new DataTable( reportTable.TableName );
					dataSet.Tables.Add( dataTable );
				}
				// Declared columns are added after any schema loaded from the command; a name
				// already present makes Columns.Add throw.
				foreach ( ReportColumn reportColumn in reportTable.Columns ) {
					dataTable.Columns.Add( new DataColumn( reportColumn.ColumnName, reportColumn.DataType ) );
				}
			}
			rowTableMap[item++] = reportTable.TableName;

			foreach ( ReportTable subTable in reportTable.SubTables ) {
				GetSubTableMap( ref item, subTable, rowTableMap );
			}
		}

		/// <summary>
		/// Returns the first slot holding the name, or -1 when it is absent.
		/// </summary>
		private int GetTableIndex( string tableName, string[] rowTableMap ) {
			for ( int i = 0; i < rowTableMap.Length; i++ ) {
				if ( rowTableMap[i] == tableName ) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Intended to be overridden, this function is used to customize the data retrieved for a report.
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="reportFilters"></param>
		/// <param name="reportSortColumns"></param>
		protected virtual void GetTableData( string tableName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns ) {
		}

		/// <summary>
		/// Intended to be overridden, this function is used to customize the subtable data retrieved for a report.
		/// </summary>
		/// <param name="rowMap"></param>
		/// <param name="tableName"></param>
		protected virtual void GetSubTableData( DataRow[] rowMap, string tableName ) {
		}

		/// <summary>
		/// Only sort columns for this table are used, in the order given. Ascending is written as
		/// no keyword.
		/// </summary>
		private void ExtendCommandFromSorts( string tableName, ReportSortColumn[] reportSortColumns ) {
			sortClause = new StringBuilder();
			foreach ( ReportSortColumn reportSortColumn in reportSortColumns ) {
				if ( reportSortColumn.TableName == tableName ) {
					if ( sortClause.Length > 0 ) {
						sortClause.Append( ", " );
					}
					sortClause.Append( reportSortColumn.ColumnName );
					if ( reportSortColumn.Direction == ReportSortDirection.Descending ) {
						sortClause.Append( " DESC" );
					}
				}
			}
			if ( sortClause.Length > 0 ) {
				commandText.Append( " ORDER BY " + sortClause.ToString() );
			}
		}

		/// <summary>
		/// Writes one condition per filter of this table; a filter with no value adds nothing.
		/// </summary>
		private void ExtendCommandFromFilters( string tableName, ReportFilter[] reportFilters ) {
			whereClause = new StringBuilder();
			foreach ( ReportFilter reportFilter in reportFilters ) {
				if ( reportFilter.TableName == tableName ) {
					if ( reportFilter is ReportRange ) {
						AppendReportRange( (ReportRange)reportFilter );
					} else if ( reportFilter is ReportValue ) {
						AppendReportValue( (ReportValue)reportFilter );
					} else if ( reportFilter is ReportValueList ) {
						AppendReportValueList( (ReportValueList)reportFilter );
					} else if ( reportFilter is ReportRangeExpression ) {
						AppendReportRangeExpression( (ReportRangeExpression)reportFilter );
					} else if ( reportFilter is ReportPattern ) {
						AppendReportPattern( (ReportPattern)reportFilter );
					}
				}
			}
			commandText.Append( whereClause.ToString() );
		}

		/// <summary>
		/// Must visit filters in the same order and with the same empty tests as
		/// ExtendCommandFromFilters, so each value lands on its placeholder. Range expressions and
		/// patterns bind nothing here.
		/// </summary>
		private void SetParametersFromFilters( string tableName, ReportFilter[] reportFilters ) {
			parameter = 0;
			foreach ( ReportFilter reportFilter in reportFilters ) {
				if ( reportFilter.TableName == tableName ) {
					if ( reportFilter is ReportRange ) {
						SetReportRange( (ReportRange)reportFilter );
					} else if ( reportFilter is ReportValue ) {
						SetReportValue( (ReportValue)reportFilter );
					} else if ( reportFilter is ReportValueList ) {
						SetReportValueList( (ReportValueList)reportFilter );
					}
				}
			}
		}

		private void AppendReportRange( ReportRange reportRange ) {
			// Both bounds give BETWEEN, one bound gives an open-ended comparison, and neither adds
			// nothing.
			if ( !ValueIsNull( reportRange.StartValue ) && !ValueIsNull( reportRange.EndValue ) ) {
				AppendConjunction( whereClause, whereClauseExists );
				whereClause.Append( reportRange.ColumnName );
				whereClause.Append( " between ? and ?" );
			} else if ( !ValueIsNull( reportRange.StartValue ) ) {
				AppendConjunction( whereClause, whereClauseExists );
				whereClause.Append( reportRange.ColumnName );
				whereClause.Append( " >= ?" );
			} else if ( !ValueIsNull( reportRange.EndValue ) ) {
				AppendConjunction( whereClause, whereClauseExists );
				whereClause.Append( reportRange.ColumnName );
				whereClause.Append( " <= ?" );
			}
		}

		private void SetReportRange( ReportRange reportRange ) {
			if ( !ValueIsNull( reportRange.StartValue ) && !ValueIsNull( reportRange.EndValue ) ) {
				query.Parameters[parameter++] = reportRange.StartValue;
				query.Parameters[parameter++] = reportRange.EndValue;
			} else if ( !ValueIsNull( reportRange.StartValue ) ) {
				query.Parameters[parameter++] = reportRange.StartValue;
			} else if ( !ValueIsNull( reportRange.EndValue ) ) {
				query.Parameters[parameter++] = reportRange.EndValue;
			}
		}

		private void AppendReportValue( ReportValue reportValue ) {
			// IsNull and IsNotNull need no value and write no placeholder. Other operators are
			// skipped when the value is empty.
			if ( !ValueIsNull( reportValue.Value ) || reportValue.Operator == FilterOperator.IsNull || reportValue.Operator == FilterOperator.IsNotNull ) {
				AppendConjunction( whereClause, whereClauseExists );
				whereClause.Append( reportValue.ColumnName );
				switch ( reportValue.Operator ) {
					case FilterOperator.IsEqual:
						whereClause.Append( " = ?" );
						break;
					case FilterOperator.IsNotEqual:
						whereClause.Append( " <> ?" );
						break;
					case FilterOperator.IsNull:
						whereClause.Append( " is null" );
						break;
					case FilterOperator.IsNotNull:
						whereClause.Append( " is not null" );
						break;
					case FilterOperator.IsGreaterThan:
						whereClause.Append( " > ?" );
						break;
					case FilterOperator.IsGreaterThanOrEqual:
						whereClause.Append( " >= ?" );
						break;
					case FilterOperator.IsLessThan:
						whereClause.Append( " < ?" );
						break;
					case FilterOperator.IsLessThanOrEqual:
						whereClause.Append( " <= ?" );
						break;
				}
			}
		}

		/// <summary>
		/// Binds only for the operators that wrote a "?" in AppendReportValue.
		/// </summary>
		private void SetReportValue( ReportValue reportValue ) {
			if ( !ValueIsNull( reportValue.Value ) ) {
				switch ( reportValue.Operator ) {
					case FilterOperator.IsEqual:
					case FilterOperator.IsNotEqual:
					case FilterOperator.IsGreaterThan:
					case FilterOperator.IsGreaterThanOrEqual:
					case FilterOperator.IsLessThan:
					case FilterOperator.IsLessThanOrEqual:
						query.Parameters[parameter++] = reportValue.Value;
						break;
				}
			}
		}

		private void AppendReportValueList( ReportValueList reportValueList ) {
			// An empty list adds no condition. Each value gets its own placeholder, so three
			// values give "in (?,?,?)".
			if ( reportValueList.Values.Length != 0 ) {
				AppendConjunction( whereClause, whereClauseExists );
				whereClause.Append( reportValueList.ColumnName );
				whereClause.Append( " in (" );
				for ( int i = 0; i < reportValueList.Values.Length; i++ ) {
					if ( i > 0 ) {
						whereClause.Append( "," );
					}
					whereClause.Append( "?" );
				}
				whereClause.Append( ")" );
			}
		}

		private void SetReportValueList( ReportValueList reportValueList ) {
			if ( reportValueList.Values.Length != 0 ) {
				for ( int i = 0; i < reportValueList.Values.Length; i++ ) {
					query.Parameters[parameter++] = reportValueList.Values[i];
				}
				whereClause.Append( ")" );
			}
		}

		private void AppendReportRangeExpression( ReportRangeExpression reportRangeExpression ) {
			if ( reportRangeExpression.Expression != null && reportRangeExpression.Expression.Length > 0 ) {
				AppendConjunction( whereClause, whereClauseExists );
				RangeParser rangeParser = new RangeParser( reportRangeExpression.ColumnName, reportRangeExpression.Expression );
				whereClause.Append( rangeParser.WherePhrase );
			}
		}

		private void AppendReportPattern( ReportPattern reportPattern ) {
			if ( reportPattern.Pattern != null && reportPattern.Pattern.Length > 0 ) {
				AppendConjunction( whereClause, whereClauseExists );
				RangeParser rangeParser = new RangeParser( reportPattern.ColumnName, reportPattern.Pattern );
				whereClause.Append( rangeParser.WherePhrase );
			}
		}

		/// <summary>
		/// The first condition opens with "where", or with "and" if the command text already had
		/// WHERE. Later conditions join with "and".
		/// </summary>
		private void AppendConjunction( StringBuilder whereClause, bool whereClauseExists ) {
			if ( whereClause.Length == 0 ) {
				if ( whereClauseExists ) {
					whereClause.Append( " and " );
				} else {
					whereClause.Append( " where " );
				}
			} else {
				whereClause.Append( " and " );
			}
		}

		/// <summary>
		/// Null, DBNull and the empty string all count as no value, so such a filter is dropped.
		/// </summary>
		private bool ValueIsNull( object value ) {
			return value == null || value == DBNull.Value || (value is string && ( (string)value ).Length == 0 );
		}
	}
}
