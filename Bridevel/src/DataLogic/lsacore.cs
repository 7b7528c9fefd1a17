/*
 * Builds three DataObject-based data classes that each drive a TableDefinition through fixed
 * sequences of hooks plus metadata and data steps: DataDocument loads, finds, imports, exports and
 * saves records, while DataTransaction and DataService prepare DataSets from column definitions
 * and then save or execute them row by row. Most public operations first store the database
 * instance name on the object, bracket their work with OnBeforeAll and OnAfterAll, and call
 * Cleanup in a finally block. A subclass must call DeclareTable, DeclareTransaction or
 * DeclareService before use, because the load, save, execute and related-query paths dereference
 * the tableDefinition those helpers set. DataDocument also runs optional scripted triggers read
 * from BRIDEVEL.SETTINGS. It wraps its saves in a database transaction unless an Instance context
 * is present.
 */
namespace Bridevel.DataLogic
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Xml;
    using System.Text;
    using System.ComponentModel;
    using System.Resources;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Hosting;
    using Bridevel.Data;

    /// <summary>
    /// Record-level data class whose subclasses declare their table and inherit the browse, load,
    /// find, import, export and save pipelines. The SupportsWorkflow attribute, read through
    /// GetType() with inheritance, decides whether AddWorkflowColumn, LoadWorkflow and SaveWorkflow
    /// do anything.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SupportsWorkflow(false)]
    public class DataDocument : DataObject, IDataDocument
    {
        /// <summary>
        /// Backing field for AutonumberingContext; starts as an empty string.
        /// </summary>
        private string autonumberingContext = string.Empty;
        private System.Collections.Hashtable dataColumnValueRows = new System.Collections.Hashtable();

        public DataDocument()
        {
        }

        //--------------//
        // BROWSE Logic //
        //--------------//
        public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            // Stored on the object before any hook runs, so the hooks called below work against
            // the same instance as the browse itself.
            this.databaseInstanceName = databaseInstanceName;
        
            try
            {
                OnBeforeAll();
                // Browse adds no hooks of its own between OnBeforeAll and OnAfterAll; filtering,
                // sorting and paging come entirely from the arguments passed to tableDefinition.
                DataSet dataSet = tableDefinition.Browse(databaseInstanceName, columnNames, searchCondition, sortColumns, startRecord, maxRecords);
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                // Cleanup runs on success and on failure alike, while OnAfterAll is skipped when
                // an exception escapes; every try/finally operation in this document follows that
                // pattern.
                Cleanup();
            }
        }

        //-------------//
        // LOAD Logic  //
        //-------------//
        public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
        {
            DataSet dataSet = new DataSet();
            this.databaseInstanceName = databaseInstanceName;
            try
            {
                // Do before processing
                OnBeforeAll();
                // OnBeforeLoadSchema receives the DataSet while it is still empty and before its
                // name is set from the table name.
                OnBeforeLoadSchema(dataSet);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;
                // Workflow columns are registered on tableDefinition before LoadTableDefinitions
                // runs; Load, LoadByIdentity, Find and the import Load keep the same order.
                this.AddWorkflowColumn();

                // Load the metadata for the database table(s) 
                tableDefinition.LoadTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);

                // Do after processing
                OnAfterLoadSchema(dataSet);
                // No data has been loaded, so AcceptChanges leaves the schema-only DataSet without
                // pending changes before it is returned.
                dataSet.AcceptChanges();
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }
        public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;

            try
            {
                // Do before processing
                OnBeforeAll();
                // OnBeforeLoad gets the still-empty DataSet together with the raw key values,
                // before any metadata or data is loaded.
                OnBeforeLoad(dataSet, keyValues);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;
                this.AddWorkflowColumn();

                // Load the metadata for the database table(s) 
                tableDefinition.LoadTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table data
                tableDefinition.LoadTableData(databaseInstanceName, keyValues, dataSet, false);

                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);
                // Accepting here marks the loaded rows unchanged, so a later Save picks up only
                // edits made after the load. OnAfterLoad and the AfterLoad trigger run after this
                // point, so any changes they make stay pending.
                dataSet.AcceptChanges();

                // Do after processing
                this.OnAfterLoad(dataSet,keyValues);

                // Cloud specific script
                try 
                {                   
                    // The trigger name is the runtime type's full name plus ".AfterLoad".
                    // LoadScript returns empty unless that full name starts with Bridevel.Vfin or
                    // Bridevel.Vta and an enabled setting row exists.
                    string scriptName = this.GetType().FullName + ".AfterLoad";
                    string script = this.LoadScript(dataSet, scriptName);
                    if (script.Length > 0)
                    {
                        // A fresh engine, source, compiled code and scope are created on every
                        // call; nothing is reused between loads.
                        ScriptEngine scriptEngine = Dbms.InitializeScriptEngine(); 
                        ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
                        CompiledCode compiled = scriptSource.Compile();
                        ScriptScope scope = scriptEngine.CreateScope();
                        Updater updater = NewUpdater();
                        Query query = NewQuery();
                        // The script sees the loaded DataSet, the caller's key values and new
                        // Updater and Query objects under these exact variable names.
                        scope.SetVariable("DataSet", dataSet);
                        scope.SetVariable("KeyValues", keyValues);
                        scope.SetVariable("Updater", updater);
                        scope.SetVariable("Query", query);	
 
                        try 
                        {
 			                compiled.Execute(scope);
                        }
		                catch(Exception ex)
                        {
                            // Any failure inside the script becomes a ScriptError
                            // DataManagerException carrying the hook name and the script's message
                            // text; only the Message is passed along, not the exception object.
                            throw new DataManagerException("ScriptError", new object[] { "OnAfterLoad" ,ex.Message }); 
                        }
                    }
                }
 	            catch (Exception ex)
	            {
		            // Rethrows whatever the trigger block raised, including the ScriptError above,
		            // so OnAfterAll is skipped while Cleanup still runs.
		            throw ex;
	            }
            
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }
        /// <summary>
        /// Same pipeline as Load, except that the main row is fetched by recordIdentity through a
        /// separate LoadTableData overload and no AfterLoad trigger runs.
        /// </summary>
        public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
        {
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;

            try
            {
                // Do before processing
                OnBeforeAll();
                // The identity is wrapped in a one-element array so that OnBeforeLoad and
                // OnAfterLoad keep the signature they have in Load. The data load itself passes
                // recordIdentity directly.
                object[] keyValues = new object[] { recordIdentity };
                OnBeforeLoad(dataSet, keyValues);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;
                this.AddWorkflowColumn();

                // Load the metadata for the database table(s) 
                tableDefinition.LoadTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table data
                tableDefinition.LoadTableData(databaseInstanceName, recordIdentity, dataSet, false);

                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);
                dataSet.AcceptChanges();

                // Do after processing
                OnAfterLoad(dataSet, keyValues);
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }

        //--------------//
        // Find Logic   //
        //--------------//
        // Finds a document by its key value(s), returning all fields and related fields for reporting
        public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            // Unlike Load, Find skips LoadRelationships and passes true as the last LoadTableData
            // argument. OnBeforeFind and OnAfterFind take the place of the load hooks.
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;
        
            try
            {
                // Do before processing
                OnBeforeAll();
                OnBeforeFind(dataSet, keyValues);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;
                this.AddWorkflowColumn();

                // Load the metadata for the database table(s) 
                tableDefinition.LoadTableDefinitions(databaseInstanceName, dataSet, false);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table data
                tableDefinition.LoadTableData(databaseInstanceName, keyValues, dataSet, true);

                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);
                dataSet.AcceptChanges();

                // Do after processing
                OnAfterFind(dataSet,keyValues);
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }
        // Checks whether a document exists by its key value(s)
        public bool Exists(string databaseInstanceName, params object[] keyValues)
        {
            // Only an existence check is made; no DataSet is built and no metadata is loaded, so
            // the key values go straight to CheckForExistence.
            this.databaseInstanceName = databaseInstanceName;

            try
            {
                // Do before processing
                OnBeforeAll();

                // Load the database table data
                bool exists = tableDefinition.CheckForExistence(databaseInstanceName, keyValues);
    
                // Do after processing
                OnAfterAll();
                return exists;
            }
            finally
            {
                Cleanup();
            }
        }

        //--------------//
        // IMPORT Logic //
        //--------------//
        public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            // Import pipeline: load the same metadata as Load, check the keys, read serialized XML
            // from the stream into the DataSet, then reconcile it with any record already stored.
            // Unlike Load, there is no OnBeforeLoad call; OnBeforeImport runs only once the
            // metadata is in place.
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;

            try
            {
                // Do before processing
                OnBeforeAll();

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;
                this.AddWorkflowColumn();

                // Load the metadata for the database table(s) 
                tableDefinition.LoadTableDefinitions(databaseInstanceName, dataSet, false);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);

                // Do before processing
                OnBeforeImport(dataSet,keyValues);

                // Verify import is for a new record when record key(s) are specified
                bool generateKeys = false;
                // A null anywhere in keyValues switches to key generation: {null} or {"A", null}
                // both set generateKeys. Then no existence check runs and ReadBridevelData
                // receives null instead of the keys. A null keyValues array is treated as empty.
                foreach (object key in keyValues ?? new object[0])
                {
                    if (key == null)
                    {
                        generateKeys = true;
                    }
                }
                // With every key supplied, importing onto an existing record is refused before any
                // stream data is read.
                if (!generateKeys && keyValues != null && keyValues.Length > 0 && tableDefinition.CheckForExistence(databaseInstanceName, keyValues))
                {
                    // The keys are joined with "/" for the error message, so {"A", 5} gives "A/5".
                    string keys = string.Empty;
                    foreach (object key in keyValues)
                    {
                        if (keys.Length > 0)
                            keys += "/";
                        keys += key.ToString();
                    }
                    throw new DataManagerException("BusinessObjectAlreadyExists", new object[] { keys });                       
                }

                // Load import data into DataSet
                BinaryFormatter formatter = new BinaryFormatter();
                // The binder limits the types the formatter may resolve, so the payload must be
                // the single StringBuilder that the export Save writes. Any other type raises
                // SerializationException before the XML is touched.
                formatter.Binder = new StringBuilderBinder();
                XmlTextReader xml = new XmlTextReader(new System.IO.StringReader(((StringBuilder)formatter.Deserialize(stream)).ToString()));
                // A null resolver keeps the reader from resolving external resources such as DTDs
                // while it parses the imported text.
                xml.XmlResolver = null;
                dataSet.ReadBridevelData(xml, generateKeys ? null : keyValues);
                xml.Close();
                
                // Apply command line values to import data
                if (!generateKeys && keyValues != null && keyValues .Length > 0)
                {
                    // OnImportRow is called for each row of every table only when explicit,
                    // non-null keys were given; generated-key and keyless imports skip it.
                    foreach (DataTable dataTable in dataSet.Tables)
                    {
                        foreach (DataRow dataRow in dataTable.Select())
                        {
                            this.OnImportRow(dataTable.TableName, dataRow);
                        }
                    }
                }

                // Verify import is not for an existing row when using auto nubmered keys
                if (keyValues == null || keyValues.Length == 0)
                {
                    // Without keys, the key is read from the first row of the first table. With a
                    // two-column primary key and a first row of ("X", 7), keyValues becomes {"X",
                    // 7} and is then checked against the database. An empty first table leaves
                    // keyValues untouched.
                    DataTable dataTable = (DataTable)dataSet.Tables[0];
                    if (dataTable.Rows.Count > 0)
                    {
                        DataRow dataRow = (DataRow)dataTable.Rows[0];
                        keyValues = new object[dataTable.PrimaryKey.Length];
                        int i = 0;
                        foreach (DataColumn dataColumn in dataTable.PrimaryKey)
                        {
                            keyValues[i++] = dataRow[dataColumn];
                        }
                        if (tableDefinition.CheckForExistence(databaseInstanceName, keyValues))
                        {
                            // A copy of the imported data is taken before Clear, so
                            // OnAfterImportDataSetClear can still see the imported values next to
                            // the reloaded database row. The copy is disposed afterwards on every
                            // path.
                            DataSet dataSetCopy = (DataSet)dataSet.Copy();
                            try
                            {
                                dataSet.Clear();
                                // Replaces the imported content with the stored record, loaded by
                                // the detected keys.
                                tableDefinition.LoadTableData(databaseInstanceName, keyValues, dataSet, false);
                                keyValues = null; // do not attempt validation in LoadRelatedTableData if expected row not found
                                this.OnAfterImportDataSetClear(dataSetCopy, dataSet);
                            }
                            finally
                            {
                                if (dataSetCopy != null)
                                    dataSetCopy.Dispose();
                            }
                        }
                    }
                }

                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);

                // Accept the loaded data when no key values remain
                if (keyValues == null || keyValues.Length == 0)
                    dataSet.AcceptChanges();
    
                // Do after processing
                OnAfterImport(dataSet, keyValues);
                // OnAfterImport gets keyValues as they ended up. That is the caller's keys, the
                // key read from the first imported row, or null when that row already existed and
                // was reloaded. AcceptChanges above ran only for null or empty keys, so in the
                // other cases the imported rows stay pending for a later Save.
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }

        //--------------//
        // EXPORT Logic //
        //--------------//
        public void Save(string databaseInstanceName, System.IO.Stream stream, DataSet dataSet)
        {
            // Export is the mirror of the import Load: the same DataSetName check guards it, and
            // its output is the only shape the import accepts.
            this.databaseInstanceName = databaseInstanceName;

            try
            {
                // Do before processing
                OnBeforeAll();

                // Do not let export and import process unrelated data
                if (dataSet.DataSetName != tableDefinition.TableName)
                {
                    throw new DataManagerException("BusinessObjectIllegalSave");
                }
                    
                // Do before processing
                OnBeforeExport(dataSet);

                // Write export data to the stream
                StringBuilder builder = new StringBuilder();
                // The XML is written into an in-memory StringBuilder, and that builder object, not
                // the raw text, is what the BinaryFormatter writes. The import Load reads exactly
                // this object back through StringBuilderBinder.
                XmlTextWriter xml = new XmlTextWriter(new StringWriter(builder));
                dataSet.WriteBridevelData(xml);
                xml.Close();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, builder);
                
                // Do after processing
                OnAfterExport(dataSet);
                OnAfterAll();
            }
            finally
            {
                Cleanup();
            }
        }

        //-------------//
        // SAVE Logic  //
        //-------------//
        public DataSet Save(string databaseInstanceName, DataSet dataSet)
        {
            this.databaseInstanceName = databaseInstanceName;
            // Holds a snapshot of the pending changes, used to restore the caller's edits on
            // failure and disposed in the outer finally block.
            DataSet dataSetChanges = null;

            try
            {
                // Do before processing
                OnBeforeAll();

                // Do not let unrelated data be saved through this object
                if (dataSet.DataSetName != tableDefinition.TableName)
                {
                    throw new DataManagerException("BusinessObjectIllegalSave");
                }
                
                // Initiate transaction processing for document save
                if (!Instance.IsContextPresent)
                {
                    // When an Instance context is present, the surrounding context owns the
                    // transaction, and this method neither begins, commits nor rolls it back.
                    Dbms.BeginTransaction(databaseInstanceName);
                }
                try
                {
                    // Taken before OnBeforeSave, autonumbering and the triggers, so the snapshot
                    // holds only the caller's own edits and not values those steps add.
                    dataSetChanges = (DataSet)(dataSet.GetChanges());
                    // Process events for each row
                    OnBeforeSave(dataSet);

                    try 
                    {                   
                        // The BeforeSave trigger runs once per save, after OnBeforeSave, with the
                        // whole DataSet in scope and no KeyValues variable.
                        string scriptName = this.GetType().FullName + ".BeforeSave";
                        string script = this.LoadScript(dataSet, scriptName);
                        if (script.Length > 0)
                        {
                            ScriptEngine scriptEngine = Dbms.InitializeScriptEngine(); 
                            ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
                            CompiledCode compiled = scriptSource.Compile();
                            ScriptScope scope = scriptEngine.CreateScope();
                            Updater updater = NewUpdater();
                            Query query = NewQuery();
                            scope.SetVariable("DataSet", dataSet);
                            scope.SetVariable("Updater", updater);
                            scope.SetVariable("Query", query);	
 
                            try 
                            {
 			                    compiled.Execute(scope);
                            }
		                    catch(Exception ex)
                            {
                                throw new DataManagerException("ScriptError", new object[] { "OnBeforeSave" ,ex.Message }); 
                            }
                        }
                    }
 	                catch (Exception ex)
	                {
		                throw ex;
	                }

                    // The main table is looked up by the declared table name, the same name the
                    // DataSetName check above compared against.
                    DataTable dataTableMain = (DataTable)dataSet.Tables[tableDefinition.TableName];
                    // Only current rows of the main table are visited here; deleted rows of every
                    // table are handled in the next loop. For each row the order is AutoNumber,
                    // BeforeAutoNumber trigger, CallOnSaveRow, then the SaveRow trigger.
                    foreach (DataRow dataRow in dataTableMain.Select(null, null, System.Data.DataViewRowState.CurrentRows))
                    {
                        // force development standards for autonumbering...
                        tableDefinition.AutoNumber(dataRow);
                        // LoadScript is called for each row, so its settings queries repeat per
                        // row. The BeforeAutoNumber trigger runs after tableDefinition.AutoNumber
                        // has already been applied to this row.
                        try 
                        {                   
                            string scriptName = this.GetType().FullName + ".BeforeAutoNumber";
                            string script = this.LoadScript(dataSet, scriptName);
                            if (script.Length > 0)
                            {
                                ScriptEngine scriptEngine = Dbms.InitializeScriptEngine(); 
                                ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
                                CompiledCode compiled = scriptSource.Compile();
                                ScriptScope scope = scriptEngine.CreateScope();
                                Updater updater = NewUpdater();
                                Query query = NewQuery();
                                // This trigger sees only the current row, not the DataSet.
                                scope.SetVariable("DataRow", dataRow);
                                scope.SetVariable("Updater", updater);
                                scope.SetVariable("Query", query);	
 
                                try 
                                {
 			                        compiled.Execute(scope);
                                }
		                        catch(Exception ex)
                                {
                                    throw new DataManagerException("ScriptError", new object[] { "OnBeforeAutoNumber" ,ex.Message }); 
                                }
                            }
                        }
 	                    catch (Exception ex)
	                    {
		                    throw ex;
	                    }

                        // Do before processing
                        CallOnSaveRow(0, dataTableMain, dataRow);

                        // For current rows, the SaveRow trigger text is handed to the
                        // CallOnSaveRow overload that takes a script, instead of being run inline
                        // as the deleted-row loop does. CallOnSaveRow has already been called once
                        // without a script just above.
                        try 
                        {                   
                            string scriptName = this.GetType().FullName + ".SaveRow";
                            string script = this.LoadScript(dataSet, scriptName);
                            if (script.Length > 0)
                            {
                                CallOnSaveRow(0, dataTableMain, dataRow, script);
                            }
                        }
 	                    catch (Exception ex)
	                    {
		                    throw ex;
	                    }
                    }
                    // Deleted rows are taken from every table, not just the main one. Each one
                    // goes through OnSaveRow and the SaveRow trigger directly, with TableName set
                    // so the script can tell which table the row belongs to.
                    foreach (DataTable dataTable in dataSet.Tables)
                    {
                        foreach (DataRow dataRow in dataTable.Select(null, null, System.Data.DataViewRowState.Deleted))
                        {
                            OnSaveRow(dataTable.TableName, dataRow);

                            try 
                            {                   
                                string scriptName = this.GetType().FullName + ".SaveRow";
                                string script = this.LoadScript(dataSet, scriptName);
                                if (script.Length > 0)
                                {
                                    ScriptEngine scriptEngine = Dbms.InitializeScriptEngine(); 
                                    ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
                                    Query query = NewQuery();
                                    Updater updater = NewUpdater();
                                    CompiledCode compiled = scriptSource.Compile();
                                    ScriptScope scope = scriptEngine.CreateScope();
                                    scope.SetVariable("TableName", dataTable.TableName);
                                    scope.SetVariable("DataRow", dataRow);
                                    scope.SetVariable("Updater", updater);
                                    scope.SetVariable("Query", query);	
 
                                    try 
                                    {
 			                            compiled.Execute(scope);
                                    }
		                            catch(Exception ex)
                                    {
                                        throw new DataManagerException("ScriptError", new object[] { "OnSaveRow" ,ex.Message }); 
                                    }
                                }
                            }
 	                        catch (Exception ex)
	                        {
		                        throw ex;
	                        }
                        }
                    }

                    // Save the table data
                    tableDefinition.SaveTableData(databaseInstanceName, dataSet);

                    // Do after processing
                    OnAfterSave(dataSet);
                    // The AfterSave trigger runs after SaveTableData and OnAfterSave but still
                    // inside the transaction. A script failure therefore rolls back the database
                    // writes whenever this method began the transaction.
                    try 
                    {                   
                        string scriptName = this.GetType().FullName + ".AfterSave";
                        string script = this.LoadScript(dataSet, scriptName);
                        if (script.Length > 0)
                        {
                            ScriptEngine scriptEngine = Dbms.InitializeScriptEngine(); 
                            Query query = NewQuery();
                            Updater updater = NewUpdater();
                            ScriptSource scriptSource = scriptEngine.CreateScriptSourceFromString(script, SourceCodeKind.Statements);
                            CompiledCode compiled = scriptSource.Compile();
                            ScriptScope scope = scriptEngine.CreateScope();
                            scope.SetVariable("DataSet", dataSet);
                            scope.SetVariable("Updater", updater);
                            scope.SetVariable("Query", query);	
 
                            try 
                            {
 			                    compiled.Execute(scope);
                            }
		                    catch(Exception ex)
                            {
                                throw new DataManagerException("ScriptError", new object[] { "OnAfterSave" ,ex.Message }); 
                            }
                        }
                    }
 	                catch (Exception ex)
	                {
		                throw ex;
	                }

                    // Commit the transaction
                    if (!Instance.IsContextPresent)
                    {
                        // OnAfterSaveCommitted fires only after a commit made here; inside an
                        // Instance context it is not called at all.
                        Dbms.CommitTransaction(databaseInstanceName);
                        OnAfterSaveCommitted(dataSet);
                    }
                }
                catch
                {
                    // Failure path: roll back a transaction begun here, then RejectChanges
                    // discards every edit, including values added by hooks and autonumbering.
                    // Merging the earlier snapshot then restores the caller's pending changes, so
                    // the same DataSet can be saved again.
                    if (!Instance.IsContextPresent)
                    {
                        Dbms.RollbackTransaction(databaseInstanceName);
                    }
                    dataSet.RejectChanges();
                    if (dataSetChanges != null)
                    {
                        try
                        {
                            // Merge errors are swallowed, so the original failure is what the
                            // throw below propagates.
                            dataSet.Merge(dataSetChanges);
                        }
                        catch {}
                    }
                    throw;
                }

                // Do after processing
                OnAfterAll();
                return dataSet;
            }
            finally
            {
				// The snapshot is disposed on every path, after the catch block has used it.
				if (dataSetChanges != null)
				{
					dataSetChanges.Dispose();
				}
                Cleanup();
            }
        }
        /// <summary>
        /// Finds a trigger's script in BRIDEVEL.SETTINGS. A user-specific entry "userID:name" comes
        /// first, then the general "name". An entry only counts when its "_Status" setting is
        /// exactly "1". The result is cached in dataSet.ExtendedProperties, and an empty string
        /// means no trigger.
        /// </summary>
        private string LoadScript(DataSet dataSet, string scriptName)
        {  
            // Triggers are only supported for these modules
            if(!scriptName.StartsWith("Bridevel.Vfin") && !scriptName.StartsWith("Bridevel.Vta"))
            {
                // Types from any other namespace get an empty script without any settings query.
                return string.Empty;
            }

            // Check for user sepecific triggers...
            string scriptSource = string.Empty;
            // Records the NAME of the settings row actually found, which decides the key the
            // result is stored under at the end.
            string scriptKey = string.Empty;
            string userID = Dbms.UserID(this.DatabaseInstanceName);
            // Defaults to disabled; only a _Status value of exactly "1" enables a script. It is
            // not reset before the general lookup, so a user-level "1" still applies there when no
            // general _Status row exists.
            string scriptStatus = "0";

           // Check for user sepecific triggers in the standard setup...
            if (scriptKey == string.Empty)
            {
                // scriptKey is still empty at this point, so the user-specific lookup runs on
                // every call. Any quote in the user ID or name is doubled before being embedded,
                // and each Query is disposed by its using block.
                using (Query query = this.NewQuery())
                {
                    // The user-specific NAME is the user ID, a colon, then the trigger name; user
                    // u1 and a BeforeSave trigger give "u1:" followed by the type's full name and
                    // ".BeforeSave".
                    query.Prepare("select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + (userID + ":" + scriptName).Replace("'", "''") + "'");
                    query.Execute();
                    if (query.Read())
                    {
                        scriptSource = query["SETTING_VALUE"].ToString();
                        scriptKey = query["NAME"].ToString();                            
                    }
                }
                using (Query query = this.NewQuery())
                {
                    // The status row uses the same NAME with "_Status" appended.
                    query.Prepare("select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + (userID + ":" + scriptName + "_Status").Replace("'", "''") + "'");
                    query.Execute();
                    if (query.Read())
                    {
                        scriptStatus = query["SETTING_VALUE"].ToString();
                    }
                }
                // A user script whose status row is missing or not "1" is dropped, which lets the
                // general lookup below run.
                if (scriptStatus != "1")
                {
                    scriptSource = string.Empty;
                }
            }

            // Check for general triggers in the standard setup...
            if (scriptSource.Length == 0)
            {
                // The general lookup runs only when no enabled user script was found; a general
                // row that is found overwrites scriptKey.
                using (Query query = this.NewQuery())
                {
                    query.Prepare("select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + scriptName.Replace("'", "''") + "'");
                    query.Execute();
                    if (query.Read())
                    {
                        scriptSource = query["SETTING_VALUE"].ToString();
                        scriptKey = query["NAME"].ToString();
                    }
                }
                using (Query query = this.NewQuery())
                {
                    query.Prepare("select NAME, SETTING_VALUE from BRIDEVEL.SETTINGS where NAME = '" + (scriptName + "_Status").Replace("'", "''") + "'");
                    query.Execute();
                    if (query.Read())
                    {
                        scriptStatus = query["SETTING_VALUE"].ToString();
                    }
                }
                if (scriptStatus != "1")
                {
                    scriptSource = string.Empty;
                }
            }
            // The script text, possibly empty, is stored once per key in ExtendedProperties: under
            // the matched NAME when a row was found, otherwise under scriptName. An existing entry
            // is left as it is.
            if (scriptKey == string.Empty)
            {
                if(!dataSet.ExtendedProperties.ContainsKey(scriptName))
                {
                    dataSet.ExtendedProperties.Add(scriptName, scriptSource);
                }
            }
            else 
            {
                if(!dataSet.ExtendedProperties.ContainsKey(scriptKey))
                {
                    dataSet.ExtendedProperties.Add(scriptKey, scriptSource);
                }
            }
            
            // An empty result tells every caller to skip compiling and running a script.
            return scriptSource;
        }

        //-----------------//
        // Workflow Logic  //
        //-----------------//
        public string LoadWorkflow(string databaseInstanceName, string documentName, string workflowName, string dataIdentity)
        {
            this.databaseInstanceName = databaseInstanceName;
            string workflow = null;
            // GetCustomAttributes is indexed at [0], so the runtime type must carry a
            // SupportsWorkflowAttribute, directly or inherited. When the attribute reports false,
            // nothing is read and null is returned.
            SupportsWorkflowAttribute supportsWorkflow = ((SupportsWorkflowAttribute)this.GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0]);
            if (supportsWorkflow.SupportsWorkflow)
            {
                workflow = Dbms.GetWorkflow(databaseInstanceName, documentName, workflowName, dataIdentity);
            }
            return workflow;
        }
        public void SaveWorkflow(string databaseInstanceName, string documentName, string workflowName, string dataIdentity, string workflowData, bool active)
        {
            this.databaseInstanceName = databaseInstanceName;
            // Same attribute check as LoadWorkflow; with workflow disabled, the call returns
            // without storing anything.
            SupportsWorkflowAttribute supportsWorkflow = ((SupportsWorkflowAttribute)this.GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0]);
            if (supportsWorkflow.SupportsWorkflow)
            {
                Dbms.SetWorkflow(databaseInstanceName, documentName, workflowName, dataIdentity, workflowData, active);
            }
        }

        //-------------//
        // SaveBod     //
        //-------------//
        // Performs an update against the database using the specified BOD data      
        public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
        {
            this.databaseInstanceName = databaseInstanceName;
            // Only the instance name is recorded first. OnBeforeAll, OnAfterAll and Cleanup are
            // not called, and true is passed to SaveSeldaDex along with the attributes.
            tableDefinition.SaveSeldaDex(databaseInstanceName, dataSet, true, bodAttributes);
        }

        //--------------//
        // QueryData    //
        //--------------//
        public override object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
        {
            // There is no try/finally here, so Cleanup is not called, and OnAfterAll runs only if
            // the query returns normally.
            this.databaseInstanceName = databaseInstanceName;
            OnBeforeAll();
            object[] values = tableDefinition.QueryRelatedTableData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
            OnAfterAll();
            return values;
        }

        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
        {
            // QueryData leaves databaseInstanceName and the hooks untouched. It opens its own
            // Query for the given instance and disposes it in the finally block.
            Query query = Dbms.Query(databaseInstanceName);
            try 
            {
                query.Prepare(sqlCommand);
                // Parameters are bound by position, parameters[0] to Parameters[0] and so on. An
                // empty array binds nothing, and the array itself must not be null.
                for (int i = 0; i < parameters.Length; i++) 
                {
                    query.Parameters[i] =  parameters[i];
                }
                // Rows are filled into the caller's DataSet under tableName, and that same DataSet
                // object is returned.
                query.FillDataSet(dataSet, tableName);
            }
            finally
            {
                query.Dispose();
            }
            return dataSet;
        }

        //-------------------//
        // Helper Methods    //
        //-------------------//
        // Inform the infrastructure the logical name of this data class
        protected TableDefinition DeclareTable(string dataspaceName, string tableName, params string[] primaryKeys)
        {
            // Sets the dataspace name and the tableDefinition shared through DataObject. This must
            // run before the load, save and related-query operations, since they all dereference
            // tableDefinition.
            this.dataspaceName = dataspaceName;
            tableDefinition = new TableDefinition(this, tableName, primaryKeys);
            return tableDefinition;
        }
        /// <summary>
        /// Readable and writable by subclasses and within the assembly; holds an empty string until
        /// set.
        /// </summary>
        protected internal string AutonumberingContext
        {
            get {return autonumberingContext;}
            set {autonumberingContext = value;}
        }
        private void AddWorkflowColumn()
        {
            // Called once per call by LoadSchema, Load, LoadByIdentity, Find and the import Load,
            // each time before LoadTableDefinitions.
            SupportsWorkflowAttribute supportsWorkflow = ((SupportsWorkflowAttribute)this.GetType().GetCustomAttributes(typeof(SupportsWorkflowAttribute), true)[0]);
            if (supportsWorkflow.SupportsWorkflow)
            {
                tableDefinition.AddColumn("WORKFLOW_DATA", typeof(string));
                tableDefinition.AddColumn("WORKFLOW_NAME", typeof(string));
                tableDefinition.AddColumn("WORKFLOW_LOG", typeof(string));
                tableDefinition.AddColumn("WORKFLOW_MAIL", typeof(string));
            }
        }

        // Only lets the import data's text container be deserialized
        private sealed class StringBuilderBinder : SerializationBinder
        {
            /// <summary>
            /// Only the type's full name is compared and the assembly name is ignored, so a
            /// StringBuilder named with any assembly resolves to the local StringBuilder type.
            /// Every other type name raises SerializationException with that name in the message.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(StringBuilder).FullName)
                {
                    return typeof(StringBuilder);
                }
                throw new SerializationException("Unexpected type in import data: " + typeName);
            }
        }
    }

    /// <summary>
    /// Transaction-style data class built from column definitions rather than table metadata.
    /// Prepare returns an empty, shaped DataSet, and Save runs per-row hooks inside a database
    /// transaction without calling SaveTableData. DebuggerStepThrough makes the debugger step over
    /// its methods.
    /// </summary>
    [DebuggerStepThrough]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DataTransaction : DataObject, IDataTransaction
    {
        public DataTransaction()
        {
        }

        //--------------//
        // LOAD Logic   //
        //--------------//
        public DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
        {
            // Prepare differs from DataDocument.LoadSchema in using LoadColumnDefinitions, which
            // takes no instance name, and in adding no workflow columns.
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;
            
            try
            {
                // Do before processing
                OnBeforeAll();
                OnBeforePrepare(dataSet);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;

                // Load the metadata for the database table(s) 
                tableDefinition.LoadColumnDefinitions(dataSet);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);            
                // Accepting leaves the prepared DataSet with no pending changes, so only rows the
                // caller adds later count as changes.
                dataSet.AcceptChanges();

                // Do after processing
                OnAfterPrepare(dataSet);
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }

        //-------------//
        // SAVE Logic  //
        //-------------//
        public DataSet Save(string databaseInstanceName, DataSet dataSet)
        {
            this.databaseInstanceName = databaseInstanceName;
            DataSet dataSetChanges = null;

            // OnBeforeAll and the name check run before the try, so a mismatch throws before any
            // transaction has been started.
            OnBeforeAll();

            // Do not let unrelated data be saved through this object
            if (dataSet.DataSetName != tableDefinition.TableName)
            {
                throw new DataManagerException("BusinessObjectIllegalSave");
            }
                
            // Initiate transaction processing for document save
            if (!Instance.IsContextPresent)
            {
                Dbms.BeginTransaction(databaseInstanceName);
            }
            try
            {
                // Snapshot of the pending edits, used after RejectChanges to put them back when
                // the save fails.
                dataSetChanges = (DataSet)(dataSet.GetChanges());
                // Process events for each row
                OnBeforeSave(dataSet);
                DataTable dataTableMain = (DataTable)dataSet.Tables[tableDefinition.TableName];
                // Only current main-table rows reach CallOnSaveRow. There is no deleted-row pass,
                // no script trigger and no SaveTableData in this Save, so writing rows is left to
                // the hooks.
                foreach (DataRow dataRow in dataTableMain.Select(null, null, System.Data.DataViewRowState.CurrentRows))
                {
                    // Do before processing
                    CallOnSaveRow(0,dataTableMain,dataRow);
                }

                // Do after processing
                OnAfterSave(dataSet);
                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);

                // Commit the transaction
                if (!Instance.IsContextPresent)
                {
                    // As in DataDocument.Save, OnAfterSaveCommitted runs only when this method
                    // began and committed the transaction.
                    Dbms.CommitTransaction(databaseInstanceName);
                    OnAfterSaveCommitted(dataSet);
                }
                
                // Do after processing
                OnAfterAll();
                return dataSet;
            }
            catch
            {
                // Rolls back only a transaction begun here; RejectChanges and the Merge below then
                // put the caller's pre-save edits back before the exception is rethrown.
                if (!Instance.IsContextPresent)
                {
                    Dbms.RollbackTransaction(databaseInstanceName);
                }
                dataSet.RejectChanges();
                if (dataSetChanges != null)
                {
                    dataSet.Merge(dataSetChanges);
                }
                throw;
            }
            finally
            {
				if (dataSetChanges != null)
				{
					dataSetChanges.Dispose();
				}
                Cleanup();
            }
        }

        //-------------//
        // SaveBod     //
        //-------------//
        // Performs an update against the database using the specified BOD data      
        public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
        {
            // Same as DataDocument.SaveBod: no hooks and no Cleanup, only the instance name
            // recorded before SaveSeldaDex.
            this.databaseInstanceName = databaseInstanceName;
            tableDefinition.SaveSeldaDex(databaseInstanceName, dataSet, true, bodAttributes);
        }

        //--------------//
        // QueryData    //
        //--------------//
        public override object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
        {
            this.databaseInstanceName = databaseInstanceName;
            OnBeforeAll();
            object[] values = tableDefinition.QueryRelatedTableData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
            OnAfterAll();
            return values;
        }
        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
        {
            // Same pattern as the other QueryData methods: its own Query, positional parameters,
            // and the caller's DataSet filled and returned.
            Query query = Dbms.Query(databaseInstanceName);
            try 
            {
                query.Prepare(sqlCommand);
                for (int i = 0; i < parameters.Length; i++) 
                {
                    query.Parameters[i] =  parameters[i];
                }
                query.FillDataSet(dataSet, tableName);
            }
            finally
            {
                query.Dispose();
            }
            return dataSet;
        }
       
        //-------------------//
        // Helper Methods    //
        //-------------------//
        // Inform the infrastructure the logical name of this data class
        protected TableDefinition DeclareTransaction(string dataspaceName, string transactionName, params string[] primaryKeys)
        {
            // Sets dataspaceName and tableDefinition; the transaction name becomes the DataSet
            // name that Prepare assigns and Save checks.
            this.dataspaceName = dataspaceName;
            tableDefinition = new TableDefinition(this, transactionName, primaryKeys);
            return tableDefinition;
        }
    }

    /// <summary>
    /// Service-style data class. Prepare builds an empty DataSet from column definitions as
    /// DataTransaction does, and Execute passes each current main-table row to CallOnExecuteRow
    /// without any transaction handling.
    /// </summary>
    [DebuggerStepThrough]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class DataService : DataObject, IDataService
    {
        public DataService()
        {
        }

        //--------------//
        // LOAD Logic   //
        //--------------//
        public DataSet Prepare(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
        {
            DataSet dataSet = new DataSet(databaseInstanceName);
            this.databaseInstanceName = databaseInstanceName;
            try
            {
                // Do before processing
                OnBeforeAll();
                OnBeforePrepare(dataSet);

                // Initialize the DataSet
                dataSet.DataSetName = tableDefinition.TableName;

                // Load the metadata for the database table(s) 
                tableDefinition.LoadColumnDefinitions(dataSet);

                // Load the database table relationship(s)
                tableDefinition.LoadRelationships(dataSet);

                // Add additional related columns (in memory database)
                tableDefinition.AddAdditionalRelatedColumns(additionalRelatedColumns, false);

                // Load the metadata for the related database table(s)
                tableDefinition.LoadRelatedTableDefinitions(databaseInstanceName, dataSet, false);            
                dataSet.AcceptChanges();

                // Do after processing
                OnAfterPrepare(dataSet);
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }

        //-------------//
        // EXEC Logic  //
        //-------------//
        public DataSet Execute(string databaseInstanceName, DataSet dataSet)
        {
            this.databaseInstanceName = databaseInstanceName;

            // Do not let unrelated data be executed through this object
            if (dataSet.DataSetName != tableDefinition.TableName)
            {
                throw new DataManagerException("BusinessObjectIllegalExec");
            }
                
            // Here the name check runs before OnBeforeAll, the reverse of the order in
            // DataTransaction.Save, so a mismatched DataSet throws before any hook runs.
            OnBeforeAll();
            try
            {
                // Do before processing
                OnBeforeExecute(dataSet);
                DataTable dataTableMain = (DataTable)dataSet.Tables[tableDefinition.TableName];
                // Rows are selected by current state, so deleted rows are not passed to
                // CallOnExecuteRow.
                foreach (DataRow dataRow in dataTableMain.Select(null, null, System.Data.DataViewRowState.CurrentRows))
                {
                    // Do before processing
                    CallOnExecuteRow(0, dataTableMain, dataRow);
                }

                // Do after processing
                OnAfterExecute(dataSet);
                // Load the related database table data
                tableDefinition.LoadRelatedTableData(databaseInstanceName, dataSet);
                // AcceptChanges after the hooks and the related-data load accepts every in-memory
                // change made during execution, so the returned DataSet reports no pending
                // changes.
                dataSet.AcceptChanges();
                OnAfterAll();
                return dataSet;
            }
            finally
            {
                Cleanup();
            }
        }

        //--------------//
        // QueryData    //
        //--------------//
        public override object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
        {
            this.databaseInstanceName = databaseInstanceName;
            OnBeforeAll();
            object[] values = tableDefinition.QueryRelatedTableData(databaseInstanceName, tableName, sqlCommand, additionalWhereClause, parameters);
            OnAfterAll();
            return values;
        }
        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
        {
            // Same as the other QueryData methods: its own Query, parameters bound by position,
            // and the caller's DataSet filled and returned.
            Query query = Dbms.Query(databaseInstanceName);
            try 
            {
                query.Prepare(sqlCommand);
                for (int i = 0; i < parameters.Length; i++) 
                {
                    query.Parameters[i] =  parameters[i];
                }
                query.FillDataSet(dataSet, tableName);
            }
            finally
            {
                query.Dispose();
            }
            return dataSet;
        }

        //-------------------//
        // Helper Methods    //
        //-------------------//
        // Inform the infrastructure the logical name of this data class
        protected TableDefinition DeclareService(string dataspaceName, string serviceName, params string[] primaryKeys)
        {
            // Sets dataspaceName and tableDefinition for Prepare and Execute; the service name
            // becomes the DataSet name those methods assign and check.
            this.dataspaceName = dataspaceName;
            tableDefinition = new TableDefinition(this, serviceName, primaryKeys);
            return tableDefinition;
        }
    }
}
