using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{



/// <summary>
/// <p>Contains the declaration of the IqmSyncBodDataDocument class.</p>
/// </summary>
internal class IqmSyncBodDataDocument : IDataDocument
{

    // private fields
    private string databaseInstanceName;



    /// <summary>
    /// Holds no state until LoadSchema or Save sets the instance name, and Load reaches the
    /// database only through that name.
    /// </summary>
    public IqmSyncBodDataDocument()
    {
    }



    /// <summary>
    /// Queries the records of the IqmSyncBod table based on some search condition.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="columnNames">The query columns.</param>
    /// <param name="searchCondition">The search condition.</param>
    /// <param name="sortColumns">The sort columns.</param>
    /// <param name="startRecord">The number of the first record desired.</param>
    /// <param name="maxRecords">The maximum number of records to return.</param>
    /// <returns>The IqmSyncBod records.</returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
    {
        // Paged browsing is not offered; Load is the only read path for outbox entries.
        throw new NotSupportedException();
    }



    /// <summary>
    /// Defines the structure of the IqmSyncBod data set.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="additionalRelatedColumns">Any additional related columns needed by business logic.</param>
    /// <returns>The IqmSyncBod schema.</returns>
    public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
    {
        // A fresh data set on every call, so Load can build a result set and a separate scratch
        // set without sharing rows.
        DataSet dataSet = new DataSet();
        // The instance name is stored here as a side effect, and Load relies on it because it
        // opens its queries from this field rather than from its own argument.
        this.databaseInstanceName = databaseInstanceName;

        // Name of the data set
        dataSet.DataSetName = "BRIDEVEL_SYNC";

        // Declare the IqmSyncBod table
        DataTable table = new DataTable("BRIDEVEL_SYNC"); 
        table.Columns.Add(new DataColumn("DATASPACE_NAME", typeof(string)));
        table.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
        table.Columns.Add(new DataColumn("SYNC_COMMAND", typeof(string)));
        // SYNC_DATE is the only typed column; every other column, the key data included, travels
        // as a string.
        table.Columns.Add(new DataColumn("SYNC_DATE", typeof(DateTime)));
        table.Columns.Add(new DataColumn("KEY_COLUMNS", typeof(string)));
        table.Columns.Add(new DataColumn("KEY_DATA", typeof(string)));
        dataSet.Tables.Add(table);

        return dataSet;
    }


    /// <summary>
    /// Loads the IqmSyncBod dataset.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="additionalRelatedColumns">Any additional related columns needed by business logic.</param>
    /// <param name="keyValues">The key values identifying the desired record.</param>
    /// <returns>The IqmSyncBod record.</returns>
    public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
    {
        // Get all outputs only when the first key value is given and is not -1
        bool getAllOutputs = false;
        // With no key values getAllOutputs stays false, so an empty call takes the single-record
        // path, like a call whose first key is -1.
        if (keyValues.Length > 0)
        {
            try
            {
                // A first key that cannot be converted to an integer lands in the catch below and
                // turns into a full read of every unprocessed entry.
                if (Convert.ToInt32(keyValues[0]) == -1)
                {
                    getAllOutputs = false;
                    // The -1 sentinel is replaced with 0 in the caller's own array, so a caller
                    // reusing that array sees 0 afterwards.
                    keyValues[0] = 0;
                }
                else
                {
                    getAllOutputs = true;
                }
            }
            catch
            {
                getAllOutputs = true;
            }
        }
        
        // Create query results data set
        DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
        // Create 1000 record limit dataset
        DataSet tempDataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

        // Stays empty when no unprocessed entry exists, and the single-record query then matches
        // no row.
        string returnRec = "";
        // Only the full-read path runs this statement; ordering by C_ID hands entries back
        // oldest-identifier first.
        string fullStatement = @"select 'IQM' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, "
             +@"C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA "
             +@" from IQM.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 order by C_ID " ;

        // Single-record path: find the highest unprocessed C_ID first, then fetch only that one
        // row.
        if (!getAllOutputs)
        {
            //  Create Query passed in to obtain the maximum out event key then page through this event
            // table in a 1000 (paged) record manner. Too large of a query crashes the system agent.
            using (Query keyQuery = new Query(Dbms.GetInstanceInfo(this.databaseInstanceName)))
            {
                // MAX over the unprocessed rows yields a single row, with a null value when none
                // are left.
                keyQuery.Prepare(@"select MAX(C_ID) AS KEY_DATA from IQM.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0");
                // Exactly two key values pick the paged fill capped at 1000 rows; any other count
                // fills with no limit.
                if (keyValues.Length == 2)
                {
                    keyQuery.FillDataSet(tempDataSet, "BRIDEVEL_SYNC", 0, 1000);
                }
                else
                {
                    keyQuery.FillDataSet(tempDataSet, "BRIDEVEL_SYNC");
                }
                tempDataSet.AcceptChanges();
            }
            // The descending sort puts the largest key first, and the loop below reads only that
            // first row before breaking.
            System.Data.DataRow[] foundKey = tempDataSet.Tables[0].Select("", "KEY_DATA DESC");
            for (int i = 0; i < foundKey.Length; i++)
            {
                returnRec = ((DataRow)foundKey[i]).ToString("KEY_DATA");
                break;
            }
        }


        using (Query selectQuery = new Query(Dbms.GetInstanceInfo(this.databaseInstanceName)))
        {
            if (!getAllOutputs)
            {
                selectQuery.Prepare(@"select 'IQM' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, "
                 +@"C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA "
                 +@"  from IQM.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 and C_ID = ?");
                // The key is bound as a string, matching the string KEY_DATA column that MAX
                // filled.
                selectQuery.Parameters[0] = returnRec;
            }
            else
            {
                selectQuery.Prepare(fullStatement);
            }

            selectQuery.FillDataSet(dataSet, "BRIDEVEL_SYNC");
            // Accepting changes leaves every returned row Unchanged, so Save can later pick out
            // just the rows a caller has deleted.
            dataSet.AcceptChanges();  
        }
        return dataSet;
    }


    /// <summary>
    /// Loads the IqmSyncBod dataset.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="additionalRelatedColumns">Any additional related columns needed by business logic.</param>
    /// <param name="recordIdentity">The unique identifier for the record.</param>
    /// <returns>The IqmSyncBod record/></returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Finds the IqmSyncBod dataset.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="additionalRelatedColumns">Any additional related columns needed by business logic.</param>
    /// <param name="keyValues">The key values identifying the desired record.</param>
    /// <returns>The IqmSyncBod record/></returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
    {
        throw new NotSupportedException();
    }




    /// <summary>
    /// Determines if there is an existing IqmSyncBod record.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="keyValues">The key values identifying the desired record.</param>
    /// <returns>True if a record exists, false else.</returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public bool Exists(string databaseInstanceName, params object[] keyValues)
    {
        throw new NotSupportedException();
    }



    /// <summary>
    /// Loads the IqmSyncBod dataset.
    /// </summary>
    /// <param name="stream">The data stream to read.</param>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="additionalRelatedColumns">Any additional related columns needed by business logic.</param>
    /// <param name="keyValues">The key values identifying the desired record.</param>
    /// <returns>The IqmSyncBod record.</returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Writes an IqmSyncBod dataset.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="stream">The output stream.</param>
    /// <param name="dataSet">The IqmSyncBod data set.</param>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Saves an IqmSyncBod dataset.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="dataSet">The IqmSyncBod data set.</param>
    /// <returns>The IqmSyncBod data set.</returns>
    /// <exception cref="BridevelException">An application error or exception has occurred while processing this request.</exception>
    public DataSet Save(string databaseInstanceName, DataSet dataSet)
    {
        this.databaseInstanceName = databaseInstanceName;
        // This updater writes to the IQM owner's table, the same table Load reads.
        Updater updater = new Updater(Dbms.GetInstanceInfo(this.databaseInstanceName), "IQM", "COR_OUTBOX_ENTRY"); 

        // The check runs after the updater is built but before the try, so this failure bypasses
        // the finally and the updater is not closed here.
        if (dataSet.DataSetName != "BRIDEVEL_SYNC")
        {
            throw new Exception("Invalid dataset sent to Sync.Save()");
        }
        try
        {
            // An entry is marked processed rather than deleted, which keeps the row in place while
            // dropping it out of Load's filters.
            updater.Prepare(@"update COR_OUTBOX_ENTRY set C_WAS_PROCESSED = 1 where C_ID = ?");
            foreach (DataRow dr in dataSet.Tables["BRIDEVEL_SYNC"].Rows)
            {
                // Deleting a row is how a caller marks an entry as handled; the original value is
                // read because a deleted row has no current version. Rows with an empty key are
                // skipped.
                if (dr.IsDeleted && dr.ToOrigString("KEY_DATA").Length > 0)
                {
                    updater.Parameters[0] = dr.ToOrigString("KEY_DATA");
                    updater.Execute();
                }
            }
        }
        catch
        {
            // Every failure, even one partway through the loop, is replaced by one user message,
            // and entries already updated stay updated.
            throw new UserException(this, "Sync_CannotDeleteEvents", new Object[] { "BRIDEVEL_SYNC" });
        }
        finally
        {
            updater.Close();
            updater.Dispose();
        }
        // Runs only after every update succeeded, so the deleted rows drop out of the set the
        // caller gets back.
        dataSet.AcceptChanges();
        return dataSet;
    }



    /// <summary>
    /// Performs the given SQL command on one data set table for the specified
    /// additional where clause and parameters and returns the related data.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="tableName">The name of the table.</param>
    /// <param name="sqlCommand">The SQL command.</param>
    /// <param name="additionalWhereClause">The additional where clause.</param>
    /// <param name="parameters">Any parameters required by the SQL command.</param>
    /// <returns>The related data.</returns>
    public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
    {
        // Always an empty array, never null.
        return new object[0];
    }


    /// <summary>
    /// Performs the given SQL command on the dataset and returns the related data.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="tableName">The name of the table.</param>
    /// <param name="sqlCommand">The SQL command.</param>
    /// <param name="parameters">Any parameters required by the SQL command.</param>
    /// <param name="dataSet">The data set to fill.</param>
    /// <returns>The related data.</returns>
    public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
    {
        // Always returns null, whatever data set is passed in.
        return null;
    }


    /// <summary>
    /// Loads the specified workflow.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="className">The workflow class.</param>
    /// <param name="workflowName">The workflow name.</param>
    /// <param name="dataIdentity">The designer identity string.</param>
    /// <returns>The workflow data.</returns>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
    {
        throw new NotSupportedException();
    }



    /// <summary>
    /// Saves the specified workflow.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="className">The workflow class.</param>
    /// <param name="workflowName">The workflow name.</param>
    /// <param name="dataIdentity">The designer identity string.</param>
    /// <param name="workflowData">The workflow data.</param>
    /// <param name="active">A value indicating whether the workflow should be activated.</param>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
    {
        throw new NotSupportedException();
    }


    /// <summary>
    /// Save the data in the bod table.
    /// </summary>
    /// <param name="databaseInstanceName">The name of the database instance.</param>
    /// <param name="dataSet">The IqmSyncBod data set.</param>
    /// <param name="bodAttributes">The BOD attributes.</param>
    /// <exception cref="System.NotSupportedException">The operation is not supported.</exception>
    public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
    {
        throw new NotSupportedException();
    }


}

}
