/*
 * Reads a schema definition text, plus any files it includes, and merges it into in-memory
 * collections of domains, enumerations, dataspaces, tables, columns, relationships, indexes and
 * statements, marking each item Added or Unchanged. Callers construct the parser with a catalog
 * instance and a provider name, may call LoadCatalog to seed the collections from the catalog with
 * every item marked Dropped, and then call Parse, so that after parsing anything still Dropped
 * exists in the catalog but not in the schema. ParseFile hands each top-level keyword to a ParseX
 * method, and each of these pulls tokens through the nested SchemaFile lexer, which also strips
 * comments and evaluates #IF directives. Templates are stored as they are read and are copied into
 * tables by INCLUDE_TEMPLATE. Every syntax or consistency failure goes through ParseError, which
 * throws after unwinding the stack of open files.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	/// <summary>
	/// This class is not public.  It supports the DataAccess utilities command-line interface.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SchemaParser
	{
		/// <summary>
		/// Catalog source that LoadCatalog copies from; the parsing methods never read it.
		/// </summary>
		private Instance					instance;
		/// <summary>
		/// Provider name compared by #IFPROVIDER with the token after the directive; the lexer
		/// uppercases unquoted words, so an unquoted provider name only matches when this string is
		/// upper case.
		/// </summary>
		private string						provider;
		/// <summary>
		/// Set by Parse; besides naming the first file, its directory part is the base for INCLUDE
		/// names that have no directory of their own.
		/// </summary>
		private string						schemaName;
		/// <summary>
		/// Value of the most recent VERSION statement; ParseDataspace stamps it on each dataspace
		/// when the dataspace's closing brace is reached, so it is still null for dataspaces parsed
		/// before any VERSION statement.
		/// </summary>
		private string						schemaVersion;
		/// <summary>
		/// Holds one SchemaFile per open file with the innermost on top: ParseFile pushes on open
		/// and pops at end of file, and ParseError drains it to report the whole include chain.
		/// </summary>
		private	Stack						schemaFiles = new Stack();
		/// <summary>
		/// Set only by LoadCatalog; #IFCREATING skips its block when this is true, so such blocks
		/// apply only when no catalog was loaded before Parse.
		/// </summary>
		private	bool						catalogLoaded;
		/// <summary>
		/// Template definitions filled by TEMPLATE blocks. ParseIncludeTemplate scans only what is
		/// already stored, so a template has to appear in the text before any table that includes
		/// it.
		/// </summary>
		private	SchemaTemplates				templates = new SchemaTemplates();
		private	SchemaTemplateColumns		templateColumns = new SchemaTemplateColumns();
		private	SchemaTemplateRelationships	templateRelationships = new SchemaTemplateRelationships();
		private	SchemaTemplateIndexes		templateIndexes = new SchemaTemplateIndexes();
		/// <summary>
		/// Per-table count of KEY columns, reset to 0 by ParseTable and ParseView; AssembleColumn
		/// gives each KEY column the next value as both its key ordinal and its column number.
		/// </summary>
		private	int							lastPrimaryKey;
		/// <summary>
		/// Per-table column number counter, reset to 16 by ParseTable and ParseView; non-key and
		/// template columns take the next value, so they start at 17 while key columns use 1, 2 and
		/// so on.
		/// </summary>
		private	int							lastColumnNo;
		/// <summary>
		/// Numbers EXECUTE and RUN statements across the whole parse; the value is formatted as
		/// five digits, e.g. 3 becomes "00003".
		/// </summary>
		private	int							lastStatementNo;
		/// <summary>
		/// Numbers DATA rows across the whole parse and is never reset per statement, so rows of
		/// the second statement continue the count of the first.
		/// </summary>
		private	int							lastDataRowNo;
		/// <summary>
		/// Counter behind generated relationship index names of the form XFK_n; it is incremented
		/// before each use.
		/// </summary>
		private	uint						indexCount;
		private	SchemaDomains				domains = new SchemaDomains();
		private	SchemaDomains				revisedDomains = new SchemaDomains();
		private	SchemaEnumerations			enumerations = new SchemaEnumerations();
		private	SchemaDataspaces			dataspaces = new SchemaDataspaces();
		private	SchemaTables				tables = new SchemaTables();
		private	SchemaColumns				columns = new SchemaColumns();
		private	SchemaColumns				revisedColumns = new SchemaColumns();
		private	SchemaRelationships			relationships = new SchemaRelationships();
		private	SchemaIndexes				indexes = new SchemaIndexes();
		private	SchemaStatements			statements = new SchemaStatements();
		private	SchemaStatementDataRows		statementDataRows = new SchemaStatementDataRows();
		/// <summary>
		/// Statement that following DATA rows attach to; each EXECUTE or RUN replaces it.
		/// </summary>
		private	SchemaStatement				currentStatement;

		public SchemaParser(Instance instance, string provider)
		{
			this.instance = instance;
			this.provider = provider;
			// Seeding the index-name counter from the clock makes generated XFK_ names start at a
			// value that depends on when the parser was created; the cast to uint keeps the low 32
			// bits of the tick count in the default unchecked context.
			DateTime now = DateTime.Now;
			indexCount = (uint) now.Ticks;
		}

		public string SchemaName { get { return schemaName; } }

		public string SchemaVersion { get { return schemaVersion; } }

		public SchemaDomains Domains { get { return domains; } }

		public SchemaDomains RevisedDomains { get { return revisedDomains; } }

		public SchemaEnumerations Enumerations { get { return enumerations; } }

		public SchemaDataspaces Dataspaces { get { return dataspaces; } }

		public SchemaTables Tables { get { return tables; } }

		public SchemaColumns Columns { get { return columns; } }

		public SchemaColumns RevisedColumns { get { return revisedColumns; } }

		public SchemaRelationships Relationships { get { return relationships; } }

		public SchemaIndexes Indexes { get { return indexes; } }

		public SchemaStatements Statements { get { return statements; } }

		//================================================
		// Parse()
		//================================================

		public void Parse(string schemaName)
		{
			// Only a name without an extension gets ".schema" appended: "orders" is opened as
			// "orders.schema", while "orders.txt" is opened as given. INCLUDE names get the same
			// treatment in ParseFile.
			this.schemaName = schemaName;
			string	extFileName;

			if (Path.GetExtension(schemaName).Length == 0)
				extFileName = schemaName + ".schema";
			else
				extFileName = schemaName;
			ParseFile(extFileName);
		}

		//================================================
		// ParseDataType()
		// Convert a string into its data type definition
		// component parts.
		//================================================
		
		private	void	ParseDataType(
			string		token,
			out DataType	dataType,
			out int			maxLength,
			out int			numericPrecision,
			out int			numericScale)
		{
			// Receives one lexed token such as CHARACTER(20) or DECIMAL(10,2), since SchemaFile's
			// lexer keeps a parenthesized part attached to the word before it, and splits it again
			// with Lex, with DotIsSeparator off.
			Lex			lex = new Lex(token);
			lex.DotIsSeparator = false;
			token =  lex.Next();

			// The DataType is looked up before the name is checked; an unrecognised name still
			// reaches ParseError in the final else, which throws, so the looked-up value is not
			// used then.
			dataType = Domain.ToDataType(token);
			// Defaults for the types that take no arguments: BOOLEAN, the date and time types and
			// the integer types keep a length of 64 and zero precision and scale.
			maxLength = 64;
			numericPrecision = 0;
			numericScale = 0;

			// CHARACTER(20) yields maxLength 20; a missing opening parenthesis, or anything other
			// than ")" right after the number, is a syntax error.
			if (String.Compare(token,"CHARACTER", true) == 0)		// Char data type
			{
				token = lex.Next();
				if (token != "(")
					ParseError("Syntax error");
				token = lex.Next();
				maxLength = Convert.ToInt32(token);
				token = lex.Next();
				if (token != ")")
					ParseError("Syntax error");
			}
			else if (String.Compare(token,"DECIMAL", true) == 0)	// Decimal data type
			{
				// DECIMAL(10,2) yields precision 10 and scale 2, DECIMAL(10) yields precision 10
				// and scale 0; the length stays 64 in both cases.
				token = lex.Next();
				if (token != "(")
					ParseError("Syntax error");
				token = lex.Next();
				maxLength = 64;
				numericPrecision = Convert.ToInt32(token);
				token = lex.Next();
				if (token == ",")
				{
					token = lex.Next();
					numericScale = Convert.ToInt32(token);
					token = lex.Next();
				}
				if (token != ")")
					ParseError("Syntax error");
			}
			else if (String.Compare(token,"BOOLEAN", true) == 0 ||
					String.Compare(token,"DATE", true) == 0 ||
					String.Compare(token,"TIME", true) == 0 ||
					String.Compare(token,"DATETIME", true) == 0 ||
					String.Compare(token,"INTEGER", true) == 0 ||
					String.Compare(token,"SMALLINTEGER", true) == 0 ||
					String.Compare(token,"BIGINTEGER", true) == 0)
			{
				// These data types are handled by the default clauses above the if statement
			}
			else if (String.Compare(token,"TEXT", true) == 0)		// Text data type
			{
				// TEXT and BINARY record 0 as their length.
				maxLength = 0;
			}
			else if (String.Compare(token,"BINARY", true) == 0)		// Binary data type
			{
				maxLength = 0;
			}
			else if (String.Compare(token,"ENUM", true) == 0)		// Enum data type
			{
				// ENUM columns get a length of 32.
				maxLength = 32;
			}
			else
				ParseError("Incorrect data type in schema");

			// Caps every length, so CHARACTER(800) is stored with maxLength 500.
			if (maxLength > 500)
				maxLength = 500;
		}

		//================================================
		// ParseError()
		// Display status about erroneous schema file,
		// then raise an exception to abend.
		//================================================
		
		private	void	ParseError(string errorMsg)
		{
			// Pops every open file, innermost first, adding its line number, starting column and
			// current line text to the message, so a failure in an included file lists that file
			// and then each file that included it. Each reader is closed on the way.
			string	describe = errorMsg;
			while (schemaFiles.Count > 0)
			{
				SchemaFile	schemaFile = (SchemaFile) schemaFiles.Pop();
				describe = describe +
					"\n\n at line " +
					schemaFile.LineNo.ToString() +
					", column " +
					schemaFile.StartingColumnNo.ToString() +
					" in " +
					schemaFile.FileName +
					"\n\n >>" +
					schemaFile.LineText +
					"<<";
				schemaFile.Close();
			}
			// Always throws, so a ParseError call ends the caller's code path, and the file stack
			// is empty afterwards.
			throw(new Exception(describe));
		}

		//================================================
		// LoadCatalog()
		//================================================
		
		public void LoadCatalog()
		{
			// Copies every catalog item into the parser's collections and marks it Dropped; Parse
			// turns each item the schema mentions into Unchanged. It has to run before Parse for
			// that comparison, and so that #IFCREATING and #IFVERSION see the catalog.
			foreach (Domain domain in instance.Domains)
			{
				// Domain defaults and ranges are stored as strings through ToString, the same form
				// in which ParseDomain produces them.
				SchemaDomain schemaDomain = domains.Add(
					domain.Name, domain.DataType, domain.MaxLength,
					domain.NumericPrecision, domain.NumericScale,
					domain.DefaultValue.ToString(),
					domain.RangeLow.ToString(), domain.RangeHigh.ToString(),
					domain.RangeList.ToString(), domain.IsEnum,
					domain.Documentation);
				schemaDomain.State = SchemaItemState.Dropped;
			}

			foreach (Enumeration enumeration in instance.Enumerations)
			{
				SchemaEnumeration schemaEnumeration = enumerations.Add(
					enumeration.DomainName, enumeration.SymbolicName,
					enumeration.NumericValue, enumeration.UserValue);
				schemaEnumeration.State = SchemaItemState.Dropped;
			}

			foreach (Dataspace dataspace in instance.Dataspaces)
			{
				SchemaDataspace schemaDataspace = dataspaces.Add(dataspace.Name,
					dataspace.SchemaVersion, dataspace.Documentation);
				// Kept apart from SchemaVersion because ParseDataspace overwrites SchemaVersion
				// with the schema's VERSION value, while #IFVERSION compares against
				// OriginalSchemaVersion.
				schemaDataspace.OriginalSchemaVersion = dataspace.SchemaVersion;
				schemaDataspace.State = SchemaItemState.Dropped;
				foreach (Table table in dataspace.Tables)
				{
					// Views come through here as well; their SQL command is carried in the fourth
					// argument.
					SchemaTable schemaTable = tables.Add(
						table.Dataspace.Name,
						table.Name,
						table.Documentation,
						table.SqlCommand);
					schemaTable.State = SchemaItemState.Dropped;
					
					foreach (Column column in table.Columns)
					{
						SchemaColumn schemaColumn = columns.Add(
							column.Name,
							table.Dataspace.Name,
							table.Name,
							column.DataType,
							column.MaxLength,
							column.NumericPrecision,
							column.NumericScale,
							column.DefaultValue,
							column.RangeLow,
							column.RangeHigh,
							column.RangeList,
							column.EnumName,
							column.NotNull,
							column.PrimaryKey,
							column.ColumnNo,
							column.DomainName,
							column.Documentation);

						// Do not drop any meta-data columns
						if (column.ColumnNo < 1000)
							schemaColumn.State = SchemaItemState.Dropped;
					}
					
					// Relationships come from each table's ParentRelationships and are stored
					// under their child dataspace and table, the key ParseRelationships uses when
					// it looks them up.
					foreach (Relationship relationship in table.ParentRelationships)
					{
						SchemaRelationship	schemaRelationship = relationships.Add(
							relationship.Name,
							relationship.ChildDataspaceName,
							relationship.ChildTableName,
							relationship.ParentDataspaceName,
							relationship.ParentTableName,
							relationship.IndexName,
							relationship.ChildColumnNames,
							relationship.Documentation);
						schemaRelationship.State = SchemaItemState.Dropped;
					}
					// Indexes are stored under their name, which ParseIndexes looks up without
					// dataspace or table.
					foreach (Index index in table.Indexes)
					{
						SchemaIndex	schemaIndex = indexes.Add(
							index.Name,
							index.Table.Dataspace.Name,
							index.Table.Name,
							index.IsUnique,
							index.ColumnNames,
							index.Documentation);
						schemaIndex.State = SchemaItemState.Dropped;
					}
				}
			}
			// From here on, #IFCREATING blocks are skipped.
			catalogLoaded = true;
		}

		//================================================
		// ParseFile()
		//================================================

		private	void	ParseFile(string fileName)
		{
			string		token;
			SchemaFile	schemaFile = null;

			// Any exception from opening the file is swallowed and turned into the "Cannot open
			// file" error below, which carries the include chain.
			try
			{
				schemaFile = new SchemaFile(this, fileName);
			}
			catch
			{}

			if (schemaFile == null)
				ParseError("Cannot open file " + fileName);

			// Pushed before reading, so errors raised while lexing this file report its position.
			schemaFiles.Push(schemaFile);

			while (true)			// Loop until error or end-of-file found
			{
				// Keywords arrive uppercased from the lexer unless quoted, so they match in any
				// letter case in the source; an empty token means end of file.
				token = schemaFile.Lex();
				if (token == "VERSION")
				{
					// The lexer reads a run of digits and dots as one numeral token, so 1.2.3
					// arrives whole; IsValidVersion then requires three dot-separated parts, each
					// from 0 to 99.
					schemaVersion = schemaFile.Lex();

					if(!SchemaParser.IsValidVersion(schemaVersion))
						ParseError("Invalid version specification");

					token = schemaFile.Lex();
					if (token != ";")
						ParseError("Missing semicolon");
				}
				else if (token == "INCLUDE")
				{
					// An unquoted include name comes back uppercased and ends at the first dot, so
					// a name with an extension needs quotes to arrive whole before the semicolon
					// check.
					string	includeFileName = schemaFile.Lex();
					token = schemaFile.Lex();
					if (token != ";")
						ParseError("Missing semicolon");
					string	extFileName;
					string	dirName;
					string	filePart;

					if (Path.GetExtension(includeFileName).Length == 0)
						extFileName = includeFileName + ".schema";
					else
						extFileName = includeFileName;

					// A name without a directory is resolved against the directory of the
					// top-level schema given to Parse, not that of the including file: with
					// Parse("schemas\main"), INCLUDE "common" opens schemas\common.schema.
					dirName = Path.GetDirectoryName(extFileName);
					filePart = Path.GetFileName(extFileName);
					if (dirName.Length == 0)
					{
						dirName = Path.GetDirectoryName(schemaName);
						if (dirName.Length > 0)
							extFileName = dirName + @"\" + filePart;
					}
					// The recursive call pushes its own SchemaFile and returns after the included
					// file is fully parsed, so its declarations are visible to everything after
					// this point. #IF state belongs to each SchemaFile and does not carry across
					// files.
					ParseFile(extFileName);
				}
				else if (token == "DATASPACE")
				{
					ParseDataspace(schemaFile);
				}
				else if (token == "TEMPLATE")
				{
					ParseTemplate(schemaFile);
				}
				else if (token == "DOMAIN")
				{
					ParseDomain(schemaFile);
				}
				else if (token == "ENUMERATE")
				{
					ParseEnumeration(schemaFile);
				}
				else if (token == "EXECUTE")
				{
					ParseExec(schemaFile);
				}
				else if (token == "RUN")
				{
					ParseRun(schemaFile);
				}
				else if (token == "DATA")
				{
					ParseExecData(schemaFile);
				}
				else if (token.Length == 0)
				{
					break;
				}
				else
				{
					ParseError("Syntax error");
				}
			}
			// Normal exit at end of file; on errors ParseError has already popped and closed the
			// files.
			schemaFiles.Pop();
			schemaFile.Close();
		}

		//================================================
		// ParseDocumentation()
		//================================================
		
		private	void	ParseDocumentation(
			SchemaFile	schemaFile,
			out	string	documentation)
		{
			string	token;
			StringBuilder	documentationBuilder = new StringBuilder();

			// Collects tokens up to the closing brace and joins them with single spaces, so
			// unquoted text comes back uppercased with punctuation split off: Total, in cents
			// becomes "TOTAL , IN CENTS". Quoted strings keep their case, and reaching end of file
			// first is an error.
			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");
			do
			{
				token = schemaFile.Lex();
				if (token == "}")
					break;
				else if (token.Length > 0)
				{
					if (documentationBuilder.Length > 0)
						documentationBuilder.Append(' ');
					documentationBuilder.Append(token);
				}
				else
					ParseError("Missing right brace");
			}
			while (true);

			documentation = documentationBuilder.ToString();
		}

		//================================================
		// ParseDataspace()
		//================================================
		
		private	void	ParseDataspace(
			SchemaFile		schemaFile)
		{
			string		token;
			string		dataspaceName;
			string		dataspaceDocumentation = String.Empty;
			SchemaDataspace	schemaDataspace;

			// Syntax is DATASPACE name { TABLE ... VIEW ... DOCUMENTATION {...} }; tables and
			// views are registered while the block is read, before the dataspace entry itself is
			// created or updated below.
			dataspaceName = schemaFile.Lex();
			token = schemaFile.Lex();

			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "TABLE")
				{
					ParseTable(schemaFile, dataspaceName);
				}
				else if (token == "VIEW")
				{
					ParseView(schemaFile, dataspaceName);
				}
				else if (token == "DOCUMENTATION")
				{
					ParseDocumentation(schemaFile,
						out dataspaceDocumentation);
				}
				else if (token == "}")
				{
					break;
				}
				else
				{
					ParseError("Missing right brace");
				}
			}

			// A name not seen yet is Added with the current VERSION; a name already Added during
			// this parse is a duplicate; a catalog entry (Dropped) or one already marked Unchanged
			// becomes Unchanged and takes the new version and documentation. A catalog dataspace
			// written twice therefore passes both times.
			schemaDataspace = dataspaces[dataspaceName];
			if (schemaDataspace == null)
			{
				schemaDataspace = dataspaces.Add(dataspaceName,
					schemaVersion, dataspaceDocumentation);
				schemaDataspace.State = SchemaItemState.Added;
			}
			else if (schemaDataspace.State == SchemaItemState.Added)
			{
				ParseError("Duplicate dataspace " + dataspaceName);
			}
			else
			{
				schemaDataspace.State = SchemaItemState.Unchanged;
				schemaDataspace.SchemaVersion = schemaVersion;
				schemaDataspace.Documentation = dataspaceDocumentation;
			}
		}

		//================================================
		// ParseTable()
		//================================================
		
		private	void	ParseTable(
			SchemaFile      schemaFile,
			string			dataspaceName)
		{
			string		token;
			string		tableDocumentation = String.Empty;
			string		tableName;
			SchemaTable	schemaTable;

			tableName = schemaFile.Lex();
			token = schemaFile.Lex();

			if (token != "{")
				ParseError("Missing left brace");

			// Counters restart for every table, so key ordinals begin at 1 and other column
			// numbers at 17 in each table.
			lastPrimaryKey = 0;
			lastColumnNo = 16;

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				// Sections may come in any order and repeat, but RELATIONSHIPS and
				// ADDITIONAL_INDEXES check their columns against what is already stored, so
				// COLUMNS must come before them.
				if (token == "DOCUMENTATION")
				{
					ParseDocumentation(schemaFile, out tableDocumentation);
				}
				else if (token == "COLUMNS")
				{
					ParseColumns(schemaFile, dataspaceName, tableName);
				}
				else if (token == "RELATIONSHIPS")
				{
					ParseRelationships(schemaFile, dataspaceName, tableName);
				}
				else if (token == "ADDITIONAL_INDEXES")
				{
					ParseIndexes(schemaFile, dataspaceName, tableName);
				}
				else if (token == "INCLUDE_TEMPLATE")
				{
					ParseIncludeTemplate(schemaFile, dataspaceName, tableName);
				}
				else if (token == "}")
				{
					break;
				}
				else
				{
					ParseError("Missing right brace");
				}
			}

			// The table entry is written after its columns, so for a new table ParseColumns finds
			// no table to flag PrimaryKeyModified on; the Added, duplicate and Unchanged rules
			// match those for dataspaces.
			schemaTable = tables[dataspaceName, tableName];
			if (schemaTable == null)
			{
				schemaTable = tables.Add(dataspaceName, tableName, tableDocumentation);
				schemaTable.State = SchemaItemState.Added;
			}
			else if (schemaTable.State == SchemaItemState.Added)
			{
				ParseError("Duplicate table " + dataspaceName + '.' + tableName);
			}
			else
			{
				schemaTable.State = SchemaItemState.Unchanged;
				schemaTable.Documentation = tableDocumentation;
			}
		}

		//================================================
		// ParseView()
		//================================================
		
		private	void	ParseView(
			SchemaFile      schemaFile,
			string			dataspaceName)
		{
			string		token;
			string		tableDocumentation = String.Empty;
			string		tableName;
			string		tableQuery = String.Empty;
			SchemaTable	schemaTable;

			tableName = schemaFile.Lex();
			token = schemaFile.Lex();

			if (token != "{")
				ParseError("Missing left brace");

			// Same counter reset as for tables.
			lastPrimaryKey = 0;
			lastColumnNo = 16;

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "DOCUMENTATION")
				{
					ParseDocumentation(schemaFile, out tableDocumentation);
				}
				else if (token == "COLUMNS")
				{
					// View columns go through ParseColumnsForView, which clears keys, defaults,
					// ranges and not-null.
					ParseColumnsForView(schemaFile, dataspaceName, tableName);
				}
				else if (token == "SQL_COMMAND")
				{
					ParseQuery(schemaFile, out tableQuery);
				}
				else if (token == "INCLUDE_TEMPLATE")
				{
					ParseIncludeTemplate(schemaFile, dataspaceName, tableName);
				}
				else if (token == "}")
				{
					break;
				}
				else
				{
					ParseError("Missing right brace");
				}
			}

			// A view whose body has no SQL_COMMAND, or an empty one, fails here once the whole
			// body has been read.
			if (tableQuery.Length == 0)
				ParseError("Views require a valid SQL command");

			// Same merge rules as for tables; an existing view also takes the new SQL text.
			schemaTable = tables[dataspaceName, tableName];
			if (schemaTable == null)
			{
				schemaTable = tables.Add(dataspaceName, tableName,
					tableDocumentation, tableQuery);
				schemaTable.State = SchemaItemState.Added;
			}
			else if (schemaTable.State == SchemaItemState.Added)
			{
				ParseError("Duplicate table " + dataspaceName + '.' + tableName);
			}
			else
			{
				schemaTable.State = SchemaItemState.Unchanged;
				schemaTable.Documentation = tableDocumentation;
				schemaTable.SqlCommand = tableQuery;
			}
		}

		//================================================
		// ParseQuery()
		//================================================
		
		private	void	ParseQuery(
			SchemaFile	schemaFile,
			out	string	sqlCommand)
		{
			string	token;
			StringBuilder	queryBuilder = new StringBuilder();

			// Joins tokens as ParseDocumentation does, so unquoted SQL is uppercased and
			// re-spaced: select a.b from t is stored as "SELECT A . B FROM T". Quoting the command
			// keeps it as written.
			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");
			do
			{
				token = schemaFile.Lex();
				if (token == "}")
					break;
				else if (token.Length > 0)
				{
					if (queryBuilder.Length > 0)
						queryBuilder.Append(' ');
					queryBuilder.Append(token);
				}
				else
					ParseError("Missing right brace");
			}
			while (true);

			sqlCommand = queryBuilder.ToString();
		}

		//================================================
		// ParseTemplate()
		//================================================
		
		private	void	ParseTemplate(
			SchemaFile      schemaFile)
		{
			string		token;
			string		templateName;
			string		templateDocumentation = String.Empty;

			// Syntax is TEMPLATE name { DOCUMENTATION {...} COLUMNS {...} RELATIONSHIPS {...} };
			// columns and relationships are stored under the name as they are read, and the name
			// itself is registered last, with no duplicate check here.
			templateName = schemaFile.Lex();
			token = schemaFile.Lex();

			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "DOCUMENTATION")
				{
					ParseTemplateDocumentation(schemaFile, templateName, out templateDocumentation);
				}
				else if (token == "COLUMNS")
				{
					ParseTemplateColumns(schemaFile, templateName);
				}
				else if (token == "RELATIONSHIPS")
				{
					ParseTemplateRelationships(schemaFile, templateName);
				}
				else if (token == "}")
				{
					break;
				}
				else
				{
					ParseError("Missing right brace");
				}
			}

			templates.Add(templateName, templateDocumentation);
		}

		//================================================
		// ParseColumns()
		//================================================
		
		private	void	ParseColumns(
			SchemaFile		schemaFile,
			string			dataspaceName,
			string			tableName)
		{
			string		token;
			string		columnName;

			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				// Each entry is a column name followed by AssembleColumn's tokens up to the
				// semicolon; INCLUDE_TEMPLATE may appear among the entries.
				token = schemaFile.Lex();
				if (token == "INCLUDE_TEMPLATE")
				{
					ParseIncludeTemplate(schemaFile, dataspaceName, tableName);
				}
				else if (token == "}")
				{
					break;
				}
				else if (token.Length > 0)
				{
					columnName = token;

					string		domainName;
					string		enumName;
					DataType	dataType;
					int			maxLength;
					int			numericPrecision;
					int			numericScale;
					string		defaultValue;
					string		rangeLow;
					string		rangeHigh;
					string		rangeList;
					string		documentation;
					int			primaryKey;
					int			columnNo;
					bool		notNull;

					AssembleColumn(
						schemaFile,
						out domainName,
						out enumName,
						out dataType,
						out maxLength,
						out numericPrecision,
						out numericScale,
						out defaultValue,
						out rangeLow,
						out rangeHigh,
						out rangeList,
						out documentation,
						out primaryKey,
						out columnNo,
						out notNull);
					
					// A new column is Added, and a key on it flags its table's PrimaryKeyModified;
					// that lookup only finds catalog tables, because new tables are registered
					// after their columns.
					SchemaColumn	schemaColumn = columns[dataspaceName, tableName, columnName];
					if (schemaColumn == null)
					{
						schemaColumn = columns.Add(columnName,
							dataspaceName,
							tableName,
							dataType,
							maxLength,
							numericPrecision,
							numericScale,
							defaultValue,
							rangeLow,
							rangeHigh,
							rangeList,
							enumName,
							notNull,
							primaryKey,
							columnNo,
							domainName,
							documentation);
						if (primaryKey > 0)
						{
							SchemaTable schemaTable = tables[dataspaceName, tableName];
							if (schemaTable != null)
								schemaTable.PrimaryKeyModified = true;
						}
						schemaColumn.State = SchemaItemState.Added;
					}
					else if (schemaColumn.State == SchemaItemState.Added)
					{
						ParseError("Duplicate column " + dataspaceName + '.' + tableName + '.' + columnName);
					}
					else
					{
						// For a catalog column the type may only move within the date, time and
						// datetime group, or widen from Smallint to Integer, which is written
						// back; Smallint to Integer is accepted, Integer to Smallint stops the
						// parse.
						schemaColumn.State = SchemaItemState.Unchanged;
						if (schemaColumn.DataType == DataType.Date ||
							schemaColumn.DataType == DataType.Time ||
							schemaColumn.DataType == DataType.Datetime)
						{
							if (dataType != DataType.Date && dataType != DataType.Time && dataType != DataType.Datetime)
								ParseError("You cannot modify data types of existing columns (" + columnName + ")");
						}
						else if (schemaColumn.DataType == DataType.Smallint)
						{
							if (dataType == DataType.Smallint || dataType == DataType.Integer)
							{
								if (dataType == DataType.Integer)
									schemaColumn.DataType = dataType;
							}
							else
								ParseError("You cannot modify data types of existing columns (" + columnName + ")");
						}
						else if (schemaColumn.DataType != dataType)	
							ParseError("You cannot modify data types of existing columns (" + columnName + ")");

						// Gaining, losing or reordering a key flags the table; an existing column
						// means the table came from the catalog, so this lookup finds it.
						if (schemaColumn.PrimaryKey != primaryKey)
							tables[dataspaceName, tableName].PrimaryKeyModified = true;

						// All other attributes are replaced by the new definition, including the
						// column number drawn from this parse's counters.
						schemaColumn.EnumName = enumName;
						schemaColumn.MaxLength = maxLength;
						schemaColumn.NumericPrecision = numericPrecision;
						schemaColumn.NumericScale = numericScale;
						schemaColumn.DefaultValue = defaultValue;
						schemaColumn.RangeLow = rangeLow;
						schemaColumn.RangeHigh = rangeHigh;
						schemaColumn.RangeList = rangeList;
						schemaColumn.ColumnNo = columnNo;
						schemaColumn.PrimaryKey = primaryKey;
						schemaColumn.DomainName = domainName;
						schemaColumn.NotNull = notNull;
						schemaColumn.Documentation = documentation;
					}
				}
				else
				{
					ParseError("Missing right brace");
				}
			}
		}

		//================================================
		// ParseColumnsForView()
		//================================================
		
		private	void	ParseColumnsForView(
			SchemaFile      schemaFile,
			string			dataspaceName,
			string			tableName)
		{
			string		token;
			string		columnName;

			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "INCLUDE_TEMPLATE")
				{
					ParseIncludeTemplate(schemaFile, dataspaceName, tableName);
				}
				else if (token == "}")
				{
					break;
				}
				else if (token.Length > 0)
				{
					columnName = token;

					string		domainName;
					string		enumName;
					DataType	dataType;
					int			maxLength;
					int			numericPrecision;
					int			numericScale;
					string		defaultValue;
					string		rangeLow;
					string		rangeHigh;
					string		rangeList;
					string		documentation;
					int			primaryKey;
					int			columnNo;
					bool		notNull;

					AssembleColumn(
						schemaFile,
						out domainName,
						out enumName,
						out dataType,
						out maxLength,
						out numericPrecision,
						out numericScale,
						out defaultValue,
						out rangeLow,
						out rangeHigh,
						out rangeList,
						out documentation,
						out primaryKey,
						out columnNo,
						out notNull);
					
					// View columns accept the same syntax but lose defaults, ranges, key and
					// not-null. A KEY token still advances lastPrimaryKey and sets the column
					// number to that ordinal inside AssembleColumn, even though the key is cleared
					// here.
					defaultValue 	= String.Empty;
					rangeLow 		= String.Empty;
					rangeHigh 		= String.Empty;
					rangeList 		= String.Empty;
					primaryKey 		= 0;
					notNull 		= false;

					SchemaColumn	schemaColumn = columns[dataspaceName, tableName, columnName];
					if (schemaColumn == null)
					{
						schemaColumn = columns.Add(columnName,
							dataspaceName,
							tableName,
							dataType,
							maxLength,
							numericPrecision,
							numericScale,
							defaultValue,
							rangeLow,
							rangeHigh,
							rangeList,
							enumName,
							notNull,
							primaryKey,
							columnNo,
							domainName,
							documentation);
						schemaColumn.State = SchemaItemState.Added;
					}
					else if (schemaColumn.State == SchemaItemState.Added)
					{
						ParseError("Duplicate column " + dataspaceName + '.' + tableName + '.' + columnName);
					}
					else
					{
						// Type changes follow the same rules as in ParseColumns.
						schemaColumn.State = SchemaItemState.Unchanged;
						if (schemaColumn.DataType == DataType.Date ||
							schemaColumn.DataType == DataType.Time ||
							schemaColumn.DataType == DataType.Datetime)
						{
							if (dataType != DataType.Date && dataType != DataType.Time && dataType != DataType.Datetime)
								ParseError("You cannot modify data types of existing columns (" + columnName + ")");
						}
						else if (schemaColumn.DataType == DataType.Smallint)
						{
							if (dataType == DataType.Smallint || dataType == DataType.Integer)
							{
								if (dataType == DataType.Integer)
									schemaColumn.DataType = dataType;
							}
							else
								ParseError("You cannot modify data types of existing columns (" + columnName + ")");
						}
						else if (schemaColumn.DataType != dataType)	
							ParseError("You cannot modify data types of existing columns (" + columnName + ")");

						// Only sizes, column number, domain and documentation are refreshed on an
						// existing view column; its enum name and the attributes cleared above
						// stay as stored.
						schemaColumn.MaxLength = maxLength;
						schemaColumn.NumericPrecision = numericPrecision;
						schemaColumn.NumericScale = numericScale;
						schemaColumn.ColumnNo = columnNo;
						schemaColumn.DomainName = domainName;
						schemaColumn.Documentation = documentation;
					}
				}
				else
				{
					ParseError("Missing right brace");
				}
			}
		}

		//================================================
		// ParseRelationships()
		//================================================
		
		private	void	ParseRelationships(
			SchemaFile	schemaFile,
			string		dataspaceName,
			string		tableName)
		{
			int		i;
			string	token;
			string	parentDataspaceName;
			string	parentTableName;
			string	relationshipName;
			string	indexName;
			string[]	columnNames = new string[16];
			string	documentation = String.Empty;

			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "}")
				{
					break;
				}
				
				// Each entry reads name AS column [, column ...] REFERENCES dataspace.table ; with
				// at most 16 child columns.
				relationshipName = token;
				token = schemaFile.Lex();
				if (token != "AS")
					ParseError("Syntax error in relationship expression");
				// Unused slots are empty strings, so a two-column relationship is passed as two
				// names followed by fourteen empty entries.
				i = 0;
				for (; i < 16; i++)
					columnNames[i] = String.Empty;

				for (i = 0; i < 16; i++)
				{
					token = schemaFile.Lex();
					if (token == "REFERENCES")
						break;
					columnNames[i] = token;
					// Record meta-data names pass without a check; any other column must already
					// be stored for this table, from the catalog or an earlier COLUMNS section.
					if (!Domain.IsRecordMetaData(token))
					{
						if (columns[dataspaceName, tableName, token] == null)
							ParseError("Column " + token + " in relationship " + relationshipName + " not defined in table " + dataspaceName + "." + tableName);
					}
					token = schemaFile.Lex();
					if (token == "REFERENCES") break;
					else if (token != ",")
						ParseError("Syntax error in relationship");
				}
				// The loop only runs out when a comma follows the sixteenth column; one more token
				// is read and the check below fails, so sixteen columns is the limit.
				if (i == 16)
					token = schemaFile.Lex();

				if (token != "REFERENCES" || i == 16)
					ParseError("Syntax error in relationship");
				else
				{
					// Parent dataspace and table are taken as written and not checked against
					// known tables here.
					parentDataspaceName = schemaFile.Lex();
					token = schemaFile.Lex();					// Period
					if (token != ".")
						ParseError("Missing period");
					parentTableName = schemaFile.Lex();
					token = schemaFile.Lex();					// Semicolon
					if (token != ";")
						ParseError("Missing semicolon");

					// Keyed by child dataspace, table and relationship name. A new relationship
					// gets a generated index name, e.g. XFK_1001 when indexCount was 1000; an
					// existing one keeps its stored index name and takes the new parent and
					// columns.
					SchemaRelationship	schemaRelationship = relationships[dataspaceName, tableName, relationshipName];
					if (schemaRelationship == null)
					{
						indexName = "XFK_" + (++indexCount).ToString();
						schemaRelationship = relationships.Add(
							relationshipName,
							dataspaceName,
							tableName,
							parentDataspaceName,
							parentTableName,
							indexName,
							columnNames,
							documentation);
						schemaRelationship.State = SchemaItemState.Added;
					}
					else if (schemaRelationship.State == SchemaItemState.Added)
					{
						ParseError("Relationship " + relationshipName + " already exists in " + dataspaceName + "." + tableName);
					}
					else
					{
							schemaRelationship.State = SchemaItemState.Unchanged;
							schemaRelationship.ParentDataspaceName = parentDataspaceName;
							schemaRelationship.ParentTableName = parentTableName;
							schemaRelationship.ColumnNames = columnNames;
							schemaRelationship.Documentation = documentation;
					}
				}
			}
		}

		//================================================
		// ParseEnumeration()
		//================================================

		private	void	ParseEnumeration(SchemaFile schemaFile)
		{
			string		token;
			string	domainName;
			string	symbolicName;
			string	userValue;
			int		numericValue;

			// Syntax is ENUMERATE domain { number, SYMBOL, value; ... }. Entries are keyed by
			// domain and number, so the same number twice in one parse is a duplicate, while a
			// repeated symbol is not checked.
			domainName = schemaFile.Lex();
			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "}")
				{
					break;
				}

				numericValue = Convert.ToInt32(token);

				// Comma
				token = schemaFile.Lex();
				if (token != ",")
					ParseError("Syntax error");
				symbolicName = schemaFile.Lex();

				// Comma
				token = schemaFile.Lex();
				if (token != ",")
					ParseError("Syntax error");
				userValue = schemaFile.Lex();

				token = schemaFile.Lex();					// Semicolon
				if (token != ";")
					ParseError("Missing semicolon");

				SchemaEnumeration schemaEnumeration = enumerations[domainName, numericValue];
				if (schemaEnumeration == null)
				{
					schemaEnumeration = enumerations.Add(domainName, symbolicName, numericValue, userValue);
					schemaEnumeration.State = SchemaItemState.Added;
				}
				else if (schemaEnumeration.State == SchemaItemState.Added)
				{
					ParseError("Duplicate enumeration " + domainName + "::" + symbolicName);
				}
				else
				{
					schemaEnumeration.State = SchemaItemState.Unchanged;
					schemaEnumeration.SymbolicName = symbolicName;
					schemaEnumeration.UserValue = userValue;
				}
				// The domain must come from an earlier DOMAIN statement or the catalog. The check
				// runs after the entry is stored, and marking the domain IsEnum is what makes
				// AssembleColumn give columns of that domain an enum name.
				if (domains[domainName] == null)
					ParseError("Missing domain definition for " + domainName);
				domains[domainName].IsEnum = true;
			}
		}

		//================================================
		// ParseExec()
		//================================================
		
		private	void	ParseExec(SchemaFile schemaFile)
		{
			string	token;
			string	provider;
			string	command;
			bool	runBefore = false;

			// Syntax is EXECUTE [BEFORE|AFTER] ON provider command ; and leaving out both BEFORE
			// and AFTER means after.
			token = schemaFile.Lex();
			if (token == "BEFORE")
			{
				runBefore = true;
				token = schemaFile.Lex();
			}
			else if (token == "AFTER")
			{
				runBefore = false;
				token = schemaFile.Lex();
			}
			if (token != "ON")
				ParseError("Syntax error");

			provider = schemaFile.Lex();
			command = schemaFile.Lex();
			token = schemaFile.Lex();
			// The provider must be one of the four names listed; because the lexer uppercases
			// unquoted words, it may be written in any case.
			if (provider != "SQLSERVER" && provider != "ORACLE" && provider != "SQLBASE" && provider != "ALL")
				ParseError("Syntax error");
			if (token != ";")
				ParseError("Syntax error");

			// Statements are numbered in source order across all files, e.g. the third EXECUTE or
			// RUN is stored as "00003".
			this.lastStatementNo++;
			SchemaStatement statement = statements.Add(
				this.lastStatementNo.ToString("00000"),
				provider, command, runBefore);
			// Later DATA statements attach their rows to this statement.
			currentStatement = statement;
		}

		//================================================
		// ParseRun()
		//================================================
		
		private	void	ParseRun(SchemaFile	schemaFile)
		{
			string	token;
			string	command;
			string	providers;
			bool	runBefore = false;

			// Syntax is RUN [BEFORE|AFTER] command IN providers ; and the entry is stored with
			// provider "TRANSACTION" and the command and provider list joined by a comma, e.g. RUN
			// post IN all; gives "POST,ALL".
			token = schemaFile.Lex();
			if (token == "BEFORE")
			{
				runBefore = true;
				token = schemaFile.Lex();
			}
			else if (token == "AFTER")
			{
				runBefore = false;
				token = schemaFile.Lex();
			}
			command = token;
			token = schemaFile.Lex();
			if (token != "IN")
				ParseError("Syntax Error");
			token = schemaFile.Lex();
			providers = token;
			token = schemaFile.Lex();
			if (token != ";")
				ParseError("Syntax error");

			this.lastStatementNo++;
			SchemaStatement statement = statements.Add(
				this.lastStatementNo.ToString("00000"),
				"TRANSACTION", command + "," + providers, runBefore);
			currentStatement = statement;
		}

		//================================================
		// ParseExecData()
		//================================================
		
		private	void	ParseExecData(SchemaFile schemaFile)
		{
			string	token;
			string	data;

			// Syntax is DATA value ; and the row goes to the statement of the latest EXECUTE or
			// RUN. Row keys come from one count shared by all statements, so two rows under the
			// first statement and one under the second get 00001, 00002 and 00003.
			data = schemaFile.Lex();
			token = schemaFile.Lex();
			if (token != ";")
				ParseError("Missing semicolon");

			this.lastDataRowNo++;
			currentStatement.DataRows.Add(this.lastDataRowNo.ToString("00000"), data);
		}

		//================================================
		// ParseIndexes()
		//================================================
		
		private	void	ParseIndexes(
			SchemaFile	schemaFile,
			string		dataspaceName,
			string		tableName)
		{
			int		i;
			string	token;
			string	indexName;
			string[]	columnNames = new string[16];
			bool	isUnique;
			string	documentation = String.Empty;

			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "}")
				{
					break;
				}

				// Each entry reads name AS [UNIQUE] column [, column ...] ; with at most 16
				// columns; UNIQUE is recognised only before the first column.
				indexName = token;
				token = schemaFile.Lex();
				if (token != "AS")
					ParseError("Syntax error");
				token = schemaFile.Lex();
				i = 0;
				for (; i < 16; i++)
					columnNames[i] = String.Empty;

				i = 0;
				isUnique = false;
				// The first column token is already read; each pass stores one column, reads the
				// separator and, after a comma, reads the next column.
				while (i < 16)
				{
					if (i == 0 && token == "UNIQUE")
					{
						isUnique = true;
						token = schemaFile.Lex();
					}

					columnNames[i++] = token;

					// Columns must already be stored for this table unless they are record
					// meta-data, so ADDITIONAL_INDEXES has to follow COLUMNS.
					if (!Domain.IsRecordMetaData(token))
					{
						if (columns[dataspaceName, tableName, token] == null)
							ParseError("Column in index not defined");
					}
					token = schemaFile.Lex();
					if (token == ";") break;
					else if (token != ",")
						ParseError("Syntax error");
					token = schemaFile.Lex();
				}
				// Reached only when a comma follows the sixteenth column, which then fails the
				// check below.
				if (i == 16)
					token = schemaFile.Lex();

				if (token != ";" || i == 16)
					ParseError("Syntax error");
				else
				{
					// Index names are looked up on their own, so a name counts as a duplicate
					// across all tables; a catalog index with this name is taken over by this
					// table and gets the new columns and uniqueness.
					SchemaIndex	schemaIndex = indexes[indexName];
					if (schemaIndex == null)
					{
						schemaIndex = indexes.Add(
							indexName,
							dataspaceName,
							tableName,
							isUnique,
							columnNames,
							documentation);
						schemaIndex.State = SchemaItemState.Added;
					}
					else if (schemaIndex.State == SchemaItemState.Added)
					{
						ParseError("Duplicate index " + indexName);
					}
					else		// This could be an index lost during DROP/CREATE processs
					{
						schemaIndex.State = SchemaItemState.Unchanged;
						schemaIndex.DataspaceName = dataspaceName;
						schemaIndex.TableName = tableName;
						schemaIndex.IsUnique = isUnique;
						schemaIndex.ColumnNames = columnNames;
						schemaIndex.Documentation = documentation;
					}
				}
			}
		}

		//================================================
		// ParseIncludeTemplate()
		//================================================
		
		private	void	ParseIncludeTemplate(
			SchemaFile      schemaFile,
			string			dataspaceName,
			string			tableName)
		{
			string		templateName;
			string		token;
			string		useNamePrefix = String.Empty;

			// Syntax is INCLUDE_TEMPLATE name [PREFIX p] ; and a name with no stored template adds
			// nothing.
			templateName = schemaFile.Lex();

			token = schemaFile.Lex();
			if (token == "PREFIX")
			{
				useNamePrefix = schemaFile.Lex();
				token = schemaFile.Lex();
			}
			if (token != ";")
				ParseError("Missing semicolon");

			// Insert columns

			foreach (SchemaTemplateColumn schemaTemplateColumn in templateColumns)
			{
				if (schemaTemplateColumn.TemplateName == templateName)
				{
					string	columnName;

					// With PREFIX the column name becomes prefix, underscore, template column
					// name: PREFIX bill on template column CITY gives BILL_CITY, the prefix
					// uppercased by the lexer unless quoted.
					if (useNamePrefix.Length > 0)
						columnName = useNamePrefix + '_' + schemaTemplateColumn.ColumnName;
					else
						columnName = schemaTemplateColumn.ColumnName;

					// Template columns are numbered from the table's lastColumnNo in template
					// order, ignoring the number stored with the template. A column already Added
					// in this parse is left untouched and raises no error.
					SchemaColumn	schemaColumn = columns[dataspaceName, tableName, columnName];
					if (schemaColumn == null)
					{
						schemaColumn = columns.Add(columnName,
							dataspaceName,
							tableName,
							schemaTemplateColumn.DataType,
							schemaTemplateColumn.MaxLength,
							schemaTemplateColumn.NumericPrecision,
							schemaTemplateColumn.NumericScale,
							schemaTemplateColumn.DefaultValue,
							schemaTemplateColumn.RangeLow,
							schemaTemplateColumn.RangeHigh,
							schemaTemplateColumn.RangeList,
							schemaTemplateColumn.EnumName,
							schemaTemplateColumn.NotNull,
							schemaTemplateColumn.PrimaryKey,
							++lastColumnNo,
							schemaTemplateColumn.DomainName,
							schemaTemplateColumn.Documentation);
						schemaColumn.State = SchemaItemState.Added;
					}
					else if (schemaColumn.State != SchemaItemState.Added)
					{
						// An existing catalog column must have exactly the template's type,
						// without the date and Smallint allowances ParseColumns makes.
						if (schemaColumn.DataType != schemaTemplateColumn.DataType)
							ParseError("You cannot modify data types of existing columns (" + columnName + ")");

						schemaColumn.State = SchemaItemState.Unchanged;
						schemaColumn.EnumName = schemaTemplateColumn.EnumName;
						schemaColumn.MaxLength = schemaTemplateColumn.MaxLength;
						schemaColumn.NumericPrecision = schemaTemplateColumn.NumericPrecision;
						schemaColumn.NumericScale = schemaTemplateColumn.NumericScale;
						schemaColumn.DefaultValue = schemaTemplateColumn.DefaultValue;
						schemaColumn.RangeLow = schemaTemplateColumn.RangeLow;
						schemaColumn.RangeHigh = schemaTemplateColumn.RangeHigh;
						schemaColumn.RangeList = schemaTemplateColumn.RangeList;
						schemaColumn.DomainName = schemaTemplateColumn.DomainName;
						schemaColumn.NotNull = schemaTemplateColumn.NotNull;
						schemaColumn.Documentation = schemaTemplateColumn.Documentation;
						// Existing columns are renumbered too, each taking the next value from the
						// counter.
						schemaColumn.ColumnNo = ++lastColumnNo;
					}
				}
			}
			// Template relationships use the template's column names without the prefix; a new one
			// gets a generated XFK_ index name as in ParseRelationships.
			foreach (SchemaTemplateRelationship schemaTemplateRelationship in templateRelationships)
			{
				if (schemaTemplateRelationship.TemplateName == templateName)
				{
					SchemaRelationship	schemaRelationship = relationships[dataspaceName, tableName, schemaTemplateRelationship.RelationshipName];
					if (schemaRelationship == null)
					{
						string indexName = "XFK_" + (++indexCount).ToString();
						schemaRelationship = relationships.Add(
							schemaTemplateRelationship.RelationshipName,
							dataspaceName,
							tableName,
							schemaTemplateRelationship.ParentDataspaceName,
							schemaTemplateRelationship.ParentTableName,
							indexName,
							schemaTemplateRelationship.ColumnNames,
							schemaTemplateRelationship.Documentation);
						schemaRelationship.State = SchemaItemState.Added;
					}
					else if (schemaRelationship.State == SchemaItemState.Added)
					{
						ParseError("Relationship " + schemaTemplateRelationship.RelationshipName + " already exists in " + dataspaceName + "." + tableName);
					}
					else
					{
						schemaRelationship.State = SchemaItemState.Unchanged;
						schemaRelationship.ParentDataspaceName = schemaTemplateRelationship.ParentDataspaceName;
						schemaRelationship.ParentTableName = schemaTemplateRelationship.ParentTableName;
						schemaRelationship.ColumnNames = schemaTemplateRelationship.ColumnNames;
						schemaRelationship.Documentation = schemaTemplateRelationship.Documentation;
					}
				}
			}
		}

		//================================================
		// ParseTemplateDocumentation()
		//================================================
		
		private	void	ParseTemplateDocumentation(
			SchemaFile	schemaFile,
			string		templateName,
			out string	documentation)
		{
			string	token;
			StringBuilder	documentationBuilder = new StringBuilder();

			// Builds the text with the same brace-delimited joining as ParseDocumentation.
			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");
			do
			{
				token = schemaFile.Lex();
				if (token == "}")
					break;
				else if (token.Length > 0)
				{
					if (documentationBuilder.Length > 0)
						documentationBuilder.Append(' ');
					documentationBuilder.Append(token);
				}
				else
					ParseError("Missing right brace");
			}
			while (true);

			documentation = documentationBuilder.ToString();
		}

		//================================================
		// ParseTemplateColumns()
		//================================================
		
		private	void	ParseTemplateColumns(
			SchemaFile		schemaFile,
			string			templateName)
		{
			string		token;
			string		columnName;

			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "}")
				{
					break;
				}
				else if (token.Length > 0)
				{
					// Same entry syntax as ParseColumns, stored under the template name instead of
					// a table.
					columnName = token;

					string		domainName;
					string		enumName;
					DataType	dataType;
					int			maxLength;
					int			numericPrecision;
					int			numericScale;
					string		defaultValue;
					string		rangeLow;
					string		rangeHigh;
					string		rangeList;
					string		documentation;
					int			primaryKey;
					int			columnNo;
					bool		notNull;

					AssembleColumn(
						schemaFile,
						out domainName,
						out enumName,
						out dataType,
						out maxLength,
						out numericPrecision,
						out numericScale,
						out defaultValue,
						out rangeLow,
						out rangeHigh,
						out rangeList,
						out documentation,
						out primaryKey,
						out columnNo,
						out notNull);

					// Templates may not declare keys, so every column copied from a template has
					// primary key 0.
					if (primaryKey != 0)
						ParseError("Primary key not allowed in template specification");

					// The column number AssembleColumn drew from lastColumnNo is stored, but
					// ParseIncludeTemplate assigns fresh numbers when the template is used.
					templateColumns.Add(templateName,
						columnName,
						dataType,
						maxLength,
						numericPrecision,
						numericScale,
						defaultValue,
						rangeLow,
						rangeHigh,
						rangeList,
						enumName,
						notNull,
						primaryKey,
						columnNo,
						domainName,
						documentation);
				}
				else
				{
					ParseError("Missing right brace");
				}
			}
		}

		//================================================
		// ParseTemplateRelationships()
		//================================================
		
		private	void	ParseTemplateRelationships(
			SchemaFile	schemaFile,
			string		templateName)
		{
			int		i;
			string	token;
			string	parentDataspaceName;
			string	parentTableName;
			string	relationshipName;
			string[] columnNames = new string[16];
			string documentation = String.Empty;

			// Same syntax as ParseRelationships, but column names are not checked because a
			// template has no table; ParseIncludeTemplate does not check them either.
			token = schemaFile.Lex();
			if (token != "{")
				ParseError("Missing left brace");

			while (true)			// Loop until error or end-of-file found
			{
				token = schemaFile.Lex();
				if (token == "}")
				{
					break;
				}

				relationshipName = token;
				token = schemaFile.Lex();
				if (token != "AS")
					ParseError("Syntax error in relationship declaration");
				i = 0;
				for (; i < 16; i++)
					columnNames[i] = String.Empty;

				i = 0;
				while (i < 16)
				{
					token = schemaFile.Lex();
					if (token == "REFERENCES")
						break;
					columnNames[i++] = token;
					token = schemaFile.Lex();
					if (token == "REFERENCES")
						break;
					else if (token != ",")
						ParseError("Syntax error in relationship");
				}
				// Unlike ParseRelationships, the final check here only tests that the token is
				// REFERENCES.
				if (i == 16)
					token = schemaFile.Lex();

				if (token != "REFERENCES")
					ParseError("Syntax error in relationship declaration");
				else
				{
					parentDataspaceName = schemaFile.Lex();
					token = schemaFile.Lex();					// Period
					if (token != ".")
						ParseError("Missing period");
					parentTableName = schemaFile.Lex();
					token = schemaFile.Lex();					// Semicolon
					if (token != ";")
						ParseError("Missing semicolon");

					templateRelationships.Add(
						templateName,
						relationshipName,
						columnNames,
						parentDataspaceName,
						parentTableName,
						documentation);
				}
			}
		}

		//================================================
		// ParseDomain()
		//================================================
		
		private	void	ParseDomain(SchemaFile schemaFile)
		{
			int		i;
			string[] tokens = new string[20];
			DataType		dataType;
			int			maxLength;
			int			numericPrecision;
			int			numericScale;
			string	defaultValue = String.Empty;
			string	rangeLow = String.Empty;
			string	rangeHigh = String.Empty;
			string	rangeList = String.Empty;
			string	documentation = String.Empty;
			string	domainName;

			i = 0;
			for (; i < 20; i++)
				tokens[i] = String.Empty;

			// Reads DOMAIN name type [, default [, low [, high [, list]]]] ; into at most 20
			// slots. Two-word forms (SMALL INTEGER, BIG INTEGER, TEXT BLOB, BINARY BLOB, NOT NULL)
			// are merged into the first slot and i steps back, so the next token overwrites the
			// second word.
			i = 0;
			for (; i < 20; i++)
			{
				tokens[i] = schemaFile.Lex();
				if (i > 0 && tokens[i-1] == "SMALL" && tokens[i] == "INTEGER")
				{
					tokens[i-1] = "SMALLINTEGER";
					i--;
				}
				if (i > 0 && tokens[i-1] == "BIG" && tokens[i] == "INTEGER")
				{
					tokens[i-1] = "BIGINTEGER";
					i--;
				}
				if (i > 0 && tokens[i-1] == "TEXT" && tokens[i] == "BLOB")
				{
					tokens[i-1] = "TEXT";
					i--;
				}
				if (i > 0 && tokens[i-1] == "BINARY" && tokens[i] == "BLOB")
				{
					tokens[i-1] = "BINARY";
					i--;
				}
				if (i > 0 && tokens[i-1] == "NOT" && tokens[i] == "NULL")
				{
					tokens[i-1] = "NOTNULL";
					i--;
				}

				// When the semicolon arrives, i becomes the token count including it.
				if (tokens[i] == ";")
				{
					i++;
					break;
				}
			}

			// At least name, type and semicolon are required.
			if (i < 3)
				ParseError("Syntax error");
			if (tokens[i-1] != ";")
				ParseError("Missing semicolon");

			ParseDataType(tokens[1], out dataType, out maxLength, out numericPrecision, out numericScale);
			// Blanking the semicolon's slot stops the field checks below, which end at the first
			// empty slot.
			tokens[i-1] = String.Empty;

			// Values sit at odd positions 3, 5, 7 and 9, each after a comma: AMOUNT DECIMAL(10,2),
			// 0, 0, 1000; gives default 0, low 0, high 1000, no list. An empty field, as in X
			// INTEGER, , 5;, puts a comma in a value slot; index steps back one, so the next step
			// reaches 5 and stores it as range low.
			int		index = 3;
			if (tokens[index].Length > 0)
			{
				if (tokens[index - 1] != ",") ParseError("Missing comma");
				if (tokens[index] == ",")
					index--;
				else
					defaultValue = tokens[index];
				index = index + 2;
			}
			if (tokens[index].Length > 0)
			{
				if (tokens[index - 1] != ",") ParseError("Missing comma");
				if (tokens[index] == ",")
					index--;
				else
					rangeLow = tokens[index];
				index = index + 2;
			}
			if (tokens[index].Length > 0)
			{
				if (tokens[index - 1] != ",") ParseError("Missing comma");
				if (tokens[index] == ",")
					index--;
				else
					rangeHigh = tokens[index];
				index = index + 2;
			}
			if (tokens[index].Length > 0)
			{
				if (tokens[index - 1] != ",") ParseError("Missing comma");
				if (tokens[index] == ",")
					index--;
				else
					rangeList = tokens[index];
				index = index + 2;
			}
			domainName = tokens[0];

			// Merged like other items; an existing domain keeps its data type and IsEnum flag,
			// takes the new sizes, default and ranges, and its documentation becomes empty because
			// DOMAIN statements carry none.
			SchemaDomain	schemaDomain = domains[domainName];
			if (schemaDomain == null)
			{
				schemaDomain = domains.Add(domainName, dataType,
					maxLength, numericPrecision, numericScale,
					defaultValue, rangeLow, rangeHigh, rangeList, false,
					documentation);
				schemaDomain.State = SchemaItemState.Added;
			}
			else if (schemaDomain.State == SchemaItemState.Added)
			{
				ParseError("Duplicate domain " + domainName);
			}
			else
			{
				schemaDomain.State = SchemaItemState.Unchanged;
				schemaDomain.MaxLength = maxLength;
				schemaDomain.NumericPrecision = numericPrecision;
				schemaDomain.NumericScale = numericScale;
				schemaDomain.DefaultValue = defaultValue;
				schemaDomain.RangeLow = rangeLow;
				schemaDomain.RangeHigh = rangeHigh;
				schemaDomain.RangeList = rangeList;
				schemaDomain.Documentation = documentation;
			}
		}

		//================================================
		// AssembleColumn()
		//================================================
		
		private	void	AssembleColumn(
			SchemaFile		schemaFile,
			out string      domainName,
			out string		enumName,
			out DataType	dataType,
			out int			maxLength,
			out int			numericPrecision,
			out int			numericScale,
			out string		defaultValue,
			out string		rangeLow,
			out string		rangeHigh,
			out string		rangeList,
			out string		documentation,
			out int			primaryKey,
			out int			columnNo,
			out bool		notNull)
		{
			int		i;
			string[] tokens = new string[10];

			i = 0;
			for (; i < 10; i++)
				tokens[i] = String.Empty;

			// Reads the tokens after the column name up to the semicolon, at most 10, merging
			// two-word forms as ParseDomain does. The layout is type or domain, then an optional
			// default, KEY and NOT NULL in any order, commas allowed between them, then one
			// documentation token just before the semicolon.
			i = 0;
			for (; i < 10; i++)
			{
				tokens[i] = schemaFile.Lex();
				if (i > 0 && tokens[i-1] == "SMALL" && tokens[i] == "INTEGER")
				{
					tokens[i-1] = "SMALLINTEGER";
					i--;
				}
				if (i > 0 && tokens[i-1] == "BIG" && tokens[i] == "INTEGER")
				{
					tokens[i-1] = "BIGINTEGER";
					i--;
				}
				if (i > 0 && tokens[i-1] == "TEXT" && tokens[i] == "BLOB")
				{
					tokens[i-1] = "TEXT";
					i--;
				}
				if (i > 0 && tokens[i-1] == "BINARY" && tokens[i] == "BLOB")
				{
					tokens[i-1] = "BINARY";
					i--;
				}
				if (i > 0 && tokens[i-1] == "NOT" && tokens[i] == "NULL")
				{
					tokens[i-1] = "NOTNULL";
					i--;
				}
				if (tokens[i] == ";")
				{
					i++;
					break;
				}
			}

			// Type, documentation and semicolon are the minimum, and the last token before the
			// semicolon is always taken as documentation: INTEGER KEY; records KEY as
			// documentation and no key.
			if (i < 3)
				ParseError("Syntax error");
			if (tokens[i-1] != ";")
				ParseError("Missing semicolon");

			enumName = String.Empty;

			// The first token is tried as a domain name first; a domain supplies type, sizes,
			// default and ranges, and its own name as enum name when ENUMERATE marked it.
			// Otherwise the token is parsed as a data type.
			SchemaDomain	schemaDomain = domains[tokens[0]];
			if (schemaDomain != null)
			{
				domainName = schemaDomain.Name;
				dataType = schemaDomain.DataType;
				maxLength = schemaDomain.MaxLength;
				numericPrecision = schemaDomain.NumericPrecision;
				numericScale = schemaDomain.NumericScale;
				defaultValue = schemaDomain.DefaultValue;
				rangeLow = schemaDomain.RangeLow;
				rangeHigh = schemaDomain.RangeHigh;
				rangeList = schemaDomain.RangeList;
				if (schemaDomain.IsEnum)
					enumName = schemaDomain.Name;
			}
			else
			{
				domainName = String.Empty;
				ParseDataType(tokens[0], out dataType, out maxLength, out numericPrecision, out numericScale);
				defaultValue = String.Empty;
				rangeLow = String.Empty;
				rangeHigh = String.Empty;
				rangeList = String.Empty;
			}

			primaryKey = 0;
			columnNo = 0;
			notNull = false;

			// Walks backwards from the token before the documentation to the one after the type,
			// skipping commas; any token other than NOTNULL or KEY becomes the default, and the
			// leftmost one wins. INTEGER KEY NOT NULL, 'Order id'; as a table's first key gives
			// key 1, column number 1, not null.
			i -= 2;
			documentation = tokens[i--];
			for (; i > 0; i--)
			{	// Skip any reserved works
				if (tokens[i] != ",")
				{
					if (tokens[i] == "NOTNULL")
						notNull = true;
					else if (tokens[i] == "KEY")
					{
						primaryKey = ++lastPrimaryKey;
						columnNo = primaryKey;		// Primary key ordinals are always the same as their column no's
					}
					else
						// If this isn't a reserved word, it must a default value
						defaultValue = tokens[i];
				}
			}
			// Non-key columns take the next number, 17 for the first one in a table.
			if (columnNo == 0)
				columnNo = ++lastColumnNo;
		}

		//================================================
		// GetVersionComponents()
		//================================================
		
		private	static bool	GetVersionComponents(
			string		version,
			out	int		outV,
			out int		outM,
			out int		outR)
		{
			// Splits V.M.R with Lex, dots acting as separators, and accepts only three parts each
			// from 0 to 99, leaving all outputs zero otherwise; 1.2 fails on the missing second
			// dot and 1.100.0 fails the range check.
			outV = 0;
			outM = 0;
			outR = 0;
			int		v = 0;
			int		m = 0;
			int		r = 0;
			Lex		lex = new Lex(version);

			lex.DotIsSeparator = true;
			v = Convert.ToInt32(lex.Next());
			if (lex.Next() != ".")
				return(false);
			m = Convert.ToInt32(lex.Next());
			if (lex.Next() != ".")
				return(false);
			r = Convert.ToInt32(lex.Next());

			if (v >= 0 && v < 100 && m >= 0 && m < 100 && r >= 0 && r < 100)
			{
				outV = v;
				outM = m;
				outR = r;
				return(true);
			}
			return(false);
		}

		public	static bool	IsValidVersion(string version)
		{
			int			v;
			int			m;
			int			r;

			return (GetVersionComponents(version, out v, out m, out r));
		}

		public	static int	CompareVersion(
			string		lhs,
			string		rhs)
		{
			int			lhsV;
			int			lhsM;
			int			lhsR;
			int			rhsV;
			int			rhsM;
			int			rhsR;

			// Returns 1 when either side is invalid, so an invalid version compares as greater.
			if (!GetVersionComponents(lhs, out lhsV, out lhsM, out lhsR))
				return(1);

			if (!GetVersionComponents(rhs, out rhsV, out rhsM, out rhsR))
				return(1);

			// Packs each version into one number with two decimal digits per part, which keeps the
			// order given the 0 to 99 range: 1.2.3 becomes 10203 and 1.10.0 becomes 11000, so
			// comparing them returns a negative value.
			int			vL = lhsV * 10000 + lhsM * 100 + lhsR;
			int			vR = rhsV * 10000 + rhsM * 100 + rhsR;

			return (vL.CompareTo(vR));
		}

		//================================================
		// SchemaFile Object
		//================================================
		
		private class SchemaFile
		{
			/// <summary>
			/// Lexer over one open file: Read supplies characters line by line, LexRaw builds raw
			/// tokens, and Lex applies the # directives. Starting with an empty line text makes the
			/// first Read fetch the first line.
			/// </summary>
			string		lineText = String.Empty;

			public SchemaFile(SchemaParser schemaParser, string fileName)
			{
				this.fileName = fileName;
				this.schemaParser = schemaParser;
				streamReader = new StreamReader(fileName);
			}

			public void Close()
			{
				streamReader.Close();
			}

			public string FileName { get { return fileName; } }

			public string LineText { get { return lineText; } }

			public int LineNo { get { return lineNo; } }

			public int ColumnNo { get { return columnNo; } }

			public int StartingColumnNo { get { return startingColumnNo; } }

			//================================================
			// Read()
			//================================================
			
			private	char	Read()
			{
				// When the current line is used up, the next line is fetched and '\n' is returned
				// in its place, so each line start reads as whitespace and an empty line yields
				// just that '\n'; lineNo counts fetched lines from 1. At end of stream lineText
				// stays null and every call returns '\0'.
				if(lineText != null && columnNo == lineText.Length)
				{
					lineText = this.streamReader.ReadLine();
					columnNo = 0;
					lineNo++;
					if(lineText != null)
						return('\n');
				}
				if(lineText == null)
					return('\0');
				return(lineText[columnNo++]);
			}

			private	string	LexRaw()
			{
				StringBuilder	result = new StringBuilder();
				char			ch = (char) 0;
				bool			skip;
				bool			isComment = false;
				bool			checkForEndComment = false;
				
				// This status variable is set if a single character got pushed back into this class.
				// If it is set, this character must be preferentially read.

				if (this.last != (char) 0)
				{
					ch = this.last;
					this.last = (char) 0;
					skip = false;
				}
				else
					skip = true;

				// Skip leading whitespace, and comments
				
				while (skip)
				{
					ch = this.Read();

					if (isComment && ch == '/')
					{
						do
						{
							ch = this.Read();
						}
						while (ch != (char) 0 && ch != '\n');
						isComment = false;
					}
					else if (isComment && ch == '*')
					{
						checkForEndComment = false;
						while (true)
						{
							ch = this.Read();
							if (ch == (char) 0)			// EOF
								break;
							if (ch == '*')
								checkForEndComment = true;
							else 
							{
								if (checkForEndComment && ch == '/')
									break;
								checkForEndComment = false;
							}
						}
						isComment = false;
						ch = ' ';		// Will be skipped below
					}
					if (ch == (char) 0)				// End-of-File
						return(String.Empty);
					else if (ch == '/')
						isComment = true;
					else if (!Char.IsWhiteSpace(ch))
						skip = false;
				}

				// Taken after the first token character was read, so it is the 1-based column of
				// that character, which ParseError reports.
				this.startingColumnNo = this.columnNo;

				do
				{
					switch (ch)
					{
						// Quoted strings, with either quote character, are returned without the
						// quotes and without uppercasing, so quoting keeps letter case, dots and
						// spaces; there is no escape character, and end of file closes an
						// unterminated string.
						case '"':	// Delimited string
							while (true)
							{
								ch = this.Read();
								if (ch == '\0')
									break;
								else if (ch == '"')
									break;
								result.Append(ch);
							}
							return(result.ToString());
						case '\'':	// Delimited string
							while (true)
							{
								ch = this.Read();
								if (ch == '\0')
									break;
								else if (ch == '\'')
									break;
								result.Append(ch);
							}
							return(result.ToString());
						// A parenthesized run keeps both parentheses and its letter case and is
						// appended to any word already built, so CHARACTER(20) stays one token for
						// ParseDataType.
						case '(':	// Parenthesized string
							result.Append(ch);
							while (true)
							{
								ch = this.Read();
								if (ch == '\0')
									break;
								else if (ch == ')')
									break;
								result.Append(ch);
							}
							result.Append(ch);
							return(result.ToString());
						default:
							// A token starting with a sign or digit is a numeral of digits and
							// dots, so 1.2.3 and -5 are single tokens; of the characters that end
							// it, only a comma or semicolon is pushed back for the next call.
							if (result.Length == 0)				// Numeral
							{
								if (ch == '-' || ch == '+' || Char.IsDigit(ch))
								{
									result.Append(ch);
									while (true)
									{
										ch = this.Read();
										if (ch == (char) 0 || (ch != '.' && !Char.IsDigit(ch)))
											break;
										result.Append(ch);
									}
									if (ch == ',' || ch == ';')
										this.last = ch;
									return(result.ToString());
								}
							}
							// A comma, semicolon or dot is a token of its own, or ends the word
							// before it and is pushed back, so NAME.TABLE lexes as NAME, ".",
							// TABLE.
							if (ch == ',' || ch == ';' || ch == '.')
							{
								if (result.Length == 0)
									result.Append(ch);
								else
									this.last = ch;
								return(result.ToString());
							}
							if (Char.IsWhiteSpace(ch))
								return(result.ToString());
							// Every other character is uppercased, which is why keywords and names
							// are compared in upper case throughout the parser.
							result.Append(Char.ToUpper(ch));
							ch = this.Read();
							break;
					}
				}
				while (ch != '\0');

				return(result.ToString());
			}

			private StreamReader	streamReader;
			private string			fileName;
			private	int				startingColumnNo;
			private int				columnNo;
			private	int				lineNo;
			/// <summary>
			/// One flag pair per file, so #IF blocks do not nest: any #ENDIF clears both.
			/// </summary>
			private	bool			skipInput;
			private	bool			ifActive;
			/// <summary>
			/// Single pushed-back character; (char) 0 means none is pending.
			/// </summary>
			private	char			last;
			private SchemaParser	schemaParser;

			public	string	Lex()
			{
				string	token;
				// Defaults, restored for each #IFVERSION: comparison LE against the dataspace
				// SHARED.
				string	such = "LE";
				string	slocation = "SHARED";

				while (true)
				{
					// Loops until it gets a raw token that is neither a directive nor inside a
					// skipped block.
					token = LexRaw();

					// #IFVERSION [OF dataspace] [operator] version compares the dataspace's
					// catalog version, or 0.0.0 when no such dataspace is stored, with the given
					// version.
					if (token == "#IFVERSION")
					{
						such = "LE";
						slocation = "SHARED";
						token = LexRaw();
						if (token == "OF")
						{
							token = LexRaw();
							slocation = token.ToUpper();
							token = LexRaw();
						}
						if (token == "GT" || token == "LT" ||
							token == "GE" || token == "LE" ||
							token == "EQ" || token == "NE" ||
							token == ">" || token == "<" ||
							token == ">=" || token == "<=" ||
							token == "==" || token == "!=" ||
							token == "<>")
						{
							such = token;
							token = LexRaw();
						}
						if (!SchemaParser.IsValidVersion(token))
							schemaParser.ParseError("Invalid version specification");

						SchemaDataspace cd = schemaParser.Dataspaces[slocation];
						string	currentVersion = "0.0.0";
						if (cd != null)
							currentVersion = cd.OriginalSchemaVersion;
						skipInput = true;
						ifActive = true;

						// The ordered operators never keep the block while the current version is
						// 0.0.0, but EQ and NE still apply. With SHARED at 1.2.0 in the catalog,
						// #IFVERSION < 1.3.0 compares 10200 with 10300 and keeps the block, and
						// #IFVERSION 1.2.0, using the default LE, keeps it too.
						int				result = SchemaParser.CompareVersion(currentVersion, token);

						switch (such)
						{
							case "GT":
							case ">":
								if (result > 0)
									if (currentVersion != "0.0.0")
										skipInput = false;
								break;
							case "LT":
							case "<":
								if (result < 0)
									if (currentVersion != "0.0.0")
										skipInput = false;
								break;
							case "GE":
							case ">=":
								if (result >= 0)
									if (currentVersion != "0.0.0")
										skipInput = false;
								break;
							case "LE":
							case "<=":
								if (result <= 0)
									if (currentVersion != "0.0.0")
										skipInput = false;
								break;
							case "EQ":
							case "==":
								if (result == 0)
									skipInput = false;
								break;
							case "NE":
							case "!=":
							case "<>":
								if (result != 0)
									skipInput = false;
								break;
						}
					}
					else if (token == "#IFCREATING")
					{
						// #IFCREATING keeps its block only when no catalog was loaded.
						skipInput = schemaParser.catalogLoaded;
						ifActive = true;
					}
					else if (token == "#IFPROVIDER")
					{
						// #IFPROVIDER [NOT] name starts from skipping, NOT flips that start, and a
						// name equal to the parser's provider flips again: without NOT a match
						// keeps the block, with NOT a match skips it.
						token = LexRaw();
						ifActive = true;
						skipInput = true;
						if (token == "NOT")
						{
							skipInput = false;
							token = LexRaw();
						}
						if (token == schemaParser.provider)
							skipInput = !skipInput;
					}
					else if (token == "#ELSE")
					{
						// #ELSE inverts the current skipping state and requires an open #IF.
						if (!ifActive)
							schemaParser.ParseError("#ELSE without corresponding #IF");
						skipInput = !skipInput;
					}
					else if (token == "#ENDIF")
					{
						skipInput = false;
						ifActive = false;
					}
					else if (!skipInput)
						break;
					// This end-of-file check runs only while tokens are being skipped, because an
					// empty token is returned at once when skipInput is false; reaching end of
					// file inside a skipped block is therefore an error.
					if (token.Length == 0)
					{
						if (ifActive)
							schemaParser.ParseError("#IFVERSION or #IFCREATING without corresponding #ENDIF");
					}
				}
				return(token);
			}
		}
	}
}
