/*
 * Builds a new catalog database from a parsed schema definition, or upgrades an existing one, and
 * leaves most DBMS-specific DDL to the abstract methods a subclass supplies. CreateSchema parses
 * the schema and creates an empty database and the BRIDEVEL_* catalog tables. It then writes
 * catalog rows for domains, enumerations, dataspaces, tables, columns, relationships and indexes,
 * and creates the matching physical tables, views and indexes. UpdateSchema opens the database,
 * raises the catalog step by step to version 10 from the BRIDEVEL_CATALOG_VERSION setting, then
 * applies the State the parser gave each item: drops first, then adds, physical alters, catalog
 * updates and default backfills. Catalog SQL flows through one shared command field: Prepare
 * replaces it, PutParameter binds values by position and Execute runs it, so bindings always
 * belong to the statement prepared last. Progress text goes through FireProgress to every handler
 * registered with AddOnProgress.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using Bridevel.BusinessLogic;
using System.Collections.Generic;
using System.Text;

namespace Bridevel.Data
{
    /// <summary>
    /// This is the base abstract class used for the generation of CBI schemas. It uses abstract methods
    /// which must be overridden with Sql Server or Oracle specific logic. Though these methods can
    /// be overridden, the structure of the tables created for CBI schemas should <b>not</b> be changed
    /// because, the actual data will also reside in these tables, and changes to the structure
    /// of the tables will invalidate previously saved CBI dictionaries.
    /// <para>
    /// This is an Abstract class, and must not be used by itself. Instead, the derived classes,
    /// namely <see cref="Bridevel.Data.SqlServerSchemaGenerator"/> and <see cref="Bridevel.Data.OracleSchemaGenerator"/>
    /// should be used.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// To generate a CBI Schema, do the following:
    /// <list type="number">
    /// <item>
    /// Create a CBI schema text file that describes the tables, the columns and the relationship between the tables.
    /// </item>
    /// <item>
    /// Create an Instance of a schema generator of the appropriate Dbms type. This
    /// could be done by using the <see cref="Bridevel.Data.Dbms.CreateSchemaGenerator"/> method.
    /// </item>
    /// <item>
    /// Call the <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/> or 
    /// the <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/> method in order. If the schema
    /// you are defining in the text file does not exist (at the time you are calling this method) then 
    /// you should call the <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/> 
    /// method. If the schema actually exists, you need to call <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/>
    /// method instead.
    /// </item>
    /// <item>
    /// Call the <see cref="Bridevel.Data.SchemaGenerator.AddOnProgress"/> method to added a method that will
    /// be called for reporting progress.
    /// </item>
    /// </list>
    /// </para>
    /// <note type="implementnotes">
    /// To understand how this class works, think of the operation that will have to occur to generate a database
    /// based on a schema definition (represented by an instance of <see cref="Schema"/> class). First step
    /// would be to create the database (minimal catalog), this involve one physical SQL file. Then, create the
    /// catalog tables per typelib entry (represented by the <see cref="SchemaTypelib"/> collection), let's say that you have several tables and
    /// you want to create Table1 and Table2, at this point you have at least 2 SQL files.
    /// Next write the data per type lib entry with respect to the catalog defined which was supposed to have been
    /// created in the previous step, also needs calls to <see cref="OnProgress"/> to update progress.
    /// Finally do the same (as for catalogs) with the data
    /// </note>
    /// </remarks>
    /// <example>
    /// // This example creates a CBI schema based on the schema definition 
    /// // specified in the file "c:\bridevel\samples\vfin.schema.txt".
    /// // Note that the this file defines more than one dataspace.
    /// //
    /// using System;
    /// using System.Data;
    /// using Bridevel.Data;
    /// 
    /// // Entry point.
    /// class SampleApp
    /// {
    ///     public static void Main()
    ///     {
    ///         SchemaGenerator shmGen = Dbms.CreateSchemaGenerator("schema", "VFIN", "sqlserver", "driver", "location",
    ///             "sa", "");
    ///      
    ///         // Add to the OnProgress method   
    ///         shmGen.AddOnProgress(new SchemaGeneratorEventHandler(InstanceProgress));
    ///      
    ///         shmGen.CreateSchema();  
    /// 
    ///         // Clean up.
    ///         shmGen = null;
    /// }
    ///  
    /// private static void InstanceProgress(object sender, SchemaGeneratorEventArgs e)
    /// {
    ///     if (e.MaxCount == 0)
    ///     {
    ///         myYourProgressForm.UpdateAction(String.Concat( e.StatusText,". ")); 
    ///     }
    ///     else
    ///     {
    ///        myYourProgressForm.UpdateProgress(maxProgress, 
    ///             String.Concat(e.StatusText,". ",progress));
    ///     }
    ///   }
    /// }
    /// </example>
    abstract class SchemaGenerator
    {
        /// <summary>
        /// The name of the schema we are currently creating/updating.
        /// </summary>
        protected string schemaName;
        /// <summary>
        /// The name of the provider to be used (see <see cref="Bridevel.Data.Dbms.OpenDatabase"/>
        /// </summary>
        protected string provider;
        /// <summary>
        /// The driver name to be used for the DataSource (see <see cref="Bridevel.Data.Dbms.OpenDatabse"/>
        /// </summary>
        protected string driver;
        /// <summary>
        /// The data source (see <see cref="Bridevel.Data.Dbms.OpenDatabase"/>
        /// </summary>
        protected string dataSource;
        /// <summary>
        /// The owner username to be used for connecting to the to-be (in case of
        /// <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/> method) catalog or 
        /// an existing (in case of <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/> method) catalog
        /// </summary>
        protected string ownerUser;
        /// <summary>
        /// Owner's password.
        /// </summary>
        protected string ownerPassword;
        /// <summary>
        /// The admin username to be used for connecting to the to-be (in case of
        /// <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/> method) catalog or 
        /// an existing (in case of <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/> method) catalog
        /// </summary>
        protected string adminUser;
        /// <summary>
        /// admin's password
        /// </summary>
        protected string adminPassword;
        /// <summary>
        /// The main database command object that is internally used by this class
        /// </summary>
        protected IDbCommand command;
        /// <summary>
        /// The instance being created/updated
        /// </summary>
        protected Instance instance;
        /// <summary>
        /// A delegate object for the OnProgress method.
        /// </summary>
        protected SchemaGeneratorEventHandler schemaGeneratorEventHandler;
        /// <summary>
        /// <c>true</c> when the FixCatalog_8 method is being executed.
        /// </summary>
        protected bool catalogVersion8InProgress = false;
        /// <summary>
        /// Holding the gets indexes to be used when creating tables.
        /// </summary>
        protected DataTable indexTable;

        //################################################
        // ABSTRACT METHODS
        //################################################

        public abstract void CreateEmptyDatabase();
        /// <summary>
        /// UpdateSchema calls this before it builds the SchemaParser and calls LoadCatalog, so the
        /// existing database is open before the parser loads the catalog. CreateSchema never calls
        /// it and uses CreateEmptyDatabase instead.
        /// </summary>
        public abstract void OpenExistingDatabase();
        public abstract void RenameDatabase(string newName, string newPassword);
        public abstract void DropDatabase();
        /// <summary>
        /// CreateSchema and UpdateSchema both call this right after DropDataspace with the same
        /// name, and only after the BRIDEVEL_DATASPACE row for it has been inserted. If this call
        /// fails, that catalog row remains with no physical dataspace behind it.
        /// </summary>
        public abstract void CreateDataspace(string dataspaceName);
        /// <summary>
        /// Called for dataspaces whose State is Dropped, after their tables are gone. It is also
        /// called just before CreateDataspace to clear a same-named dataspace. In that second use
        /// the dataspace may not exist, and no try block surrounds the call, so any exception it
        /// throws ends the run.
        /// </summary>
        public abstract void DropDataspace(string dataspaceName);
        /// <summary>
        /// The columns arrive in the order the parser lists them for the table, not sorted by
        /// ColumnNo. Each carries PrimaryKey (key position, 0 for none) and NotNull. A table for
        /// which the parser lists no columns receives an empty array.
        /// </summary>
        public abstract void CreateTable(string dataspaceName, string tableName, ColumnDefinition[] columnDefs);
        /// <summary>
        /// Called only from FixCatalog_8 on Oracle, once per non-view table, with every column of
        /// that table except those flagged Added. The indexTable field has been filled by
        /// LoadAllIndexes before the first call.
        /// </summary>
        public abstract void CreateAndConvertTempTable(string dataspaceName, string tableName, ColumnDefinition[] columnDefs);
        /// <summary>
        /// Converts column types of non-cataloged user data columns. 
        /// </summary>
        public abstract void CreateAndConvertTempTable();
        /// <summary>
        /// Loads all index names for one user; used to drop indexes to make column conversion.
        /// </summary>
        public abstract DataTable LoadAllIndexes();
        /// <summary>
        /// Besides dropping tables flagged Dropped in UpdateSchema, this receives split ESB names
        /// such as COR with INBOX_ENTRY, or ESB with ESB_INBOUND_DUPLICATE, from the ESB setup
        /// methods. There each call sits in its own try block because the table may not exist yet.
        /// </summary>
        public abstract void DropTable(string dataspaceName, string tableName);
        /// <summary>
        /// UpdateSchema passes all non-dropped columns of the table, not only the key columns,
        /// sorted ascending by ColumnNo. The key columns are the ones whose PrimaryKey is greater
        /// than 0.
        /// </summary>
        public abstract void CreateTablePrimaryKey(string dataspaceName, string tableName, ColumnDefinition[] columnDefs);
        /// <summary>
        /// UpdateSchema swallows any exception from this call, so a table with no physical primary
        /// key does not stop the update.
        /// </summary>
        public abstract void DropTablePrimaryKey(string dataspaceName, string tableName);
        /// <summary>
        /// Takes the flat catalog table name, such as BRIDEVEL_ROLE, and one of the static
        /// definition arrays declared further down. CreateSchema creates the whole set with it, and
        /// FixCatalog_2, FixCatalog_4 and FixCatalog_10 use it to add tables to older catalogs.
        /// </summary>
        public abstract void CreateCatalogTable(string tableName, ColumnDefinition[] columnDefs);
        /// <summary>
        /// FixCatalog_1 is the only caller in this class, and it uses this to remove the seven
        /// BRIDEVEL_L_* tables.
        /// </summary>
        public abstract void DropCatalogTable(string tableName);
        /// <summary>
        /// sqlCommand is already native SQL. CreateSchema passes either the text after a
        /// NATIVE_SYNTAX: prefix or StatementTranslator output, and UpdateSchema passes
        /// StatementTranslator output. The columns are the view's own parser columns.
        /// </summary>
        public abstract void CreateView(string dataspaceName, string tableName, string sqlCommand, ColumnDefinition[] columnDefs);
        /// <summary>
        /// UpdateSchema calls this for views flagged Dropped and also for views flagged Modified,
        /// which are recreated later in the same run.
        /// </summary>
        public abstract void DropView(string dataspaceName, string tableName);
        /// <summary>
        /// Receives either a dataspace and table pair or, for non-cataloged Oracle columns in
        /// FixCatalog_8, an empty dataspace with the physical table name. Catalog upgrades pass
        /// BRIDEVEL with USER or ROLE. Implementations therefore see both name forms.
        /// </summary>
        public abstract void CreateColumn(string dataspaceName, string tableName, ColumnDefinition columnDef);
        /// <summary>
        /// Called with the same name forms as CreateColumn. UpdateSchema calls it only for non-view
        /// tables, since a view column has no physical counterpart to drop.
        /// </summary>
        public abstract void DropColumn(string dataspaceName, string tableName, string columnName);
        /// <summary>
        /// Receives the complete new column definition rather than a list of changes. Callers reuse
        /// one ColumnDefinition object and overwrite all of its fields before the next call.
        /// </summary>
        public abstract void AlterColumn(string dataspaceName, string tableName, ColumnDefinition columnDef);
        /// <summary>
        /// ColumnNames always has 16 slots here. Relationship indexes are passed with IsUnique
        /// false and the relationship's column list; ordinary indexes carry the schema's IsUnique
        /// flag.
        /// </summary>
        public abstract void CreateIndex(string dataspaceName, string tableName, IndexDefinition indexDef);
        /// <summary>
        /// Drops the physical index only. The caller deletes the BRIDEVEL_INDEX or
        /// BRIDEVEL_RELATIONSHIP row just before this call.
        /// </summary>
        public abstract void DropIndex(string dataspaceName, string tableName, string indexName);
        /// <summary>
        /// This abstract method is needed to change the user's password for the the Instance which the
        /// schema being generated uses.
        /// </summary>
        public abstract void ChangeUserPassword(string oldPassword, string newPassword);

        //
        // Esb-over-Bridevel methods and features.
        //
        public abstract void CreateEsbTable(string tableName, ColumnDefinition[] columnDefs);
        /// <summary>
        /// Column entries include a sort direction, for example "C_ID ASC", and unused slots of the
        /// 16-entry array hold empty strings.
        /// </summary>
        public abstract void CreateEsbIndex(string tableName, IndexDefinition indexDef);
        /// <summary>
        /// Every call in this class is wrapped in an empty catch, because the index may not exist
        /// when the ESB tables are being rebuilt.
        /// </summary>
        public abstract void DropEsbIndex(string tableName, string indexName);
        public abstract void DropEsbForeignKey(string tableName, string contraint);

        public abstract void CreatePrimaryKey(string dataspaceName, string tableName, IndexDefinition indexDef);
        public abstract void DropPrimaryKey(string dataspaceName, string tableName, string indexName);
        /// <summary>
        /// Returns one entry per primary key, each with ConstraintName, TableName and up to 16
        /// ColumnNames with matching ColumnTypes and ColumnLengths. FixCatalog_5 passes the flat
        /// name BRIDEVEL_LOGINS; FixCatalog_8 and FixCatalog_9 pass dataspace names. The same
        /// entries drive both dropping and rebuilding the keys.
        /// </summary>
        public abstract List<PKIndexDefinition> LoadPrimaryKeys(string dataspaceName);
        /// <summary>
        /// FixCatalog_8 and FixCatalog_9 call this per dataspace on SQL Server connections. Each
        /// entry's TableName, IndexName, IsUnique and ColumnsList are what is used later to
        /// recreate the index after the columns change.
        /// </summary>
        public abstract List<CustomIndexDefinition> LoadCustomIndexes(string datapaceName);
        [Conditional("DEBUG")]
        public abstract void PostFixCatalog8Check();

        /// <summary>
        /// Overload for columns identified by physical table name instead of a dataspace/table
        /// pair. FixCatalog_8 uses it for non-cataloged columns and for primary key columns.
        /// </summary>
        public abstract void AlterColumn(string tableName, ColumnDefinition columnDef);
        /// <summary>
        /// Renames a column named by columnDefTemp to a new column named by columnDef
        /// </summary>
        /// <param name="dataspaceName">Name of the dataspace</param>
        /// <param name="tableName">Name of the table</param>
        /// <param name="columnDefTemp">Column definition of the temporary column</param>
        /// <param name="columnDef">Column definition of the new column</param>
        public abstract void RenameColumn(string dataspaceName, string tableName,
            ColumnDefinition columnDefTemp, ColumnDefinition columnDef);
        /// <summary>
        /// Entries carry the physical TableName, which FixCatalog_8 compares with DataspaceName +
        /// "_" + TableName of parser columns. They also carry the DataType, MaxLength, ColumnNo and
        /// NotNull used to build the altered definition.
        /// </summary>
        public abstract List<NonCatalogColumnDefinition> LoadNonCatalogColumns();
        /// <summary>
        /// Used by FixCatalog_8 and FixCatalog_9 to drop custom indexes before column conversion.
        /// Each failure is logged and the run continues.
        /// </summary>
        public abstract void DropIndex(string tableName, string indexName);
        /// <summary>
        /// Recreates the custom indexes after conversion, with ColumnNames padded to 16 slots with
        /// empty strings.
        /// </summary>
        public abstract void CreateIndex(string tableName, IndexDefinition indexDef);
        /// <summary>
        /// FixCatalog_8 and FixCatalog_9 pass "60" before their long conversions. The value is a
        /// string handed to the implementation unchanged.
        /// </summary>
        public abstract void SetLockTimeout(string duration);

        //########################################################
        // CONSTRUCTORS
        //########################################################

        /// <summary>
        /// This was the original constructor, kept for backwards compatibility only. Use the constructors that
        /// takes an instance as an argument instead.
        /// </summary>
        /// <param name="schemaName">The schema name to be created/updated</param>
        /// <param name="provider">The instance provider.</param>
        /// <param name="driver">The driver name.</param>
        /// <param name="dataSource">The instance data source.</param>
        /// <param name="ownerUser">The username to be used for connecting to the to-be (in case of
        /// <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/>) catalog or an
        /// existing (in case of <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/>)
        /// </param>
        /// <param name="ownerPassword">Owner's password.</param>
        /// <param name="adminUser">The username to be used for connecting to the to-be (in case of
        /// <see cref="Bridevel.Data.SchemaGenerator.CreateSchema"/>) catalog or an
        /// existing (in case of <see cref="Bridevel.Data.SchemaGenerator.UpdateSchema"/>)</param>
        /// <param name="adminPassword">Admin's password.</param>
        public SchemaGenerator(string schemaName, string provider, string driver, string dataSource,
            string ownerUser, string ownerPassword, string adminUser, string adminPassword)
        {   // Save variables.
            // This constructor leaves the instance field null. CreateSchema, UpdateSchema,
            // Prepare, PutParameter and the user-column methods all read instance, so it has to be
            // assigned before any of them runs.
            this.schemaName = schemaName;
            this.provider = provider;
            this.driver = driver;
            this.dataSource = dataSource;
            this.ownerUser = ownerUser;
            this.ownerPassword = ownerPassword;
            this.adminUser = adminUser;
            this.adminPassword = adminPassword;
        }

        /// <summary>
        /// Creates a schema generator that takes its connection settings from an instance.
        /// </summary>
        /// <param name="instance">The instance whose provider, driver, data source and credentials are used.</param>
        public SchemaGenerator(Instance instance)
        {   
            // Save variables.
            this.instance = instance;
            // schemaName is not taken from the instance. It is the value SchemaParser.Parse
            // receives and the value the ESB methods compare with VFIN.
            this.schemaName = string.Empty;
            this.provider = instance.Provider;
            this.driver = instance.Driver;
            this.dataSource = instance.DataSource;
            // Owner and admin both come from the instance's UserID and Password. With this
            // constructor, the owner inserted by CreateSchema and the admin identity are therefore
            // the same account.
            this.ownerUser = instance.UserID;
            this.ownerPassword = instance.Password;
            this.adminUser = instance.UserID;
            this.adminPassword = instance.Password;
        }

        /// <summary>
        /// Hook a method to an event that will be fired to report progress of the schema generation
        /// activity.
        /// </summary>
        public void AddOnProgress(SchemaGeneratorEventHandler handler)
        {
            // Handlers combine as a multicast delegate, so several may be registered and each
            // receives every message. Adding the same handler twice makes it run twice per
            // message.
            schemaGeneratorEventHandler += handler;
        }

        /// <summary>
        /// Remove a previously hooked event that reports progress of the schema generation
        /// activity.
        /// </summary>
        public void RemoveOnProgress(SchemaGeneratorEventHandler handler)
        {
            // Removes the last registered occurrence of the handler. Removing a handler that was
            // never added leaves the list unchanged.
            schemaGeneratorEventHandler -= handler;
        }

        //##################################################
        // OnProgress 
        //##################################################

        /// <summary>
        /// This method is called periodically to report on progress. The method which will receive
        /// the <see cref="Bridevel.Data.SchemaGeneratorEventArgs"/> event parameter is determined by hooking
        /// it to the event in the SchemaGenerator object added by <see cref="AddOnProgress"/> method.
        /// </summary>
        /// <param name="e">The <see cref="Bridevel.Data.SchemaGeneratorEventArgs"/> event parameter to be
        /// passed to the events</param>
        protected virtual void OnProgress(SchemaGeneratorEventArgs e) 
        {
            // The field is null until the first handler is added, and null again after the last is
            // removed, which is why the check is needed. Because the method is virtual, a subclass
            // can override it to observe or filter every progress event.
            if (schemaGeneratorEventHandler != null) schemaGeneratorEventHandler(this, e);
        }

        /// <summary>
        /// An internal method that needs to be fired to generate the event. This does some uninteresting work
        /// so that the <see cref="OnProgress"/> could be actually called from the overridden classes.
        /// </summary>
        private void FireProgress(string messageText)
        {
            // Every progress message in this class is wrapped here as message text only and passed
            // to OnProgress. This includes business-transaction progress relayed by
            // transaction_Progress.
            var e = new SchemaGeneratorEventArgs(messageText);
            OnProgress(e);
        }

        /// <summary>
        /// This is the method that should be called for creating the schema, given its definition.
        /// </summary>
        public void CreateSchema()
        {
            //
            // Parse this schema
            //

            FireProgress("Parsing schema...");

            // The parser is built from the instance and provider and fills collections of domains,
            // enumerations, dataspaces, tables, columns, relationships, indexes and statements.
            // Everything CreateSchema writes comes from those collections.
            SchemaParser sp = new SchemaParser(instance, provider);
            sp.Parse(schemaName);

            //
            // Create minimal catalog
            //

            FireProgress("Creating empty database");
            // Parsing comes first, so if Parse throws, no database objects have been created yet.
            CreateEmptyDatabase();

            //
            // Create the standard catalog
            //

            FireProgress("Creating catalog tables...");
            // All catalog tables are created before any row is written, because the settings,
            // role, user, domain and other inserts that follow target these tables.
            CreateCatalogTable("BRIDEVEL_ROLE", BridevelRole);
            CreateCatalogTable("BRIDEVEL_ROLE_AUTH", BridevelRoleAuthority);
            CreateCatalogTable("BRIDEVEL_USER", BridevelUser);
            CreateCatalogTable("BRIDEVEL_ENUM", BridevelEnum);
            CreateCatalogTable("BRIDEVEL_DOMAIN", BridevelDomain);
            CreateCatalogTable("BRIDEVEL_DATASPACE", BridevelDataspace);
            CreateCatalogTable("BRIDEVEL_TABLE", BridevelTable);
            CreateCatalogTable("BRIDEVEL_RELATIONSHIP", BridevelRelationship);
            CreateCatalogTable("BRIDEVEL_COLUMN", BridevelColumn);
            CreateCatalogTable("BRIDEVEL_INDEX", BridevelIndex);
            CreateCatalogTable("BRIDEVEL_LOGINS", BridevelLogins);
            CreateCatalogTable("BRIDEVEL_SETTINGS", BridevelSettings);
            CreateCatalogTable("BRIDEVEL_NUMBERING", BridevelNumbering);
            CreateCatalogTable("BRIDEVEL_SYNC", BridevelSync);
            CreateCatalogTable("BRIDEVEL_TRANS_LOG", BridevelTransLog);
            CreateCatalogTable("BRIDEVEL_WORKFLOW", BridevelWorkflow);
            CreateCatalogTable("BRIDEVEL_MESSAGE_LOG", BridevelMessageLog);
            CreateCatalogTable("BRIDEVEL_PASSWORD_LOG", BridevelPasswordLog);

            // New databases get the audit tables here, the same two that FixCatalog_10 adds to
            // upgraded catalogs. This is why CreateSchema can record version 10 directly.
            CreateCatalogTable("BRIDEVEL_AUDIT_DATA", BridevelAuditData);
            CreateCatalogTable("BRIDEVEL_AUDIT_DEFINITION", BridevelAuditDefinition);

            // CreateEsbCORTables returns true only when it created the COR tables. That needs the
            // instance name SCHEMA or a LEDGER dataspace, a schema file named VFIN, and
            // DbmsVersion 9 or more on SQL Server connections. Only then are the duplicate table
            // and COR_CATALOG_VERSION written.
            if (CreateEsbCORTables())
            {
                // Record the catalog version for the Esb system.
                CreateEsbInboundDupTable();

                // Writing "2" here matches the highest COR step UpdateSchema knows, so a later
                // update runs neither COR step for this database.
                Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('COR_CATALOG_VERSION', ?)");
                PutParameter(0, "2");
                Execute();
            }

            // The instance's cached dataspaces, domains, enumerations, roles, settings and users
            // are reset once the catalog tables exist and before the remaining rows are inserted.
            instance.ResetDataspaces();
            instance.ResetDomains();
            instance.ResetEnumerations();
            instance.ResetRoles();
            instance.ResetSettings();
            instance.ResetUsers();

            // Record the catalog version.
            Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('BRIDEVEL_CATALOG_VERSION', ?)");
            // Version 10 is the last step UpdateSchema knows. Recording it makes every currVer
            // check there false, so no FixCatalog step runs on a freshly created database.
            PutParameter(0, "10");
            Execute();

            // Single Sign On disabled in schema creation.  Enabled in CBI. 
            Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('SINGLE_SIGN_ON', ?)");
            // SINGLE_SIGN_ON starts as "0". FixCatalog_6 inserts the same row when an older
            // catalog gains the single sign-on columns.
            PutParameter(0, "0");
            Execute();

            //
            // Add first user (owner).
            //

            Prepare("insert into BRIDEVEL_ROLE (ROLE_NAME) values (?)");
            // The owner gets a role named after itself, and the user row inserted next points at
            // that role through ROLE_NAME, so the role row is written first.
            PutParameter(0, ownerUser);
            Execute();
            Prepare("insert into BRIDEVEL_USER (USER_ID, USER_NAME, USER_PASSWORD, ROLE_NAME) values (?, ?, ?, ?)");
            PutParameter(0, ownerUser);
            PutParameter(1, ownerUser);
            // The password is stored only in the form Instance.Encrypt returns. USER_ID and
            // USER_NAME both take the owner name.
            PutParameter(2, Instance.Encrypt(ownerPassword));
            PutParameter(3, ownerUser);
            Execute();

            //
            // Create and populate domains catalog table.
            //

            Prepare("insert into BRIDEVEL_DOMAIN (domain_name, data_type, max_length, numeric_prec, numeric_scale, range_low, range_high, default_value, range_list, is_enum, documentation) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            // The insert is prepared once and re-run per domain. After the first row, PutParameter
            // reuses the existing parameter objects. Every pass therefore sets all eleven
            // positions in the same order, and each position keeps the DbType picked on the first
            // pass.
            foreach (SchemaDomain sd in sp.Domains)
            {
                FireProgress("Adding domain " + sd.Name);
                PutParameter(0, sd.Name);
                PutParameter(1, Domain.FromDataType(sd.DataType));
                PutParameter(2, sd.MaxLength);
                PutParameter(3, sd.NumericPrecision);
                PutParameter(4, sd.NumericScale);
                PutParameter(5, sd.RangeLow);
                PutParameter(6, sd.RangeHigh);
                PutParameter(7, sd.DefaultValue);
                PutParameter(8, sd.RangeList);
                PutParameter(9, sd.IsEnum);
                // Documentation is passed as an empty string, which PutParameter binds as DBNull.
                // DOCUMENTATION is therefore written as NULL for every domain.
                PutParameter(10, "");
                Execute();
            }

            //
            // Create and populate enums catalog table.
            //

            Prepare("insert into BRIDEVEL_ENUM (domain_name, enum_value, user_value, symbol) values (?, ?, ?, ?)");
            // Enumeration rows are keyed by domain name and numeric value; the progress text shows
            // them as DOMAIN::SYMBOL.
            foreach (SchemaEnumeration se in sp.Enumerations)
            {
                FireProgress("Adding enumeration " + se.DomainName + "::" + se.SymbolicName);
                PutParameter(0, se.DomainName);
                PutParameter(1, se.NumericValue);
                PutParameter(2, se.UserValue);
                PutParameter(3, se.SymbolicName);
                Execute();
            }

            //
            // Create and populate dataspace catalog table. Create dataspaces.
            //

            Prepare("insert into BRIDEVEL_DATASPACE (dataspace_name, schema_version, documentation) values (?, ?, ?)");
            // Each dataspace gets its catalog row first and is then physically dropped and
            // recreated. A rerun against a database that still holds a dataspace of that name
            // therefore gets a freshly created one.
            foreach (SchemaDataspace sds in sp.Dataspaces)
            {
                FireProgress("Adding dataspace " + sds.Name);

                PutParameter(0, sds.Name);
                PutParameter(1, sds.SchemaVersion);
                PutParameter(2, sds.Documentation);
                Execute();

                DropDataspace(sds.Name);

                CreateDataspace(sds.Name);
            }

            //
            // Create and populate table definition catalog.
            //

            Prepare("insert into BRIDEVEL_TABLE (dataspace_name, table_name, documentation, sql_command) values (?, ?, ?, ?)");
            // Views get a BRIDEVEL_TABLE row as well. SqlCommand is stored as the schema wrote it,
            // including any NATIVE_SYNTAX: prefix, so the stored text is not the translated SQL.
            foreach (SchemaTable st in sp.Tables)
            {
                FireProgress("Adding table definition " + st.DataspaceName + "." + st.Name);

                PutParameter(0, st.DataspaceName);
                PutParameter(1, st.Name);
                PutParameter(2, st.Documentation);
                PutParameter(3, st.SqlCommand);
                Execute();
            }

            //
            // Create and populate column definition catalog.
            //

            string lastTable = string.Empty;
            // currentTable is built as DATASPACE.TABLE for each column and compared with the
            // previous one. A progress message is sent once for each run of consecutive columns of
            // the same table, so if the parser interleaves tables, one table can produce several
            // messages.
            string currentTable = string.Empty;
            // Seventeen placeholders map to positions 0 to 16 in the PutParameter calls that
            // follow. Adding a column to this statement means adding its PutParameter at the
            // matching position.
            Prepare("insert into BRIDEVEL_COLUMN (dataspace_name, table_name, column_name, domain_name, enum_name, data_type, max_length, numeric_prec, numeric_scale, primary_key, range_low, range_high, default_value, range_list, column_no, not_null, documentation) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            foreach (SchemaColumn sc in sp.Columns)
            {
                currentTable = sc.DataspaceName + "." + sc.TableName;
                if (lastTable != currentTable)
                {
                    FireProgress("Adding column definitions for table " + currentTable);
                    lastTable = currentTable;
                }

                PutParameter(0, sc.DataspaceName);
                PutParameter(1, sc.TableName);
                PutParameter(2, sc.Name);
                PutParameter(3, sc.DomainName);
                PutParameter(4, sc.EnumName);
                // DATA_TYPE goes through Domain.FromDataType, the same conversion used for domain
                // rows, so column and domain rows record types the same way.
                PutParameter(5, Domain.FromDataType(sc.DataType));
                PutParameter(6, sc.MaxLength);
                PutParameter(7, sc.NumericPrecision);
                PutParameter(8, sc.NumericScale);
                // PrimaryKey is the key position (0 for a non-key column) and ColumnNo the
                // ordinal; both are stored as integers.
                PutParameter(9, sc.PrimaryKey);
                PutParameter(10, sc.RangeLow);
                PutParameter(11, sc.RangeHigh);
                PutParameter(12, sc.DefaultValue);
                PutParameter(13, sc.RangeList);
                PutParameter(14, sc.ColumnNo);
                PutParameter(15, sc.NotNull);
                PutParameter(16, sc.Documentation);
                Execute();
            }

            //
            // Create and populate the user's tables. Create the tables first, then create the views
            //

            foreach (SchemaTable st in sp.Tables)
            {
                // Every physical table is created before the first view, so a view's SQL may refer
                // to any table in the schema whatever the order of definitions.
                if (!st.IsView)
                {
                    FireProgress("Adding table " + st.DataspaceName + "." + st.Name);

                    // Count how many columns to create.

                    int n = 0;
                    // Two passes run over the parser's columns: the first counts the table's
                    // columns to size the array, the second fills it. Both use the same dataspace
                    // and table match, which keeps i within 0 to n-1 and leaves no null slot.
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name) n++;
                    }

                    // Create the column array for this table.

                    int i = 0;
                    // Example: if the parser lists three columns for SALES.ORDER, n is 3 and cols
                    // receives them at indexes 0, 1 and 2 in parser order.
                    ColumnDefinition[] cols = new ColumnDefinition[n];
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name)
                        {
                            // Create the column definition.

                            if (cols[i] == null) cols[i] = new ColumnDefinition();
                            // Only physical attributes are copied into the definition. Domain,
                            // enum, range and default values stay in the catalog row written
                            // earlier.
                            cols[i].ColumnName = sc.Name;
                            cols[i].MaxLength = sc.MaxLength;
                            cols[i].NumericPrecision = sc.NumericPrecision;
                            cols[i].NumericScale = sc.NumericScale;
                            cols[i].NotNull = sc.NotNull;
                            cols[i].DataType = sc.DataType;
                            cols[i].PrimaryKey = sc.PrimaryKey;
                            cols[i].ColumnNo = sc.ColumnNo;
                            i++;
                        }
                    }

                    // Create the table.

                    CreateTable(st.DataspaceName, st.Name, cols);
                }
            }
            // Views are created in a second pass, once every table exists.
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.IsView)
                {
                    FireProgress("Adding view " + st.DataspaceName + "." + st.Name);

                    // Count how many columns the view has.

                    int n = 0;
                    // Same count-then-fill pattern as for tables, giving the view's column
                    // definitions in parser order.
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name) n++;
                    }

                    // Create the column array for this view.

                    int i = 0;
                    ColumnDefinition[] cols = new ColumnDefinition[n];
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name)
                        {
                            // Create the column definition.

                            if (cols[i] == null) cols[i] = new ColumnDefinition();
                            cols[i].ColumnName = sc.Name;
                            cols[i].MaxLength = sc.MaxLength;
                            cols[i].NumericPrecision = sc.NumericPrecision;
                            cols[i].NumericScale = sc.NumericScale;
                            cols[i].NotNull = sc.NotNull;
                            cols[i].DataType = sc.DataType;
                            cols[i].PrimaryKey = sc.PrimaryKey;
                            cols[i].ColumnNo = sc.ColumnNo;
                            i++;
                        }
                    }

                    // Translate custom SQL into native SQL.

                    string sql;
                    // "NATIVE_SYNTAX:" is 14 characters long, so Substring(14) removes exactly
                    // that prefix and the rest goes to the DBMS untouched. Any other command is
                    // written in the schema's own SQL and is translated.
                    if (st.SqlCommand.StartsWith("NATIVE_SYNTAX:"))
                    {
                        sql = st.SqlCommand.Substring(14);
                    }
                    else
                    {
                        // A temporary Query built on the instance gives StatementTranslator its
                        // context and is disposed once the statement has been translated.
                        Query query = new Query(instance);
                        StatementTranslator xl = new StatementTranslator(query, st.SqlCommand);
                        sql = xl.TranslateStatement();
                        query.Dispose();
                    }
                    CreateView(st.DataspaceName, st.Name, sql, cols);
                }
            }

            //
            // Create and populate relationship definition catalog and create the user's indexes.
            //

            Prepare("insert into BRIDEVEL_RELATIONSHIP (dataspace_name, table_name, relationship_name, parent_dataspace_name, parent_table_name, column_1, column_2, column_3, column_4, column_5, column_6, column_7, column_8, column_9, column_10, column_11, column_12, column_13, column_14, column_15, column_16, index_name) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            // Twenty-two placeholders, in order: dataspace, table, relationship name, parent
            // dataspace and table, COLUMN_1 to COLUMN_16, and the index name.
            foreach (SchemaRelationship sr in sp.Relationships)
            {
                FireProgress("Adding relationship definition " + sr.DataspaceName + "." + sr.TableName + "." + sr.Name);

                PutParameter(0, sr.DataspaceName);
                PutParameter(1, sr.TableName);
                PutParameter(2, sr.Name);
                PutParameter(3, sr.ParentDataspaceName);
                PutParameter(4, sr.ParentTableName);
                // Positions 5 to 20 read ColumnNames[0] through [15], so every relationship needs
                // at least 16 entries in ColumnNames. An entry holding an empty string is written
                // as NULL.
                PutParameter(5, sr.ColumnNames[0]);
                PutParameter(6, sr.ColumnNames[1]);
                PutParameter(7, sr.ColumnNames[2]);
                PutParameter(8, sr.ColumnNames[3]);
                PutParameter(9, sr.ColumnNames[4]);
                PutParameter(10, sr.ColumnNames[5]);
                PutParameter(11, sr.ColumnNames[6]);
                PutParameter(12, sr.ColumnNames[7]);
                PutParameter(13, sr.ColumnNames[8]);
                PutParameter(14, sr.ColumnNames[9]);
                PutParameter(15, sr.ColumnNames[10]);
                PutParameter(16, sr.ColumnNames[11]);
                PutParameter(17, sr.ColumnNames[12]);
                PutParameter(18, sr.ColumnNames[13]);
                PutParameter(19, sr.ColumnNames[14]);
                PutParameter(20, sr.ColumnNames[15]);
                PutParameter(21, sr.IndexName);
                Execute();

                // Each relationship also gets a physical, non-unique index named by its IndexName
                // over the same columns. The IndexDefinition shares the relationship's ColumnNames
                // array rather than copying it.
                IndexDefinition id = new IndexDefinition();
                id.IndexName = sr.IndexName;
                id.IsUnique = false;
                id.ColumnNames = sr.ColumnNames;
                CreateIndex(sr.DataspaceName, sr.TableName, id);
            }
            // Twenty placeholders: dataspace, table, index name, unique flag, and COLUMN_1 to
            // COLUMN_16.
            Prepare("insert into BRIDEVEL_INDEX (dataspace_name, table_name, index_name, unique_index, column_1, column_2, column_3, column_4, column_5, column_6, column_7, column_8, column_9, column_10, column_11, column_12, column_13, column_14, column_15, column_16) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            foreach (SchemaIndex si in sp.Indexes)
            {
                FireProgress("Adding index definition " + si.DataspaceName + "." + si.TableName + "." + si.Name);

                PutParameter(0, si.DataspaceName);
                PutParameter(1, si.TableName);
                PutParameter(2, si.Name);
                // IsUnique is a bool, which PutParameter binds as Int32 1 or 0 to suit the integer
                // UNIQUE_INDEX column.
                PutParameter(3, si.IsUnique);
                PutParameter(4, si.ColumnNames[0]);
                PutParameter(5, si.ColumnNames[1]);
                PutParameter(6, si.ColumnNames[2]);
                PutParameter(7, si.ColumnNames[3]);
                PutParameter(8, si.ColumnNames[4]);
                PutParameter(9, si.ColumnNames[5]);
                PutParameter(10, si.ColumnNames[6]);
                PutParameter(11, si.ColumnNames[7]);
                PutParameter(12, si.ColumnNames[8]);
                PutParameter(13, si.ColumnNames[9]);
                PutParameter(14, si.ColumnNames[10]);
                PutParameter(15, si.ColumnNames[11]);
                PutParameter(16, si.ColumnNames[12]);
                PutParameter(17, si.ColumnNames[13]);
                PutParameter(18, si.ColumnNames[14]);
                PutParameter(19, si.ColumnNames[15]);
                Execute();

                // The physical index copies the schema's uniqueness flag, unlike relationship
                // indexes, which are always created non-unique.
                IndexDefinition id = new IndexDefinition();
                id.IndexName = si.Name;
                id.IsUnique = si.IsUnique;
                id.ColumnNames = si.ColumnNames;
                CreateIndex(si.DataspaceName, si.TableName, id);
            }

            //
            // Execute statements.
            //

            foreach (SchemaStatement s in sp.Statements)
            {
                string cmd;
                // Commands longer than 60 characters are cut to their first 60 for the progress
                // message only; the full command is executed. Example: a 200-character INSERT is
                // shown as its first 60 characters followed by "...".
                if (s.Command.Length > 60)
                {
                    cmd = s.Command.Substring(0, 60);
                }
                else
                {
                    cmd = s.Command;
                }
                FireProgress("Executing " + cmd + "...");
                // All statements run here in schema order, whatever their ExecuteBefore flag.
                // UpdateSchema is where that flag splits them into two groups.
                ExecuteStatement(sp, s);
            }

            // 
            // Close database.
            //

            instance.CloseDb();
        }


        /// <summary>
        /// This is the method that should be called for updating an already existing schema,
        /// given its updated definition.
        /// </summary>
        public void UpdateSchema()
        {
            //
            // Open database.
            //

            FireProgress("Opening database");
            // The database is opened before the parser is built, and LoadCatalog runs before
            // Parse. The State values checked throughout this method (Added, Dropped, Modified,
            // CatalogModified) are set by the parser.
            OpenExistingDatabase();

            //
            // Parse schema.
            //

            FireProgress("Parsing schema...");

            // Same parser type as CreateSchema, but here the existing catalog is loaded before the
            // schema file is parsed.
            SchemaParser sp = new SchemaParser(instance, provider);
            sp.LoadCatalog();
            sp.Parse(schemaName);

            //
            // Fix dbms catalog to provide dbms administrative functions.
            //

            // Get catalog version.

            int currVer = 0;
            // A missing BRIDEVEL_CATALOG_VERSION setting leaves currVer at 0, so every upgrade
            // step runs, starting with FixCatalog_1. A value that is not a number makes
            // Convert.ToInt32 throw.
            Setting setting = instance.Settings["BRIDEVEL_CATALOG_VERSION"];
            if (setting != null)
            {
                currVer = Convert.ToInt32(setting.Value);
            }

            // Convert catalogs to available version #1.

            // Update the values of Primary Key DataState
            foreach (SchemaColumn sc in sp.Columns)
            {
                // Scans every column for key columns (PrimaryKey > 0) that are Dropped or Modified
                // on a table that is kept, and sets that table's PrimaryKeyModified flag. The flag
                // later causes the physical key to be dropped before column changes and rebuilt
                // afterwards. Example: changing the length of key column CODE on a kept table sets
                // the flag for that table.
                SchemaTable st = sp.Tables[sc.DataspaceName, sc.TableName];
                if (sc.PrimaryKey > 0)
                {
                    if ((sc.State == SchemaItemState.Dropped || sc.State == SchemaItemState.Modified))
                    {
                        if (st.State != SchemaItemState.Dropped)
                        {
                            if (!st.PrimaryKeyModified)
                                st.PrimaryKeyModified = true;
                        }
                    }
                }
            }

            // Each block runs only while currVer is below its number, and increments currVer after
            // recording the new version. The steps therefore run in order, and a catalog at
            // version k runs only the steps after k. Example: a catalog at version 6 runs the
            // version-7 block, which only records the number, then FixCatalog_8, FixCatalog_9 and
            // FixCatalog_10.
            if (currVer < 1)
            {
                FixCatalog_1();

                // Version 1 deletes and inserts instead of updating, because a catalog at version
                // 0 may have no version row. From here on the row exists, so later steps use
                // UPDATE.
                Prepare("delete from BRIDEVEL_SETTINGS where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                Execute();
                Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('BRIDEVEL_CATALOG_VERSION', '1')");
                Execute();
                currVer++;
            }
            // Version values are bound as strings because SETTING_VALUE is a text column.
            if (currVer < 2)
            {
                FixCatalog_2();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "2");
                Execute();
                currVer++;
            }
            if (currVer < 3)
            {
                FixCatalog_3();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "3");
                Execute();
                currVer++;
            }
            if (currVer < 4)
            {
                FixCatalog_4();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "4");
                Execute();
                currVer++;
            }
            if (currVer < 5)
            {
                FixCatalog_5();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "5");
                Execute();
                currVer++;
            }
            if (currVer < 6)
            {
                FixCatalog_6();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "6");
                Execute();
                currVer++;
            }
            // Version 7 has no conversion of its own. The block only records the number so the
            // following check sees 7.
            if (currVer < 7)
            {
                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "7");
                Execute();
                currVer++;
            }
            if (currVer < 8)
            {
                // While this flag is true, Prepare, Execute and ExecuteReader set CommandTimeout
                // to 0, meaning no time limit, on connections that are not SQL Server, for the
                // long conversions in FixCatalog_8. The flag is cleared once the step returns.
                catalogVersion8InProgress = true;

                // The parser is passed in so the conversion works from the column list and states
                // just parsed.
                FixCatalog_8(sp);

                catalogVersion8InProgress = false;

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "8");
                Execute();
                currVer++;
            }
            if (currVer < 9)
            {
                // FixCatalog_9 always widens WINDOWS_DOMAIN_NAME. Its AMOUNT conversion runs only
                // when the first dataspace is named CASHMGMT.
                FixCatalog_9(sp);

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "9");
                Execute();
                currVer++;
            }
            if (currVer < 10)
            {
                // Adds the audit tables that CreateSchema creates directly for new databases.
                FixCatalog_10();

                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'BRIDEVEL_CATALOG_VERSION'");
                PutParameter(0, "10");
                Execute();
                currVer++;
            }

            // Load ESB OnRamp inbox and outbox related entries.

            int corCurrVer = 0;
            // The ESB COR tables keep their own version number, COR_CATALOG_VERSION, separate from
            // the main catalog version; a missing row counts as 0.
            setting = instance.Settings["COR_CATALOG_VERSION"];
            if (setting != null)
            {
                corCurrVer = Convert.ToInt32(setting.Value);
            }

            // At COR version 0, any leftover version row is removed and the tables are rebuilt.
            // The row is written only if CreateEsbCORTables actually created them, so a database
            // that does not qualify stays at 0 and repeats this block on every update.
            if (corCurrVer < 1)
            {
                Prepare("delete from BRIDEVEL_SETTINGS where NAME = 'COR_CATALOG_VERSION'");
                Execute();

                if (CreateEsbCORTables())
                {
                    Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('COR_CATALOG_VERSION', '1')");
                    Execute();
                    ++corCurrVer;
                }
            }

            // The && short-circuits, so FixEsbCORCatalog_2 runs only below version 2. It returns
            // false for a non-VFIN schema or for a SQL Server connection below version 9, leaving
            // the version unchanged. Example: a qualifying database at COR version 0 moves to 1 in
            // the block before this one and to 2 here, in the same run.
            if (corCurrVer < 2 && FixEsbCORCatalog_2())
            {
                Prepare("update BRIDEVEL_SETTINGS set SETTING_VALUE = ? where NAME = 'COR_CATALOG_VERSION'");
                PutParameter(0, "2");
                Execute();
                ++corCurrVer;
            }

            // Execute statements that should be executed before dropping/adding.

            foreach (SchemaStatement s in sp.Statements)
            {
                // Statements flagged ExecuteBefore run before any catalog row or physical object
                // is dropped or added, so they see the old structure. The rest run near the end of
                // the update.
                if (s.ExecuteBefore)
                {
                    string cmd;
                    if (s.Command.Length > 60)
                    {
                        cmd = s.Command.Substring(0, 60);
                    }
                    else
                    {
                        cmd = s.Command;
                    }

                    FireProgress("Executing " + cmd + "...");

                    ExecuteStatement(sp, s);
                }
            }

            // Drop domains.

            Prepare("delete from BRIDEVEL_DOMAIN where DOMAIN_NAME = ?");
            // Domains and enumerations exist only as catalog rows, so dropping them is a DELETE
            // with no physical DDL.
            foreach (SchemaDomain sd in sp.Domains)
            {
                if (sd.State == SchemaItemState.Dropped)
                {
                    FireProgress("Dropping domain " + sd.Name);
                    PutParameter(0, sd.Name);
                    Execute();
                }
            }

            // Drop enumerations.

            Prepare("delete from BRIDEVEL_ENUM where DOMAIN_NAME = ? and ENUM_VALUE = ?");
            // Individual enumeration values are deleted by domain name plus numeric value.
            foreach (SchemaEnumeration se in sp.Enumerations)
            {
                if (se.State == SchemaItemState.Dropped)
                {
                    FireProgress("Dropping enumeration " + se.DomainName + "::" + se.SymbolicName);
                    PutParameter(0, se.DomainName);
                    PutParameter(1, se.NumericValue);
                    Execute();
                }
            }

            // Drop domains enumerations.

            Prepare("delete from BRIDEVEL_ENUM where DOMAIN_NAME = ?");
            // Every remaining enumeration of a dropped domain is deleted by domain name alone,
            // including values the parser did not flag on their own.
            foreach (SchemaDomain sd in sp.Domains)
            {
                if (sd.State == SchemaItemState.Dropped)
                {
                    FireProgress("Dropping enumerations of domain " + sd.Name);
                    PutParameter(0, sd.Name);
                    Execute();
                }
            }

            // Drop indexes.

            Prepare("delete from BRIDEVEL_INDEX where DATASPACE_NAME = ? and TABLE_NAME = ? and INDEX_NAME = ?");
            // Modified indexes are dropped as well as Dropped ones, both the catalog row and the
            // physical index. The add phase inserts and creates them again from the new
            // definition, so indexes are never altered in place.
            foreach (SchemaIndex si in sp.Indexes)
            {
                if (si.State == SchemaItemState.Dropped || si.State == SchemaItemState.Modified)
                {
                    FireProgress("Dropping index " + si.Name);
                    PutParameter(0, si.DataspaceName);
                    PutParameter(1, si.TableName);
                    PutParameter(2, si.Name);
                    Execute();

                    DropIndex(si.DataspaceName, si.TableName, si.Name);
                }
            }

            // Drop relationships.

            Prepare("delete from BRIDEVEL_RELATIONSHIP where DATASPACE_NAME = ? and TABLE_NAME = ? and RELATIONSHIP_NAME = ?");
            // Modified relationships are removed the same way and recreated in the add phase. The
            // physical index dropped is the one named by the relationship's IndexName.
            foreach (SchemaRelationship sr in sp.Relationships)
            {
                if (sr.State == SchemaItemState.Dropped || sr.State == SchemaItemState.Modified)
                {
                    FireProgress("Dropping relationship " + sr.DataspaceName + "." + sr.TableName + "." + sr.Name);
                    PutParameter(0, sr.DataspaceName);
                    PutParameter(1, sr.TableName);
                    PutParameter(2, sr.Name);
                    Execute();

                    DropIndex(sr.DataspaceName, sr.TableName, sr.IndexName);
                }
            }

            // Drop actual primary keys for tables with modified columns.

            foreach (SchemaTable st in sp.Tables)
            {
                // Only physical tables carry primary keys, so views are skipped.
                if (!st.IsView)
                {
                    // There are some tests we need to keep in mind.
                    // If modified Primary Key Column, recreate it

                    // If we Drop the PK column drop the logical primary key.
                    // If we modify the PK column, we need to drop the CONSTRAINT
                    // If we modify or drop a column  that is contained in a Primary Key, we
                    // need to drop that PK as well..
                    if (st.PrimaryKeyModified)
                    {
                        // The key is dropped before column definitions change, so the columns it
                        // covers can be dropped or altered. It is rebuilt after the adds and
                        // alters.
                        FireProgress("Dropping primary index for table " + st.DataspaceName + "." + st.Name);
                        // The empty catch lets the update go on when the table has no physical
                        // primary key to drop.
                        try
                        {
                            DropTablePrimaryKey(st.DataspaceName, st.Name);
                        }
                        catch
                        {
                            // ignore error (primary key may not exist).
                        }
                    }
                }
            }

            // Drop column definitions.

            Prepare("delete from BRIDEVEL_COLUMN where DATASPACE_NAME = ? and TABLE_NAME = ? and COLUMN_NAME = ?");
            // Columns of a table that is itself being dropped are skipped here; their catalog rows
            // are deleted in bulk once the tables are gone. A view column loses only its catalog
            // row, because there is no physical column to drop.
            foreach (SchemaColumn sc in sp.Columns)
            {
                SchemaTable st = sp.Tables[sc.DataspaceName, sc.TableName];
                // sp.Tables is looked up by dataspace and table name for each column, to read the
                // table's State and IsView.
                if (sc.State == SchemaItemState.Dropped && st.State != SchemaItemState.Dropped)
                {
                    FireProgress("Dropping column " + sc.DataspaceName + "." + sc.TableName + "." + sc.Name);
                    PutParameter(0, sc.DataspaceName);
                    PutParameter(1, sc.TableName);
                    PutParameter(2, sc.Name);
                    Execute();

                    if (!st.IsView)
                    {
                        DropColumn(sc.DataspaceName, sc.TableName, sc.Name);
                    }
                }
            }

            // Drop views.

            Prepare("delete from BRIDEVEL_TABLE where DATASPACE_NAME = ? and TABLE_NAME = ?");
            // Views are dropped before tables, so a view no longer exists when the tables it reads
            // are removed.
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.IsView)
                {
                    // Modified views are dropped physically here and recreated in the add phase
                    // with their new SQL.
                    if (st.State == SchemaItemState.Dropped || st.State == SchemaItemState.Modified)
                    {
                        FireProgress("Dropping view " + st.DataspaceName + "." + st.Name);
                        // A modified view keeps its BRIDEVEL_TABLE row and only has its physical view
                        // dropped. The row is updated later with the new SQL.
                        if (st.State == SchemaItemState.Dropped)
                        {
                            PutParameter(0, st.DataspaceName);
                            PutParameter(1, st.Name);
                            Execute();
                        }

                        DropView(st.DataspaceName, st.Name);
                    }
                }
            }

            // Drop tables.

            foreach (SchemaTable st in sp.Tables)
            {
                // Handles only non-view tables flagged Dropped. This loop and the three bulk
                // deletes after it remove the table row, the physical table, and the table's
                // relationship, index and column rows.
                if (!st.IsView && st.State == SchemaItemState.Dropped)
                {
                    FireProgress("Dropping table " + st.DataspaceName + "." + st.Name);
                    // These parameters fill the BRIDEVEL_TABLE delete prepared for views above. That
                    // Prepare must stay before both loops.
                    PutParameter(0, st.DataspaceName);
                    PutParameter(1, st.Name);
                    Execute();

                    // The physical table is dropped after its BRIDEVEL_TABLE row has been deleted.
                    DropTable(st.DataspaceName, st.Name);
                }
            }

            // Bulk deletes by dataspace and table clear every relationship, index and column row
            // still belonging to a dropped table, including the column rows the per-column loop
            // skipped.
            Prepare("delete from BRIDEVEL_RELATIONSHIP where DATASPACE_NAME = ? and TABLE_NAME = ?");
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.State == SchemaItemState.Dropped)
                {
                    PutParameter(0, st.DataspaceName);
                    PutParameter(1, st.Name);
                    Execute();
                }
            }
            Prepare("delete from BRIDEVEL_INDEX where DATASPACE_NAME = ? and TABLE_NAME = ?");
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.State == SchemaItemState.Dropped)
                {
                    PutParameter(0, st.DataspaceName);
                    PutParameter(1, st.Name);
                    Execute();
                }
            }
            Prepare("delete from BRIDEVEL_COLUMN where DATASPACE_NAME = ? and TABLE_NAME = ?");
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.State == SchemaItemState.Dropped)
                {
                    PutParameter(0, st.DataspaceName);
                    PutParameter(1, st.Name);
                    Execute();
                }
            }

            // Drop dataspaces.

            Prepare("delete from BRIDEVEL_DATASPACE where DATASPACE_NAME = ?");
            // Dataspaces are the last item dropped, after their tables, views and catalog rows are
            // gone.
            foreach (SchemaDataspace sds in sp.Dataspaces)
            {
                if (sds.State == SchemaItemState.Dropped)
                {
                    FireProgress("Dropping dataspace " + sds.Name);
                    PutParameter(0, sds.Name);
                    Execute();

                    DropDataspace(sds.Name);
                }
            }

            // Add domains.

            Prepare("insert into BRIDEVEL_DOMAIN (domain_name, data_type, max_length, numeric_prec, numeric_scale, range_low, range_high, default_value, range_list, is_enum, documentation) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            // The add phase follows dependency order: domains and enumerations, then dataspaces,
            // table rows, column rows and finally physical tables.
            foreach (SchemaDomain sd in sp.Domains)
            {
                // Only Added domains are inserted. Modified and CatalogModified ones are updated
                // in place later in this method.
                if (sd.State == SchemaItemState.Added)
                {
                    FireProgress("Adding domain " + sd.Name);
                    PutParameter(0, sd.Name);
                    PutParameter(1, Domain.FromDataType(sd.DataType));
                    PutParameter(2, sd.MaxLength);
                    PutParameter(3, sd.NumericPrecision);
                    PutParameter(4, sd.NumericScale);
                    PutParameter(5, sd.RangeLow);
                    PutParameter(6, sd.RangeHigh);
                    PutParameter(7, sd.DefaultValue);
                    PutParameter(8, sd.RangeList);
                    PutParameter(9, sd.IsEnum);
                    PutParameter(10, "");
                    Execute();
                }
            }

            // Add enumerations.

            Prepare("insert into BRIDEVEL_ENUM (domain_name, enum_value, user_value, symbol) values (?, ?, ?, ?)");
            foreach (SchemaEnumeration se in sp.Enumerations)
            {
                if (se.State == SchemaItemState.Added)
                {
                    FireProgress("Adding enumeration " + se.DomainName + "::" + se.SymbolicName);
                    PutParameter(0, se.DomainName);
                    PutParameter(1, se.NumericValue);
                    PutParameter(2, se.UserValue);
                    PutParameter(3, se.SymbolicName);
                    Execute();
                }
            }

            // Add dataspaces.

            Prepare("insert into BRIDEVEL_DATASPACE (dataspace_name, schema_version, documentation) values (?, ?, ?)");
            foreach (SchemaDataspace sds in sp.Dataspaces)
            {
                if (sds.State == SchemaItemState.Added)
                {
                    FireProgress("Adding dataspace " + sds.Name);

                    PutParameter(0, sds.Name);
                    PutParameter(1, sds.SchemaVersion);
                    PutParameter(2, sds.Documentation);
                    Execute();

                    // As in CreateSchema, a same-named dataspace is dropped first, so the new one
                    // is freshly created.
                    DropDataspace(sds.Name);

                    CreateDataspace(sds.Name);
                }
            }

            // Create and populate table definition catalog.

            Prepare("insert into BRIDEVEL_TABLE (dataspace_name, table_name, documentation, sql_command) values (?, ?, ?, ?)");
            // Only Added tables and views get a new row. Modified and CatalogModified ones keep
            // theirs and are updated further down.
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.State == SchemaItemState.Added)
                {
                    FireProgress("Adding table definition " + st.DataspaceName + "." + st.Name);

                    PutParameter(0, st.DataspaceName);
                    PutParameter(1, st.Name);
                    PutParameter(2, st.Documentation);
                    PutParameter(3, st.SqlCommand);
                    Execute();
                }
            }

            // Add column definitions.

            string lastTable = string.Empty;
            string currentTable = string.Empty;
            Prepare("insert into BRIDEVEL_COLUMN (dataspace_name, table_name, column_name, domain_name, enum_name, data_type, max_length, numeric_prec, numeric_scale, primary_key, range_low, range_high, default_value, range_list, column_no, not_null, documentation) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            foreach (SchemaColumn sc in sp.Columns)
            {
                // Only Added columns get a catalog row here, whether they belong to new tables or
                // are new columns of existing tables.
                if (sc.State == SchemaItemState.Added)
                {
                    currentTable = sc.DataspaceName + "." + sc.TableName;
                    if (lastTable != currentTable)
                    {
                        FireProgress("Adding column definitions for table " + currentTable);
                        lastTable = currentTable;
                    }

                    PutParameter(0, sc.DataspaceName);
                    PutParameter(1, sc.TableName);
                    PutParameter(2, sc.Name);
                    PutParameter(3, sc.DomainName);
                    PutParameter(4, sc.EnumName);
                    PutParameter(5, Domain.FromDataType(sc.DataType));
                    PutParameter(6, sc.MaxLength);
                    PutParameter(7, sc.NumericPrecision);
                    PutParameter(8, sc.NumericScale);
                    PutParameter(9, sc.PrimaryKey);
                    PutParameter(10, sc.RangeLow);
                    PutParameter(11, sc.RangeHigh);
                    PutParameter(12, sc.DefaultValue);
                    PutParameter(13, sc.RangeList);
                    PutParameter(14, sc.ColumnNo);
                    PutParameter(15, sc.NotNull);
                    PutParameter(16, sc.Documentation);
                    Execute();
                }
            }

            // Add our user tables.

            foreach (SchemaTable st in sp.Tables)
            {
                // A new table is built from every parser column that matches it, not only from
                // those flagged Added.
                if (!st.IsView && st.State == SchemaItemState.Added)
                {
                    FireProgress("Adding table " + st.DataspaceName + "." + st.Name);

                    // Count how many columns to create.

                    int n = 0;
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name) n++;
                    }

                    // Create the column array for this table.

                    int i = 0;
                    // Same count-then-fill pattern as in CreateSchema.
                    ColumnDefinition[] cols = new ColumnDefinition[n];
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name)
                        {
                            // Create the column definition.

                            if (cols[i] == null) cols[i] = new ColumnDefinition();
                            cols[i].ColumnName = sc.Name;
                            cols[i].MaxLength = sc.MaxLength;
                            cols[i].NumericPrecision = sc.NumericPrecision;
                            cols[i].NumericScale = sc.NumericScale;
                            cols[i].NotNull = sc.NotNull;
                            cols[i].DataType = sc.DataType;
                            cols[i].PrimaryKey = sc.PrimaryKey;
                            cols[i].ColumnNo = sc.ColumnNo;
                            i++;
                        }
                    }

                    // Create the table.

                    CreateTable(st.DataspaceName, st.Name, cols);
                }
            }

            //
            // Alter modified column definitions.
            //

            foreach (SchemaTable st in sp.Tables)
            {
                // Covers existing non-view tables only, since new tables were created complete
                // just before. One ColumnDefinition is reused for every modified column, with all
                // eight fields overwritten before each AlterColumn call.
                if (!st.IsView && st.State != SchemaItemState.Added)
                {
                    ColumnDefinition cd = new ColumnDefinition();
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        // A column is altered when it is Modified and belongs to this table. The
                        // alter receives the full new definition.
                        if ((sc.State == SchemaItemState.Modified) && sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name)
                        {
                            if (currVer != 9 || sc.NumericPrecision != 20 || sc.DomainName != "AMOUNT")
                            {
                                FireProgress("Altering column definition " + st.DataspaceName + "." + st.Name + "." + sc.Name);
                                cd.ColumnName = sc.Name;
                                cd.MaxLength = sc.MaxLength;
                                cd.NumericPrecision = sc.NumericPrecision;
                                cd.NumericScale = sc.NumericScale;
                                cd.NotNull = sc.NotNull;
                                cd.DataType = sc.DataType;
                                cd.PrimaryKey = sc.PrimaryKey;
                                cd.ColumnNo = sc.ColumnNo;
                                AlterColumn(st.DataspaceName, st.Name, cd);
                            }
                        }
                    }
                }
            }

            // Add missing columns to existing tables.

            foreach (SchemaTable st in sp.Tables)
            {

                // New columns of existing tables are collected with the same count-then-fill
                // pattern and created one at a time. When n is 0 the array is empty, no progress
                // message is sent and no column is created.
                if (!st.IsView && st.State != SchemaItemState.Added)
                {
                    // Count how many columns to create.

                    int n = 0;
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.State == SchemaItemState.Added && sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name) n++;
                    }
                    if (n > 0) FireProgress("Changing table " + st.DataspaceName + "." + st.Name);

                    // Create the column array for this table.

                    int i = 0;
                    ColumnDefinition[] cols = new ColumnDefinition[n];
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        if (sc.State == SchemaItemState.Added && sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name)
                        {
                            // Create the column definition.

                            if (cols[i] == null) cols[i] = new ColumnDefinition();
                            cols[i].ColumnName = sc.Name;
                            cols[i].MaxLength = sc.MaxLength;
                            cols[i].NumericPrecision = sc.NumericPrecision;
                            cols[i].NumericScale = sc.NumericScale;
                            cols[i].NotNull = sc.NotNull;
                            cols[i].DataType = sc.DataType;
                            cols[i].PrimaryKey = sc.PrimaryKey;
                            cols[i].ColumnNo = sc.ColumnNo;
                            i++;
                        }
                    }

                    // Add the columns to the table.

                    for (i = 0; i < n; i++)
                    {
                        // Columns are created in parser order, not by ColumnNo.
                        CreateColumn(st.DataspaceName, st.Name, cols[i]);
                    }
                }
            }

            //
            // Add (potentionally missing) primary key on tables.
            //

            foreach (SchemaTable st in sp.Tables)
            {
                // Runs for every table whose key was dropped earlier, rebuilding the key from the
                // current definition.
                if (!st.IsView && st.PrimaryKeyModified)
                {
                    FireProgress("Changing table primary key " + st.DataspaceName + "." + st.Name);

                    // A SortedList keyed by the boxed ColumnNo keeps the columns ordered by
                    // number. Two non-dropped columns with the same ColumnNo in one table make Add
                    // throw ArgumentException.
                    System.Collections.SortedList cols = new SortedList();
                    foreach (SchemaColumn sc in sp.Columns)
                    {
                        // Dropped columns are left out, because they were removed physically
                        // earlier in the update.
                        if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name && sc.State != SchemaItemState.Dropped)
                        {
                            ColumnDefinition cd = new ColumnDefinition();
                            cd.ColumnName = sc.Name;
                            cd.MaxLength = sc.MaxLength;
                            cd.NumericPrecision = sc.NumericPrecision;
                            cd.NumericScale = sc.NumericScale;
                            cd.NotNull = sc.NotNull;
                            cd.DataType = sc.DataType;
                            cd.PrimaryKey = sc.PrimaryKey;
                            cd.ColumnNo = sc.ColumnNo;
                            cols.Add(sc.ColumnNo, cd);
                        }
                    }
                    ColumnDefinition[] cda = new ColumnDefinition[cols.Count];
                    // Values.CopyTo copies in key order, so cda is ascending by ColumnNo. Example:
                    // columns numbered 3, 1, 2 in parser order arrive as 1, 2, 3.
                    cols.Values.CopyTo(cda, 0);
                    CreateTablePrimaryKey(st.DataspaceName, st.Name, cda);
                }
            }

            //
            // Add added views and modified views.
            //

            foreach (SchemaTable st in sp.Tables)
            {
                if (st.IsView)
                {
                    // Modified views were dropped in the drop phase, so both Added and Modified
                    // views are created here.
                    if (st.State == SchemaItemState.Added || st.State == SchemaItemState.Modified)
                    {
                        FireProgress("Adding view " + st.DataspaceName + "." + st.Name);

                        // Create the column array for this table.

                        System.Collections.SortedList cols = new SortedList();
                        foreach (SchemaColumn sc in sp.Columns)
                        {
                            // The view's column array is ordered by ColumnNo and leaves out
                            // columns flagged Dropped.
                            if (sc.DataspaceName == st.DataspaceName && sc.TableName == st.Name && sc.State != SchemaItemState.Dropped)
                            {
                                // Create the column definition.

                                ColumnDefinition cd = new ColumnDefinition();
                                cd.ColumnName = sc.Name;
                                cd.MaxLength = sc.MaxLength;
                                cd.NumericPrecision = sc.NumericPrecision;
                                cd.NumericScale = sc.NumericScale;
                                cd.NotNull = sc.NotNull;
                                cd.DataType = sc.DataType;
                                cd.PrimaryKey = sc.PrimaryKey;
                                cd.ColumnNo = sc.ColumnNo;
                                cols.Add(sc.ColumnNo, cd);
                            }
                        }
                        ColumnDefinition[] cda = new ColumnDefinition[cols.Count];
                        cols.Values.CopyTo(cda, 0);

                        // Translate custom SQL into native SQL.

                        Query query = new Query(instance);
                        // The view SQL is translated into the DBMS's syntax with a temporary Query
                        // that is disposed right after.
                        StatementTranslator xl = new StatementTranslator(query, st.SqlCommand);
                        string sql = xl.TranslateStatement();
                        query.Dispose();

                        CreateView(st.DataspaceName, st.Name, sql, cda);
                    }
                }
            }

            //
            // Add new relationships and new indexes.
            //

            Prepare("insert into BRIDEVEL_RELATIONSHIP (dataspace_name, table_name, relationship_name, parent_dataspace_name, parent_table_name, column_1, column_2, column_3, column_4, column_5, column_6, column_7, column_8, column_9, column_10, column_11, column_12, column_13, column_14, column_15, column_16, index_name) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            foreach (SchemaRelationship sr in sp.Relationships)
            {
                // Modified relationships are inserted again because their rows were deleted in the
                // drop phase; their physical index is recreated with them.
                if (sr.State == SchemaItemState.Added || sr.State == SchemaItemState.Modified)
                {
                    FireProgress("Adding relationship definition " + sr.DataspaceName + "." + sr.TableName + "." + sr.Name);

                    PutParameter(0, sr.DataspaceName);
                    PutParameter(1, sr.TableName);
                    PutParameter(2, sr.Name);
                    PutParameter(3, sr.ParentDataspaceName);
                    PutParameter(4, sr.ParentTableName);
                    PutParameter(5, sr.ColumnNames[0]);
                    PutParameter(6, sr.ColumnNames[1]);
                    PutParameter(7, sr.ColumnNames[2]);
                    PutParameter(8, sr.ColumnNames[3]);
                    PutParameter(9, sr.ColumnNames[4]);
                    PutParameter(10, sr.ColumnNames[5]);
                    PutParameter(11, sr.ColumnNames[6]);
                    PutParameter(12, sr.ColumnNames[7]);
                    PutParameter(13, sr.ColumnNames[8]);
                    PutParameter(14, sr.ColumnNames[9]);
                    PutParameter(15, sr.ColumnNames[10]);
                    PutParameter(16, sr.ColumnNames[11]);
                    PutParameter(17, sr.ColumnNames[12]);
                    PutParameter(18, sr.ColumnNames[13]);
                    PutParameter(19, sr.ColumnNames[14]);
                    PutParameter(20, sr.ColumnNames[15]);
                    PutParameter(21, sr.IndexName);
                    Execute();

                    IndexDefinition id = new IndexDefinition();
                    id.IndexName = sr.IndexName;
                    id.IsUnique = false;
                    id.ColumnNames = sr.ColumnNames;
                    CreateIndex(sr.DataspaceName, sr.TableName, id);
                }
            }
            Prepare("insert into BRIDEVEL_INDEX (dataspace_name, table_name, index_name, unique_index, column_1, column_2, column_3, column_4, column_5, column_6, column_7, column_8, column_9, column_10, column_11, column_12, column_13, column_14, column_15, column_16) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            foreach (SchemaIndex si in sp.Indexes)
            {
                // Modified indexes are likewise reinserted and recreated, since their rows and
                // physical indexes were dropped earlier.
                if (si.State == SchemaItemState.Added || si.State == SchemaItemState.Modified)
                {
                    FireProgress("Adding index definition " + si.DataspaceName + "." + si.TableName + "." + si.Name);

                    PutParameter(0, si.DataspaceName);
                    PutParameter(1, si.TableName);
                    PutParameter(2, si.Name);
                    PutParameter(3, si.IsUnique);
                    PutParameter(4, si.ColumnNames[0]);
                    PutParameter(5, si.ColumnNames[1]);
                    PutParameter(6, si.ColumnNames[2]);
                    PutParameter(7, si.ColumnNames[3]);
                    PutParameter(8, si.ColumnNames[4]);
                    PutParameter(9, si.ColumnNames[5]);
                    PutParameter(10, si.ColumnNames[6]);
                    PutParameter(11, si.ColumnNames[7]);
                    PutParameter(12, si.ColumnNames[8]);
                    PutParameter(13, si.ColumnNames[9]);
                    PutParameter(14, si.ColumnNames[10]);
                    PutParameter(15, si.ColumnNames[11]);
                    PutParameter(16, si.ColumnNames[12]);
                    PutParameter(17, si.ColumnNames[13]);
                    PutParameter(18, si.ColumnNames[14]);
                    PutParameter(19, si.ColumnNames[15]);
                    Execute();

                    IndexDefinition id = new IndexDefinition();
                    id.IndexName = si.Name;
                    id.IsUnique = si.IsUnique;
                    id.ColumnNames = si.ColumnNames;
                    CreateIndex(si.DataspaceName, si.TableName, id);
                }
            }

            //
            // Update domains.
            //

            Prepare("update BRIDEVEL_DOMAIN set max_length = ?, numeric_prec = ?, numeric_scale = ?, is_enum = ?, default_value = ?, range_high = ?, range_low = ?, range_list = ? where domain_name = ?");
            foreach (SchemaDomain sd in sp.Domains)
            {
                // Both Modified and CatalogModified domains have their row rewritten. The domain
                // name is the key and is not changed, and DATA_TYPE is not part of the update.
                if (sd.State == SchemaItemState.Modified || sd.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying domain definition " + sd.Name);
                    PutParameter(0, sd.MaxLength);
                    PutParameter(1, sd.NumericPrecision);
                    PutParameter(2, sd.NumericScale);
                    PutParameter(3, sd.IsEnum);
                    PutParameter(4, sd.DefaultValue);
                    PutParameter(5, sd.RangeHigh);
                    PutParameter(6, sd.RangeLow);
                    PutParameter(7, sd.RangeList);
                    PutParameter(8, sd.Name);
                    Execute();
                }
            }

            // Update enumerations.

            Prepare("update BRIDEVEL_ENUM set symbol = ?, user_value = ? where domain_name = ? and enum_value = ?");
            // Enumerations are matched by domain and numeric value; only SYMBOL and USER_VALUE
            // change.
            foreach (SchemaEnumeration se in sp.Enumerations)
            {
                if (se.State == SchemaItemState.Modified || se.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying enumeration definition " + se.DomainName + "::" + se.SymbolicName);
                    PutParameter(0, se.SymbolicName);
                    PutParameter(1, se.UserValue);
                    PutParameter(2, se.DomainName);
                    PutParameter(3, se.NumericValue);
                    Execute();
                }
            }

            // Update table definitions.

            Prepare("update BRIDEVEL_TABLE set documentation = ?, sql_command = ? where dataspace_name = ? and table_name = ?");
            // Table rows have their documentation and SQL rewritten. For a Modified view, this
            // stores the SQL of the view recreated earlier in the run.
            foreach (SchemaTable st in sp.Tables)
            {
                if (st.State == SchemaItemState.Modified || st.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying table definition " + st.DataspaceName + "." + st.Name);
                    PutParameter(0, st.Documentation);
                    PutParameter(1, st.SqlCommand);
                    PutParameter(2, st.DataspaceName);
                    PutParameter(3, st.Name);
                    Execute();
                }
            }

            // Update column definitions.

            Prepare("update BRIDEVEL_COLUMN set column_no = ?, max_length = ?, numeric_prec = ?, numeric_scale = ?, enum_name = ?, default_value = ?, range_high = ?, range_low = ?, range_list = ?, primary_key = ?, not_null = ?, documentation = ?, domain_name = ?, data_type = ? where dataspace_name = ? and table_name = ? and column_name = ?");
            // Column rows are updated after the physical alters, so the catalog records the new
            // definition once the DDL has run. The three key columns of the WHERE clause sit at
            // positions 14 to 16.
            foreach (SchemaColumn sc in sp.Columns)
            {
                if (sc.State == SchemaItemState.Modified || sc.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying column definition " + sc.DataspaceName + "." + sc.TableName + "." + sc.Name);
                    PutParameter(0, sc.ColumnNo);
                    PutParameter(1, sc.MaxLength);
                    PutParameter(2, sc.NumericPrecision);
                    PutParameter(3, sc.NumericScale);
                    PutParameter(4, sc.EnumName);
                    PutParameter(5, sc.DefaultValue);
                    PutParameter(6, sc.RangeHigh);
                    PutParameter(7, sc.RangeLow);
                    PutParameter(8, sc.RangeList);
                    PutParameter(9, sc.PrimaryKey);
                    PutParameter(10, sc.NotNull);
                    PutParameter(11, sc.Documentation);
                    PutParameter(12, sc.DomainName);
                    PutParameter(13, Domain.FromDataType(sc.DataType));
                    PutParameter(14, sc.DataspaceName);
                    PutParameter(15, sc.TableName);
                    PutParameter(16, sc.Name);
                    Execute();
                }
            }

            // Update relationship definitions.

            Prepare("update BRIDEVEL_RELATIONSHIP set documentation = ? where dataspace_name = ? and table_name = ? and relationship_name = ?");
            // Only CatalogModified relationships are updated here, because Modified ones were
            // deleted and reinserted earlier in the run.
            foreach (SchemaRelationship sr in sp.Relationships)
            {
                if (sr.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying relationship definition " + sr.DataspaceName + "." + sr.TableName + "." + sr.Name);
                    PutParameter(0, sr.Documentation);
                    PutParameter(1, sr.DataspaceName);
                    PutParameter(2, sr.TableName);
                    PutParameter(3, sr.Name);
                    Execute();
                }
            }

            // Update index definitions.

            Prepare("update BRIDEVEL_INDEX set documentation = ? where index_name = ?");
            // The row is matched by INDEX_NAME alone, without dataspace or table.
            foreach (SchemaIndex si in sp.Indexes)
            {
                if (si.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying index definition " + si.Name);
                    PutParameter(0, si.Documentation);
                    PutParameter(1, si.Name);
                    Execute();
                }
            }

            //
            // Set default values (even if not catalogged).
            //

            foreach (SchemaColumn sc in sp.Columns)
            {
                // Only newly added columns with a non-empty default are backfilled. The update
                // targets rows where the new column is NULL, which covers the rows that existed
                // before the column was added.
                if ((sc.State == SchemaItemState.Added) && (sc.DefaultValue != null) && (sc.DefaultValue.Length > 0))
                {
                    // Only update existing records.
                    FireProgress("Setting Default value for column " + sc.DataspaceName + "." + sc.TableName + "." + sc.Name);

                    // The table is written as DATASPACE.TABLE right after UPDATE, which
                    // TranslateStatement turns into the physical table name. The column name is
                    // concatenated into the statement; only the default value is a parameter.
                    Prepare("update " + sc.DataspaceName + "." + sc.TableName + " set " + sc.Name + " = ? where " + sc.Name + " IS NULL");
                    DataType dt = sc.DataType;
                    // Boolean defaults become 1 when the text equals TRUE in any case, and 0
                    // otherwise. Example: "true" or "True" gives 1; "yes" or "1" gives 0.
                    if (dt == DataType.Boolean)
                    {
                        PutParameter(0, (sc.DefaultValue.ToUpper() == "TRUE") ? 1 : 0);
                    }
                    else
                    {
                        // Other defaults are bound as strings and left to the DBMS to convert.
                        PutParameter(0, sc.DefaultValue);
                    }
                    Execute();
                }
            }

            // Execute statements that should be executed after dropping/adding.

            foreach (SchemaStatement s in sp.Statements)
            {
                // Statements not flagged ExecuteBefore run after all drops, adds, alters and
                // catalog updates, but before the dataspace rows are updated.
                if (!s.ExecuteBefore)
                {
                    string cmd;
                    if (s.Command.Length > 60)
                    {
                        cmd = s.Command.Substring(0, 60);
                    }
                    else
                    {
                        cmd = s.Command;
                    }

                    FireProgress("Executing " + cmd + "...");
                    ExecuteStatement(sp, s);
                }
            }

            // Update dataspaces.

            Prepare("update BRIDEVEL_DATASPACE set  schema_version = ?, documentation = ? where dataspace_name = ?");
            // Dataspace rows are updated last, after the statements that run at the end.
            foreach (SchemaDataspace sds in sp.Dataspaces)
            {
                if (sds.State == SchemaItemState.Modified || sds.State == SchemaItemState.CatalogModified)
                {
                    FireProgress("Modifying dataspace definition " + sds.Name);
                    PutParameter(0, sds.SchemaVersion);
                    PutParameter(1, sds.Documentation);
                    PutParameter(2, sds.Name);
                    Execute();
                }
            }

            //
            // Close Database
            //

            instance.CloseDb();
        }

        /// <summary>
        /// Catalog fix version one: rename catalog tables.
        /// </summary>
        private void FixCatalog_1()
        {
            // Drops the seven BRIDEVEL_L_* catalog tables; the current catalog tables are not
            // touched.
            FireProgress("Converting catalog to version 1...");

            DropCatalogTable("BRIDEVEL_L_COLUMN");
            DropCatalogTable("BRIDEVEL_L_DATASPACE");
            DropCatalogTable("BRIDEVEL_L_DOMAIN");
            DropCatalogTable("BRIDEVEL_L_ENUM");
            DropCatalogTable("BRIDEVEL_L_INDEX");
            DropCatalogTable("BRIDEVEL_L_RELATIONSHIP");
            DropCatalogTable("BRIDEVEL_L_TABLE");
        }

        /// <summary>
        /// Catalog fix version two: add BRIDEVEL_WORKFLOW and BRIDEVEL_MESSAGE_LOG tables.
        /// </summary>
        private void FixCatalog_2()
        {
            FireProgress("Converting catalog to version 2...");

            // Creates the workflow and message log tables from the same definitions CreateSchema
            // uses.
            CreateCatalogTable("BRIDEVEL_WORKFLOW", BridevelWorkflow);
            CreateCatalogTable("BRIDEVEL_MESSAGE_LOG", BridevelMessageLog);
        }

        /// <summary>
        /// Catalog fix version three: add E-Mail field to BRIDEVEL_USER table.
        /// </summary>
        private void FixCatalog_3()
        {
            // CreateColumn receives the split pair BRIDEVEL and USER here, not the flat
            // BRIDEVEL_USER name that CreateCatalogTable takes.
            FireProgress("Converting catalog to version 3...");

            // The column number 6 matches the EMAIL_ADDRESS entry in the BridevelUser definition.
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("EMAIL_ADDRESS", DataType.Character, 128, 0, 0, 0, 6, false));
        }

        /// <summary>
        /// Catalog fix version four: password enhancements.
        /// </summary>
        private void FixCatalog_4()
        {
            FireProgress("Converting catalog to version 4...");

            // ROLE_PASSWORD is removed. Six password-policy columns are added with the same names,
            // types and column numbers 2 to 7 as in the BridevelRole array.
            DropColumn("BRIDEVEL", "ROLE", "ROLE_PASSWORD");
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_ALENGTH", DataType.Integer, 0, 0, 0, 0, 2, false));
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_NLENGTH", DataType.Integer, 0, 0, 0, 0, 3, false));
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_SIM", DataType.Boolean, 0, 0, 0, 0, 4, false));
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_INTERVAL", DataType.Integer, 0, 0, 0, 0, 5, false));
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_REUSE", DataType.Integer, 0, 0, 0, 0, 6, false));
            CreateColumn("BRIDEVEL", "ROLE", new ColumnDefinition("PASSWORD_FAILS", DataType.Integer, 0, 0, 0, 0, 7, false));
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("PASSWORD_FAILED", DataType.Integer, 0, 0, 0, 0, 7, false));
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("PASSWORD_CHANGED", DataType.Datetime, 0, 0, 0, 0, 8, false));
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("ACCOUNT_DISABLED", DataType.Boolean, 0, 0, 0, 0, 9, false));

            // Creates the password history table from the BridevelPasswordLog definition.
            CreateCatalogTable("BRIDEVEL_PASSWORD_LOG", BridevelPasswordLog);

            // Existing users start with zero failed attempts and a change date of the current
            // database time. TranslateSysDateTime supplies that expression in the DBMS's syntax,
            // and it is concatenated into a statement that Execute(string) runs without
            // translation.
            Execute("update BRIDEVEL_USER set PASSWORD_FAILED = 0, PASSWORD_CHANGED = " + instance.TranslateSysDateTime());
        }

        /// <summary>
        /// Catalog fix version five: resize the MACHINE_ID column of the BRIDEVEL_LOGINS table.
        /// </summary>
        private void FixCatalog_5()
        {
            // The key definitions are collected into keyslist, so the same list drives dropping
            // the key and restoring it after the column resize.
            FireProgress("Converting catalog to version 5...");
            // Drop the primary key, and all its references.
            List<PKIndexDefinition> list = null;
            List<List<PKIndexDefinition>> keyslist = new List<List<PKIndexDefinition>>();
            // Drop of primary index
            list = LoadPrimaryKeys("BRIDEVEL_LOGINS");
            // Loads the keys for the flat name BRIDEVEL_LOGINS and wraps the result as the only
            // list in keyslist.
            keyslist.Add(list);
            foreach (List<PKIndexDefinition> colllist in keyslist)
            {
                foreach (PKIndexDefinition pk in colllist)
                {
                    // On SQL Server the key constraint is dropped. On other DBMSs it is only
                    // disabled, which is why the restore loop enables it again instead of
                    // recreating it.
                    if (instance.DbmsType == DbmsType.SqlServer)
                        Prepare("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName);
                    else
                        Prepare("alter table " + pk.TableName + " disable constraint " + pk.ConstraintName);
                    try
                    {

                        // Failures are swallowed, so a missing or already disabled constraint does
                        // not stop the upgrade.
                        Execute();
                    }
                    catch (Exception)
                    {
                        // Don't care if we fail.
                    }
                }
            }

            // Resize column
            AlterColumn("BRIDEVEL", "LOGINS", new ColumnDefinition("MACHINE_ID", DataType.Character, 150, 0, 0, 1, 1, true));
            // Recreate keys, and all references that identifies this table.
            foreach (List<PKIndexDefinition> colllist in keyslist)
            {
                foreach (PKIndexDefinition pk in colllist)
                {
                    // The column list starts as "(". A comma is added before each name once the
                    // list holds more than the bracket, and null slots are skipped. Example: names
                    // CODE, PROGRAM followed by nulls give "(CODE,PROGRAM)".
                    string primaryColumns = "(";
                    if (instance.DbmsType == DbmsType.SqlServer)
                    {
                        foreach (string y in pk.ColumnNames)
                        {
                            if (y != null)
                            {
                                if (primaryColumns.Length > 1)
                                    primaryColumns += ",";
                                primaryColumns += y;
                            }
                        }
                        primaryColumns += ")";
                        // SQL Server re-adds the key from the stored column names without a
                        // constraint name, so the DBMS names the new constraint itself.
                        Prepare("alter table " + pk.TableName + " add primary key " + primaryColumns);
                    }
                    else
                        Prepare("alter table " + pk.TableName + " enable constraint " + pk.ConstraintName);
                    // Errors restoring the key are swallowed in the same way as errors dropping
                    // it.
                    try
                    {

                        Execute();
                    }
                    catch (Exception)
                    {
                        // Don't care if we fail.
                    }
                }
            }
        }

        /// <summary>
        /// Catalog fix version nine: AMOUNTYTD pt 2
        /// </summary>
        private void FixCatalog_9()
        {
            FireProgress("Converting catalog to version 9...");

            SchemaColumns sc = new SchemaColumns();
            string s = "NATIVE_SYNTAX:select DATASPACE_NAME, TABLE_NAME, COLUMN_NAME, " +
                " COLUMN_NO, PRIMARY_KEY, DOMAIN_NAME, ENUM_NAME, DATA_TYPE, MAX_LENGTH, " +
                " NUMERIC_PREC, NUMERIC_SCALE, RANGE_LOW, RANGE_HIGH, " +
                " DEFAULT_VALUE, RANGE_LIST, NOT_NULL " +
				" from BRIDEVEL_COLUMN " +
				" where DOMAIN_NAME = 'AMOUNT' AND " +
				" DATA_TYPE = 'DECIMAL' AND NUMERIC_PREC = 15 AND NUMERIC_SCALE = 3";

            // Need to force Decimals to Numeric  
            IDataReader reader = ExecuteReader(s);
            while (reader.Read())
            {
                string dataspaceName = reader["DATASPACE_NAME"].ToString();
                string tableName = reader["TABLE_NAME"].ToString();
                string columnName = reader["COLUMN_NAME"].ToString();
                string dataType = reader["DATA_TYPE"].ToString();
                int columnNo = Convert.ToInt32(reader["COLUMN_NO"]);
                int primaryKey = Convert.ToInt32(reader["PRIMARY_KEY"]);
                string domainName = Convert.ToString(reader["DOMAIN_NAME"]);
                string enumName = Convert.ToString(reader["ENUM_NAME"]);
                int maxLength = Convert.ToInt32(reader["MAX_LENGTH"]);
                int numericPrec = Convert.ToInt32(reader["NUMERIC_PREC"]);
                int numericScale = Convert.ToInt32(reader["NUMERIC_SCALE"]);
                string rangeLow = Convert.ToString(reader["RANGE_LOW"]);
                string rangeHigh = Convert.ToString(reader["RANGE_HIGH"]);
                string defaultValue = Convert.ToString(reader["DEFAULT_VALUE"]);
                string rangeList = Convert.ToString(reader["RANGE_LIST"]);
                bool notNull = false;
                if (Convert.ToInt32(reader["NOT_NULL"]) == 1)
                {
                    notNull = true;
                }

                sc.Add(columnName, dataspaceName, tableName,
                Bridevel.Data.DataType.Decimal, maxLength, numericPrec, numericScale,
                defaultValue, rangeLow, rangeHigh, rangeList, enumName, notNull, primaryKey, columnNo, domainName, "");
            }

            Execute("update BRIDEVEL_COLUMN set NUMERIC_PREC = 20 where DOMAIN_NAME = 'AMOUNT' and NUMERIC_PREC = 15");

            // Alter the table columns in the schema
            foreach (SchemaColumn col in sc)
            {
                ColumnDefinition cd = new ColumnDefinition();
                cd.ColumnName = col.Name;
                cd.DataType = col.DataType;
                cd.MaxLength = col.MaxLength;
                cd.NumericPrecision = 20;
                cd.NumericScale = col.NumericScale;
                cd.PrimaryKey = col.PrimaryKey;
                cd.ColumnNo = col.ColumnNo;
                cd.NotNull = col.NotNull;
                AlterColumn(col.DataspaceName, col.TableName, cd);
            }
        }


        /// <summary>
        /// Catalog fix version six: add single sign on columns to BRIDEVEL_USER table.
        /// </summary>
        private void FixCatalog_6()
        {
            // Adds the four single sign-on columns with column numbers 10 to 13, as in
            // BridevelUser. It also inserts SINGLE_SIGN_ON as "0", the value CreateSchema writes
            // for new databases.
            FireProgress("Converting catalog to version 6...");

            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("SINGLE_SIGN_ON_ENABLED", DataType.Boolean, 0, 0, 0, 0, 10, false));
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("WINDOWS_USER_SID", DataType.Character, 100, 0, 0, 0, 11, false));
            // WINDOWS_DOMAIN_NAME is created with length 20; FixCatalog_9 later widens it to 24,
            // the length in BridevelUser.
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("WINDOWS_DOMAIN_NAME", DataType.Character, 20, 0, 0, 0, 12, false));
            CreateColumn("BRIDEVEL", "USER", new ColumnDefinition("WINDOWS_DOMAIN_SID", DataType.Character, 100, 0, 0, 0, 13, false));

            // Single Sign On is off unless enabled by the user.
            Prepare("insert into BRIDEVEL_SETTINGS (NAME, SETTING_VALUE) values ('SINGLE_SIGN_ON', ?)");
            PutParameter(0, "0");
            Execute();
        }

        /// <summary>
        /// Catalog fix version eight: convert columns to unicode column types.
        /// </summary>
        private void FixCatalog_8(SchemaParser schemaParser)
        {
            // The lock timeout is set through the DBMS-specific implementation before anything is
            // dropped or converted.
            SetLockTimeout("60");

            DateTime now = DateTime.Now;
            // The log goes to a file in the current working directory whose name starts with the
            // local start time in yyyyMMddTHHmm form. File.AppendText creates the file, or appends
            // to it if a run in the same minute already made one. The using block closes it even
            // if the conversion throws.
            using (StreamWriter w = File.AppendText(now.ToString("yyyyMMddTHHmm") + "_FixCatalog_8_Log.txt"))
            {
                FireProgress("Converting catalog to version 8...");
                // Stamped log entries carry the time and date. Progress events and log lines are
                // written side by side throughout this step.
                Log("Converting catalog to version 8...", w, true);

                // 
                // Drop actual primary keys.
                // 

                List<PKIndexDefinition> list = null;
                // keyslist holds one list of primary keys per dataspace, and customIdxKeyslist one
                // list of custom indexes per dataspace. Both are kept until the end so keys and
                // indexes can be rebuilt after the columns change.
                List<List<PKIndexDefinition>> keyslist = new List<List<PKIndexDefinition>>();
                List<CustomIndexDefinition> customIndexList = null;
                List<List<CustomIndexDefinition>> customIdxKeyslist = new List<List<CustomIndexDefinition>>();
                
                // Drop primary indexes if SQL
                if (instance.IsSqlServerConnection)
                {
                    // Keys are gathered only on SQL Server connections. A dataspace whose keys
                    // fail to load is silently left out, so its keys are neither dropped nor
                    // rebuilt.
                    foreach (Dataspace ds in instance.Dataspaces)
                    {
                        FireProgress("Dropping primary keys for dataspace " + ds.Name);
                        try
                        {
                            list = LoadPrimaryKeys(ds.Name);
                            keyslist.Add(list);
                        }
                        catch { }
                    }
                }

                if (instance.IsSqlServerConnection)
                {
                    // The BRIDEVEL catalog tables are added when BRIDEVEL is not one of the instance's
                    // dataspaces, so their keys are converted too.
                    if (instance.Dataspaces["BRIDEVEL"] == null)
                    {
                        list = LoadPrimaryKeys("BRIDEVEL");
                        keyslist.Add(list);
                    }
                }
                if (instance.IsSqlServerConnection)
                {
                    // Every gathered key constraint is dropped before any column type changes, so
                    // the key columns can be altered.
                    Log("Dropping Database Primary Keys", w, true);
                    foreach (List<PKIndexDefinition> colllist in keyslist)
                    {
                        foreach (PKIndexDefinition pk in colllist)
                        {
                            FireProgress("Dropping primary key constraint " + pk.ConstraintName);
                            if (instance.DbmsType == DbmsType.SqlServer)
                            {
                                Prepare("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName);
                                Log("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName, w, false);
                            }
                            else
                            {
                                Prepare("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName);
                                Log("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName, w, false);
                            }
                            try
                            {
                                // A failed drop is written to the log, and the loop continues with
                                // the next key.
                                Execute();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message, w, false);
                            }
                        }
                    }
                }

                // Drop indexes for SQL
                if (instance.IsSqlServerConnection)
                {
                    // Custom indexes are gathered per dataspace on SQL Server connections, with
                    // load failures ignored as for keys.
                    foreach (Dataspace ds in instance.Dataspaces)
                    {
                        FireProgress("Dropping indexes for dataspace " + ds.Name);
                        try
                        {
                            customIndexList = LoadCustomIndexes(ds.Name);
                            customIdxKeyslist.Add(customIndexList);
                        }
                        catch { }
                    }
                }
                // Drop indexes for SQL.
                if (instance.IsSqlServerConnection)
                {
                    // Each custom index is dropped by physical table and index name, and failures
                    // are logged. The same definitions are used again at the end to recreate the
                    // indexes.
                    foreach (List<CustomIndexDefinition> colllist in customIdxKeyslist)
                    {
                        foreach (CustomIndexDefinition pk in colllist)
                        {
                            FireProgress("Dropping index " + pk.IndexName);
                            Log("Dropping index " + pk.TableName + "." + pk.IndexName, w, false);
                            {
                                try
                                {
                                    DropIndex(pk.TableName, pk.IndexName);
                                }
                                catch (Exception e)
                                {
                                    Log(e.Message, w, false);
                                }
                            }
                        }
                    }
                }

                //
                // Alter column types.
                // 
                Log("Altering Cataloged Column Types", w, true);
                // On Oracle, tables are converted one whole table at a time through
                // CreateAndConvertTempTable rather than column by column.
                if (instance.DbmsType == DbmsType.Oracle)
                {
                    // Load all indexes and store in this.indexTable.
                    this.indexTable = LoadAllIndexes();
                    // We need to create a column definition array which has all the columns
                    // of a table. Otherwise the table conversion will not work.
                    List<ColumnDefinition> listOfColDef = new List<ColumnDefinition>();
                    // The column list is reused across tables and cleared at the top of each
                    // iteration, so no column carries over from the previous table.
                    foreach (SchemaTable tab in schemaParser.Tables)
                    {
                        // First clear the list.
                        listOfColDef.Clear();
                        // Is not view, convert only tables
                        if (!tab.IsView)
                        {
                            foreach (SchemaColumn col in schemaParser.Columns)
                            {
                                // Added columns are left out because they do not exist physically
                                // yet; UpdateSchema creates them after this step returns.
                                if (col.State != SchemaItemState.Added)
                                {
                                    if ((col.DataspaceName == tab.DataspaceName) &&
                                        (col.TableName == tab.Name))
                                    {

                                        ColumnDefinition oneColDef = new ColumnDefinition();
                                        {

                                            oneColDef.ColumnName = col.Name;
                                            oneColDef.MaxLength = col.MaxLength;
                                            oneColDef.NumericPrecision = col.NumericPrecision;
                                            oneColDef.NumericScale = col.NumericScale;
                                            oneColDef.NotNull = col.NotNull;
                                            oneColDef.DataType = col.DataType;
                                            oneColDef.PrimaryKey = col.PrimaryKey;
                                            oneColDef.ColumnNo = col.ColumnNo;
                                        }
                                        listOfColDef.Add(oneColDef);
                                    }
                                }
                            }

                            // Create the column definition array which is to be 
                            // included in CreateTable or CreateAndConvertTempTable method
                            ColumnDefinition[] colDefArray = new ColumnDefinition[listOfColDef.Count];
                            // Copies the collected definitions into an array, in parser order, for
                            // the conversion call.
                            for (int i = 0; i < listOfColDef.Count; i++)
                            {
                                colDefArray[i] = listOfColDef[i];
                            }

                            FireProgress("Converting " + tab.DataspaceName + "_" + tab.Name);
                            Log("Converting " + tab.DataspaceName + "_" + tab.Name, w, true);
                            // Call the CreateAndConvertTempTableHere for Oracle
                            CreateAndConvertTempTable(tab.DataspaceName, tab.Name, colDefArray);
                        }

                    }
                }

                // Now run CreateAndConvertTempTable() for Non-Catalog tables which are Orace specific.
                if (instance.DbmsType == DbmsType.Oracle)
                {
                    // Non-cataloged user columns on Oracle are converted by the parameterless
                    // overload, after the cataloged tables.
                    FireProgress("Converting non-catalog tables");
                    Log("Converting non-catalog tables", w, true);
                    CreateAndConvertTempTable();
                }

                // On SQL Server, each existing column whose DataType is default(DataType) (the
                // enum's zero value) or Enumerated is altered to NVarchar. Length, precision,
                // scale, nullability and key position are kept.
                foreach (SchemaTable tab in schemaParser.Tables)
                {
                    // Is not view and is SQL: convert these columns to type NVarchar.
                    if (!tab.IsView)
                    {
                        if (instance.DbmsType == DbmsType.SqlServer)
                        {
                            // One ColumnDefinition per table is reused for each altered column,
                            // with every field overwritten before each call.
                            ColumnDefinition cd = new ColumnDefinition();
                            foreach (SchemaColumn col in schemaParser.Columns)
                            {
                                if (col.State != SchemaItemState.Added)
                                {
                                    if ((col.DataType == default(DataType))
                                        || (col.DataType == DataType.Enumerated))
                                    {
                                        if ((col.DataspaceName == tab.DataspaceName) &&
                                            (col.TableName == tab.Name))
                                        {
                                            FireProgress("Altering column definition " + tab.DataspaceName +
                                                "." + tab.Name + "." + col.Name);

                                            Log("Altering column definition " + tab.DataspaceName +
                                                "." + tab.Name + "." + col.Name, w, false);

                                            cd.ColumnName = col.Name;
                                            cd.MaxLength = col.MaxLength;
                                            cd.NumericPrecision = col.NumericPrecision;
                                            cd.NumericScale = col.NumericScale;
                                            cd.NotNull = col.NotNull;
                                            cd.DataType = DataType.NVarchar;
                                            cd.PrimaryKey = col.PrimaryKey;
                                            cd.ColumnNo = col.ColumnNo;
                                            AlterColumn(tab.DataspaceName, tab.Name, cd);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A second pass on SQL Server turns Text columns of existing tables into NText,
                // again skipping Added columns.
                if (instance.DbmsType == DbmsType.SqlServer)
                {
                    // Convert all columns of column type TEXT to NText for SQL
                    foreach (SchemaTable tab in schemaParser.Tables)
                    {
                        if (!tab.IsView)
                        {
                            ColumnDefinition cd = new ColumnDefinition();
                            foreach (SchemaColumn col in schemaParser.Columns)
                            {
                                if (col.State != SchemaItemState.Added)
                                {
                                    if ((col.DataType == DataType.Text) &&
                                        (col.DataspaceName == tab.DataspaceName) &&
                                        (col.TableName == tab.Name))
                                    {
                                        FireProgress("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name);

                                        Log("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name, w, false);

                                        cd.ColumnName = col.Name;
                                        cd.MaxLength = col.MaxLength;
                                        cd.NumericPrecision = col.NumericPrecision;
                                        cd.NumericScale = col.NumericScale;
                                        cd.NotNull = col.NotNull;
                                        cd.DataType = DataType.NText;
                                        cd.PrimaryKey = col.PrimaryKey;
                                        cd.ColumnNo = col.ColumnNo;
                                        AlterColumn(tab.DataspaceName, tab.Name, cd);
                                    }
                                }
                            }
                        }
                    }
                }

                // On Oracle, a Text column is replaced rather than altered. A Temp_ column of type
                // NText is added and filled with to_nclob of the original; the original is dropped
                // and the temp column renamed back. Example: Temp_NOTES is added and filled from
                // NOTES, NOTES is dropped, and Temp_NOTES is renamed to NOTES.
                if (instance.DbmsType == DbmsType.Oracle)
                {
                    foreach (SchemaTable tab in schemaParser.Tables)
                    {
                        if (!tab.IsView)
                        {
                            ColumnDefinition colDef = new ColumnDefinition();
                            // colDef describes the final column and tempColDef the staging column;
                            // both objects are reused for every Text column of the table.
                            ColumnDefinition tempColDef = new ColumnDefinition();
                            foreach (SchemaColumn col in schemaParser.Columns)
                            {
                                if (col.State != SchemaItemState.Added)
                                {
                                    if ((col.DataType == DataType.Text) &&
                                        (col.DataspaceName == tab.DataspaceName) &&
                                        (col.TableName == tab.Name))
                                    {
                                        FireProgress("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name);

                                        Log("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name, w, false);

                                        colDef.ColumnName = col.Name;
                                        colDef.NotNull = col.NotNull;
                                        colDef.DataType = DataType.NText;
                                        colDef.PrimaryKey = col.PrimaryKey;
                                        colDef.ColumnNo = col.ColumnNo;

                                        tempColDef.ColumnName = "Temp_" + col.Name;
                                        tempColDef.NotNull = col.NotNull;
                                        tempColDef.DataType = DataType.NText;
                                        tempColDef.PrimaryKey = col.PrimaryKey;
                                        tempColDef.ColumnNo = col.ColumnNo;
                                        // The staging column is created first, so both columns
                                        // exist while the data is copied.
                                        CreateColumn(tab.DataspaceName, tab.Name, tempColDef);
                                        // The table is written as DATASPACE.TABLE after UPDATE,
                                        // which Prepare's translation maps to the physical table.
                                        Prepare("update " + tab.DataspaceName + "." + tab.Name + " set " +
                                            tempColDef.ColumnName + " = to_nclob(" + colDef.ColumnName + ")");
                                        Execute();
                                        DropColumn(tab.DataspaceName, tab.Name, colDef.ColumnName);
                                        // RenameColumn receives the staging definition and the
                                        // final one, moving the column from the Temp_ name back to
                                        // the original name.
                                        RenameColumn(tab.DataspaceName, tab.Name, tempColDef, colDef);
                                    }
                                }
                            }
                        }
                    }
                }

                // Now convert all non-cataloged user data columns.
                Log("Altering Non Cataloged Column Types", w, true);
                // Non-cataloged columns are loaded once and reused by the three loops that follow.
                List<NonCatalogColumnDefinition> list_ncpk = LoadNonCatalogColumns();
                foreach (NonCatalogColumnDefinition ncpkc in list_ncpk)
                {
                    // Make sure we don't convert things for us.
                    if (ncpkc.DataType == DataType.NVarchar
                    && instance.DbmsType == DbmsType.SqlServer)
                    {
                        // On SQL Server, a non-cataloged column reported as NVarchar is altered to
                        // that same type with its reported length and nullability. Precision,
                        // scale and key position are set to 0.
                        ColumnDefinition cd = new ColumnDefinition(
                            ncpkc.ColumnName,
                                ncpkc.DataType,
                                ncpkc.MaxLength,
                                0,
                                0,
                                0,
                                ncpkc.ColumnNo,
                                ncpkc.NotNull);

                        // Look for duplicates, we know we converted one of our columns
                        bool oneOfUs = false;
                        // A non-cataloged entry is skipped when a parser column has the same name
                        // and its DataspaceName + "_" + TableName equals the entry's physical
                        // table name, since the cataloged passes already converted it. Example:
                        // parser column SALES.ORDER.NOTE matches the entry for table SALES_ORDER,
                        // column NOTE.
                        foreach (SchemaColumn col in schemaParser.Columns)
                        // We have to check if we've dropped and added columns
                        {
                            if ((col.DataspaceName + "_" + col.TableName == ncpkc.TableName) &&
                                (col.Name == ncpkc.ColumnName))
                            {
                                oneOfUs = true;              // We converted this one already. Bad design.
                                break;                       // Columns shouldn't have been added with the -S switch.
                            }
                        }
                        if (!oneOfUs)
                        {
                            FireProgress("Altering column definition " + ncpkc.TableName + "." + cd.ColumnName);
                            Log("Altering column definition " + ncpkc.TableName + "." + cd.ColumnName, w, false);
                            // Uses the physical-name overload of AlterColumn.
                            AlterColumn(ncpkc.TableName, cd);
                        }
                    }

                }

                // Convert non-cataloged NText columns for SQL.
                if (instance.DbmsType == DbmsType.SqlServer)
                {
                    // On SQL Server, non-cataloged columns reported as NText are altered to NText
                    // with their reported length. Unlike the NVarchar pass, no check against
                    // parser columns is made.
                    foreach (NonCatalogColumnDefinition ncpkc in list_ncpk)
                    {
                        // Make sure we don't convert things for us.
                        if (ncpkc.DataType == DataType.NText)
                        {
                            ColumnDefinition cd = new ColumnDefinition(
                                ncpkc.ColumnName,
                                    ncpkc.DataType,
                                    ncpkc.MaxLength,
                                    0,
                                    0,
                                    0,
                                    ncpkc.ColumnNo,
                                    ncpkc.NotNull);
                            AlterColumn(ncpkc.TableName, cd);
                            Log("AlterColumn " + ncpkc.TableName + "." + cd.ColumnName, w, false);
                        }
                    }
                }

                // Convert non-cataloged NText columns for Oracle using temp columns.
                if (instance.DbmsType == DbmsType.Oracle)
                {
                    // On Oracle, non-cataloged NText columns go through the same Temp_ column swap
                    // as cataloged Text columns. The dataspace argument is empty and the table is
                    // given by its physical name.
                    foreach (NonCatalogColumnDefinition ncpkc in list_ncpk)
                    {
                        // Make sure we don't convert things for us.
                        if (ncpkc.DataType == DataType.NText)
                        {
                            ColumnDefinition cd = new ColumnDefinition(
                                ncpkc.ColumnName,
                                    ncpkc.DataType,
                                    ncpkc.MaxLength,
                                    0,
                                    0,
                                    0,
                                    ncpkc.ColumnNo,
                                    ncpkc.NotNull);
                            // temp_cd starts from the same values as cd; only its name is changed,
                            // to Temp_ plus the original name.
                            ColumnDefinition temp_cd = new ColumnDefinition(
                                ncpkc.ColumnName,
                                    ncpkc.DataType,
                                    ncpkc.MaxLength,
                                    0,
                                    0,
                                    0,
                                    ncpkc.ColumnNo,
                                    ncpkc.NotNull);
                            temp_cd.ColumnName = "Temp_" + ncpkc.ColumnName;
                            CreateColumn("", ncpkc.TableName, temp_cd);
                            // The table name has no dot, so the UPDATE translation leaves it as
                            // written.
                            Prepare("update " + ncpkc.TableName + " set " + temp_cd.ColumnName + " = to_nclob(" + cd.ColumnName + ")");
                            Execute();
                            DropColumn("", ncpkc.TableName, cd.ColumnName);
                            Log("DropColumn " + ncpkc.TableName + "." + cd.ColumnName, w, false);
                            RenameColumn("", ncpkc.TableName, temp_cd, cd);
                            Log("RenameColumn " + ncpkc.TableName + "." + temp_cd.ColumnName, w, false);

                        }
                    }
                }

                //
                // Alter Primary Key Columns (even if not cataloged).
                ColumnDefinition cd_ = new ColumnDefinition();

                // The key columns of the dropped constraints are altered next, whether or not they
                // are cataloged, using the type and length recorded when the keys were loaded.
                Log("Altering Non Cataloged Primary Key Columns", w, true);
                foreach (List<PKIndexDefinition> colllist in keyslist)
                {
                    foreach (PKIndexDefinition pk in colllist)
                    {
                        // Walks all 16 slots of each key; slots with no recorded type are skipped.
                        for (int i = 0; i < pk.ColumnNames.Length; i++)
                        {
                            // Only SQL Server key columns whose recorded type begins with VARCHAR,
                            // in any case, are altered. Each becomes NVarchar with the recorded
                            // length, NotNull true, and key position and column number both i + 1.
                            // Example: a second key column recorded as varchar with length 20
                            // becomes NVarchar, MaxLength 20, PrimaryKey 2.
                            if ((instance.DbmsType == DbmsType.SqlServer) && (pk.ColumnTypes[i] != null)
                            && pk.ColumnTypes[i].ToUpper().StartsWith("VARCHAR"))
                            {
                                FireProgress("Altering column definition " + pk.TableName + "." + pk.ColumnNames[i]);
                                cd_.ColumnName = pk.ColumnNames[i];
                                cd_.MaxLength = Convert.ToInt32(pk.ColumnLengths[i]);
                                cd_.NotNull = true;
                                cd_.DataType = DataType.NVarchar;
                                cd_.PrimaryKey = i + 1;
                                cd_.ColumnNo = i + 1;
                                cd_.DataType = DataType.NVarchar;

                                AlterColumn(pk.TableName, cd_);
                                Log("AlterColumn " + pk.TableName + "." + cd_.ColumnName, w, false);
                            }
                        }
                    }
                }

                // We can only recreate indexes once the primary keys are added again.
                // Recreate the customer indexes.
                if (instance.IsSqlServerConnection)
                {
                    Log("Replacing Indexes", w, true);
                    foreach (List<CustomIndexDefinition> colllist in customIdxKeyslist)
                    {
                        foreach (CustomIndexDefinition pk in colllist)
                        {
                            IndexDefinition id = new IndexDefinition();
                            id.IndexName = pk.IndexName;
                            id.IsUnique = pk.IsUnique;

                            // A fresh array of 16 empty strings per index is filled from
                            // ColumnsList in order; an index with more than 16 columns would
                            // overrun it.
                            string[] _ColumnNames = { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
                            for (int i = 0; i < pk.ColumnsList.Count; i++)
                                _ColumnNames[i] = (string)pk.ColumnsList[i];
                            id.ColumnNames = _ColumnNames;
                            // Uses the physical-name overload of CreateIndex, matching how the
                            // index was dropped.
                            CreateIndex(pk.TableName, id);
                            Log("  CreateIndex " + pk.TableName + "." + id.IndexName, w, false);
                        }
                    }
                }
                // Recreate primary keys for SQL
                if (instance.IsSqlServerConnection)
                {
                    Log("Replacing Actual Primary Keys", w, true);
                    foreach (List<PKIndexDefinition> colllist in keyslist)
                    {
                        foreach (PKIndexDefinition pk in colllist)
                        {
                            // Each key is rebuilt from its stored column names, skipping null
                            // slots, with the same list assembly as FixCatalog_5. Example: CODE
                            // and DATE give "(CODE,DATE)".
                            string primaryColumns = "(";
                            if (instance.DbmsType == DbmsType.SqlServer)
                            {
                                foreach (string y in pk.ColumnNames)
                                {
                                    if (y != null)
                                    {
                                        if (primaryColumns.Length > 1)
                                            primaryColumns += ",";
                                        primaryColumns += y;
                                    }
                                }
                                primaryColumns += ")";
                                Prepare("alter table " + pk.TableName + " add primary key " + primaryColumns);
                                Log("alter table " + pk.TableName + " add primary key " + primaryColumns, w, false);
                            }
                            else
                            {
                                foreach (string y in pk.ColumnNames)
                                {
                                    if (y != null)
                                    {
                                        if (primaryColumns.Length > 1)
                                            primaryColumns += ",";
                                        primaryColumns += y;
                                    }
                                }
                                primaryColumns += ")";
                                Prepare("alter table " + pk.TableName + " add constraint " + pk.ConstraintName +
                                    " primary key " + primaryColumns + " NOLOGGING");
                                Log("alter table " + pk.TableName + " add constraint " + pk.ConstraintName, w, false);
                            }
                            try
                            {
                                // Errors re-adding a key are logged, and the loop moves on to the
                                // next key.
                                Execute();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message, w, false);
                            }
                        }
                    }

                    // Both branches write the completion entry, so the log ends with it whenever
                    // the step finishes without an exception.
                    Log("FixCatalog8 Completed", w, true);
                }
                else
                {
                    Log("FixCatalog8 Completed", w, true);
                }

            }
        }

        /// <summary>
        /// Catalog fix version nine: AMOUNTYTD pt 2
        /// </summary>
        private void FixCatalog_9(SchemaParser schemaParser)
        {
            // Widens WINDOWS_DOMAIN_NAME to 24 characters for every database. The rest of the
            // method runs only when the instance's first dataspace is named CASHMGMT.
            FireProgress("Converting catalog to version 9...");

            // Increase the length of BRIDEVEL_USER.WINDOWS_DOMAIN_NAME.
            AlterColumn("BRIDEVEL", "USER", new ColumnDefinition("WINDOWS_DOMAIN_NAME",
                DataType.Character, 24, 0, 0, 0, 12, false));

            // Checking Count first keeps Dataspaces[0] from being read on an empty collection.
            if (instance.Dataspaces.Count == 0)
            { return; }

            if (instance.Dataspaces[0].Name != "CASHMGMT")
            {
                return;
            }
            // Uses the same lock timeout, log file pattern and SQL Server key and index handling
            // as FixCatalog_8, with its own log file name.
            SetLockTimeout("60");

            DateTime now = DateTime.Now;
            using (StreamWriter w = File.AppendText(now.ToString("yyyyMMddTHHmm") + "_FixCatalog_9_Log.txt"))
            {
                Log("Converting catalog to version 9...", w, true);

                //
                // Drop actual primary keys.
                //

                List<PKIndexDefinition> list = null;
                List<List<PKIndexDefinition>> keyslist = new List<List<PKIndexDefinition>>();
                List<CustomIndexDefinition> customIndexList = null;
                List<List<CustomIndexDefinition>> customIdxKeyslist = new List<List<CustomIndexDefinition>>();

                // Drop primary indexes if SQL
                if (instance.IsSqlServerConnection)
                {
                    // Keys are gathered per dataspace on SQL Server connections only; a load
                    // failure leaves that dataspace out.
                    foreach (Dataspace ds in instance.Dataspaces)
                    {
                        FireProgress("Dropping primary keys for dataspace " + ds.Name);
                        try
                        {
                            list = LoadPrimaryKeys(ds.Name);
                            keyslist.Add(list);
                        }
                        catch { }
                    }
                }

                if (instance.IsSqlServerConnection)
                {
                    Log("Dropping Database Primary Keys", w, true);
                    foreach (List<PKIndexDefinition> colllist in keyslist)
                    {
                        foreach (PKIndexDefinition pk in colllist)
                        {
                            FireProgress("Dropping primary key constraint " + pk.ConstraintName);
                            if (instance.DbmsType == DbmsType.SqlServer)
                            {
                                Prepare("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName);
                                Log("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName, w, false);
                            }
                            else
                            {
                                Prepare("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName);
                                Log("alter table " + pk.TableName + " drop constraint " + pk.ConstraintName, w, false);
                            }
                            try
                            {
                                Execute();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message, w, false);
                            }
                        }
                    }
                }

                // Drop indexes for SQL
                if (instance.IsSqlServerConnection)
                {
                    // Custom indexes are gathered and dropped like the keys before the AMOUNT
                    // columns are widened.
                    foreach (Dataspace ds in instance.Dataspaces)
                    {
                        FireProgress("Dropping indexes for dataspace " + ds.Name);
                        try
                        {
                            customIndexList = LoadCustomIndexes(ds.Name);
                            customIdxKeyslist.Add(customIndexList);
                        }
                        catch { }
                    }
                }
                // Drop indexes for SQL.
                if (instance.IsSqlServerConnection)
                {
                    foreach (List<CustomIndexDefinition> colllist in customIdxKeyslist)
                    {
                        foreach (CustomIndexDefinition pk in colllist)
                        {
                            FireProgress("Dropping index " + pk.IndexName);
                            Log("Dropping index " + pk.TableName + "." + pk.IndexName, w, false);
                            {
                                try
                                {
                                    DropIndex(pk.TableName, pk.IndexName);
                                }
                                catch (Exception e)
                                {
                                    Log(e.Message, w, false);
                                }
                            }
                        }
                    }
                }

                //
                // Alter column types.
                //

                foreach (SchemaTable tab in schemaParser.Tables)
                {
                    // Widen the AMOUNT decimal columns of each table.
                    if (!tab.IsView)
                    {
                        ColumnDefinition cd = new ColumnDefinition();
                        foreach (SchemaColumn col in schemaParser.Columns)
                        {
                            // Only columns of domain AMOUNT with DataType Decimal are altered, and
                            // only when they are not flagged Added and belong to an existing
                            // non-view table. Each gets precision 20 and keeps its scale, length,
                            // nullability and key position.
                            if (col.DomainName == "AMOUNT"
                                && col.DataType == DataType.Decimal)
                            {
                                if (col.State != SchemaItemState.Added)
                                {
                                    if (((col.DataType == DataType.Decimal))
                                        && (col.DataspaceName == tab.DataspaceName) &&
                                        (col.TableName == tab.Name))
                                    {
                                        FireProgress("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name);

                                        Log("Altering column definition " + tab.DataspaceName +
                                            "." + tab.Name + "." + col.Name, w, false);

                                        cd.ColumnName = col.Name;
                                        cd.MaxLength = col.MaxLength;
                                        cd.NumericPrecision = 20;
                                        cd.NumericScale = col.NumericScale;
                                        cd.NotNull = col.NotNull;
                                        cd.DataType = col.DataType;
                                        cd.PrimaryKey = col.PrimaryKey;
                                        cd.ColumnNo = col.ColumnNo;
                                        AlterColumn(tab.DataspaceName, tab.Name, cd);
                                    }
                                }
                            }
                        }
                    }
                }

                // The catalog is brought into line after the physical alters: AMOUNT rows still at
                // precision 15 are set to 20. If an alter throws, this update is not reached and
                // the catalog keeps 15.
                Execute("update BRIDEVEL_COLUMN set NUMERIC_PREC = 20 where DOMAIN_NAME = 'AMOUNT' and NUMERIC_PREC = 15");

                // We can only recreate indexes once the primary keys are added again.
                // Recreate the customer indexes.
                if (instance.IsSqlServerConnection)
                {
                    Log("Replacing Indexes", w, true);
                    // Indexes are recreated from the saved definitions, each padded to 16 column
                    // slots.
                    foreach (List<CustomIndexDefinition> colllist in customIdxKeyslist)
                    {
                        foreach (CustomIndexDefinition pk in colllist)
                        {
                            IndexDefinition id = new IndexDefinition();
                            id.IndexName = pk.IndexName;
                            id.IsUnique = pk.IsUnique;

                            string[] _ColumnNames = { "", "", "", "", "", "", "", "", "", "", "", "", "",
                                    "", "", "" };
                            for (int i = 0; i < pk.ColumnsList.Count; i++)
                                _ColumnNames[i] = (string)pk.ColumnsList[i];
                            id.ColumnNames = _ColumnNames;
                            CreateIndex(pk.TableName, id);
                            Log("  CreateIndex " + pk.TableName + "." + id.IndexName, w, false);
                        }
                    }
                }
                // Recreate primary keys for SQL
                if (instance.IsSqlServerConnection)
                {
                    Log("Replacing Actual Primary Keys", w, true);
                    // Keys are restored the same way as in FixCatalog_8, with errors logged.
                    foreach (List<PKIndexDefinition> colllist in keyslist)
                    {
                        foreach (PKIndexDefinition pk in colllist)
                        {
                            string primaryColumns = "(";
                            if (instance.DbmsType == DbmsType.SqlServer)
                            {
                                foreach (string y in pk.ColumnNames)
                                {
                                    if (y != null)
                                    {
                                        if (primaryColumns.Length > 1)
                                            primaryColumns += ",";
                                        primaryColumns += y;
                                    }
                                }
                                primaryColumns += ")";
                                Prepare("alter table " + pk.TableName + " add primary key " + primaryColumns);
                                Log("alter table " + pk.TableName + " add primary key " + primaryColumns, w, false);
                            }
                            else
                            {
                                foreach (string y in pk.ColumnNames)
                                {
                                    if (y != null)
                                    {
                                        if (primaryColumns.Length > 1)
                                            primaryColumns += ",";
                                        primaryColumns += y;
                                    }
                                }
                                primaryColumns += ")";
                                Prepare("alter table " + pk.TableName + " add constraint " + pk.ConstraintName +
                                    " primary key " + primaryColumns + " NOLOGGING");
                                Log("alter table " + pk.TableName + " add constraint " + pk.ConstraintName, w, false);
                            }
                            try
                            {
                                Execute();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message, w, false);
                            }
                        }
                    }

                    Log("FixCatalog9 Completed", w, true);
                }
                else
                {
                    Log("FixCatalog9 Completed", w, true);
                }
            }
        }

        /// <summary>
        /// Catalog fix version 10: Add BRIDEVEL_AUDIT_DATA and BRIDEVEL_AUDIT_DEFINITION tables.
        /// </summary>
        private void FixCatalog_10()
        {
            // Creates the two audit tables with the definitions CreateSchema uses.
            FireProgress("Converting catalog to version 10...");

            CreateCatalogTable("BRIDEVEL_AUDIT_DATA", BridevelAuditData);
            CreateCatalogTable("BRIDEVEL_AUDIT_DEFINITION", BridevelAuditDefinition);
        }

        /// <summary>
        /// A stamped entry writes a line holding one space, then the message with the local long
        /// time and long date, then another one-space line. A plain entry writes one one-space line
        /// and the message. The method is static, so it works with any TextWriter.
        /// </summary>
        public static void Log(string logMessage, TextWriter w, bool stamp)
        {
            if (stamp)
            {
                w.WriteLine(" ");
                w.WriteLine("{0} {1} {2}", logMessage,
                System.DateTime.Now.ToLongTimeString(),
                System.DateTime.Now.ToLongDateString());
                w.WriteLine(" ");
            }
            else
            {
                w.WriteLine(" ");
                w.WriteLine("{0}", logMessage);
            }
        }

        #region ESB COR related methods.

        /// <summary>
        /// Fix the Esb COR catalog by adding the dup table.
        /// </summary>
        private bool FixEsbCORCatalog_2()
        {
            // The schema path is reduced to its file name without the last extension and
            // upper-cased before the comparison. Example: "schemas\vfin.txt" gives VFIN and
            // passes; "vfin.schema.txt" gives VFIN.SCHEMA and returns false.
            if (Path.GetFileNameWithoutExtension(schemaName).ToUpper() != "VFIN")
                return false;

            // On SQL Server with DbmsVersion below 9, the step is skipped and reported through
            // progress. Returning false keeps COR_CATALOG_VERSION unchanged.
            if (instance.IsSqlServerConnection && instance.DbmsVersion < 9)
            {
                FireProgress("Creation of OnRamp tables skipped...Sql Server 2005 or higher required!");
                return false;
            }

            FireProgress("Converting ESB COR catalog to version 2...");
            // Returns true only after the duplicate table and its two indexes have been created.
            CreateEsbInboundDupTable();

            return true;
        }

        #endregion ESB COR catalog methods.

        /// <summary>
        /// This public method is the one which adds user Columns wrapped in instances.
        /// </summary>
        public void CreateUserColumn(string dataspaceName, string tableName, string columnName, DataType dataType,
            int maxLength, int numericPrecision, int numericScale, string rangeLow,
            string rangeHigh, string rangeList, string defaultValue, string documentation)
        {
            // Get dataspace.

            Dataspace ds = instance.Dataspaces[dataspaceName];
            // Each failed lookup throws DataManagerException with a message key and the names
            // involved, before anything is changed.
            if (ds == null)
            {
                throw new DataManagerException("DataspaceNotFound", new object[] { dataspaceName });
            }

            // Get table.

            Table table = ds.Tables[tableName];
            if (table == null)
            {
                throw new DataManagerException("TableNotFound", new object[] { dataspaceName, tableName });
            }

            // Make sure the column doesn't exist.

            if (table.Columns[columnName] != null)
            {
                // An existing column of that name stops the call before any DDL runs.
                throw new DataManagerException("ColumnExists", new object[] { dataspaceName, tableName, columnName });
            }

            // Find out the column count.

            int pk = 0;
            // numberOfColumns starts at 999, rises to the largest ColumnNo in the table, and then
            // has 1 added, so a user column is numbered 1000 or higher. Example: a highest
            // ColumnNo of 12 gives 1000; a table already holding user column 1003 gives 1004.
            int numberOfColumns = 999;
            foreach (Column col in table.Columns)
            {
                numberOfColumns = System.Math.Max(numberOfColumns, col.ColumnNo);
            }
            numberOfColumns++;

            // Create the column definition.

            ColumnDefinition cd = new ColumnDefinition(
                columnName, dataType, maxLength, numericPrecision, numericScale,
                0, numberOfColumns, false);

            // Create the column in the database.

            CreateColumn(dataspaceName, tableName, cd);

            // Insert the column definition into the catalog.

            Prepare("insert into BRIDEVEL_COLUMN (dataspace_name, table_name, column_name, data_type, max_length, numeric_prec, numeric_scale, primary_key, range_low, range_high, default_value, range_list, column_no, not_null, documentation) values (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)");
            // Fifteen positions. DOMAIN_NAME and ENUM_NAME are not in the insert, so the new
            // column is not tied to a domain.
            PutParameter(0, dataspaceName);
            PutParameter(1, tableName);
            PutParameter(2, columnName);
            PutParameter(3, Domain.FromDataType(dataType));
            PutParameter(4, maxLength);
            PutParameter(5, numericPrecision);
            PutParameter(6, numericScale);
            // PRIMARY_KEY is written as 0 and NOT_NULL as false (bound as 0), matching the
            // definition given to CreateColumn, so a user column is nullable and outside the key.
            PutParameter(7, pk);
            PutParameter(8, rangeLow);
            PutParameter(9, rangeHigh);
            PutParameter(10, defaultValue);
            PutParameter(11, rangeList);
            // COLUMN_NO gets the same number used for the physical column.
            PutParameter(12, numberOfColumns);
            PutParameter(13, false);
            PutParameter(14, documentation);
            Execute();

            // Reset the dataspaces thusly updating the CBI dictionary as well.
            instance.ResetDataspaces();
        }

        /// <summary>
        /// This public method is the one which deletes user Columns wrapped in instances.
        /// </summary>
        public void DeleteUserColumn(string dataspaceName, string tableName, string columnName)
        {
            // Verify that the column is a user column (column no is 1000 or higher).

            Dataspace ds = instance.Dataspaces[dataspaceName];
            if (ds == null)
            {
                throw new DataManagerException("DataspaceNotFound", new object[] { dataspaceName });
            }

            Table table = ds.Tables[tableName];
            if (table == null)
            {
                throw new DataManagerException("TableNotFound", new object[] { dataspaceName, tableName });
            }

            Column col = table.Columns[columnName];
            if (col == null)
            {
                throw new DataManagerException("ColumnNotFound", new object[] { dataspaceName, tableName, columnName });
            }

            // CreateUserColumn numbers new columns from 1000 up. A number below 1000 marks a
            // column that came from the schema, and this method refuses to delete it.
            if (col.ColumnNo < 1000)
            {
                throw new DataManagerException("ColumnNotUserColumn", new object[] { dataspaceName, tableName, columnName });
            }

            // Drop it in the database.
            try
            {
                // The physical drop and the catalog delete both swallow their exceptions. The
                // catalog row is therefore removed even when the physical column is already gone,
                // and the dataspaces are reset in every case.
                DropColumn(dataspaceName, tableName, columnName);
            }
            catch { }

            // Fix up the catalog.
            try
            {
                Prepare("delete from BRIDEVEL_COLUMN where dataspace_name = ? and table_name = ? and column_name = ?");
                PutParameter(0, dataspaceName);
                PutParameter(1, tableName);
                PutParameter(2, columnName);
                Execute();
            }
            catch { }

            // Reset the dataspaces thusly updating the CBI dictionary as well.
            instance.ResetDataspaces();
        }

        /// <summary>
        /// This public method is the one which edits user Columns wrapped in instances.
        /// </summary>
        public void EditUserColumn(string dataspaceName, string tableName, string columnName,
            string rangeLow, string rangeHigh, string rangeList, string defaultValue,
            string documentation)
        {
            // Verify that the column is a user column (column no is 1000 or higher).

            Dataspace ds = instance.Dataspaces[dataspaceName];
            if (ds == null)
            {
                throw new DataManagerException("DataspaceNotFound", new object[] { dataspaceName });
            }

            Table table = ds.Tables[tableName];
            if (table == null)
            {
                throw new DataManagerException("TableNotFound", new object[] { dataspaceName, tableName });
            }

            Column col = table.Columns[columnName];
            if (col == null)
            {
                throw new DataManagerException("ColumnNotFound", new object[] { dataspaceName, tableName, columnName });
            }

            // Same user-column check as DeleteUserColumn.
            if (col.ColumnNo < 1000)
            {
                throw new DataManagerException("ColumnNotUserColumn", new object[] { dataspaceName, tableName, columnName });
            }

            // Update the catalog.
            Prepare("update BRIDEVEL_COLUMN set " +
                "range_low = ?, " +
                "range_high = ?, " +
                "default_value = ?, " +
                "range_list = ?, " +
                "documentation = ? " +
                " where dataspace_name = ? and table_name = ? and column_name = ?");
            // Only the range, default, list and documentation values change. The column's type,
            // length and number stay as they are, and no DDL runs.
            PutParameter(0, rangeLow);
            PutParameter(1, rangeHigh);
            PutParameter(2, defaultValue);
            PutParameter(3, rangeList);
            PutParameter(4, documentation);
            PutParameter(5, dataspaceName);
            PutParameter(6, tableName);
            PutParameter(7, columnName);
            Execute();

            // Reset the dataspaces thusly updating the CBI dictionary as well.
            instance.ResetDataspaces();
        }

        /// <summary>
        /// Call this method to change the owner's password.
        /// </summary>
        public void ChangeOwnerPassword(string oldPwd, string newPwd)
        {
            // Passes both passwords to the DBMS-specific ChangeUserPassword.
            ChangeUserPassword(oldPwd, newPwd);
        }

        /// <summary>
        /// Call this method to create the OnRamp COR tables,
        /// 
        /// </summary>
        private bool CreateEsbCORTables()
        {
            //
            // If we are running the SCHEMA or RTX.SCHEMA
            // that is version 10.x or greater, then exit the method
            // since we do not have the LEDGER.  If we have the ledger,
            // then we are running VFIN.SCHEMA for V8.3+ on.
            //

            if (instance.InstanceName != "SCHEMA" &&
                instance.Dataspaces["LEDGER"] == null)
                return false;

            // Drop before create to prevent re-indexing issues.
            try
            {
                // The three ESB indexes are dropped first, each in its own try block, so missing
                // objects from an earlier run do not stop the rest.
                this.DropEsbIndex("COR_INBOX_ENTRY", "IX_WAS_PROCESSED");
            }
            catch (Exception) { }

            try
            {
                this.DropEsbIndex("COR_OUTBOX_ENTRY", "IX_OUTBOX_WAS_PROCESSED");
            }
            catch (Exception) { }

            try
            {
                this.DropEsbIndex("COR_OUTBOX_HEADERS", "IX_OUTBOX_HEADERS_OUTBOX_ID");
            }
            catch (Exception) { }

            // Drop dependant masters first.
            try
            {
                // Tables are then dropped by dataspace COR and the table part of the name, with
                // each failure ignored.
                this.DropTable("COR", "INBOX_HEADERS");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "INBOX_ENTRY");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "INBOX_RETRY");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "OUTBOX_HEADERS");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "OUTBOX_ENTRY");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "OUTBOX_SHOW_HEADERS");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "OUTBOX_SHOW_ENTRY");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "PROCESSES_MSGS");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("COR", "PROPERTY");
            }
            catch (Exception) { }

            // The drops run for every instance that passed the first check. Creation follows only
            // for a schema file named VFIN on a supported DBMS version; otherwise the method
            // returns false after the drops.
            if (Path.GetFileNameWithoutExtension(schemaName).ToUpper() != "VFIN")
                return false;

            if (instance.IsSqlServerConnection && instance.DbmsVersion < 9)
            {
                FireProgress("Creation of OnRamp tables skipped...Sql Server 2005 or higher required!");
                return false;
            }

            FireProgress("Creating OnRamp tables...");

            // Create Inbox Table.
            CreateEsbTable("COR_INBOX_ENTRY", CorInboxEntry);
            // Five tables are created with flat names from their static definitions.
            CreateEsbTable("COR_INBOX_HEADERS", CorInboxHeaders);
            CreateEsbTable("COR_OUTBOX_ENTRY", CorOutboxEntry);
            CreateEsbTable("COR_OUTBOX_HEADERS", CorOutboxHeaders);
            CreateEsbTable("COR_PROPERTY", CorProperty);

            int i;
            // One 16-slot name array and one IndexDefinition are reused for all three indexes. The
            // array is cleared to empty strings before each use, and id.ColumnNames refers to that
            // same array, so each CreateEsbIndex call works with it before it is overwritten.
            String[] _ColumnNames = { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

            IndexDefinition id = new IndexDefinition();
            id.IndexName = "IX_WAS_PROCESSED";
            id.IsUnique = false;

            for (i = 0; i < 16; i++)
            {
                _ColumnNames[i] = string.Empty;
            }
            
            // The inbox index orders by C_WAS_PROCESSED ascending, then C_MESSAGE_PRIORITY
            // descending, then C_ID ascending; the outbox index uses the same three columns.
            _ColumnNames[0] = "C_WAS_PROCESSED ASC";
            _ColumnNames[1] = "C_MESSAGE_PRIORITY DESC";
            _ColumnNames[2] = "C_ID ASC";

            id.ColumnNames = _ColumnNames;
            CreateEsbIndex("COR_INBOX_ENTRY", id);

            id.IndexName = "IX_OUTBOX_WAS_PROCESSED";
            id.IsUnique = false;
            for (i = 0; i < 16; i++)
            {
                _ColumnNames[i] = string.Empty;
            }

            _ColumnNames[0] = "C_WAS_PROCESSED ASC";
            _ColumnNames[1] = "C_MESSAGE_PRIORITY DESC";
            _ColumnNames[2] = "C_ID ASC";

            id.ColumnNames = _ColumnNames;
            CreateEsbIndex("COR_OUTBOX_ENTRY", id);

            id.IndexName = "IX_OUTBOX_HEADERS_OUTBOX_ID";
            id.IsUnique = false;
            for (i = 0; i < 16; i++)
            {
                _ColumnNames[i] = string.Empty;
            }

            // The outbox headers index covers C_OUTBOX_ID alone.
            _ColumnNames[0] = "C_OUTBOX_ID ASC";
            
            id.ColumnNames = _ColumnNames;
            CreateEsbIndex("COR_OUTBOX_HEADERS", id);

            // true tells both callers that the COR tables now exist, which is what lets them
            // record a COR catalog version.
            return true;
        }

        /// <summary>
        /// Create the ESB_INBOUND_DUPLICATE table (new in ER 8.4.4)
        /// </summary>
        private void CreateEsbInboundDupTable()
        {
            // Drop dependent masters first.
            try
            {
                // Both indexes and then the table are dropped with every failure ignored, so the
                // table is rebuilt empty on each call.
                this.DropEsbIndex("ESB_INBOUND_DUPLICATE", "ESB_INBOUND_DUP_TIMESTAMP_IX");
            }
            catch (Exception) { }
            try
            {
                this.DropEsbIndex("ESB_INBOUND_DUPLICATE", "ESB_INBOUND_DUP_MESSAGEID_IX");
            }
            catch (Exception) { }

            try
            {
                this.DropTable("ESB", "ESB_INBOUND_DUPLICATE");
            }
            catch (Exception) { }

            // Create the ESB_INBOUND_DUPLICATE table.
            CreateEsbTable("ESB_INBOUND_DUPLICATE", EsbInboundDuplicate);

            int i;
            // Same reuse of one 16-slot array and one IndexDefinition as in CreateEsbCORTables.
            String[] _ColumnNames = { "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

            IndexDefinition id = new IndexDefinition();

            id.IndexName = "ESB_INBOUND_DUP_TIMESTAMP_IX";
            id.IsUnique = false;

            for (i = 0; i < 16; i++)
            {
                _ColumnNames[i] = string.Empty;
            }

            // One index covers C_CREATED_DATE_TIME and a second covers C_MESSAGE_ID, each a single
            // column with a sort direction.
            _ColumnNames[0] = "C_CREATED_DATE_TIME ASC";

            id.ColumnNames = _ColumnNames;
            CreateEsbIndex("ESB_INBOUND_DUPLICATE", id);

            id.IndexName = "ESB_INBOUND_DUP_MESSAGEID_IX";
            id.IsUnique = false;

            for (i = 0; i < 16; i++)
            {
                _ColumnNames[i] = string.Empty;
            }

            _ColumnNames[0] = "C_MESSAGE_ID ASC";

            id.ColumnNames = _ColumnNames;
            CreateEsbIndex("ESB_INBOUND_DUPLICATE", id);
        }

        //################################################
        // PROTECTED METHODS
        //################################################

        /// <summary>
        /// Prepare to execute a statement, implicitly translates <paramref name="sql"/>. Use <see cref="PutParameter"/>
        /// to set parameters.
        /// </summary>
        protected void Prepare(string sql)
        {
            // Close previous command.
            if (command != null)
            {
                // The previous command is closed before the next is created. Only one prepared
                // command is open at a time, and any later PutParameter or Execute acts on the
                // newest statement.
                instance.CloseCommand(command);
            }

            // Translate the SQL statement to the native "flavor".
            string nativeSql = TranslateStatement(sql);

            // Create new command object.
            command = instance.GetNewCommand(nativeSql);

            // If we're creating a catalog then we need to set the command timeout to
            // a very large value since the actual command can (and usually does) take a
            // long time to execute.
            if (catalogVersion8InProgress && !instance.IsSqlServerConnection) command.CommandTimeout = 0;
        }

        /// <summary>
        /// Set a parameter for the command object.
        /// </summary>
        protected void PutParameter(int Index, object value)
        {
            // A parameter is created only when Index equals the current count, so after each
            // Prepare the positions must first be set in order 0, 1, 2 and so on; later calls
            // overwrite existing ones. Example: PutParameter(0) then PutParameter(2) on a fresh
            // command reaches the else branch and reads a missing Parameters[2], which throws.
            if (command.Parameters.Count == Index)
            {
                // This is the first time this parameter is needed, therefore we add a new parameter object.
                string paramName = "Param";

                // Parameters are named @Param0, @Param1 and so on for SQL Server connections, and
                // Param0, Param1 otherwise.
                if (instance.IsSqlServerConnection) paramName = "@Param";

                IDbDataParameter param;
                // value must not be null, since GetType is called on it; NULL is passed as
                // Convert.DBNull, as ExecuteQueryStatement does. Enums are bound as Int32, and the
                // cast unboxes an int-based enum to its number.
                if (value.GetType().IsEnum)
                {
                    param = instance.GetNewParameter(paramName + Index, DbType.Int32);
                    value = (Int32)value;
                }
                else
                {
                    switch (System.Type.GetTypeCode(value.GetType()))
                    {
                        // Booleans are bound as Int32 1 or 0, so flags are stored as numbers.
                        case TypeCode.Boolean:
                            param = instance.GetNewParameter(paramName + Index, DbType.Int32);
                            value = Convert.ToInt32(value);
                            break;
                        case TypeCode.Byte:
                            param = instance.GetNewParameter(paramName + Index, DbType.Byte);
                            break;
                        case TypeCode.Char:
                            param = instance.GetNewParameter(paramName + Index, DbType.UInt32);
                            break;
                        case TypeCode.DateTime:
                            param = instance.GetNewParameter(paramName + Index, DbType.Date);
                            break;
                        case TypeCode.DBNull:
                            // DBNull values go through a String parameter of size 255.
                            param = instance.GetNewParameter(paramName + Index, DbType.String, 255);
                            break;
                        case TypeCode.Decimal:
                            // Decimals are bound with a scale of 8.
                            param = instance.GetNewParameter(paramName + Index, DbType.Decimal);
                            param.Scale = (byte)8;
                            break;
                        case TypeCode.Double:
                            param = instance.GetNewParameter(paramName + Index, DbType.Double);
                            break;
                        case TypeCode.Empty:
                            param = instance.GetNewParameter(paramName + Index, DbType.String, 255);
                            break;
                        case TypeCode.Int16:
                            param = instance.GetNewParameter(paramName + Index, DbType.Int16);
                            break;
                        case TypeCode.Int32:
                            param = instance.GetNewParameter(paramName + Index, DbType.Int32);
                            break;
                        case TypeCode.Int64:
                            param = instance.GetNewParameter(paramName + Index, DbType.Int64);
                            break;
                        case TypeCode.SByte:
                            param = instance.GetNewParameter(paramName + Index, DbType.SByte);
                            break;
                        case TypeCode.Single:
                            param = instance.GetNewParameter(paramName + Index, DbType.Single);
                            break;
                        case TypeCode.String:
                            param = instance.GetNewParameter(paramName + Index, DbType.String, 255);
                            break;
                        case TypeCode.UInt16:
                            param = instance.GetNewParameter(paramName + Index, DbType.UInt16);
                            break;
                        case TypeCode.UInt32:
                            param = instance.GetNewParameter(paramName + Index, DbType.UInt32);
                            break;
                        case TypeCode.UInt64:
                            param = instance.GetNewParameter(paramName + Index, DbType.UInt64);
                            break;
                        default:
                            // Any other type, such as a byte array, is bound as Binary.
                            param = instance.GetNewParameter(paramName + Index, DbType.Binary);
                            break;
                    }
                }
                // A string parameter's Size is its length, so a zero-length string ends up bound
                // as DBNull. Example: "" gives NULL; "ABC" gives Size 3 and the value ABC.
                if (value is string) param.Size = ((string)value).Length;

                param.Value = value;

                if (param.Size == 0 && value is string) param.Value = System.DBNull.Value;

                command.Parameters.Add(param as System.Data.IDbDataParameter);
            }
            else
            {
                // We've already used this parameter in the past, therefore we
                // use the paramater already defined.

                IDbDataParameter param;
                // The existing parameter keeps the DbType chosen on first use. Only booleans are
                // converted again, so a later value of another type is sent with that original
                // type.
                param = (IDbDataParameter)command.Parameters[Index];
                // Size follows each new string's length, and an empty string is again bound as
                // DBNull.
                if (value is string) param.Size = ((string)value).Length;

                if (value is bool) value = Convert.ToInt32(value);

                param.Value = value;

                if (param.Size == 0 && value is string) param.Value = System.DBNull.Value;
            }
        }

        /// <summary>
        /// Execute the pending statement created with <see cref="Prepare"/> method.
        /// </summary>
        protected void Execute()
        {
            // Runs the command left by the last Prepare with the values most recently bound.
            // During FixCatalog_8 on connections that are not SQL Server, the time limit is lifted
            // first.
            if (catalogVersion8InProgress && !instance.IsSqlServerConnection) command.CommandTimeout = 0;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Execute an ad-hoc SQL statement.
        /// </summary>
        protected void Execute(string sql)
        {
            // Runs the SQL exactly as given, without TranslateStatement, on a separate command
            // that is closed in finally; exceptions reach the caller.
            IDbCommand cmd = instance.GetNewCommand(sql);
            try
            {
                if (catalogVersion8InProgress && !instance.IsSqlServerConnection) cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                instance.CloseCommand(cmd);
            }
        }

        /// <summary>
        /// Execute an ad-hoc SQL statement, do not throw an exception if there is an error executing the command.
        /// </summary>
        protected void Execute(string sql, bool ignoreError)
        {
            IDbCommand cmd = instance.GetNewCommand(sql);
            try
            {
                if (catalogVersion8InProgress && !instance.IsSqlServerConnection) cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Don't care what happened.
            }
            finally
            {
                instance.CloseCommand(cmd);
            }
        }

        /// <summary>
        /// Execute an ad-hoc SQL statement for reading data, returning an IDataReader object.
        /// </summary>
        protected IDataReader ExecuteReader(string sql)
        {
            // Create the command object.

            IDbCommand cmd = instance.GetNewCommand(sql);

            if (catalogVersion8InProgress && !instance.IsSqlServerConnection) cmd.CommandTimeout = 0;

            // Execute

            IDataReader reader = null;
            try
            {
                reader = cmd.ExecuteReader();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                instance.CloseCommand(cmd);
            }

            return reader;
        }

        /// <summary>
        /// Execute an auxiliary statement (defined with STATEMENT construct in schema).
        /// </summary>
        protected void ExecuteStatement(SchemaParser schemaParser, SchemaStatement statement)
        {
            // TRANSACTION statements run a business transaction. Every other type goes to
            // ExecuteQueryStatement, which decides whether the statement applies to the current
            // DBMS.
            if (statement.StatementType == "TRANSACTION")
            {
                ExecuteTransactionStatement(schemaParser, statement);
                return;
            }

            ExecuteQueryStatement(schemaParser, statement);
        }

        protected void ExecuteTransactionStatement(SchemaParser schemaParser, SchemaStatement statement)
        {
            FireProgress("View your logfiles for more information");

            // The command text is split on commas into a provider and a transaction type. Example:
            // "Sales.Provider,PostInvoices" gives provider Sales.Provider and type PostInvoices;
            // text without a comma makes parms[1] throw.
            string[] parms = statement.Command.Split(',');
            string businessProvider = parms[0];
            string transactionType = parms[1];

            // Execute_direct uses the Instance object parameters.
            Dbms.OpenDirect(ownerUser, provider, driver, dataSource, ownerUser, ownerPassword);
            // A direct connection is opened under the owner's name with the generator's provider,
            // driver, data source and owner credentials. The transaction object is then created
            // with the owner name as its only constructor argument.
            IBusinessTransaction transaction = (IBusinessTransaction)Dbms.CreateObject(businessProvider, transactionType, new object[] { ownerUser });
      
            // Hook up a generic progress event.
            transaction.Progress += new ProgressEventHandler(transaction_Progress);
      
            try
            {
                // Prepare runs before Save. Meanwhile, transaction progress reaches this
                // generator's handlers through transaction_Progress.
                transaction.Prepare();
                transaction.Save();
            }
            catch 
            {
                throw;
            }
            finally
            {
                // We need to dispose the transaction as well as closing this database to release everything.
                transaction.Dispose();
                // The transaction is disposed and the direct connection closed in finally, whether
                // Save succeeds or throws.
                Dbms.Close(ownerUser);
            }
        }

        private void transaction_Progress(object sender, ProgressEventArgs e)
        {
            // Builds a counted message. Example: StatusText "Posting", CurrentCount 3 and MaxCount
            // 10 give "Posting (3 of 10)".
            string messageText = e.StatusText + " (" + e.CurrentCount + " of " + e.MaxCount + ")";
            FireProgress(messageText);
        }

        /// <summary>
        /// Execute an auxiliary statement (defined with STATEMENT construct in schema).
        /// </summary>
        protected void ExecuteQueryStatement(SchemaParser schemaParser, SchemaStatement statement)
        {
            bool doIt = false;

            // ALL runs on any DBMS; SQLSERVER and ORACLE run only on the matching DbmsType. Any
            // other type leaves doIt false, and nothing runs.
            if (statement.StatementType == "ALL")
            {
                doIt = true;
            }
            else if (instance.DbmsType == DbmsType.SqlServer && statement.StatementType == "SQLSERVER")
            {
                doIt = true;
            }
            else if (instance.DbmsType == DbmsType.Oracle && statement.StatementType == "ORACLE")
            {
                doIt = true;
            }

            if (doIt)
            {
                // The statement is prepared once, through TranslateStatement, and executed once
                // per data row with that row's values bound by position.
                Prepare(statement.Command);
                object value;
                int n = 0;
                foreach (object dRow in statement.DataRows)
                {
                    // Quick & Dirty data line parser, looks for commas and substitutes
                    // them with parameters.
                    Lex lex = new Lex(((SchemaStatementDataRow)dRow).StatementData);
                    // Each data row is split into fragments. Comma fragments only separate values;
                    // every other fragment becomes the next parameter, numbered from 0 in each
                    // row.
                    string fragment = lex.Next();
                    int v = 0;
                    while (fragment.Length > 0)
                    {
                        if (fragment != ",")
                        {
                            // Transform the fragment.
                            if (fragment[0] == '\'')
                            {
                                // A fragment starting with a quote loses its first and last
                                // character. Example: 'North' binds North.
                                value = fragment.Substring(1, fragment.Length - 2);
                            }
                            else if (String.Compare(fragment, "TRUE", true) == 0)
                            {
                                // TRUE and FALSE in any case bind 1 and 0, NULL binds DBNull, and
                                // * binds a new record identity from
                                // Updater.GenerateRecordIdentity.
                                value = 1;
                            }
                            else if (String.Compare(fragment, "FALSE", true) == 0)
                            {
                                value = 0;
                            }
                            else if (String.Compare(fragment, "NULL", true) == 0)
                            {
                                value = Convert.DBNull;
                            }
                            else if (String.Compare(fragment, "*") == 0)
                            {
                                value = Updater.GenerateRecordIdentity();
                            }
                            else
                            {
                                // int or decimal number
                                string tmp = fragment;
                                int tmpInt;
                                decimal tmpDecimal;
                                // Integer parsing is tried before decimal. "42" binds as Int32,
                                // "4.5" as decimal where the current culture accepts it, and any
                                // other unquoted text as a string.
                                bool isInt = Int32.TryParse(tmp, out tmpInt);
                                bool isDecimal = decimal.TryParse(tmp, out tmpDecimal);
                                if (isInt)
                                {
                                    value = tmpInt;
                                }
                                else if (isDecimal)
                                {
                                    value = tmpDecimal;
                                }
                                else
                                {
                                    value = tmp;
                                }
                            }

                            // Put the parameter.
                            PutParameter(v++, value);
                        }
                        fragment = lex.Next();
                    }
                    Execute();
                    n++;
                }
                // A statement with no data rows is still executed once, with no parameters bound.
                if (n == 0)
                {
                    Execute();
                }
            }
        }

        /// <summary>
        /// Translates a SQL command that can contain embedded catalog references.
        /// </summary>
        protected string TranslateStatement(string sql)
        {
            // DotIsSeparator is turned off so DATASPACE.TABLE comes back as one fragment that can
            // be split at its dot.
            Lex lex = new Lex(sql);
            lex.DotIsSeparator = false;

            StringBuilder sb = new StringBuilder();

            // Read the SQL command verb.

            string fragment;
            string name;

            // The first fragment is the SQL verb. It is copied as is and kept in name for the
            // UPDATE check.
            fragment = name = lex.Next();

            sb.Append(fragment);

            // Get the next fragment.
            fragment = lex.Next();
            // After UPDATE the table name follows the verb directly, so it is translated before
            // the main loop. Other statements reach their table names through FROM or INTO.
            if (name == "UPDATE")
            {
                // First do special processing on the UPDATE verb.
                int i = fragment.IndexOf('.');
                // i > 0 needs at least one character before the dot, and names without a dot pass
                // through unchanged. Example: SALES.ORDER is split into SALES and ORDER and
                // replaced by the result of instance.TranslateTableName.
                if (i > 0)
                {
                    // Fully qualified table name. Elements of the name get converted separately.

                    string dataspaceName = fragment.Substring(0, i);
                    string tableName = fragment.Substring(i + 1);

                    fragment = instance.TranslateTableName(dataspaceName, tableName);
                }
                sb.Append(" " + fragment);

                // Get next fragment.

                fragment = lex.Next();
            }
            while (fragment.Length > 0)
            {
                // Only the single fragment right after FROM or INTO is treated as a table name and
                // translated.
                if (fragment == "FROM" || fragment == "INTO")
                {
                    // Output the verb itself. 

                    sb.Append(" " + fragment);

                    // Read table name.

                    fragment = lex.Next();
                    int i = fragment.IndexOf('.');
                    if (i > 0)
                    {
                        // Fully qualified table name. Elements of the name get converted separately.

                        string dataspaceName = fragment.Substring(0, i);
                        string tableName = fragment.Substring(i + 1);

                        fragment = instance.TranslateTableName(dataspaceName, tableName);
                    }

                    sb.Append(" " + fragment);
                }
                else if (fragment == "," || fragment == "(" || fragment == ")" || fragment == "{" || fragment == "}")
                {
                    // Punctuation is appended without a space and everything else with a leading
                    // space. Example: if Lex returns INSERT, INTO, SALES.ORDER, (, A, comma, B, ),
                    // the output is "INSERT INTO T( A, B)", where T is the translated table name.
                    sb.Append(fragment);
                }
                else
                {
                    sb.Append(" " + fragment);
                }

                // Read next fragment.

                fragment = lex.Next();
            }

            return sb.ToString();
        }

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_ROLE table.
        /// </summary>
        public static ColumnDefinition[] BridevelRole = new ColumnDefinition[] {
			new ColumnDefinition("ROLE_NAME", DataType.Character, 20, 0, 0, 1, 1, true),
			new ColumnDefinition("PASSWORD_ALENGTH", DataType.Integer, 0, 0, 0, 0, 2, false),
			new ColumnDefinition("PASSWORD_NLENGTH", DataType.Integer, 0, 0, 0, 0, 3, false),
			new ColumnDefinition("PASSWORD_SIM", DataType.Boolean, 0, 0, 0, 0, 4, false),
			new ColumnDefinition("PASSWORD_INTERVAL", DataType.Integer, 0, 0, 0, 0, 5, false),
			new ColumnDefinition("PASSWORD_REUSE", DataType.Integer, 0, 0, 0, 0, 6, false),
			new ColumnDefinition("PASSWORD_FAILS", DataType.Integer, 0, 0, 0, 0, 7, false),
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_ROLE_AUTH table.
        /// </summary>
        public static ColumnDefinition[] BridevelRoleAuthority = new ColumnDefinition[] {
			new ColumnDefinition("ROLE_NAME", DataType.Character, 20, 0, 0, 1, 1, true),
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 3, 3, true),
			new ColumnDefinition("COLUMN_NAME", DataType.Character, 30, 0, 0, 4, 4, true),
			new ColumnDefinition("FLAGS", DataType.Integer, 0, 0, 0, 0, 5, true),
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_USER table.
        /// </summary>
        public static ColumnDefinition[] BridevelUser = new ColumnDefinition[] {
			new ColumnDefinition("USER_ID", DataType.Character, 20, 0, 0, 1, 1, true),
			new ColumnDefinition("USER_NAME", DataType.Character, 128, 0, 0, 0, 2, false),
			new ColumnDefinition("USER_PASSWORD", DataType.Character, 128, 0, 0, 0, 3, true),
			new ColumnDefinition("ROLE_NAME", DataType.Character, 20, 0, 0, 0, 4, true),
			new ColumnDefinition("ENVIRONMENT", DataType.Character, 250, 0, 0, 0, 5, false),
			new ColumnDefinition("EMAIL_ADDRESS", DataType.Character, 128, 0, 0, 0, 6, false),
			new ColumnDefinition("PASSWORD_CHANGED", DataType.Datetime, 0, 0, 0, 0, 7, false),
			new ColumnDefinition("PASSWORD_FAILED", DataType.Integer, 0, 0, 0, 0, 8, false),
			new ColumnDefinition("ACCOUNT_DISABLED", DataType.Boolean, 0, 0, 0, 0, 9, false),
			new ColumnDefinition("SINGLE_SIGN_ON_ENABLED", DataType.Boolean, 0, 0, 0, 0, 10, false),
			new ColumnDefinition("WINDOWS_USER_SID", DataType.Character, 100, 0, 0, 0, 11, false),
			new ColumnDefinition("WINDOWS_DOMAIN_NAME", DataType.Character, 24, 0, 0, 0, 12, false),
			new ColumnDefinition("WINDOWS_DOMAIN_SID", DataType.Character, 100, 0, 0, 0, 13, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_DOMAIN table.
        /// </summary>
        public static ColumnDefinition[] BridevelDomain = new ColumnDefinition[] {
			new ColumnDefinition("DOMAIN_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("DATA_TYPE", DataType.Character, 30, 0, 0, 0, 2, true),
			new ColumnDefinition("MAX_LENGTH", DataType.Integer, 0, 0, 0, 0, 3, true),
			new ColumnDefinition("NUMERIC_PREC", DataType.Integer, 0, 0, 0, 0, 4, true),
			new ColumnDefinition("NUMERIC_SCALE", DataType.Integer, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("RANGE_LOW", DataType.Character, 100, 0, 0, 0, 6, false),
			new ColumnDefinition("RANGE_HIGH", DataType.Character, 100, 0, 0, 0, 7, false),
			new ColumnDefinition("DEFAULT_VALUE", DataType.Character, 100, 0, 0, 0, 8, false),
			new ColumnDefinition("RANGE_LIST", DataType.Character, 250, 0, 0, 0, 9, false),
			new ColumnDefinition("IS_ENUM", DataType.Boolean, 0, 0, 0, 0, 10, false),
			new ColumnDefinition("DOCUMENTATION", DataType.Character, 250, 0, 0, 0, 12, false)
		};


        /// <summary>
        /// The catalog definition array for the BRIDEVEL_ENUM table.
        /// </summary>
        public static ColumnDefinition[] BridevelEnum = new ColumnDefinition[] {
			new ColumnDefinition("DOMAIN_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("ENUM_VALUE", DataType.Integer, 0, 0, 0, 2, 2, true),
			new ColumnDefinition("USER_VALUE", DataType.Character, 100, 0, 0, 0, 3, true),
			new ColumnDefinition("SYMBOL", DataType.Character, 50, 0, 0, 0, 4, true),
			new ColumnDefinition("DOCUMENTATION", DataType.Character, 250, 0, 0, 0, 5, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_DATASPACE table.
        /// </summary>
        public static ColumnDefinition[] BridevelDataspace = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("SCHEMA_VERSION", DataType.Character, 20, 0, 0, 0, 2, false),
			new ColumnDefinition("DOCUMENTATION", DataType.Text, 0, 0, 0, 0, 3, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_TABLE table.
        /// </summary>
        public static ColumnDefinition[] BridevelTable = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("DOCUMENTATION", DataType.Text, 0, 0, 0, 0, 3, false),
			new ColumnDefinition("SQL_COMMAND", DataType.Text, 0, 0, 0, 0, 4, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_RELATIONSHIP table.
        /// </summary>
        public static ColumnDefinition[] BridevelRelationship = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("RELATIONSHIP_NAME", DataType.Character, 30, 0, 0, 3, 3, true),
			new ColumnDefinition("INDEX_NAME", DataType.Character, 30, 0, 0, 0, 4, false),
			new ColumnDefinition("COLUMN_1", DataType.Character, 30, 0, 0, 0, 5, true),
			new ColumnDefinition("COLUMN_2", DataType.Character, 30, 0, 0, 0, 6, false),
			new ColumnDefinition("COLUMN_3", DataType.Character, 30, 0, 0, 0, 7, false),
			new ColumnDefinition("COLUMN_4", DataType.Character, 30, 0, 0, 0, 8, false),
			new ColumnDefinition("COLUMN_5", DataType.Character, 30, 0, 0, 0, 9, false),
			new ColumnDefinition("COLUMN_6", DataType.Character, 30, 0, 0, 0, 10, false),
			new ColumnDefinition("COLUMN_7", DataType.Character, 30, 0, 0, 0, 11, false),
			new ColumnDefinition("COLUMN_8", DataType.Character, 30, 0, 0, 0, 12, false),
			new ColumnDefinition("COLUMN_9", DataType.Character, 30, 0, 0, 0, 13, false),
			new ColumnDefinition("COLUMN_10", DataType.Character, 30, 0, 0, 0, 14, false),
			new ColumnDefinition("COLUMN_11", DataType.Character, 30, 0, 0, 0, 15, false),
			new ColumnDefinition("COLUMN_12", DataType.Character, 30, 0, 0, 0, 16, false),
			new ColumnDefinition("COLUMN_13", DataType.Character, 30, 0, 0, 0, 17, false),
			new ColumnDefinition("COLUMN_14", DataType.Character, 30, 0, 0, 0, 18, false),
			new ColumnDefinition("COLUMN_15", DataType.Character, 30, 0, 0, 0, 19, false),
			new ColumnDefinition("COLUMN_16", DataType.Character, 30, 0, 0, 0, 20, false),
			new ColumnDefinition("PARENT_DATASPACE_NAME", DataType.Character, 30, 0, 0, 0, 21, true),
			new ColumnDefinition("PARENT_TABLE_NAME", DataType.Character, 30, 0, 0, 0, 22, true),
			new ColumnDefinition("DOCUMENTATION", DataType.Character, 250, 0, 0, 0, 23, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_COLUMN table.
        /// </summary>
        public static ColumnDefinition[] BridevelColumn = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("COLUMN_NAME", DataType.Character, 30, 0, 0, 3, 3, true),
			new ColumnDefinition("COLUMN_NO", DataType.Integer, 0, 0, 0, 0, 4, true),
			new ColumnDefinition("PRIMARY_KEY", DataType.Integer, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("DOMAIN_NAME", DataType.Character, 30, 0, 0, 0, 6, false),
			new ColumnDefinition("ENUM_NAME", DataType.Character, 30, 0, 0, 0, 7, false),
			new ColumnDefinition("DATA_TYPE", DataType.Character, 30, 0, 0, 0, 8, true),
			new ColumnDefinition("MAX_LENGTH", DataType.Integer, 0, 0, 0, 0, 9, true),
			new ColumnDefinition("NUMERIC_PREC", DataType.Integer, 0, 0, 0, 0, 10, true),
			new ColumnDefinition("NUMERIC_SCALE", DataType.Integer, 0, 0, 0, 0, 11, false),
			new ColumnDefinition("RANGE_LOW", DataType.Character, 100, 0, 0, 0, 12, false),
			new ColumnDefinition("RANGE_HIGH", DataType.Character, 100, 0, 0, 0, 13, false),
			new ColumnDefinition("DEFAULT_VALUE", DataType.Character, 100, 0, 0, 0, 14, false),
			new ColumnDefinition("RANGE_LIST", DataType.Character, 250, 0, 0, 0, 15, false),
			new ColumnDefinition("NOT_NULL", DataType.Integer, 0, 0, 0, 0, 16, false),
			new ColumnDefinition("DOCUMENTATION", DataType.Character, 250, 0, 0, 0, 17, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_INDEX table.
        /// </summary>
        public static ColumnDefinition[] BridevelIndex = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("INDEX_NAME", DataType.Character, 30, 0, 0, 3, 3, true),
			new ColumnDefinition("COLUMN_1", DataType.Character, 30, 0, 0, 0, 4, true),
			new ColumnDefinition("COLUMN_2", DataType.Character, 30, 0, 0, 0, 5, false),
			new ColumnDefinition("COLUMN_3", DataType.Character, 30, 0, 0, 0, 6, false),
			new ColumnDefinition("COLUMN_4", DataType.Character, 30, 0, 0, 0, 7, false),
			new ColumnDefinition("COLUMN_5", DataType.Character, 30, 0, 0, 0, 8, false),
			new ColumnDefinition("COLUMN_6", DataType.Character, 30, 0, 0, 0, 9, false),
			new ColumnDefinition("COLUMN_7", DataType.Character, 30, 0, 0, 0, 10, false),
			new ColumnDefinition("COLUMN_8", DataType.Character, 30, 0, 0, 0, 11, false),
			new ColumnDefinition("COLUMN_9", DataType.Character, 30, 0, 0, 0, 12, false),
			new ColumnDefinition("COLUMN_10", DataType.Character, 30, 0, 0, 0, 13, false),
			new ColumnDefinition("COLUMN_11", DataType.Character, 30, 0, 0, 0, 14, false),
			new ColumnDefinition("COLUMN_12", DataType.Character, 30, 0, 0, 0, 15, false),
			new ColumnDefinition("COLUMN_13", DataType.Character, 30, 0, 0, 0, 16, false),
			new ColumnDefinition("COLUMN_14", DataType.Character, 30, 0, 0, 0, 17, false),
			new ColumnDefinition("COLUMN_15", DataType.Character, 30, 0, 0, 0, 18, false),
			new ColumnDefinition("COLUMN_16", DataType.Character, 30, 0, 0, 0, 19, false),
			new ColumnDefinition("UNIQUE_INDEX", DataType.Integer, 0, 0, 0, 0, 20, true),
			new ColumnDefinition("DOCUMENTATION", DataType.Character, 250, 0, 0, 0, 21, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_LOGINS table.
        /// </summary>
        public static ColumnDefinition[] BridevelLogins = new ColumnDefinition[] {
			new ColumnDefinition("MACHINE_ID", DataType.Character, 150, 0, 0, 1, 1, true),
			new ColumnDefinition("PROGRAM_ID", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("LICENSE_NUMBER", DataType.Character, 60, 0, 0, 3, 3, true),
			new ColumnDefinition("LOGIN_TIME", DataType.Datetime, 0, 0, 0, 0, 4, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_SETTINGS table.
        /// </summary>
        public static ColumnDefinition[] BridevelSettings = new ColumnDefinition[] {
			new ColumnDefinition("NAME", DataType.Character, 240, 0, 0, 1, 1, true),
			new ColumnDefinition("SETTING_VALUE", DataType.Text, 0, 0, 0, 0, 2, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_NUMBERING table.
        /// </summary>
        public static ColumnDefinition[] BridevelNumbering = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
			new ColumnDefinition("COLUMN_NAME", DataType.Character, 30, 0, 0, 3, 3, true),
			new ColumnDefinition("CONTEXT", DataType.Character, 80, 0, 0, 4, 4, true),
			new ColumnDefinition("ALPHA_PREFIX", DataType.Character, 5, 0, 0, 0, 5, false),
			new ColumnDefinition("ALPHA_SUFFIX", DataType.Character, 5, 0, 0, 0, 6, false),
			new ColumnDefinition("NEXT_NUMBER", DataType.Integer, 0, 0, 0, 0, 7, false),
			new ColumnDefinition("LEADING_ZEROS", DataType.Boolean, 0, 0, 0, 0, 8, false),
			new ColumnDefinition("DECIMAL_PLACES", DataType.Smallint, 0, 0, 0, 0, 9, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_SYNC table.
        /// </summary>
        public static ColumnDefinition[] BridevelSync = new ColumnDefinition[] {
			new ColumnDefinition("DATASPACE_NAME", DataType.Character, 30, 0, 0, 0, 1, true),
			new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 0, 2, true),
			new ColumnDefinition("DATA_IDENTITY", DataType.Character, 12, 0, 0, 0, 3, true),
			new ColumnDefinition("SYNC_COMMAND", DataType.Character, 30, 0, 0, 0, 4, true),
			new ColumnDefinition("SYNC_DATE", DataType.Datetime, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("KEY_COLUMNS", DataType.Character, 250, 0, 0, 0, 6, false),
			new ColumnDefinition("KEY_DATA", DataType.Character, 250, 0, 0, 0, 7, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_TRANS_LOG table.
        /// </summary>
        public static ColumnDefinition[] BridevelTransLog = new ColumnDefinition[] {
			new ColumnDefinition("TRANSACTION_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
			new ColumnDefinition("START_DATE", DataType.Datetime, 0, 0, 0, 2, 2, true),
			new ColumnDefinition("END_DATE", DataType.Datetime, 0, 0, 0, 0, 3, false),
			new ColumnDefinition("RUNNING_DATE", DataType.Datetime, 0, 0, 0, 0, 4, false),
			new ColumnDefinition("USER_ID", DataType.Character, 20, 0, 0, 0, 5, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_WORKFLOW table.
        /// </summary>
        public static ColumnDefinition[] BridevelWorkflow = new ColumnDefinition[] {
			new ColumnDefinition("DOCUMENT_NAME", DataType.Character, 100, 0, 0, 1, 1, true),
			new ColumnDefinition("WORKFLOW_NAME", DataType.Character, 100, 0, 0, 2, 2, true),
			new ColumnDefinition("DATA_IDENTITY", DataType.Character, 12, 0, 0, 3, 3, true),
			new ColumnDefinition("ACTIVE_FLAG", DataType.Boolean, 0, 0, 0, 0, 4, true),
			new ColumnDefinition("WORKFLOW_DATA", DataType.Text, 0, 0, 0, 0, 5, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_MESSAGE_LOG table.
        /// </summary>
        public static ColumnDefinition[] BridevelMessageLog = new ColumnDefinition[] {
			new ColumnDefinition("MESSAGE_USER", DataType.Character, 20, 0, 0, 0, 1, true),
			new ColumnDefinition("MESSAGE_DATE", DataType.Datetime, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("MESSAGE_CATEGORY", DataType.Character, 30, 0, 0, 0, 3, false),
			new ColumnDefinition("MESSAGE_TEXT", DataType.Text, 0, 0, 0, 0, 4, false)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_PASSWORD_LOG table.
        /// </summary>
        public static ColumnDefinition[] BridevelPasswordLog = new ColumnDefinition[] {
			new ColumnDefinition("USER_ID", DataType.Character, 20, 0, 0, 1, 1, true),
			new ColumnDefinition("CHANGE_DATE", DataType.Datetime, 0, 0, 0, 2, 2, true),
			new ColumnDefinition("USER_PASSWORD", DataType.Character, 250, 0, 0, 0, 3, true),
		};

        //
        // ESB related table definitions.
        //

        public static ColumnDefinition[] CorInboxEntry = new ColumnDefinition[] {
            new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_XML", DataType.Binary, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_TENANT_ID", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_MESSAGE_PRIORITY", DataType.Integer, 0, 0, 0, 0, 4, true, (Object) Convert.ToInt32(4)),
			new ColumnDefinition("C_CREATED_DATE_TIME", DataType.Datetime, 0, 0, 0, 0, 5, true),
            new ColumnDefinition("C_WAS_PROCESSED", DataType.Integer, 0, 0, 0, 0, 6, true, (Object) Convert.ToInt32(0))
		};

        /// <summary>
        /// C_ID is key position 1 and C_INBOX_ID an ordinary non-null column. Arguments follow the
        /// order name, type, length, precision, scale, key position, column number, not-null.
        /// </summary>
        public static ColumnDefinition[] CorInboxHeaders = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_INBOX_ID", DataType.Bigint, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_HEADER_KEY", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_HEADER_VALUE", DataType.Character, 250, 0, 0, 0, 4, true)
		};

        public static ColumnDefinition[] CorInboxRetry = new ColumnDefinition[] {
			new ColumnDefinition("C_INBOX_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_CURRENT_RETRY", DataType.Integer, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_MAX_RETRIES", DataType.Integer, 0, 0, 0, 0, 3, true),
			new ColumnDefinition("C_RETRY_DELAY", DataType.Bigint, 0, 0, 0, 0, 4, true),
			new ColumnDefinition("C_NEXT_RETRY_TIME", DataType.Bigint, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("C_LIST_INDEX", DataType.Integer, 0, 0, 0, 0, 6, true)
		};

        /// <summary>
        /// Same columns as CorInboxEntry, including the defaults 4 for C_MESSAGE_PRIORITY and 0 for
        /// C_WAS_PROCESSED, given through the nine-argument constructor.
        /// </summary>
        public static ColumnDefinition[] CorOutboxEntry = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_XML", DataType.Binary, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_TENANT_ID", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_MESSAGE_PRIORITY", DataType.Integer, 0, 0, 0, 0, 4, true, (Object) Convert.ToInt32(4)),
			new ColumnDefinition("C_CREATED_DATE_TIME", DataType.Datetime, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("C_WAS_PROCESSED", DataType.Integer, 0, 0, 0, 0, 6, true, (Object) Convert.ToInt32(0))
		};

        /// <summary>
        /// Same layout as CorInboxHeaders, with C_OUTBOX_ID in place of C_INBOX_ID; the
        /// IX_OUTBOX_HEADERS_OUTBOX_ID index covers that column.
        /// </summary>
        public static ColumnDefinition[] CorOutboxHeaders = new ColumnDefinition[] {
            new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_OUTBOX_ID", DataType.Bigint, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_HEADER_KEY", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_HEADER_VALUE", DataType.Character, 250, 0, 0, 0, 4, true)
		};

        public static ColumnDefinition[] CorOutboxShowEntry = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_XML", DataType.Binary, 0, 0, 0, 0, 2, true),
			new ColumnDefinition("C_TENANT_ID", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_MESSAGE_PRIORITY", DataType.Integer, 0, 0, 0, 0, 4, true),
			new ColumnDefinition("C_CREATED_DATE_TIME", DataType.Datetime, 0, 0, 0, 0, 5, true),
			new ColumnDefinition("C_WAS_PROCESSED", DataType.Integer, 0, 0, 0, 0, 6, true),
			new ColumnDefinition("C_CLASS_NAME", DataType.Character, 250, 0, 0, 0, 7, true)
		};

        public static ColumnDefinition[] CorOutboxShowHeaders = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_HEADER_KEY", DataType.Character, 250, 0, 0, 0, 2, true),
			new ColumnDefinition("C_HEADER_VALUE", DataType.Character, 250, 0, 0, 0, 3, true),
			new ColumnDefinition("C_OUTBOX_ID", DataType.Bigint, 0, 0, 0, 0, 4, true)
		};

        public static ColumnDefinition[] CorProcessedMsgs = new ColumnDefinition[] {
			new ColumnDefinition("ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("JMS_ID", DataType.Bigint, 0, 0, 0, 0, 2, true)
		};

        /// <summary>
        /// Property rows are keyed by C_ID alone.
        /// </summary>
        public static ColumnDefinition[] CorProperty = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_PROPERTY_NAME", DataType.Character, 250, 0, 0, 0, 2, true),
			new ColumnDefinition("C_PROPERTY_VALUE", DataType.Character, 250, 0, 0, 0, 3, true)
		};

        /// <summary>
        /// CreateEsbInboundDupTable gives this table two single-column indexes, on
        /// C_CREATED_DATE_TIME and on C_MESSAGE_ID.
        /// </summary>
        public static ColumnDefinition[] EsbInboundDuplicate = new ColumnDefinition[] {
			new ColumnDefinition("C_ID", DataType.Bigint, 0, 0, 0, 1, 1, true),
			new ColumnDefinition("C_MESSAGE_ID", DataType.Character, 250, 0, 0, 0, 2, true),
			new ColumnDefinition("C_CREATED_DATE_TIME", DataType.Datetime, 0, 0, 0, 0, 3, true)
		};

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_AUDIT_DATA table.
        /// </summary>
        public static ColumnDefinition[] BridevelAuditData = new ColumnDefinition[] {
            new ColumnDefinition("USER_ID", DataType.Character, 20, 0, 0, 0, 1, true),
            new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 0, 2, true),
            new ColumnDefinition("COLUMN_NAME", DataType.Character, 30, 0, 0, 0, 3, true),
            new ColumnDefinition("CREATE_DATE", DataType.Datetime, 0, 0, 0, 0, 4, true),
            new ColumnDefinition("PRIMARY_KEY", DataType.Character, 250, 0, 0, 0, 5, false),
            new ColumnDefinition("ACTION", DataType.Character, 15, 0, 0, 0, 6, false),
            new ColumnDefinition("OLD_VALUE", DataType.Character, 250, 0, 0, 0, 7, false),
            new ColumnDefinition("NEW_VALUE", DataType.Character, 250, 0, 0, 0, 8, false)
        };

        /// <summary>
        /// The catalog definition array for the BRIDEVEL_AUDIT_DEFINITION table.
        /// </summary>
        public static ColumnDefinition[] BridevelAuditDefinition = new ColumnDefinition[] {
            new ColumnDefinition("TABLE_NAME", DataType.Character, 30, 0, 0, 1, 1, true),
            new ColumnDefinition("COLUMN_NAME", DataType.Character, 30, 0, 0, 2, 2, true),
            new ColumnDefinition("COLUMN_TYPE", DataType.Character, 30, 0, 0, 0, 3, false),
            new ColumnDefinition("FOR_INSERT", DataType.Boolean, 0, 0, 0, 0, 4, false),
            new ColumnDefinition("FOR_UPDATE", DataType.Boolean, 0, 0, 0, 0, 5, false),
            new ColumnDefinition("FOR_DELETE", DataType.Boolean, 0, 0, 0, 0, 6, false)
        };

        /// <summary>
        /// Defines a column to create in a table
        /// </summary>
        public class ColumnDefinition
        {
            public string ColumnName;
            public DataType DataType;
            /// <summary>
            /// Character length. The static definitions use 0 for types without a length.
            /// </summary>
            public int MaxLength;
            /// <summary>
            /// NumericPrecision and NumericScale describe decimal columns, such as the AMOUNT
            /// columns widened to precision 20. They are 0 throughout the static definitions.
            /// </summary>
            public int NumericPrecision;
            public int NumericScale;
            /// <summary>
            /// Position of the column within the primary key, starting at 1, or 0 when the column
            /// is not in the key. UpdateSchema treats PrimaryKey &gt; 0 as a key column.
            /// </summary>
            public int PrimaryKey;
            /// <summary>
            /// Ordinal of the column in its table. CreateUserColumn numbers user columns from 1000
            /// up, and the user-column edit and delete methods refuse lower numbers.
            /// </summary>
            public int ColumnNo;
            public bool NotNull;
            /// <summary>
            /// Set only by the nine-argument constructor; the other constructors leave it null.
            /// </summary>
            public object DefaultValue;

            /// <summary>
            /// Leaves every field at its default. Callers fill the fields one by one and often
            /// reuse the object across calls.
            /// </summary>
            public ColumnDefinition()
            {
            }

            /// <summary>
            /// Constructor that initializes all values of the column definition.
            /// </summary>
            public ColumnDefinition(string columnName, DataType dataType, int maxLength,
                int numericPrecision, int numericScale, int primaryKey, int columnNo, bool notNull)
            {
                // Sets every field except DefaultValue, which stays null.
                ColumnName = columnName;
                DataType = dataType;
                MaxLength = maxLength;
                NumericPrecision = numericPrecision;
                NumericScale = numericScale;
                PrimaryKey = primaryKey;
                ColumnNo = columnNo;
                NotNull = notNull;
            }

            /// <summary>
            /// Constructor that initializes all values of the column definition.
            /// </summary>
            public ColumnDefinition(string columnName, DataType dataType, int maxLength,
                int numericPrecision, int numericScale, int primaryKey, int columnNo, bool notNull, object defaultValue)
            {
                ColumnName = columnName;
                DataType = dataType;
                MaxLength = maxLength;
                NumericPrecision = numericPrecision;
                NumericScale = numericScale;
                PrimaryKey = primaryKey;
                ColumnNo = columnNo;
                NotNull = notNull;
                DefaultValue = defaultValue;
            }
        }

        /// <summary>
        /// Adds the physical table name for columns that have no catalog row.
        /// </summary>
        public class NonCatalogColumnDefinition : ColumnDefinition
        {
            /// <summary>
            /// Physical table name, compared in FixCatalog_8 with DataspaceName + "_" + TableName
            /// of parser columns.
            /// </summary>
            public string TableName;

            public NonCatalogColumnDefinition() : base()
            {
            }
        }

        /// <summary>
        /// Defines an index
        /// </summary>
        public class IndexDefinition
        {
            public string IndexName;
            public bool IsUnique;
            /// <summary>
            /// Starts as 16 null slots. The callers here always assign a 16-entry array, with empty
            /// strings in unused positions.
            /// </summary>
            public string[] ColumnNames = new string[16];

            public IndexDefinition()
            {
            }
        }

        /// <summary>
        /// Defines a Custom index
        /// </summary>
        public class CustomIndexDefinition : IndexDefinition
        {
            /// <summary>
            /// Physical table the index belongs to, used with the table-name overloads of DropIndex
            /// and CreateIndex.
            /// </summary>
            public string TableName;
            /// <summary>
            /// Holds only the columns actually in the index, in order. FixCatalog_8 and
            /// FixCatalog_9 copy it into a 16-slot ColumnNames array before recreating the index.
            /// </summary>
            public List<string> ColumnsList = new List<string>();

            public CustomIndexDefinition()
                : base()
            {
            }
        }

        /// <summary>
        /// Parallel arrays indexed by key position: ColumnNames[i], ColumnTypes[i] and
        /// ColumnLengths[i] describe the same column, and null entries mark unused slots.
        /// </summary>
        public class PKIndexDefinition
        {
            public string ConstraintName;
            public string TableName;
            public bool IsUnique;
            public string[] ColumnNames = new string[16];
            /// <summary>
            /// FixCatalog_8 checks each entry for a VARCHAR prefix to decide which key columns
            /// become NVarchar.
            /// </summary>
            public string[] ColumnTypes = new string[16];
            /// <summary>
            /// Gives the length each converted key column keeps.
            /// </summary>
            public int[] ColumnLengths = new int[16];

            public PKIndexDefinition()
            {
            }
        }
    }
}
