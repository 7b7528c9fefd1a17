/*
 * Validates and records lot or serial trace data for inventory and labor transactions after the
 * main save has written its rows. The constructor declares a header table _TRACE keyed by ENTRY_NO
 * and a child _TRACE_DETAIL keyed by ENTRY_NO and TRACE_ID. OnBeforeSave prepares the profile and
 * trace queries and the insert and update statements. OnAfterSave passes the pending dataset to
 * SaveTrace and then disposes those statements, so OnBeforeSave must run first in the same save.
 * SaveTrace walks the headers in ENTRY_NO order, checks each detail against the part's
 * TRACE_PROFILE, and then inserts or updates TRACE rows and writes link rows. SetTraceDates and
 * its recursive helper fill blank lot dates from TRACE_DATE rules, and AutoNumberTrace builds new
 * trace IDs from a TRACE_NUMBERING counter.
 */
using System;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Inventory
{
    internal class _TraceDataTransaction : DataTransaction
    {
        Instance             instance;
        /// <summary>
        /// Profile row of the header SaveTrace is working on. It is reassigned for each header and
        /// supplies the apply-to, required-property and MAX_LOT_QTY rules, and it is also passed to
        /// ValidateEditableProperties.
        /// </summary>
        DataRow              traceProfileRow;
        /// <summary>
        /// Scratch dataset shared by SaveTrace for TRACE_PROFILE and TRACE lookups. It is cleared
        /// per header and per detail so that Rows.Count and Rows[0] reflect only the latest fill.
        /// </summary>
        DataSet              workDataSet;
        /// <summary>
        /// Keyed by PART_ID alone; SaveTrace uses only the first row returned as the part's
        /// profile.
        /// </summary>
        Query                traceProfileQuery;
        /// <summary>
        /// Looks up one TRACE row by part and trace ID. The first detail pass uses it for property
        /// checks and the second for the current quantities.
        /// </summary>
        Query                traceQuery;
        /// <summary>
        /// Insert for a new TRACE row. Its column list depends on the multi-site setting, and
        /// SaveTrace fills its parameters by position.
        /// </summary>
        Updater              updaterTrace1;
        /// <summary>
        /// Update of quantities, properties and comments on an existing TRACE row, keyed by ID and
        /// then PART_ID.
        /// </summary>
        Updater              updaterTrace2;
        /// <summary>
        /// Writes the advanced counter back each time AutoNumberTrace builds an ID.
        /// </summary>
        Updater              updaterTraceNumbering;
        /// <summary>
        /// This insert and the next one each write one link row per detail that carries an
        /// inventory or labor transaction ID, tying the trace to that transaction with a quantity.
        /// </summary>
        Updater              updaterTraceInvTrans;
        Updater              updaterTraceLaborTrans;
        /// <summary>
        /// Read for MultiSite and DataspaceVersion. OnBeforeSave and SaveTrace each create, Find
        /// and dispose their own instance in this field.
        /// </summary>
        ApplGlobal           applGlobal;

        /// <summary>
        /// Message texts set by SetTraceDates. They serve as the date names that
        /// TRACE_DATE.DATE_NAME and FROM_DATE_NAME must equal exactly, so a rule whose name differs
        /// from the message text is never matched.
        /// </summary>
        string productionDateTitle = string.Empty;
        string receiveByDateTitle = string.Empty;
        string availableDateTitle = string.Empty;
        string shipByDateTitle = string.Empty;
        string expirationDateTitle = string.Empty;
        /// <summary>
        /// Date names currently being computed by SetTraceDateValues. A name already in this list
        /// makes the nested call return false, which stops a cycle such as Ship By from Available
        /// and Available from Ship By from recursing without end.
        /// </summary>
        System.Collections.Generic.List<string> traceDatesInProgress =
            new System.Collections.Generic.List<string>();

        public _TraceDataTransaction() //constructor
        {
            // One header row per traced transaction entry; ENTRY_NO also fixes the order in which
            // SaveTrace processes the headers.
            TableDefinition mainTable = DeclareTransaction(
                "VMFG", "_TRACE", new string[] { "ENTRY_NO" });
                                                                                
            mainTable.AddColumn("ENTRY_NO",              typeof(Int32));   
            mainTable.AddColumn("PART_ID",               typeof(String));
            mainTable.AddColumn("TRANSACTION_CLASS",     typeof(String));
            mainTable.AddColumn("TRANSACTION_TYPE",      typeof(String));
            // TRANSACTION_QTY must equal the sum of its detail QTY values, or SaveTrace throws
            // TraceQtyMismatch.
            mainTable.AddColumn("TRANSACTION_QTY",       typeof(Decimal));
            mainTable.AddColumn("DOCUMENT_TYPE",         typeof(String));
                                                                                
            // Detail rows carry their header's ENTRY_NO. SaveTrace selects them by that value, and
            // SetTraceDates reaches the header through GetParentRow.
            TableDefinition childTable = mainTable.AddChildTable(
                "_TRACE_DETAIL", 
                new string[] { "ENTRY_NO", "TRACE_ID" }
                );

            childTable.AddColumn("ENTRY_NO",               typeof(Int32));   
            // A TRACE_ID that is empty, starts with '<' or ends with '>' makes SaveTrace
            // auto-number a new ID instead of looking this value up.
            childTable.AddColumn("TRACE_ID",               typeof(String));
            childTable.AddColumn("ALPHA_PROPERTY_1",       typeof(String));
            childTable.AddColumn("ALPHA_PROPERTY_2",       typeof(String));
            childTable.AddColumn("ALPHA_PROPERTY_3",       typeof(String));
            childTable.AddColumn("ALPHA_PROPERTY_4",       typeof(String));
            childTable.AddColumn("ALPHA_PROPERTY_5",       typeof(String));
            childTable.AddColumn("NUMERIC_PROPERTY_1",     typeof(Decimal));
            childTable.AddColumn("NUMERIC_PROPERTY_2",     typeof(Decimal));
            childTable.AddColumn("NUMERIC_PROPERTY_3",     typeof(Decimal));
            childTable.AddColumn("NUMERIC_PROPERTY_4",     typeof(Decimal));
            childTable.AddColumn("NUMERIC_PROPERTY_5",     typeof(Decimal));
            // When left null, EXPIRATION_DATE and the four dates further down may be filled by
            // SetTraceDates from TRACE_DATE rules.
            childTable.AddColumn("EXPIRATION_DATE",        typeof(DateTime));
            childTable.AddColumn("COMMENTS",               typeof(String));
            // QTY is the amount posted to the trace's IN, OUT or REPORTED quantity and written to
            // the link rows.
            childTable.AddColumn("QTY",                    typeof(Decimal));
            // A null transaction ID here or in the next column means no link row of that kind is
            // written for the detail.
            childTable.AddColumn("INV_TRANSACTION_ID",     typeof(Int32));
            childTable.AddColumn("LABOR_TRANSACTION_ID",   typeof(Int32));
            childTable.AddColumn("BASE_DOCUMENT_ID",       typeof(String));
            childTable.AddColumn("BASE_DOCUMENT_LINE_NO",  typeof(Int32));
            // On insert, the two disposition quantities and UNAVAILABLE_QTY become zero when null.
            childTable.AddColumn("DISP_IN_QTY",            typeof(Decimal));
            childTable.AddColumn("DISP_OUT_QTY",           typeof(Decimal));
            childTable.AddColumn("UNAVAILABLE_QTY",        typeof(Decimal));
            childTable.AddColumn("OWNER_ID",               typeof(String));
            childTable.AddColumn("LOT_ID",                 typeof(String));
            childTable.AddColumn("SERIAL_ID",              typeof(String));
            childTable.AddColumn("COMMITTED_QTY",          typeof(Decimal));
            childTable.AddColumn("PRODUCTION_DATE",        typeof(DateTime));
            childTable.AddColumn("RECEIVE_BY_DATE",        typeof(DateTime));
            childTable.AddColumn("AVAILABLE_DATE",         typeof(DateTime));
            childTable.AddColumn("SHIP_BY_DATE",           typeof(DateTime));
            // Read only for labor transactions on an existing trace. When true, the update adds
            // QTY to both REPORTED_QTY and UNAVAILABLE_QTY.
            childTable.AddColumn("BEGIN_TRACE_ON_OPER",    typeof(Boolean));
            // Sent to the insert only when the application is multi-site.
            childTable.AddColumn("SITE_ID",                typeof(String));            
        }

        /// <summary>
        /// Prepares everything SaveTrace needs before any trace row is written. The statements stay
        /// open until OnAfterSave disposes them.
        /// </summary>
        protected override void OnBeforeSave(
            DataSet dataSet // pending transactions
            )
        {
            base.OnBeforeSave(dataSet);

            // Read here only to choose the insert column list. SaveTrace reads MultiSite again
            // from its own instance to decide whether to supply the SITE_ID parameter, so both
            // reads must agree.
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            applGlobal.Find();
            
            instance = Dbms.GetInstanceInfo(databaseInstanceName);

            // Create a new dataset for use in SaveTrace().
            // We need to do this so the datarows we're packing
            // don't interfere with each other.
            workDataSet = new DataSet();

            // Prepare queries against the main application database.
            traceProfileQuery  = NewQuery();
            // The _REQD flags drive the required-property checks in SaveTrace, the _EDIT flags
            // drive ValidateEditableProperties, and MAX_LOT_QTY caps each detail quantity.
            traceProfileQuery.Prepare(
                "select PART_ID,NUMBERING_ID,APPLY_TO_REC,APPLY_TO_ISSUE"  + 
                ",APPLY_TO_ADJ, APPLY_TO_LABOR"                            +
                ",APROPERTY_1_REQD,APROPERTY_2_REQD,APROPERTY_3_REQD"      +
                ",APROPERTY_4_REQD, APROPERTY_5_REQD"                      +
                ",NPROPERTY_1_REQD,NPROPERTY_2_REQD,NPROPERTY_3_REQD,"     +
                "NPROPERTY_4_REQD, NPROPERTY_5_REQD"                       +
                ",MAX_LOT_QTY"                                             +
                ",  APROPERTY_1_EDIT,APROPERTY_2_EDIT,APROPERTY_3_EDIT," +
                "APROPERTY_4_EDIT, APROPERTY_5_EDIT"                       +
                ", NPROPERTY_1_EDIT,NPROPERTY_2_EDIT,NPROPERTY_3_EDIT,"    +
                "NPROPERTY_4_EDIT, NPROPERTY_5_EDIT"                       +
                " from VMFG.TRACE_PROFILE " + 
                " where PART_ID = ?");

            traceQuery  = NewQuery();
            // The four quantity columns become the starting values for the update statement, and
            // the property columns are what ValidateEditableProperties compares against.
            traceQuery.Prepare(
                "select PART_ID, ID, IN_QTY, OUT_QTY, REPORTED_QTY"  + 
                ", UNAVAILABLE_QTY, APROPERTY_1,APROPERTY_2, APROPERTY_3"    +
                ",APROPERTY_4,APROPERTY_5"                                   +
                ",NPROPERTY_1,NPROPERTY_2,NPROPERTY_3,NPROPERTY_4, "         +
                " NPROPERTY_5"                                               +
                " from VMFG.TRACE "                                          +
                " where PART_ID = ? and ID = ?");

            // The column list binds by position to Parameters[0] through [29], plus [30] for
            // SITE_ID in this multi-site form. Any change to the list needs the same change to the
            // assignments in SaveTrace.
            updaterTrace1  = NewUpdater("TRACE");
            if (applGlobal.MultiSite)
            {
                updaterTrace1.Prepare(
                "insert into TRACE "                               +
                " (PART_ID,ID,NUMBERING_ID,OUT_QTY,IN_QTY,REPORTED_QTY"   +
                ",ASSIGNED_QTY,APROPERTY_1,APROPERTY_2,APROPERTY_3"       + 
                ",APROPERTY_4,APROPERTY_5,NPROPERTY_1,NPROPERTY_2"        + 
                ",NPROPERTY_3,NPROPERTY_4, NPROPERTY_5,COMMENTS, "        + 
                "EXPIRATION_DATE, DISP_IN_QTY,DISP_OUT_QTY,UNAVAILABLE_QTY,"  + 
                "OWNER_ID,LOT_ID,SERIAL_ID,COMMITTED_QTY,"                + 
                "PRODUCTION_DATE,RECEIVE_BY_DATE,AVAILABLE_DATE,SHIP_BY_DATE, " + 
                "SITE_ID)");
            }
            else
            {
                // The same list without SITE_ID; SaveTrace sets no Parameters[30] in this case.
                updaterTrace1.Prepare(
                "insert into TRACE "                               +
                " (PART_ID,ID,NUMBERING_ID,OUT_QTY,IN_QTY,REPORTED_QTY"   +
                ",ASSIGNED_QTY,APROPERTY_1,APROPERTY_2,APROPERTY_3"       + 
                ",APROPERTY_4,APROPERTY_5,NPROPERTY_1,NPROPERTY_2"        + 
                ",NPROPERTY_3,NPROPERTY_4, NPROPERTY_5,COMMENTS, "        + 
                "EXPIRATION_DATE, DISP_IN_QTY,DISP_OUT_QTY,UNAVAILABLE_QTY,"  + 
                "OWNER_ID,LOT_ID,SERIAL_ID,COMMITTED_QTY,"                + 
                "PRODUCTION_DATE,RECEIVE_BY_DATE,AVAILABLE_DATE,SHIP_BY_DATE)");
            }

            updaterTrace2  = NewUpdater("TRACE");
            // Parameter positions: 0 to 3 are the OUT, IN, REPORTED and UNAVAILABLE quantities, 4
            // to 8 the alpha properties, 9 to 13 the numeric properties, 14 COMMENTS, 15 the trace
            // ID and 16 the part ID. SaveTrace fills them in this order.
            updaterTrace2.Prepare(
                "update TRACE set "                            +
                " OUT_QTY = ?, IN_QTY = ?, REPORTED_QTY = ?"   +
                ", UNAVAILABLE_QTY = ?, APROPERTY_1 = ?"       + 
                ", APROPERTY_2 = ?, APROPERTY_3 = ?"           + 
                ", APROPERTY_4 = ?, APROPERTY_5 = ?"           + 
                ", NPROPERTY_1 = ?, NPROPERTY_2 = ?"           + 
                ", NPROPERTY_3 = ?, NPROPERTY_4 = ?"           + 
                ", NPROPERTY_5 = ?, COMMENTS = ? "             + 
                "where ID = ? and PART_ID = ? ");

            updaterTraceNumbering = NewUpdater("TRACE_NUMBERING");
            // Parameter 0 is the new counter value and parameter 1 the numbering ID.
            updaterTraceNumbering.Prepare(
                "update TRACE_NUMBERING set NEXT_NUMBER = ? where ID = ?");
            updaterTraceInvTrans = NewUpdater("TRACE_INV_TRANS");
            // Both link inserts take the part ID, trace ID, transaction ID and quantity, in that
            // order.
            updaterTraceInvTrans.Prepare(
                "insert into TRACE_INV_TRANS " + 
                " (PART_ID, TRACE_ID, TRANSACTION_ID, QTY)"
                );
            updaterTraceLaborTrans = NewUpdater("TRACE_LABOR_TRANS");
            updaterTraceLaborTrans.Prepare(
                "insert into TRACE_LABOR_TRANS " + 
                " (PART_ID, TRACE_ID, TRANSACTION_ID, QTY)"
                );
            // Disposed once the statements are prepared; SaveTrace opens a fresh instance of its
            // own.
            applGlobal.Dispose();
        }

        /// <summary>
        /// Adds nothing to the base per-row save. Trace rows are written only by SaveTrace, which
        /// runs from OnAfterSave.
        /// </summary>
        protected override void OnSaveRow(
            string           tableName, // table to be saved
            DataRow          dataRow    // a row to be saved
            ) 
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(
            DataSet  dataSet  // pending transactions
            )
        {
            // The base after-save step runs before any trace row is written.
            base.OnAfterSave(dataSet);

            // Save the trace information.
            SaveTrace(dataSet);

            // We must call AcceptChanges() to reset the row-states
            // in the transaction dataset; otherwise rows might get 
            // saved again if another DataTransaction's second pass
            // is processed and that DataTransaction has a child that
            // has interference from our parent table.
            dataSet.AcceptChanges();

            // The null checks allow this cleanup to run when a field was never assigned in this
            // instance.
            if (workDataSet != null)
                workDataSet.Dispose();

            if (traceProfileQuery != null)
                traceProfileQuery.Dispose();

            if (traceQuery != null)
                traceQuery.Dispose();

            if (updaterTrace1 != null)
                updaterTrace1.Dispose();

            if (updaterTrace2 != null)
                updaterTrace2.Dispose();

            if (updaterTraceNumbering != null)
                updaterTraceNumbering.Dispose();

            if (updaterTraceInvTrans != null)
                updaterTraceInvTrans.Dispose();

            if (updaterTraceLaborTrans != null)
                updaterTraceLaborTrans.Dispose();
        }


        #region SaveTrace Method

        /// <summary>
        /// Processes every header of the pending dataset with two passes over its details. The
        /// first pass validates the details and fills values on them; the second writes TRACE,
        /// TRACE_INV_TRANS and TRACE_LABOR_TRANS rows. A UserException ends the whole method, so
        /// headers after a failing one are not reached.
        /// </summary>
        private void SaveTrace(DataSet traceDataSet)
        {
            // Supplies MultiSite for the insert parameters and DataspaceVersion for the version
            // gate in the first pass.
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            applGlobal.Find();

            // Sorting by ENTRY_NO fixes the order in which auto-numbered IDs are taken from the
            // counter.
            foreach (DataRow row in 
                traceDataSet.Tables["_TRACE"].Select(
                null,
                "ENTRY_NO ASC")
                )
            {
                DataRow traceRow = (DataRow)row;
                // Drops the tables filled for the previous header so that the TRACE_PROFILE count
                // check and Rows[0] see only this part's profile.
                workDataSet.Clear();

                string  partID               = traceRow.ToString("PART_ID");
                string  transactionClass     = traceRow.ToString("TRANSACTION_CLASS");
                string  transactionType      = traceRow.ToString("TRANSACTION_TYPE");
                // For an IBT document an existing trace is left as it is; new traces are still
                // inserted and link rows still written.
                bool    documentIBT          = traceRow.ToString(
                    "DOCUMENT_TYPE").Equals("IBT");
                // An O-type transaction is excused from the required-property check at the end of
                // the first pass.
                bool    traceTypeO           = transactionType == "O";
                string  traceID;
                string  traceNumberingID;
                // In the second pass this is reset for every detail, according to its TRACE_ID.
                bool    useNextTraceID       = true;
                // The details of this header are selected by a filter built from this value.
                Int32   entryNo              = traceRow.ToInt32("ENTRY_NO");
                decimal headerTransactionQty = traceRow.ToDecimal(
                    "TRANSACTION_QTY");
                // Sum of the detail QTY values, compared with the header quantity after the first
                // pass.
                decimal totalDetailQty       = new Decimal(0.0);
                decimal maxLotQty            = new Decimal(0.0);

                traceProfileQuery.Parameters[0] = partID;
                traceProfileQuery.FillDataSet(workDataSet, "TRACE_PROFILE");

                // This skips only the current header. Headers after this one in ENTRY_NO order
                // are still processed. The same holds for the apply-to checks below.
                if (workDataSet.Tables["TRACE_PROFILE"].Rows.Count == 0)
                {
                    // Trace is not defined for this part
                    continue;
                }
                else
                {
                    traceProfileRow = 
                        (DataRow)workDataSet.Tables["TRACE_PROFILE"].Rows[0];
                }

                /* shouldn't have got this far if not, but, belt & suspenders
                    and all that */
                if (transactionClass == "L")
                {
                    if (!traceProfileRow.ToString("APPLY_TO_LABOR").Equals("Y"))
                        continue;
                }
                else if (transactionClass == "R")
                {
                    if (!traceProfileRow.ToString("APPLY_TO_REC").Equals("Y"))
                        continue;
                }
                else if (transactionClass == "I")
                {
                    if (!traceProfileRow.ToString("APPLY_TO_ISSUE").Equals("Y"))
                        continue;
                }
                else if ((transactionClass == "A") || (transactionClass == "T")) 
                {
                    if (!traceProfileRow.ToString(
                        "APPLY_TO_ADJ").Equals("Y") //Adjustment
                        &&
                        !traceProfileRow.ToString(
                        "APPLY_TO_REC").Equals("Y") //Transfer
                        &&
                        !traceProfileRow.ToString(
                        "APPLY_TO_ISSUE").Equals("Y")) //Transfer
                                continue;
                }

                // A flag counts as set only when the column reads exactly Y; any other value,
                // including a lower-case y, means the property is not required.
                bool aPropReqd1              = 
                    traceProfileRow.ToString("APROPERTY_1_REQD").Equals("Y");
                bool aPropReqd2              = 
                    traceProfileRow.ToString("APROPERTY_2_REQD").Equals("Y");
                bool aPropReqd3              = 
                    traceProfileRow.ToString("APROPERTY_3_REQD").Equals("Y");
                bool aPropReqd4              = 
                    traceProfileRow.ToString("APROPERTY_4_REQD").Equals("Y");
                bool aPropReqd5              = 
                    traceProfileRow.ToString("APROPERTY_5_REQD").Equals("Y");
                bool nPropReqd1              = 
                    traceProfileRow.ToString("NPROPERTY_1_REQD").Equals("Y");
                bool nPropReqd2              = 
                    traceProfileRow.ToString("NPROPERTY_2_REQD").Equals("Y");
                bool nPropReqd3              = 
                    traceProfileRow.ToString("NPROPERTY_3_REQD").Equals("Y");
                bool nPropReqd4              = 
                    traceProfileRow.ToString("NPROPERTY_4_REQD").Equals("Y");
                bool nPropReqd5              = 
                    traceProfileRow.ToString("NPROPERTY_5_REQD").Equals("Y");

                // With no NUMBERING_ID, the part ID is used as the TRACE_NUMBERING key, and
                // AutoNumberTrace throws TraceNumberingIDNotFound if no row has that ID.
                traceNumberingID = traceProfileRow.ToString("NUMBERING_ID");
                // Initialize a traceProfile NumberingID to the partID.
                if (traceNumberingID.Length == 0)
                {
                    traceNumberingID = partID;
                }
                
                // The limit applies only when the profile column is not null; the per-detail check
                // below tests IsNull before comparing.
                maxLotQty = traceProfileRow.ToDecimal("MAX_LOT_QTY");

                // Set per header and never cleared between detail rows. Once one detail lacks a
                // required property, the check at the end of every later detail in the same header
                // also sees it as missing.
                bool propertyMissing         = false;
                bool existingTrace           = false;
                /* editable properties apply only to existing traces */
                decimal existingInQty        = new decimal (0.0);
                // Filled in the second pass from the stored TRACE row and carried into the update
                // parameters.
                decimal existingOutQty       = new decimal (0.0);
                decimal existingReportedQty  = new decimal (0.0);
                decimal existingUnavailableQty = new decimal (0.0);

                // Iterate over each row in the detail dataset that
                // matches the current header row.
                foreach (DataRow drow in
                    traceDataSet.Tables["_TRACE_DETAIL"].Select(
                    "ENTRY_NO = " + entryNo.ToString()
                    )
                    )
                {
                    // The limit applies to each detail row, not to the header total. With
                    // MAX_LOT_QTY 100, a detail of 120 throws TraceQtyExceedsMaxAllowed with 120
                    // and 100, while a detail of exactly 100 passes.
                    if (!traceProfileRow.IsNull("MAX_LOT_QTY"))
                    {
                        if (drow.ToDecimal("QTY") > maxLotQty)
                        {
                            throw new UserException(
                                this, "TraceQtyExceedsMaxAllowed", 
                                new object[] 
                                { drow.ToDecimal("QTY"), 
                                  maxLotQty
                                }
                                );
                        }
                    }
                    totalDetailQty += drow.ToDecimal("QTY");
                    traceID = drow.ToString("TRACE_ID");

                    // Each of the ten properties counts as missing when its profile flag is set
                    // and the detail column is null. An empty string is a value, not null, so it
                    // passes.
                    if (aPropReqd1 && drow.IsNull("ALPHA_PROPERTY_1"))
                    {
                        propertyMissing = true;
                    }
                    if (aPropReqd2 && drow.IsNull("ALPHA_PROPERTY_2"))
                    {
                        propertyMissing = true;
                    }
                    if (aPropReqd3 && drow.IsNull("ALPHA_PROPERTY_3"))
                    {
                        propertyMissing = true;
                    }
                    if (aPropReqd4 && drow.IsNull("ALPHA_PROPERTY_4"))
                    {
                        propertyMissing = true;
                    }
                    if (aPropReqd5 && drow.IsNull("ALPHA_PROPERTY_5"))
                    {
                        propertyMissing = true;
                    }

                    if (nPropReqd1 && drow.IsNull("NUMERIC_PROPERTY_1"))
                    {
                        propertyMissing = true;
                    }
                    if (nPropReqd2 && drow.IsNull("NUMERIC_PROPERTY_2"))
                    {
                        propertyMissing = true;
                    }
                    if (nPropReqd3 && drow.IsNull("NUMERIC_PROPERTY_3"))
                    {
                        propertyMissing = true;
                    }
                    if (nPropReqd4 && drow.IsNull("NUMERIC_PROPERTY_4"))
                    {
                        propertyMissing = true;
                    }
                    if (nPropReqd5 && drow.IsNull("NUMERIC_PROPERTY_5"))
                    {
                        propertyMissing = true;
                    }
                    // Fetch the existing trace row, if any.
                    if (workDataSet.Tables["TRACE"] != null)
                    {
                        workDataSet.Tables["TRACE"].Clear();
                    }
                    traceQuery.Parameters[0] = partID;
                    traceQuery.Parameters[1] = traceID;
                    traceQuery.FillDataSet(workDataSet, "TRACE");

                    existingTrace = (
                        workDataSet.Tables["TRACE"].Rows.Count > 0);
                    // Editable-property checks and date filling run only when the dataspace
                    // version compares at or above the given one. Below that version, the detail
                    // rows keep their blank properties and dates.
                    if (this.CompareDataspaceVersions(
                        applGlobal.DataspaceVersion, "6.3.8") >= 0)
                    {
                        if (existingTrace)
                        {
                            // Copies stored values into null detail properties, and throws if a
                            // non-editable property differs from the stored trace.
                            ValidateEditableProperties(
                                traceProfileRow, drow, 
                                (DataRow) workDataSet.Tables["TRACE"].Rows[0]
                                );
                        }
                        // attempt to calculate blank lot dates
                        SetTraceDates(drow);
                    }

                    // A missing required property fails only for a new trace on a transaction
                    // whose type is not O.
                    if (propertyMissing && !traceTypeO && !existingTrace)
                    {
                        throw new UserException(this, "TraceMissingProperty");
                    }
                }
                // Exact decimal comparison. A header of 10 with details of 4 and 5 sums to 9 and
                // throws TraceQtyMismatch. A header with no detail rows must have a quantity of 0.
                if (totalDetailQty != headerTransactionQty)
                {
                    throw new UserException(this, "TraceQtyMismatch");
                }

                /* Build the TRACE, TRACE_INV_TRANS and TRACE_LABOR_TRANS 
                     using the detail times, but the quantities saved in 
                     the transaction dataset. */
                foreach (DataRow detailRow in 
                    traceDataSet.Tables["_TRACE_DETAIL"].Select(
                    "ENTRY_NO = " + entryNo.ToString()
                    )
                    )
                {
                    traceID         = detailRow.ToString("TRACE_ID");
                    decimal qty     = detailRow.ToDecimal("QTY");
                    // Both IDs are read before their null checks, but they are used only in the
                    // link inserts, which run only when the matching column is not null.
                    Int32 laborTransactionID = detailRow.ToInt32("LABOR_TRANSACTION_ID");
                    Int32 invTransactionID   = detailRow.ToInt32("INV_TRANSACTION_ID");

                    // Clears the work dataset again so that each detail's TRACE lookup starts
                    // empty.
                    workDataSet.Clear();

                    // An ID counts as supplied only when it is non-empty and neither starts with
                    // '<' nor ends with '>'. So 'L100' is looked up, while '' or '<NEW>' is
                    // auto-numbered.
                    if ((traceID.Length > 0)
                        && (!traceID.StartsWith("<")) 
                        && (!traceID.EndsWith(">")))
                    {
                        useNextTraceID = false;
                        traceQuery.Parameters[0] = partID;
                        traceQuery.Parameters[1] = traceID;
                        traceQuery.FillDataSet(
                            workDataSet, "TRACE");

                        // No stored row means the given ID names a new trace, which is inserted
                        // under that ID; the quantities start from zero.
                        if (workDataSet.Tables["TRACE"].Rows.Count == 0)
                        {
                            existingTrace               = false;
                            existingInQty               = new decimal (0.0);
                            existingOutQty              = new decimal (0.0);
                            existingReportedQty         = new decimal (0.0);
                            existingUnavailableQty      = new decimal (0.0);
                        }
                        else
                        {
                            // The stored quantities are the starting point for the update, so only
                            // the quantity that matches the transaction changes.
                            existingTrace               = true;
                            DataRow existingTraceRow =
                                (DataRow)workDataSet.Tables["TRACE"].Rows[0];
                            
                            existingInQty               = 
                                existingTraceRow.ToDecimal("IN_QTY");
                            existingOutQty              = 
                                existingTraceRow.ToDecimal("OUT_QTY");
                            existingReportedQty         = 
                                existingTraceRow.ToDecimal("REPORTED_QTY");
                            existingUnavailableQty      = 
                                existingTraceRow.ToDecimal("UNAVAILABLE_QTY");
                        }
                    }
                    else
                    {
                        // An auto-numbered ID is not looked up, so for classes other than T the
                        // detail always leads to an insert.
                        useNextTraceID = true;
                        existingTrace = false;
                    }

                    // Transfer class transactions should always use
                    // an existing trace and should never create
                    // new ones.
                    if (transactionClass != "T")
                    {
                        // If a TraceID is required and there is no
                        // TraceID value, auto-number one.
                        if (useNextTraceID)
                        {
                            // Each call advances the counter, so every placeholder detail gets its
                            // own ID.
                            traceID = AutoNumberTrace(
                                traceNumberingID,partID);
                        }

                        // Parameters 3 to 6 are the OUT, IN, REPORTED and ASSIGNED quantities. All
                        // start at zero, and the transaction then sets at most one of them.
                        if (!existingTrace)
                        {
                            updaterTrace1.Parameters[0] = partID;
                            updaterTrace1.Parameters[1] = traceID;
                            updaterTrace1.Parameters[2] = traceNumberingID;
                            updaterTrace1.Parameters[3] = new decimal(0.0);
                            updaterTrace1.Parameters[4] = new decimal(0.0);
                            updaterTrace1.Parameters[5] = new decimal(0.0);
                            updaterTrace1.Parameters[6] = new decimal(0.0);
                            updaterTrace1.Parameters[7] = detailRow["ALPHA_PROPERTY_1"];
                            updaterTrace1.Parameters[8] = detailRow["ALPHA_PROPERTY_2"];
                            updaterTrace1.Parameters[9] = detailRow["ALPHA_PROPERTY_3"];
                            updaterTrace1.Parameters[10] = detailRow["ALPHA_PROPERTY_4"];
                            updaterTrace1.Parameters[11] = detailRow["ALPHA_PROPERTY_5"];
                            updaterTrace1.Parameters[12] = detailRow["NUMERIC_PROPERTY_1"];
                            updaterTrace1.Parameters[13] = detailRow["NUMERIC_PROPERTY_2"];
                            updaterTrace1.Parameters[14] = detailRow["NUMERIC_PROPERTY_3"];
                            updaterTrace1.Parameters[15] = detailRow["NUMERIC_PROPERTY_4"];
                            updaterTrace1.Parameters[16] = detailRow["NUMERIC_PROPERTY_5"];
                            updaterTrace1.Parameters[17] = detailRow["COMMENTS"];
                            updaterTrace1.Parameters[18] = detailRow.ToDateTime("EXPIRATION_DATE");
                            if (!detailRow.IsNull("DISP_IN_QTY"))
                            {
                                updaterTrace1.Parameters[19] = detailRow["DISP_IN_QTY"];
                            }
                            else
                            {
                                updaterTrace1.Parameters[19] = 0;
                            }
                            if (!detailRow.IsNull("DISP_OUT_QTY"))
                            {
                                updaterTrace1.Parameters[20] = detailRow["DISP_OUT_QTY"];
                            }
                            else
                            {
                                updaterTrace1.Parameters[20] = 0;
                            }
                            if (!detailRow.IsNull("UNAVAILABLE_QTY"))
                            {
                                updaterTrace1.Parameters[21] = detailRow["UNAVAILABLE_QTY"];
                            }
                            else
                            {
                                updaterTrace1.Parameters[21] = 0;
                            }
                            updaterTrace1.Parameters[22] = detailRow["OWNER_ID"];
                            updaterTrace1.Parameters[23] = detailRow["LOT_ID"];
                            updaterTrace1.Parameters[24] = detailRow["SERIAL_ID"];
                            updaterTrace1.Parameters[25] = detailRow["COMMITTED_QTY"];
                            updaterTrace1.Parameters[26] = detailRow.ToDateTime("PRODUCTION_DATE");
                            updaterTrace1.Parameters[27] = detailRow.ToDateTime("RECEIVE_BY_DATE");
                            updaterTrace1.Parameters[28] = detailRow.ToDateTime("AVAILABLE_DATE");
                            updaterTrace1.Parameters[29] = detailRow.ToDateTime("SHIP_BY_DATE");
                            // Parameter 30 exists only in the multi-site insert prepared in
                            // OnBeforeSave.
                            if (applGlobal.MultiSite)
                            {
                                updaterTrace1.Parameters[30] = 
                                    detailRow.ToString("SITE_ID");
                            }
                            /* Might as well update the qty here. */
                            if (transactionClass == "L")
                            {
                                // Labor transactions are always isue type.
                                updaterTrace1.Parameters[5] = qty;
                            }
                            else if (transactionType == "I")
                            {
                                updaterTrace1.Parameters[4] = qty;
                            }
                            else if (transactionType == "O")
                            {
                                updaterTrace1.Parameters[3] = qty;
                            }

                            updaterTrace1.Execute();
                        }
                        else if (!documentIBT)
                        {
                            // Starts from the stored quantities so that the branches below change
                            // only one value or one pair. Properties and comments are overwritten
                            // from the detail, which on the version-gated path had its blanks
                            // filled from the stored row.
                            updaterTrace2.Parameters[0] = existingOutQty;
                            updaterTrace2.Parameters[1] = existingInQty;
                            updaterTrace2.Parameters[2] = existingReportedQty;
                            updaterTrace2.Parameters[3] = existingUnavailableQty;
                            updaterTrace2.Parameters[4] = detailRow["ALPHA_PROPERTY_1"];
                            updaterTrace2.Parameters[5] = detailRow["ALPHA_PROPERTY_2"];
                            updaterTrace2.Parameters[6] = detailRow["ALPHA_PROPERTY_3"];
                            updaterTrace2.Parameters[7] = detailRow["ALPHA_PROPERTY_4"];
                            updaterTrace2.Parameters[8] = detailRow["ALPHA_PROPERTY_5"];
                            updaterTrace2.Parameters[9] = detailRow["NUMERIC_PROPERTY_1"];
                            updaterTrace2.Parameters[10] = detailRow["NUMERIC_PROPERTY_2"];
                            updaterTrace2.Parameters[11] = detailRow["NUMERIC_PROPERTY_3"];
                            updaterTrace2.Parameters[12] = detailRow["NUMERIC_PROPERTY_4"];
                            updaterTrace2.Parameters[13] = detailRow["NUMERIC_PROPERTY_5"];
                            updaterTrace2.Parameters[14] = detailRow["COMMENTS"];
                            updaterTrace2.Parameters[15] = traceID;
                            updaterTrace2.Parameters[16] = partID;

                            if (transactionClass == "L")
                            {
                                // Example: reported 5, unavailable 2 and QTY 3 give 8 and 5.
                                // Without BEGIN_TRACE_ON_OPER, both stay as stored.
                                if (detailRow.ToBoolean("BEGIN_TRACE_ON_OPER"))
                                {
                                    existingReportedQty = existingReportedQty + qty;
                                    existingUnavailableQty = existingUnavailableQty + qty;
                                }
                                // Labor transactions are always isue type.
                                updaterTrace2.Parameters[2] = existingReportedQty;
                                updaterTrace2.Parameters[3] = existingUnavailableQty;
                            }
                            else if ((transactionType == "I") 
                                      && (transactionClass == "I"))
                            {
                                existingOutQty = existingOutQty - qty;
                                updaterTrace2.Parameters[0] = existingOutQty;
                            }
                            else if (transactionType == "I")
                            {
                                existingInQty = existingInQty + qty;
                                updaterTrace2.Parameters[1] = existingInQty;
                            }
                            else if ((transactionType == "O") 
                                      && (transactionClass == "R"))
                            {
                                // Type O with class R lowers IN_QTY, and any other type O raises
                                // OUT_QTY. Other types leave the stored quantities as they were
                                // but still rewrite the properties and comments.
                                existingInQty = existingInQty - qty;
                                updaterTrace2.Parameters[1] = existingInQty;
                            }
                            else if (transactionType == "O")
                            {
                                existingOutQty = existingOutQty + qty;
                                updaterTrace2.Parameters[0] = existingOutQty;
                            }
                            updaterTrace2.Execute();
                        }
                    }

                    // Optionally write a TRACE_LABOR_TRANS row
                    if (!detailRow.IsNull("LABOR_TRANSACTION_ID"))
                    {
                        // Written for any class, including T, using the trace ID as resolved
                        // above.
                        updaterTraceLaborTrans.Parameters[0] = partID;
                        updaterTraceLaborTrans.Parameters[1] = traceID;
                        updaterTraceLaborTrans.Parameters[2] = laborTransactionID;
                        updaterTraceLaborTrans.Parameters[3] = qty;
                        updaterTraceLaborTrans.Execute();
                    }

                    // Optionally write a TRACE_INV_TRANS row
                    if (!detailRow.IsNull("INV_TRANSACTION_ID"))
                    {
                        updaterTraceInvTrans.Parameters[0] = partID;    
                        updaterTraceInvTrans.Parameters[1] = traceID;
                        updaterTraceInvTrans.Parameters[2] = invTransactionID;
                        // Outgoing quantities are stored as negative link quantities: QTY 7 on a
                        // type O transaction is written as -7.
                        if (transactionType == "O")
                        {
                            updaterTraceInvTrans.Parameters[3] = 
                                qty * -1;
                        }
                        else
                        {
                            updaterTraceInvTrans.Parameters[3] = qty;
                        }
                        updaterTraceInvTrans.Execute();
                    }
                }
            }
            // This ApplGlobal is disposed only on the normal path through the loop. An
            // exception above leaves it open.
            applGlobal.Dispose();
        }

        // This methods calculates all lot dates that are not explicitly specified.
        // The procedure is as follows:
        // Production date is calculated from an existing date specified in the dataset
        // or a date specified from another TRACE_DATE entry.
        // Once all dates are initially calculated, any trace date that is based on
        // another trace date is calculated using that date field.
        private void SetTraceDates(DataRow traceDetailRow)
        {
            // The titles are re-read on every call and become the date names compared with the
            // TRACE_DATE rows.
            ExtractMessage messageExtractor = new ExtractMessage(this);
            productionDateTitle = 
                messageExtractor.FormatMessage("TraceProductionDateTitle");
            receiveByDateTitle = 
                messageExtractor.FormatMessage("TraceReceiveByDateTitle");
            availableDateTitle = 
                messageExtractor.FormatMessage("TraceAvailableDateTitle");
            shipByDateTitle = 
                messageExtractor.FormatMessage("TraceShipByDateTitle");
            expirationDateTitle = 
                messageExtractor.FormatMessage("TraceExpirationDateTitle");

            // Fetch the _TRACE parent row
            DataRow             traceRow       = 
                (DataRow)traceDetailRow.GetParentRow("_TRACE_DETAIL");
            DataTable           traceTable     = (DataTable)traceDetailRow.Table;

            string              partID         = traceRow.ToString("PART_ID");
            DataSet             traceDateSet   = new DataSet();

            // One TRACE_DATE query is prepared and disposed for each detail row processed.
            Query traceDateQuery = NewQuery();
            traceDateQuery.Prepare(
                "select  PART_ID, DATE_NAME, TRACE_DAYS, FROM_DATE_NAME, " +
                "CLASS_ID from VMFG.TRACE_DATE where PART_ID = ?");
            traceDateQuery.Parameters[0] = partID;
            traceDateQuery.FillDataSet(traceDateSet, "TRACE_DATE");
            traceDateQuery.Dispose();

            // No trace dates to fix up
            if (traceDateSet.Tables["TRACE_DATE"].Rows.Count <= 0) {return;}

            DataTable traceDateTable = (DataTable)traceDateSet.Tables["TRACE_DATE"];

            // Assign schedule date values to the dates from the trace table.
            // If one of the dates is null, the calculation is made from the next available
            // virtual field, since the trace dates will be calculated when set
            DateTime productionDate = DateTime.MinValue;
            DateTime receiveByDate  = DateTime.MinValue;
            DateTime availableDate  = DateTime.MinValue;
            DateTime shipByDate     = DateTime.MinValue;
            DateTime expireDate     = DateTime.MinValue;

            if (!traceDetailRow.IsNull("PRODUCTION_DATE"))
            {
                productionDate = traceDetailRow.ToDateTime("PRODUCTION_DATE");
            }
            if (!traceDetailRow.IsNull("RECEIVE_BY_DATE"))
            {
                receiveByDate = traceDetailRow.ToDateTime("RECEIVE_BY_DATE");
            }
            if (!traceDetailRow.IsNull("AVAILABLE_DATE"))
            {
                availableDate= traceDetailRow.ToDateTime("AVAILABLE_DATE");
            }
            if (!traceDetailRow.IsNull("SHIP_BY_DATE"))
            {
                shipByDate = traceDetailRow.ToDateTime("SHIP_BY_DATE");
            }
            if (!traceDetailRow.IsNull("EXPIRATION_DATE"))
            {
                expireDate = traceDetailRow.ToDateTime("EXPIRATION_DATE");
            }

            // Cleared before each top-level call so that names left over from an earlier row
            // cannot block this one.
            traceDatesInProgress.Clear();
            SetTraceDateValues(traceDateTable, string.Empty, 
                ref productionDate, ref receiveByDate, ref availableDate, 
                ref shipByDate, ref expireDate);
            // Only dates that have a value are written back. A rule whose base date stayed blank
            // leaves the column null, and a date that was already present is written back
            // unchanged.
            if (productionDate != DateTime.MinValue)
            {
                traceDetailRow["PRODUCTION_DATE"] = productionDate;
            }
            if (receiveByDate != DateTime.MinValue)
            {
                traceDetailRow["RECEIVE_BY_DATE"] = receiveByDate;
            }
            if (availableDate != DateTime.MinValue)
            {
                traceDetailRow["AVAILABLE_DATE"] = availableDate;
            }
            if (shipByDate != DateTime.MinValue)
            {
                traceDetailRow["SHIP_BY_DATE"] = shipByDate;
            }
            if (expireDate != DateTime.MinValue)
            {
                traceDetailRow["EXPIRATION_DATE"] = expireDate;
            }
        }

        // Recursive function that sets all non-calculated blank dates.
        private bool SetTraceDateValues(DataTable dateTable, string dateToCalc, 
            ref DateTime productionDate, 
            ref DateTime receiveByDate, ref DateTime availableDate,
            ref DateTime shipByDate, ref DateTime expireDate)
        {
            // An empty dateToCalc means the top-level pass. Each of the five dates, in the fixed
            // order production, receive-by, available, ship-by, expiration, is computed if it is
            // blank and has a rule, and a false result stops the rest. A named dateToCalc means
            // that one date is computed from its base date plus TRACE_DAYS, recursing first when
            // the base is blank.
            DateTime calculatedDate = DateTime.MinValue;

            if (dateToCalc.Length > 0)
            {
                // A named date with no rule, or one already being computed further up the
                // recursion, returns false and is left unchanged.
                if (!IsTraceDateCalculated(dateTable, dateToCalc))
                {
                    return false;
                }
                if (traceDatesInProgress.Contains(dateToCalc))
                {
                    return false;
                }
            }
            // First, set the default dates so that everything has
            // an initial value
            if (dateToCalc.Length == 0)
            {
                // Dates that already hold a value are not recalculated; only blank ones that have
                // a rule are.
                if (productionDate == DateTime.MinValue)
                {
                    if (IsTraceDateCalculated(dateTable, productionDateTitle))
                    {
                        if (!SetTraceDateValues(dateTable, productionDateTitle, 
                            ref productionDate, 
                            ref receiveByDate, ref availableDate,
                            ref shipByDate, ref expireDate))
                        {
                            return false;
                        }
                    }
                }
                if (receiveByDate == DateTime.MinValue)
                {
                    if (IsTraceDateCalculated(dateTable, receiveByDateTitle))
                    {
                        if (!SetTraceDateValues(dateTable, receiveByDateTitle,
                            ref productionDate, 
                            ref receiveByDate, ref availableDate,
                            ref shipByDate, ref expireDate))
                        {
                            return false;
                        }
                    }
                }
                if (availableDate == DateTime.MinValue)
                {
                    if (IsTraceDateCalculated(dateTable, availableDateTitle))
                    {
                        if (!SetTraceDateValues(dateTable, availableDateTitle,
                            ref productionDate, 
                            ref receiveByDate, ref availableDate,
                            ref shipByDate, ref expireDate))
                        {
                            return false;
                        }
                    }
                }
                if (shipByDate == DateTime.MinValue)
                {
                    if (IsTraceDateCalculated(dateTable, shipByDateTitle))
                    {
                        if (!SetTraceDateValues(dateTable, shipByDateTitle,
                            ref productionDate, 
                            ref receiveByDate, ref availableDate,
                            ref shipByDate, ref expireDate))
                        {
                            return false;
                        }
                    }
                }
                if (expireDate == DateTime.MinValue)
                {
                    if (IsTraceDateCalculated(dateTable, expirationDateTitle))
                    {
                        if (!SetTraceDateValues(dateTable, expirationDateTitle,
                            ref productionDate, 
                            ref receiveByDate, ref availableDate,
                            ref shipByDate, ref expireDate))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                // We started from another date and are calculating backwards
                // (i.e. Prod Date entered for Ship Date)
                traceDatesInProgress.Add(dateToCalc);
                // Only the first TRACE_DATE row whose DATE_NAME matches is used, because the loop
                // body ends with a break.
                foreach (DataRow drow in dateTable.Rows)
                {
                    if (drow.ToString("DATE_NAME") != dateToCalc)
                    {
                        continue;
                    }

                    // Example: Ship By from Production with TRACE_DAYS 14 and production day D
                    // gives D + 14. A negative TRACE_DAYS gives an earlier date.
                    Int32 traceDays = drow.ToInt32("TRACE_DAYS");
                    string fromDateName = drow.ToString("FROM_DATE_NAME");

                    /* re-calculate dates */
                    if (fromDateName == productionDateTitle)
                    {
                        // Use the days from the reference row,
                        // In the case of calculated dates, we have already made
                        // sure (above) that the date has been calculated prior to
                        // calling recursively backwards
                        if (productionDate == DateTime.MinValue)
                        {
                            // The result of this nested call is ignored; if the base stays blank,
                            // calculatedDate stays MinValue. In a cycle where Available comes from
                            // Ship By and Ship By from Available, the inner call for Available
                            // finds it in progress and returns false, so both dates stay blank.
                            SetTraceDateValues(dateTable, productionDateTitle,
                                ref productionDate, 
                                ref receiveByDate, ref availableDate,
                                ref shipByDate, ref expireDate);
                        }
                        if (productionDate != DateTime.MinValue)
                        {
                            calculatedDate = productionDate.AddDays(traceDays);
                        }
                    }
                    else if (fromDateName == receiveByDateTitle)
                    {
                        if (receiveByDate == DateTime.MinValue)
                        {
                            SetTraceDateValues(dateTable, receiveByDateTitle,
                                ref productionDate, 
                                ref receiveByDate, ref availableDate,
                                ref shipByDate, ref expireDate);
                        }
                        if (receiveByDate != DateTime.MinValue)
                        {
                            calculatedDate = receiveByDate.AddDays(traceDays);
                        }
                    }
                    else if (fromDateName == availableDateTitle)
                    {
                        if (availableDate == DateTime.MinValue)
                        {
                            SetTraceDateValues(dateTable, availableDateTitle,
                                ref productionDate, 
                                ref receiveByDate, ref availableDate,
                                ref shipByDate, ref expireDate);
                        }
                        if (availableDate != DateTime.MinValue)
                        {
                            calculatedDate = availableDate.AddDays(traceDays);
                        }
                    }
                    else if (fromDateName == shipByDateTitle)
                    {
                        if (shipByDate == DateTime.MinValue)
                        {
                            SetTraceDateValues(dateTable, shipByDateTitle,
                                ref productionDate, 
                                ref receiveByDate, ref availableDate,
                                ref shipByDate, ref expireDate);
                        }
                        if (shipByDate != DateTime.MinValue)
                        {
                            calculatedDate = shipByDate.AddDays(traceDays);
                        }
                    }
                    else if (fromDateName == expirationDateTitle)
                    {
                        if (expireDate == DateTime.MinValue)
                        {
                            SetTraceDateValues(dateTable, expirationDateTitle,
                                ref productionDate, 
                                ref receiveByDate, ref availableDate,
                                ref shipByDate, ref expireDate);
                        }
                        if (expireDate != DateTime.MinValue)
                        {
                            calculatedDate = expireDate.AddDays(traceDays);
                        }
                    }
                    break;
                }
                // Removed before assignment so that a later top-level step may compute the same
                // name again.
                traceDatesInProgress.Remove(dateToCalc);

                // Assign the calculated date
                if (dateToCalc == productionDateTitle)
                {
                    // The result is assigned even when it is MinValue, which leaves the date
                    // blank.
                    productionDate = calculatedDate;
                }
                else if (dateToCalc == receiveByDateTitle)
                {
                    receiveByDate = calculatedDate;
                }
                else if (dateToCalc == availableDateTitle)
                {
                    availableDate = calculatedDate;
                }
                else if (dateToCalc == shipByDateTitle)
                {
                    shipByDate = calculatedDate;
                }
                else if (dateToCalc == expirationDateTitle)
                {
                    expireDate = calculatedDate;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true if any TRACE_DATE row with this DATE_NAME has a FROM_DATE_NAME. A name with
        /// no row, or only rows with a null base, is not computed. SetTraceDateValues, by contrast,
        /// reads only the first matching row.
        /// </summary>
        private bool IsTraceDateCalculated(DataTable dateTable, string dateName)
        {
            foreach (DataRow drow in dateTable.Rows)
            {
                if (drow.ToString("DATE_NAME") != dateName)
                {
                    continue;
                }

                if (!drow.IsNull("FROM_DATE_NAME"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only for a detail whose trace already exists. It first fills each null detail
        /// property from the stored TRACE row, editable or not, so a blank never counts as a change
        /// and the insert or update carries the stored value. Then, unless the detail row reports
        /// IsNew, it compares each property whose _EDIT flag is not Y and throws on the first
        /// difference.
        /// </summary>
        private void ValidateEditableProperties(DataRow traceProfileRow, 
            DataRow traceDetailRow, DataRow existingTraceRow)
        {
            bool aPropEdit1              = 
                traceProfileRow.ToString("APROPERTY_1_EDIT").Equals("Y");
            bool aPropEdit2              = 
                traceProfileRow.ToString("APROPERTY_2_EDIT").Equals("Y");
            bool aPropEdit3              = 
                traceProfileRow.ToString("APROPERTY_3_EDIT").Equals("Y");
            bool aPropEdit4              = 
                traceProfileRow.ToString("APROPERTY_4_EDIT").Equals("Y");
            bool aPropEdit5              = 
                traceProfileRow.ToString("APROPERTY_5_EDIT").Equals("Y");
            bool nPropEdit1              = 
                traceProfileRow.ToString("NPROPERTY_1_EDIT").Equals("Y");
            bool nPropEdit2              = 
                traceProfileRow.ToString("NPROPERTY_2_EDIT").Equals("Y");
            bool nPropEdit3              = 
                traceProfileRow.ToString("NPROPERTY_3_EDIT").Equals("Y");
            bool nPropEdit4              = 
                traceProfileRow.ToString("NPROPERTY_4_EDIT").Equals("Y");
            bool nPropEdit5              = 
                traceProfileRow.ToString("NPROPERTY_5_EDIT").Equals("Y");

            // The loop body runs at most once: it ends at the IsNew break or at the final break,
            // and any change throws before the loop could repeat.
            bool valueUnChanged = true;

            // Set the trace detail row properties to their existing values if
            // they're null for ones that don't allow editing
            if (traceDetailRow.IsNull("ALPHA_PROPERTY_1"))
            {
                traceDetailRow["ALPHA_PROPERTY_1"] = 
                    existingTraceRow["APROPERTY_1"];
            }
            if (traceDetailRow.IsNull("ALPHA_PROPERTY_2"))
            {
                traceDetailRow["ALPHA_PROPERTY_2"] = 
                    existingTraceRow["APROPERTY_2"];
            }
            if (traceDetailRow.IsNull("ALPHA_PROPERTY_3"))
            {
                traceDetailRow["ALPHA_PROPERTY_3"] = 
                    existingTraceRow["APROPERTY_3"];
            }
            if (traceDetailRow.IsNull("ALPHA_PROPERTY_4"))
            {
                traceDetailRow["ALPHA_PROPERTY_4"] = 
                    existingTraceRow["APROPERTY_4"];
            }
            if (traceDetailRow.IsNull("ALPHA_PROPERTY_5"))
            {
                traceDetailRow["ALPHA_PROPERTY_5"] = 
                    existingTraceRow["APROPERTY_5"];
            }

            if (traceDetailRow.IsNull("NUMERIC_PROPERTY_1"))
            {
                traceDetailRow["NUMERIC_PROPERTY_1"] = 
                    existingTraceRow["NPROPERTY_1"];
            }
            if (traceDetailRow.IsNull("NUMERIC_PROPERTY_2"))
            {
                traceDetailRow["NUMERIC_PROPERTY_2"] = 
                    existingTraceRow["NPROPERTY_2"];
            }
            if (traceDetailRow.IsNull("NUMERIC_PROPERTY_3"))
            {
                traceDetailRow["NUMERIC_PROPERTY_3"] = 
                    existingTraceRow["NPROPERTY_3"];
            }
            if (traceDetailRow.IsNull("NUMERIC_PROPERTY_4"))
            {
                traceDetailRow["NUMERIC_PROPERTY_4"] = 
                    existingTraceRow["NPROPERTY_4"];
            }
            if (traceDetailRow.IsNull("NUMERIC_PROPERTY_5"))
            {
                traceDetailRow["NUMERIC_PROPERTY_5"] = 
                    existingTraceRow["NPROPERTY_5"];
            }

            // Proceed with editable tests only for existing traces, if any
            // property changes
            while (valueUnChanged)
            {
                if (traceDetailRow.IsNew) // Cannot validate new traces
                {
                    break;
                }

                if (!aPropEdit1)
                {
                    // Alpha properties compare as strings: a stored RED against a detail BLUE,
                    // with APROPERTY_1_EDIT not Y, throws TraceAProperty1NotEditable.
                    if (traceDetailRow.ToString("ALPHA_PROPERTY_1") !=
                        existingTraceRow.ToString("APROPERTY_1"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceAProperty1NotEditable");
                    }
                }

                if (!aPropEdit2)
                {
                    if (traceDetailRow.ToString("ALPHA_PROPERTY_2") !=
                        existingTraceRow.ToString("APROPERTY_2"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceAProperty2NotEditable");
                    }
                }

                if (!aPropEdit3)
                {
                    if (traceDetailRow.ToString("ALPHA_PROPERTY_3") !=
                        existingTraceRow.ToString("APROPERTY_3"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceAProperty3NotEditable");
                    }
                }

                if (!aPropEdit4)
                {
                    if (traceDetailRow.ToString("ALPHA_PROPERTY_4") !=
                        existingTraceRow.ToString("APROPERTY_4"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceAProperty4NotEditable");
                    }
                }

                if (!aPropEdit5)
                {
                    if (traceDetailRow.ToString("ALPHA_PROPERTY_5") !=
                        existingTraceRow.ToString("APROPERTY_5"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceAProperty5NotEditable");
                    }
                }

                if (!nPropEdit1)
                {
                    // Numeric properties compare as decimals, so 5 and 5.00 count as equal.
                    if (traceDetailRow.ToDecimal("NUMERIC_PROPERTY_1") !=
                        existingTraceRow.ToDecimal("NPROPERTY_1"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceNProperty1NotEditable");
                    }
                }

                if (!nPropEdit2)
                {
                    if (traceDetailRow.ToDecimal("NUMERIC_PROPERTY_2") !=
                        existingTraceRow.ToDecimal("NPROPERTY_2"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceNProperty2NotEditable");
                    }
                }

                if (!nPropEdit3)
                {
                    if (traceDetailRow.ToDecimal("NUMERIC_PROPERTY_3") !=
                        existingTraceRow.ToDecimal("NPROPERTY_3"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceNProperty3NotEditable");
                    }
                }

                if (!nPropEdit4)
                {
                    if (traceDetailRow.ToDecimal("NUMERIC_PROPERTY_4") !=
                        existingTraceRow.ToDecimal("NPROPERTY_4"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceNProperty4NotEditable");
                    }
                }

                if (!nPropEdit5)
                {
                    if (traceDetailRow.ToDecimal("NUMERIC_PROPERTY_5") !=
                        existingTraceRow.ToDecimal("NPROPERTY_5"))
                    {
                        valueUnChanged = false;
                    }
                    if (!valueUnChanged)
                    {
                        throw new UserException(
                            this, "TraceNProperty5NotEditable");
                    }
                }
                break;
            }
        }

        /* AutoNumberTrace() */
        private string AutoNumberTrace(string numberingID,string partID)
        {
            // Builds the next ID for a numbering scheme as prefix, zero-padded counter and suffix,
            // then stores the counter plus one through updaterTraceNumbering, which must already
            // be prepared.
            string alphaSuffix;
            string alphaPrefix;
            Int32  nextNumber;
            string leadingZeros;
            Int32  decimalPlaces;
            string traceID = string.Empty;

            // The error message receives the part ID, not the numbering ID.
            if (numberingID.Length == 0)
            {
                throw new UserException(
                    this,
                    "TraceNumberingIDNotFound",
                    new object[] {partID}
                    );
            }
            DataSet workSet = new DataSet();
            // A new query is prepared on every call.
            Query lotNumberingQuery  = this.NewQuery();
            lotNumberingQuery.Prepare("select ID, NEXT_NUMBER, "      +
                                      "ALPHA_PREFIX, ALPHA_SUFFIX"    +
                                      ", DECIMAL_PLACES, LEADING_ZEROS from " +
                                      "VMFG" + 
                                      ".TRACE_NUMBERING " +
                                      "where ID = ?");
            lotNumberingQuery.Parameters[0] = numberingID;
            lotNumberingQuery.FillDataSet(workSet, "TRACE_NUMBERING");
            
            // With no TRACE_NUMBERING row for this ID, the method raises the not-found error and
            // the counter is left untouched.
            if (workSet.Tables["TRACE_NUMBERING"].Rows.Count == 0)
            {
                throw new UserException(
                    this,
                    "TraceNumberingIDNotFound",
                    new object[] {partID}
                    );
            }
            DataRow lotNumRow = 
                (DataRow) workSet.Tables["TRACE_NUMBERING"].Rows[0];

            alphaPrefix   = lotNumRow.ToString("ALPHA_PREFIX");
            alphaSuffix   = lotNumRow.ToString("ALPHA_SUFFIX");
            nextNumber    = lotNumRow.ToInt32("NEXT_NUMBER");
            leadingZeros  = lotNumRow.ToString("LEADING_ZEROS");
            decimalPlaces = lotNumRow.ToInt32("DECIMAL_PLACES");
            // Padding is limited to 1 to 7 digits. When LEADING_ZEROS is not Y it is 1, which adds
            // no zeros.
            if (decimalPlaces > 7)
            {
                decimalPlaces = 7;
            }
            if ((decimalPlaces < 1) || (leadingZeros != "Y"))
            {
                decimalPlaces = 1;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Length = 0;
            // With 5 places the format becomes {0}{1:00000}{2}. Prefix LOT, counter 42 and suffix
            // -A give LOT00042-A, and with LEADING_ZEROS not Y the result is LOT42-A. A counter
            // longer than the padding prints in full, so 123456 with 3 places stays 123456.
            string formatString = "{0}{1:";
            for (int i = 0; i < decimalPlaces; i++)
            {
                formatString += "0";
            }
            formatString += "}{2}";
            sb.AppendFormat(
                formatString, alphaPrefix, nextNumber, alphaSuffix);

            /* Increment the next available number. */
            nextNumber = nextNumber + 1;

            // Counter 42 is stored as 43, while the returned ID uses 42.
            updaterTraceNumbering.Parameters[0] = nextNumber;
            updaterTraceNumbering.Parameters[1] = numberingID;
            updaterTraceNumbering.Execute();

            return sb.ToString();
        }
        #endregion
    }
}
