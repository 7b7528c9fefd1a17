/*
 * Records physical inventory tag counts and recounts. Each saved PHYS_INV_COUNT row names a count,
 * a tag, an optional sub tag, and a quantity or piece data. OnBeforeSave fetches instance info and
 * creates one PhysicalCount document, and Transact runs CountRecount on each row in count ID
 * order. CountRecount loads the count, validates its status, the tag and the sub tag, derives the
 * quantity from pieces for piece-tracked parts, writes the count or recount columns on the tag and
 * trace rows, and checks the maximum lot quantity for traced tags. OnAfterSave then saves the
 * PhysicalCount document once for all rows.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Inventory
{
    public class PhysInvCountDataTransaction : DataTransaction
    {
        public PhysInvCountDataTransaction()
        {
            // Keyed by count ID and tag number; the remaining columns are inputs to CountRecount.
            TableDefinition transDef = DeclareTransaction("VMFG", "PHYS_INV_COUNT", "PHYS_COUNT_ID", "TAG_NO");
            transDef.AddColumn("PHYS_COUNT_ID", typeof(string));
            transDef.AddColumn("TAG_NO", typeof(int));
            transDef.AddColumn("TRANSACTION_DATE", typeof(DateTime));
            transDef.AddColumn("QTY", typeof(decimal));
            transDef.AddColumn("PIECE_COUNT", typeof(int));
            transDef.AddColumn("LENGTH", typeof(decimal));
            transDef.AddColumn("WIDTH", typeof(decimal));
            transDef.AddColumn("HEIGHT", typeof(decimal));
            transDef.AddColumn("USER_DIMENSION_1", typeof(string));
            transDef.AddColumn("USER_DIMENSION_2", typeof(string));
            transDef.AddColumn("CUST_ORDER_ID", typeof(string));
            // SUB_TAG_NO is required only when the tag has trace rows in PHYS_TRACE_COUNT.
            transDef.AddColumn("SUB_TAG_NO", typeof(int));
            // When VOID_TAG is true, the tag status is set to X, and so is the status of a
            // matching existing piece row.
            transDef.AddColumn("VOID_TAG", typeof(bool));
            // When RECOUNT is true, CountRecount writes the recount columns instead of the first
            // count columns.
            transDef.AddColumn("RECOUNT", typeof(bool));
        }

        Instance instance;
        PhysicalCount physicalCount;

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            // Supplies LocalUserID, which is recorded as the counting user on tag and trace rows.
            instance = Dbms.GetInstanceInfo(this.DatabaseInstanceName);
            // A single document is shared by every row in this save, and all its changes are saved
            // together in OnAfterSave.
            physicalCount = new PhysicalCount(this.DatabaseInstanceName);
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // Every row is applied to physicalCount before it is saved, so an exception from any
            // row means none of the count changes are saved here.
            Transact(dataSet);

            // Save physical count changes
            try
            {
                physicalCount.Save();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void Transact(DataSet dataSet)
        {
            // Loop thru all rows saved and count them
            foreach (DataRow dr in dataSet.Tables[0].Select(null, "PHYS_COUNT_ID ASC"))
            {
                // Rows are processed one at a time in PHYS_COUNT_ID order, and each call reloads
                // the count it names.
                CountRecount(dr);
            }
        }

        /// <summary>
        /// Set from the instance at the start of each CountRecount call.
        /// </summary>
        string userID = "";

        // Count or recount a tag
        private void CountRecount(DataRow inputRow)
        {
            // Validates the input row against the loaded count and tag, and works out the
            // quantity. It then writes that quantity and the user to either the count or the
            // recount columns of the tag row and of any trace rows for its sub tag.
            DataRow countRow = null;
            TraceProfile profile = new TraceProfile(this.DatabaseInstanceName);
            decimal countQty = inputRow.ToDecimal("QTY");
            decimal length = 0;
            decimal width = 0;
            decimal height = 0;
            decimal pieceCount = 0;
            string siteID = string.Empty;
            string warehouseID = string.Empty;
            string locationID = string.Empty;
            string partID = string.Empty;
            System.Data.DataRow[] pieceRows = null;

            this.userID = instance.LocalUserID;
            int subTagNo = 0;
            bool recount = inputRow.ToBoolean("RECOUNT");
            string countCol = "COUNT_QTY";
            string subCountCol = "SUB_COUNT_QTY";
            string countUserCol = "COUNT_USER_ID";
            string subCountUserCol = "SUB_COUNT_USER";
            // A recount writes RECOUNT_QTY, RECOUNT_USER_ID and the SUB_RECOUNT columns; a first
            // count writes COUNT_QTY and the SUB_COUNT columns.
            if (recount)
            {
                countCol = "RECOUNT_QTY";
                countUserCol = "RECOUNT_USER_ID";
                subCountCol = "SUB_RECOUNT_QTY";
                subCountUserCol = "SUB_RECOUNT_USER";
            }

            if (inputRow.IsNull("PHYS_COUNT_ID"))
            {
                throw new UserException(this, "PhysicalInventoryCountCountIDReqd");
            }
            if (inputRow.IsNull("TAG_NO"))
            {
                throw new UserException(this, "PhysicalInventoryCountCountTagNoReqd");
            }
            // A quantity of zero is accepted; only negative values are rejected.
            if (countQty < 0)
            {
                throw new UserException(this, "PhysicalInventoryCountQtyGTZero");
            }

            string countID = inputRow.ToString("PHYS_COUNT_ID");
            int tagNo = inputRow.ToInt32("TAG_NO");
            // TRANSACTION_DATE is optional and only sets the sub count date on trace rows; it
            // defaults to today.
            DateTime subCountDate = DateTime.Today;
            if (!inputRow.IsNull("TRANSACTION_DATE"))
            {
                subCountDate = inputRow.ToDateTime("TRANSACTION_DATE");
            }

            // Load the count
            physicalCount.Load(countID);

            // Verify the count was found
            if (physicalCount.Row == null)
            {
                throw new UserException(this, "PhysicalInventoryCountCountIDNotFound", countID);
            }

            // Verify the count
            countRow = physicalCount.Row;
            // Only a count whose STATUS is A accepts counts or recounts.
            if (countRow.ToString("STATUS") != "A")
            {
                throw new UserException(this, "PhysicalInventoryCountCountClosed", countID);
            }

            // Save the site
            siteID = countRow.ToString("SITE_ID");

            // Verify and save the count tag
            string filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1}", countID, tagNo);
            System.Data.DataRow[] rows = physicalCount.Tables["PHYS_COUNT_TAG"].Select(filter);
            if (rows.Length == 0)
            {
                throw new UserException(this, "PhysicalInventoryCountTagNoNotFound", tagNo);
            }
            DataRow tagRow = (DataRow)rows[0];
            // Tags already voided with status X cannot be counted again.
            if (tagRow.ToString("STATUS") == "X")
            {
                throw new UserException(this, "PhysicalInventoryCountTagNoIsVoid", tagNo);
            }
            // Together with the next check, this means a tag is counted once, with COUNT_QTY null,
            // and after that only recounted.
            if (tagRow.IsNull("COUNT_QTY") && recount)
            {
                throw new UserException(this, "PhysicalInventoryCountTagNotYetCounted", tagNo);
            }
            if (tagRow.IsNotNull("COUNT_QTY") && !recount)
            {
                throw new UserException(this, "PhysicalInventoryCountTagAlreadyCounted", tagNo);
            }

            // Verify and save the trace
            filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1}", countID, tagNo);
            rows = physicalCount.Tables["PHYS_TRACE_COUNT"].Select(filter);
            // A tag counts as traced when it has any PHYS_TRACE_COUNT rows. A traced tag needs a
            // sub tag number that exists among them, while an untraced tag does not check the sub
            // tag.
            bool traced = (rows.Length > 0);
            if (inputRow.IsNull("SUB_TAG_NO") && traced)
            {
                throw new UserException(this, "PhysicalInventoryCountSubTagReqd");
            }
            subTagNo = inputRow.ToInt32("SUB_TAG_NO");
            filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1} AND SUB_TAG_NO = {2}", countID, tagNo, subTagNo);
            rows = physicalCount.Tables["PHYS_TRACE_COUNT"].Select(filter);
            if (rows.Length == 0 && traced)
            {
                throw new UserException(this, "PhysicalInventoryCountSubTagNoNotFound", tagNo, subTagNo);
            }

            // Save the other changes updating the count tag
            tagRow["USER_DIMENSION_1"] = inputRow["USER_DIMENSION_1"];
            tagRow["USER_DIMENSION_2"] = inputRow["USER_DIMENSION_2"];
            tagRow["CUST_ORDER_ID"] = inputRow["CUST_ORDER_ID"];
            tagRow[countUserCol] = this.userID;

            // Account for void
            if (inputRow.ToBoolean("VOID_TAG"))
            {
                // Voiding is applied in memory before the part checks below, so a later exception
                // leaves the row changed only in the loaded document.
                tagRow["STATUS"] = "X";
            }

            // Save tag location, warehouse, part
            foreach (DataRow locRow in physicalCount.Tables["PHYS_COUNT_LOC"].Rows)
            {
                // Only the first PHYS_COUNT_LOC row of the count is used. If there is none, the
                // warehouse and location stay empty.
                warehouseID = locRow.ToString("WAREHOUSE_ID");
                locationID = locRow.ToString("LOCATION_ID");
                break;
            }
            // The part and its piece settings are read from the tag row's part columns, not from
            // the input row.
            partID = tagRow.ToString("VMFG:PART:ID");

            // Load the part
            profile.Load(siteID, partID);

            // Decide whether this flow should do individual pieces or not
            bool partPieceTracked = tagRow.ToString("VMFG:PART:PIECE_TRACKED") == "Y";

            // Determine whether piece data was sent in 
            bool piecesPassed = false;
            bool lengthPassed = false;
            bool widthPassed = false;
            bool heightPassed = false;
            // Piece data counts as passed when any one of PIECE_COUNT, LENGTH, WIDTH or HEIGHT is
            // present.
            if (inputRow.IsNotNull("PIECE_COUNT"))
            {
                piecesPassed = true;
            }
            else if (inputRow.IsNotNull("LENGTH"))
            {
                piecesPassed = true;
            }
            else if (inputRow.IsNotNull("WIDTH"))
            {
                piecesPassed = true;
            }
            else if (inputRow.IsNotNull("HEIGHT"))
            {
                piecesPassed = true;
            }

            // Check for not piece tracked but piece data sent in
            if (!partPieceTracked && piecesPassed)
            {
                // Piece data sent for a part that is not piece tracked is rejected instead of
                // ignored.
                throw new UserException(this, "PhysicalInventoryCountPartNotPieceTracked", partID);
            }

            // Capture piece data
            if (inputRow.IsNotNull("LENGTH"))
            {
                lengthPassed = true;
            }
            if (inputRow.IsNotNull("WIDTH"))
            {
                widthPassed = true;
            }
            if (inputRow.IsNotNull("HEIGHT"))
            {
                heightPassed = true;
            }

            // Process part pieces
            if (partPieceTracked)
            {
                // This sets the qty to 0 and uses the pieces to calculate
                // qty automatically
                countQty = 0;
                // For piece-tracked parts, any QTY that was sent is discarded and the quantity is
                // rebuilt from PIECE_COUNT and the dimensions further down.
                pieceCount = inputRow.ToDecimal("PIECE_COUNT");
            }

            // Process part pieces
            if (partPieceTracked)
            {
                // Check requirements, apply piece defaults if needed, and data collection
                if (tagRow.ToString("VMFG:PART:LENGTH_REQD") == "Y")
                {
                    // Verify length given
                    if (!lengthPassed)
                    {
                        // Dimensions flagged as required must be present and greater than zero. A
                        // dimension that is not required stays 0 even if it was sent.
                        throw new UserException(this, "PhysicalInventoryCountLengthReqd");
                    }
                    // Verify greater than zero
                    if (inputRow.ToDecimal("LENGTH") <= 0)
                    {
                        throw new UserException(this, "PhysicalInventoryCountLengthGTZero");
                    }

                    // Assign a value
                    length = inputRow.ToDecimal("LENGTH");
                }

                // Check requirements, apply piece defaults if needed, and data collection
                if (tagRow.ToString("VMFG:PART:WIDTH_REQD") == "Y")
                {
                    // Verify width given
                    if (!widthPassed)
                    {
                        throw new UserException(this, "PhysicalInventoryCountWidthReqd");
                    }
                    // Verify greater than zero
                    if (inputRow.ToDecimal("WIDTH") <= 0)
                    {
                        throw new UserException(this, "PhysicalInventoryCountWidthGTZero");
                    }

                    // Assign a value
                    width = inputRow.ToDecimal("WIDTH");
                }

                // Check requirements, apply piece defaults if needed, and data collection
                if (tagRow.ToString("VMFG:PART:HEIGHT_REQD") == "Y")
                {
                    // Verify height given
                    if (!heightPassed)
                    {
                        throw new UserException(this, "PhysicalInventoryCountHeightReqd");
                    }
                    // Verify greater than zero
                    if (inputRow.ToDecimal("HEIGHT") <= 0)
                    {
                        throw new UserException(this, "PhysicalInventoryCountHeightGTZero");
                    }

                    // Assign a value
                    height = inputRow.ToDecimal("HEIGHT");
                }
            }

            // Save individual pieces
            if (partPieceTracked)
            {
                // Check for existance of tag
                filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1} AND PART_ID = '{2}' AND QTY = {3} AND LENGTH = {4} AND WIDTH = {5} AND HEIGHT = {6} AND WAREHOUSE_ID = '{7}' AND LOCATION_ID = '{8}' AND SUB_TAG_NO = {9}",
                    countID, tagNo, partID, pieceCount, length, width, height, warehouseID, locationID, subTagNo);
                // Looks for an existing piece row that matches on every attribute, including
                // count, dimensions, location and sub tag.
                pieceRows = physicalCount.Tables["PHYS_INV_PIECES"].Select(filter);

                // Verify and add a piece if needed
                if (pieceRows.Length == 0)
                {
                    // With no match, a new active piece row is added, with the dimension unit of
                    // measure taken from the part.
                    DataRow pieceRow = (DataRow)physicalCount.Tables["PHYS_INV_PIECES"].NewRow();
                    pieceRow["PHYS_COUNT_ID"] = countID;
                    pieceRow["TAG_NO"] = tagNo;
                    pieceRow["PART_ID"] = partID;
                    pieceRow["QTY"] = pieceCount;
                    pieceRow["LENGTH"] = length;
                    pieceRow["WIDTH"] = width;
                    pieceRow["HEIGHT"] = height;
                    pieceRow["LOCATION_ID"] = locationID;
                    pieceRow["WAREHOUSE_ID"] = warehouseID;
                    pieceRow["STATUS"] = "A";
                    pieceRow["SUB_TAG_NO"] = subTagNo;
                    pieceRow["DIMENSIONS_UM"] = tagRow.ToString("VMFG:PART:DIMENSIONS_UM");
                    physicalCount.Tables["PHYS_INV_PIECES"].Rows.Add(pieceRow);
                }
                else
                {
                    DataRow pieceRow = (DataRow)pieceRows[0];
                    // An existing matching piece row is changed only when the input voids the tag.
                    if (inputRow.ToBoolean("VOID_TAG"))
                    {
                        pieceRow["STATUS"] = "X";
                    }
                }
            }

            // Piece tracked part calculates qty on pieces
            if (partPieceTracked)
            {
                // Dimensions still at 0 become 1 so they do not zero the product. For example, 5
                // pieces with length 2 and no width or height required give 5 × 2 × 1 × 1 = 10.
                if (length == 0)
                {
                    length = 1;
                }
                if (width == 0)
                {
                    width = 1;
                }
                if (height == 0)
                {
                    height = 1;
                }

                // Calculate qty
                countQty = pieceCount * length * width * height;
            }

            // Recalc the count based on the subtag counts
            if (traced)
            {
                // The tag total is this sub tag's new quantity, added once per matching trace row,
                // plus every other sub tag's quantity. For example, a new count of 10 plus another
                // sub tag with SUB_COUNT_QTY 4 and SUB_RECOUNT_QTY 6 gives 16.
                decimal tagCount = 0;
                filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1} AND SUB_TAG_NO = {2}", countID, tagNo, subTagNo);
                foreach (DataRow traceRow in physicalCount.Tables["PHYS_TRACE_COUNT"].Select(filter))
                {
                    traceRow[subCountCol] = countQty;
                    traceRow[subCountUserCol] = userID;
                    traceRow["SUB_COUNT_DATE"] = subCountDate;
                    tagCount += countQty;
                }

                // Include other traced counts from main tag
                filter = DataTable.FormatExpression("PHYS_COUNT_ID = '{0}' AND TAG_NO = {1} AND SUB_TAG_NO <> {2}", countID, tagNo, subTagNo);
                foreach (DataRow traceRow in physicalCount.Tables["PHYS_TRACE_COUNT"].Select(filter))
                {
                    // For other sub tags, a recount quantity takes precedence over the first count
                    // quantity.
                    if (traceRow.IsNotNull("SUB_RECOUNT_QTY"))
                    {
                        tagCount += traceRow.ToDecimal("SUB_RECOUNT_QTY");
                    }
                    else
                    {
                        tagCount += traceRow.ToDecimal("SUB_COUNT_QTY");
                    }
                }

                // Set new tag count
                tagRow[countCol] = tagCount;
            }
            else
            {
                // Set new tag count
                tagRow[countCol] = countQty;
            }

            // Verify qty does not exceed max lot qty
            if (traced)
            {
                // This check applies only to traced tags. It compares this sub tag's quantity, not
                // the tag total, against the part's MAX_LOT_QTY, and it runs after the tag and
                // trace rows have already been changed in memory.
                if (profile.Row != null)
                {
                    if (profile.Row.IsNotNull("MAX_LOT_QTY"))
                    {
                        if (countQty > profile.Row.ToDecimal("MAX_LOT_QTY"))
                        {
                            throw new UserException(this, "PhysicalInventoryCountQtyExceedsMaxLotQty", partID);
                        }
                    }
                }
            }
        }
    }
}
