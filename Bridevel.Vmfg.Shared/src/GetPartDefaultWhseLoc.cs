using System;
using System.Text;
using System.Data.SqlClient;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Get the default warehouse and location for a part given site and requested status.
    /// </summary>
    [Serializable]
    public class GetPartDefaultWhseLoc: BusinessService
    {
        public GetPartDefaultWhseLoc()
        {
        }
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        public GetPartDefaultWhseLoc(string databaseInstanceName) : base(databaseInstanceName){}

        /// <summary>
        /// Specifies the type that we use as a data service.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(GetPartDefaultWhseLocDataService); }
        }
        
        /// <summary>
        /// Specifies the type that we use as a serviced component.
        /// </summary>
        public override Type ServicedComponentType
        {
            get { return typeof(GetPartDefaultWhseLocServicedComponent); }
        }

        /// <summary>
        /// Calls the stored procedure so that users can use the general BusinessObject.BizOp* objects 
        /// to edit the input table. This first transfers data from the outside into the workspace.
        /// This method is used when it is desired that the user be able to edit the inputs. This also
        /// allows the user to edit the output tables, but that is useless.
        /// </summary>
        public virtual void Prepare() { base.InvokePrepare(); }

        /// <summary>
        /// Executes the stored procedure all at once. This method is used when it is desired to load all inputs 
        /// from the outside and no edits are needed via BizOp objects. This is much more efficient.
        /// </summary>
        public virtual void Execute() { base.InvokeExecute(); }

        /// <summary>
        /// Adds one input row keyed by entryNo. The caller fills SITE_ID, PART_ID, WAREHOUSE_ID,
        /// REQUESTED_STATUS and INSPECTION before Execute; the result rows come back under the same
        /// ENTRY_NO.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow dataRow;

            dataRow = (DataRow)Tables["GET_DEF_WHSE_LOC"].NewRow();
            dataRow["ENTRY_NO"] = entryNo;
            Tables["GET_DEF_WHSE_LOC"].Rows.Add(dataRow);
            return dataRow;
        }

    }

    /// <summary>
    /// ServicedService components are derived from the DataService class. ICancellable is implemented by a BusinessObject's manage component so that the ICancellable interface on 
    /// the proxy implementation is passed up to the parent which goes up until it finds the first class that implements ICancellable (usually the serviced component).
    /// </summary>
    public class GetPartDefaultWhseLocServicedComponent: ServicedService
    {
        public override Type DataObjectType
        {
            get { return typeof(GetPartDefaultWhseLocDataService); }
        }
        public GetPartDefaultWhseLocServicedComponent()
        {
        }
    }

    /// <summary>
    /// Data service that finds the default warehouse and location for a part.
    /// </summary>
    public class GetPartDefaultWhseLocDataService: DataService
    {
        private ApplGlobal applGlobal;
        public GetPartDefaultWhseLocDataService()
        {
            TableDefinition td;
            TableDefinition child;
					
            td = DeclareService("SHARED", "GET_DEF_WHSE_LOC", "ENTRY_NO");
            td.AddColumn("ENTRY_NO", typeof(int));
            td.AddColumn("SITE_ID", typeof(string));
            td.AddColumn("PART_ID", typeof(string));
            td.AddColumn("WAREHOUSE_ID", typeof(string));
            td.AddColumn("REQUESTED_STATUS", typeof(string));
            td.AddColumn("INSPECTION", typeof(bool));

            // The result is a child of the input table joined on ENTRY_NO, so every input row
            // yields exactly one result row, which may carry empty warehouse and location ids.
            child = td.AddChildTable("GET_DEF_WHSE_LOC_RESULT", "ENTRY_NO", "PART_ID", "WAREHOUSE_ID", "LOCATION_ID");
            child.AddColumn("ENTRY_NO",typeof(int));
            child.AddColumn("WAREHOUSE_ID",typeof(string));
            child.AddColumn("LOCATION_ID",typeof(string));
            child.AddColumn("PART_ID",typeof(string));
        }

        protected override void OnBeforeExecute(DataSet dataSet)
        {
            base.OnBeforeExecute(dataSet);
            // ApplGlobal is loaded once per execution, because the per-row logic reads
            // DataspaceVersion from it to choose between the PART and PART_SITE layouts.
            // Registering it in disposables ties its lifetime to this execution.
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            disposables.Add(applGlobal);
            applGlobal.Load(); 
        }

        // This method gets called after all the non-processed rows in the given table are processed. 
        // You must call the base class method. You normally put your processing of non-primary 
        // tables here. The data set will NOT be null... only the dataTable and processCount being null.
        protected override void OnExecuteRow(string tableName, DataRow dataRow)
        {
            base.OnExecuteRow(tableName, dataRow);
            if (tableName == "GET_DEF_WHSE_LOC")
            {
                GetPartDefaultWhseLoc(dataRow);
            }
        }

        // This method gets called after all the outputs are written. No work should be done here. 
        // The dataTable is populated with the rows written at this point. At the end of this method
        // the processCount must equal the number of rows in the datatable otherwise a concurrency 
        // exception will be thrown.		
        protected override void OnAfterExecute(DataSet dataSet)
        {
            base.OnAfterExecute(dataSet);
        }

        /// <summary>
        /// Get part default location
        /// </summary>
        /// <param name="partID"></param>
        /// <param name="warehouseID"></param>
        /// <param name="inspection"></param>
        /// <returns></returns>
        private string GetPartDefaultLocation(string partID, string warehouseID, bool inspection)
        {
            // Returns the first unlocked location for the part in the given warehouse, or "" when
            // there is none. With inspection set it looks only at locations with status 'H',
            // otherwise only at 'A'. No order by is given, so which row counts as first is up to
            // the database.
            Query q = NewQuery();
            string locationID = "";
            string status = "";
            if (inspection)
            {
                status = " and STATUS = 'H' ";
            }
            else
            {
                status = " and STATUS = 'A' ";
            }
            q.Prepare("select LOCATION_ID from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? " + status + " and locked = \'N\'");
            q.Parameters[0] = partID;
            q.Parameters[1] = warehouseID;
            q.Execute();
            if (q.Read())
            {
                locationID = q.ToString("LOCATION_ID");
            }
            q.Close();
            return locationID;
        }

        /// <summary>
        /// Get default whse loc
        /// </summary>
        /// <param name="dataRow"></param>
        private void GetPartDefaultWhseLoc(DataRow dataRow)
        {
            #region Declare

            Query q;
            q = NewQuery();

            Query q2;
            q2 = NewQuery();

            string partID = dataRow.ToString("PART_ID");
            string status = dataRow.ToString("REQUESTED_STATUS");
            int entryNo = dataRow.ToInt32("ENTRY_NO");
            bool inspection = dataRow.ToBoolean("INSPECTION");
            string siteID = dataRow.ToString("SITE_ID");

            string warehouseID = "";
            string locationID = "";
            string primaryWhs = "";
            string primaryLoc = "";
            string inspectWhs = "";
            string inspectLoc = "";
            string lockStatus = "";
            string lockCode = "";
            DataSet dsTemp = new DataSet();
            DataTable results = (DataTable)dataRow.Table.DataSet.Tables["GET_DEF_WHSE_LOC_RESULT"];
            #endregion

            //get warehouse_id from inputTable if there is one
            warehouseID = dataRow.ToString("WAREHOUSE_ID");
            // When the caller names a warehouse, only a location inside it is searched.
            // REQUESTED_STATUS, the part's defaults and its INVENTORY_LOCKED flag are all skipped
            // on this path.
            if (warehouseID.Length > 0)
            {
                locationID = GetPartDefaultLocation(partID, warehouseID, inspection);
            }
            else
            {
                #region Get Raw Values From Database
                StringBuilder stringBuilder;

                // From dataspace 7.1.0 on, the primary and inspection defaults live per site in
                // PART_SITE, so PART supplies only the lock flag. Older dataspaces keep all five
                // columns on PART.
                if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                {
                    stringBuilder = new StringBuilder("select INVENTORY_LOCKED from VMFG.PART  where ID = ?");
                }
                else
                {
                    stringBuilder = new StringBuilder("select PRIMARY_WHS_ID, PRIMARY_LOC_ID, INSPECT_WHS_ID, INSPECT_LOC_ID, INVENTORY_LOCKED ");
                    stringBuilder.Append("from VMFG.PART  where ID = ?");
                }


                q.Prepare(stringBuilder.ToString());

                if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                {
                    q2.Prepare("select PRIMARY_WHS_ID, PRIMARY_LOC_ID, INSPECT_WHS_ID, INSPECT_LOC_ID  from VMFG.PART_SITE where PART_ID = ? and SITE_ID = ?");
                }

                try
                {

                    q.Parameters[0] = partID;
                    q.Execute();
                    // An unknown part raises PartNotFound. From 7.1.0 on, a part with no PART_SITE
                    // row for SITE_ID raises the same error.
                    if (q.Read() == false)
                    {
                        //illegal part
                         throw new UserException(this, "PartNotFound", new object[]{ partID });
                    }
                    else
                    {
                        lockCode = q.ToString("INVENTORY_LOCKED");
                        if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                        {
                            // q is closed before q2 runs, so only one reader is open at a time.
                            // The finally block closes q again on every path.
                            q.Close();
                            q2.Parameters[0] = partID;
                            q2.Parameters[1] = siteID;
                            q2.Execute();
                            if (q2.Read() == false)
                            {
                                throw new UserException(this, "PartNotFound", new object[] { partID });
                            }
                            else
                            {
                                primaryWhs = q2.ToString("PRIMARY_WHS_ID");
                                primaryLoc = q2.ToString("PRIMARY_LOC_ID");
                                inspectWhs = q2.ToString("INSPECT_WHS_ID");
                                inspectLoc = q2.ToString("INSPECT_LOC_ID");
                            }
                        }
                        else
                        {
                            primaryWhs = q.ToString("PRIMARY_WHS_ID");
                            primaryLoc = q.ToString("PRIMARY_LOC_ID");
                            inspectWhs = q.ToString("INSPECT_WHS_ID");
                            inspectLoc = q.ToString("INSPECT_LOC_ID");
                        }
                    }
                }
                finally
                {
                    q.Close();
                    if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
                    {
                        q2.Close();
                    }
                }

                #endregion

                // A part whose INVENTORY_LOCKED is 'Y' gets no lookup at all, so its result row
                // carries empty ids. lockCode is then reused to hold the location STATUS.
                if (!lockCode.Equals("Y"))
                {
                    Query qStatus;
                    qStatus = NewQuery();
                    Query qOthers;
                    qOthers = NewQuery();
                    
                    //set status between Primary, Inspection and Others (Primary locations that has different status against requested status)
                    qStatus.Prepare("select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?");

                    //check other locations for PART_ID if location selection by status is not found.
                    string sqlStmt;
                    sqlStmt = "select WAREHOUSE_ID, LOCATION_ID, STATUS, LOCKED " +
                        "from VMFG.PART_LOCATION where PART_ID = ? " +
                        "and LOCKED = \'N\' order by PART_ID, WAREHOUSE_ID, LOCATION_ID";
                    qOthers.Prepare(sqlStmt);
                    // REQUESTED_STATUS is treated as a set of status characters. Any 'I' in it
                    // selects the inspection default and skips the fallback search entirely, so a
                    // missing or rejected inspection location ends with empty ids.
                    if (status.IndexOfAny("I".ToCharArray()) >= 0)
                    {
                        if (inspectWhs.Length > 0 && inspectLoc.Length > 0)
                        {
                            warehouseID = inspectWhs;
                        locationID = inspectLoc;

                        qStatus.Parameters[0] = partID;
                        qStatus.Parameters[1] = warehouseID;
                        qStatus.Parameters[2] = locationID;
                        qStatus.Execute();
                        if (qStatus.Read())
                        {
                                lockStatus = qStatus.ToString("LOCKED");
                                lockCode = qStatus.ToString("STATUS");
                                    // The inspection location is rejected when it is locked, or
                                    // when a status was requested and the location's STATUS
                                    // character is not among the requested ones. For example, a
                                    // request of "IA" accepts a location with status 'A'.
                                    if (lockStatus.Equals("Y") || (status.Length > 0 && status.IndexOfAny(lockCode.ToCharArray()) < 0))          
                                    {
                                        warehouseID = "";
                                        locationID = "";
                                    }
                                }
                            }
                    }
                    else
                    {
                        warehouseID = primaryWhs;
                        locationID = primaryLoc;

                        if (warehouseID.Length > 0 && locationID.Length > 0)
                        {
                            //need to check both the status and the lock status of the location
                            qStatus.Parameters[0] = partID;
                            qStatus.Parameters[1] = warehouseID;
                            qStatus.Parameters[2] = locationID;
                            qStatus.Execute();
                            if (qStatus.Read())
                            {
                                lockStatus = qStatus.ToString("LOCKED");
                                lockCode = qStatus.ToString("STATUS");
                                // Only the lock is tested here. The status match happens in the
                                // fallback condition below, through lockCode.
                                if (lockStatus == "Y")
                                {
                                    warehouseID = "";
                                    locationID = "";
                                }
                            }
                            qStatus.Close();
                        }
                        //if [requested status] is 'blank' or [requested status] is not match to [location code]  or (no default warehouse or no default location) 
                        //then find any warehouse for the part using [location status/type] = 'blank' or 'requested status'
                        //checking that warehouse location is also unlocked... also need to check if this default location is locked...
                        char[] lockStatusCode = lockCode.ToCharArray();
                        // The && binds tighter than ||. The fallback runs when the requested
                        // status does not match the default location's status, or when either
                        // default id is empty. If qStatus found no row, lockCode is still "N" from
                        // PART, so the status check compares against 'N'.
                        if (status.Length > 0 && status.IndexOfAny(lockStatusCode) < 0 || (warehouseID.Length == 0 || locationID.Length == 0))
                        {
                            qOthers.Parameters[0] = partID;
                            qOthers.FillDataSet(dsTemp, "LOCATION");
                            foreach (DataRow rowLoc in dsTemp.Tables["LOCATION"].Rows)
                            {
                                // The first unlocked location, ordered by warehouse then location,
                                // is taken when its status is among the requested ones, or when no
                                // status was requested. If nothing matches, the primary default
                                // stays in place, even when its status did not match.
                                if (status.Length == 0 || status.IndexOfAny(rowLoc.ToString("STATUS").ToCharArray()) >= 0)
                                {
                                    warehouseID = rowLoc.ToString("WAREHOUSE_ID");
                                    locationID = rowLoc.ToString("LOCATION_ID");
                                    break; //find first one
                                }
                            }//end foreach
                        }
                    }//end if (status.IndexOf("I")
                }//end if (lockCode
            }//end if (warehouseID.Length > 0)...else

            // A result row is always added, even with empty ids. Callers treat an empty warehouse
            // or location as "no default found".
            DataRow result = (DataRow)results.NewRow();
            result["ENTRY_NO"] = entryNo;
            result["PART_ID"] = partID;
            result["WAREHOUSE_ID"] = warehouseID;
            result["LOCATION_ID"] = locationID;
            results.Rows.Add(result);
        }

    }
}
