/*
 * Deletes inventory transactions by ID during a save. The constructor declares a one-column
 * DELETE_INVENTORY transaction keyed by TRANSACTION_ID. OnBeforeSave opens a piece tracking object
 * and a scratch dataset, and OnAfterSave runs Transact. For each saved ID, Transact loads the
 * matching INVENTORY_TRANS rows, which are the transaction itself and any row whose
 * TRANSFER_TRANS_ID points at it. Each loaded row is validated, queued for piece tracking, has its
 * trace dropped and any supply link issued quantity reduced, and is then deleted with its
 * dependent rows. Piece changes are saved once, after every row has been processed.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Inventory
{
    internal class DeleteInventoryDataTransaction : DataTransaction
    {
        public DeleteInventoryDataTransaction()
        {
            // TRANSACTION_ID is the only input column; every other value Transact uses is read
            // from VMFG.INVENTORY_TRANS during the save.
            TableDefinition transDef = DeclareTransaction("VMFG", "DELETE_INVENTORY", "TRANSACTION_ID");
            transDef.AddColumn("TRANSACTION_ID", typeof(int));
        }

        /// <summary>
        /// Scratch dataset that is cleared and refilled for each saved ID. It is created in
        /// OnBeforeSave and disposed in OnAfterSave, so Transact only works between those two
        /// calls.
        /// </summary>
        DataSet workDataSet;
        /// <summary>
        /// Collects one piece input row per piece-tracked inventory row through
        /// PreparePieceTracking, and is saved once in OnAfterSave after Transact finishes.
        /// </summary>
        _PieceTracking pieceTracking;
        /// <summary>
        /// Shared by BackoutTrace to drop inventory trace records for each deleted row.
        /// </summary>
        Utility utility = new Utility();

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            // Open connection to VMFG
            pieceTracking = new _PieceTracking(this.DatabaseInstanceName);
            // Must be prepared here because PreparePieceTracking calls NewInputRow on it while
            // Transact runs.
            pieceTracking.Prepare();

            // Prepare a dataset
            workDataSet = new DataSet();
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // All deletes run before pieceTracking.Save so the piece rows queued for every deleted
            // transaction are saved together. If Transact throws, the save and the disposals below
            // do not run.
            Transact(dataSet);

            // Save piece changes
            pieceTracking.Save();

            // Clean up changes
            dataSet.AcceptChanges();

            // Close db connections
            if (pieceTracking != null)
            {
                pieceTracking.Dispose();
            }

            // Clean up workDataSet
            if (workDataSet != null)
            {
                workDataSet.Dispose();
            }
        }

        /// <summary>
        /// Visits saved IDs in ascending order. Each returned row goes through ValidateDelete,
        /// PreparePieceTracking, BackoutTrace, the supply link adjustment and Delete, in that
        /// order, so a row that fails validation is not changed at all.
        /// </summary>
        private void Transact(DataSet dataSet)
        {
            Query query = NewQuery();
            Updater updater = null;

            query.Prepare(
                "select TRANSACTION_ID, WORKORDER_TYPE,HEIGHT,DIMENSIONS_UM,TRANSFER_TRANS_ID, " +
                "XFER_IN_TRANSIT,IBT_ID,IBT_LINE_NO,GL_ADJ_ACCT_ID,WORKORDER_BASE_ID,WORKORDER_LOT_ID, " +
                "WORKORDER_SPLIT_ID,WORKORDER_SUB_ID,OPERATION_SEQ_NO,REQ_PIECE_NO,CUST_ORDER_ID, " +
                "CUST_ORDER_LINE_NO,PURC_ORDER_ID,PURC_ORDER_LINE_NO,PART_ID,TYPE,CLASS,QTY,COSTED_QTY, " +
                "TRANSACTION_DATE,WAREHOUSE_ID,LOCATION_ID,DESCRIPTION,USER_ID,POSTING_CANDIDATE,ADJ_REASON_ID, " +
                "ACT_MATERIAL_COST,ACT_LABOR_COST,ACT_BURDEN_COST,ACT_SERVICE_COST,CREATE_DATE, " +
                "ADD_BURDEN,PIECE_COUNT,LENGTH,WIDTH " +
                "from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ? or TRANSFER_TRANS_ID = ?");

            // Loop thru all rows saved
            foreach (DataRow savedRow in dataSet.Tables[0].Select(null, "TRANSACTION_ID ASC"))
            {
                DataRow dataRow = (DataRow)savedRow;

                // Clear work dataset of extra rows
                workDataSet.Clear();

                // Fill the dataset with the source rows
                int transID = dataRow.ToInt32("TRANSACTION_ID");
                // The same ID binds both placeholders. For example, ID 500 matches row 500 and
                // also any row whose TRANSFER_TRANS_ID is 500, so the linked side of a transfer is
                // deleted too.
                query.Parameters[0] = transID;
                query.Parameters[1] = transID;
                query.FillDataSet(workDataSet, "INVENTORY_TRANS");

                // Ensure at least one row was returned
                if (workDataSet.Tables["INVENTORY_TRANS"].Rows.Count == 0)
                {
                    // An ID with no matching row stops the whole save, including IDs that sort
                    // after it.
                    throw new UserException(this, "InventoryTransNotFound", transID);
                }

                // Loop thru the datarows returned
                foreach (DataRow returnedRow in ((DataTable)workDataSet.Tables["INVENTORY_TRANS"]).Rows)
                {
                    DataRow inventoryTransRow = (DataRow)returnedRow;

                    // When this throws, updates already executed for earlier rows in the same save
                    // have been sent, but nothing has been done yet to this row.
                    ValidateDelete(inventoryTransRow);
                    PreparePieceTracking(inventoryTransRow);
                    BackoutTrace(inventoryTransRow);

                    // Reverse req cant_issue qty adjustment on supply link for the material issue requirement (specific to this issue trans)
                    if (inventoryTransRow.ToString("CLASS").Equals("I") &&
                        inventoryTransRow.ToString("TYPE").Equals("O") &&
                        !inventoryTransRow.IsNull("REQ_PIECE_NO"))
                    {
                        // This branch applies only to issue rows with CLASS I, TYPE O and a
                        // REQ_PIECE_NO. Their quantity is taken back off the demand supply link,
                        // which is keyed by the work order IDs, the operation sequence and the
                        // piece number.
                        decimal qty = inventoryTransRow.ToDecimal("QTY");
                        decimal issuedQty = 0;
                        Query supplyLinkQuery = NewQuery();
                        supplyLinkQuery.Prepare("select ISSUED_QTY from VMFG.DEMAND_SUPPLY_LINK where DEMAND_BASE_ID = ? and DEMAND_LOT_ID = ? and DEMAND_SPLIT_ID = ? and DEMAND_SUB_ID = ? and DEMAND_SEQ_NO = ? and DEMAND_NO = ?");
                        supplyLinkQuery.Parameters[0] = inventoryTransRow["WORKORDER_BASE_ID"];
                        supplyLinkQuery.Parameters[1] = inventoryTransRow["WORKORDER_LOT_ID"];
                        supplyLinkQuery.Parameters[2] = inventoryTransRow["WORKORDER_SPLIT_ID"];
                        supplyLinkQuery.Parameters[3] = inventoryTransRow["WORKORDER_SUB_ID"];
                        supplyLinkQuery.Parameters[4] = inventoryTransRow["OPERATION_SEQ_NO"];
                        supplyLinkQuery.Parameters[5] = inventoryTransRow["REQ_PIECE_NO"];
                        supplyLinkQuery.Execute();
                        // When no link row exists, issuedQty stays 0, and the update below matches
                        // no row.
                        if (supplyLinkQuery.Read())
                        {
                            issuedQty = supplyLinkQuery.ToDecimal("ISSUED_QTY");
                        }
                        supplyLinkQuery.Dispose();
                        updater = NewUpdater("VMFG", "DEMAND_SUPPLY_LINK");
                        updater.Prepare("update DEMAND_SUPPLY_LINK set ISSUED_QTY = ? where DEMAND_BASE_ID = ? and DEMAND_LOT_ID = ? and DEMAND_SPLIT_ID = ? and DEMAND_SUB_ID = ? and DEMAND_SEQ_NO = ? and DEMAND_NO = ?");
                        // For example, with ISSUED_QTY 10 and an issue QTY of 4, the update writes
                        // 6.
                        updater.Parameters[0] = issuedQty - qty;
                        updater.Parameters[1] = inventoryTransRow["WORKORDER_BASE_ID"];
                        updater.Parameters[2] = inventoryTransRow["WORKORDER_LOT_ID"];
                        updater.Parameters[3] = inventoryTransRow["WORKORDER_SPLIT_ID"];
                        updater.Parameters[4] = inventoryTransRow["WORKORDER_SUB_ID"];
                        updater.Parameters[5] = inventoryTransRow["OPERATION_SEQ_NO"];
                        updater.Parameters[6] = inventoryTransRow["REQ_PIECE_NO"];
                        updater.Execute();
                        updater.Close();
                    }

                    // Delete comes last, after the trace and the supply link have been handled for
                    // this row.
                    Delete(inventoryTransRow);
                }
            }

            // Clean up updater
            query.Dispose();
            // updater is still null here when no row took the supply link branch.
            if (updater != null)
            {
                updater.Dispose();
            }
        }

        /// <summary>
        /// Refuses the delete in four cases: a posted transaction, a part whose STATUS is O, a row
        /// linked to a customer order, or a row linked to a purchase order. An empty PART_ID skips
        /// the part check. A part that is not found leaves partStatus empty, so that check passes.
        /// </summary>
        private void ValidateDelete(DataRow dataRow)
        {
            Utility utility = new Utility();

            // Do not delete posted transactions
            int transID = dataRow.ToInt32("TRANSACTION_ID");
            // A posted transaction cannot be removed; the check passes the transaction ID with the
            // INVENTORY kind.
            if (utility.TransactionHasBeenPosted("INVENTORY", transID, true, this))
            {
                throw new UserException(this, "DeleteInventoryPostedNoDelete", transID);
            }

            // Do not delete transactions for obsolete parts
            string partID = dataRow.ToString("PART_ID");
            string partStatus = "";
            Query query = NewQuery();
            if (partID.Length > 0)
            {
                try
                {
                    query.Prepare("select STATUS from VMFG.PART where ID = ?");
                    query.Parameters[0] = partID;
                    query.Execute();
                    if (query.Read())
                    {
                        partStatus = query.ToString("STATUS");
                    }
                }
                finally
                {
                    query.Dispose();
                }
                // Only the status code O blocks the delete; any other status or a missing part
                // allows it.
                if (partStatus.Equals("O"))
                {
                    throw new UserException(this, "ObsoletePartDeleteNotAllowed", partID);
                }
            }

            // Do not delete c/o 
            if (!dataRow.IsNull("CUST_ORDER_ID"))
            {
                // Any non-null CUST_ORDER_ID blocks the delete, whatever its value.
                throw new UserException(this, "DeleteInventoryLinkedToCoNoDelete", transID, dataRow.ToString("CUST_ORDER_ID"));
            }

            // Do not delete p/o 
            if (!dataRow.IsNull("PURC_ORDER_ID"))
            {
                throw new UserException(this, "DeleteInventoryLinkedToCoNoDelete", transID, dataRow.ToString("PURC_ORDER_ID"));
            }
        }

        /// <summary>
        /// Drops the inventory trace for this transaction ID and class through the shared utility
        /// instance.
        /// </summary>
        private void BackoutTrace(DataRow dataRow)
        {
            int transID = dataRow.ToInt32("TRANSACTION_ID");
            string transClass = dataRow.ToString("CLASS");
            utility.DropInventoryTrace(transID, transClass, this);
        }

        private void PreparePieceTracking(DataRow inventoryRow)
        {
            // Exit if no pieces tracked
            int pieceCount = inventoryRow.ToInt32("PIECE_COUNT");
            if (pieceCount <= 0)
            {
                return;
            }

            // Set inventory tran id
            int inID = inventoryRow.ToInt32("TRANSACTION_ID");

            // Determine whether record is inbound or outbound
            bool outbound = false;
            string transType = inventoryRow.ToString("TYPE");
            if (transType.Equals("I"))
            {
                outbound = true;
            }
            else if (transType.Equals("O"))
            {
                outbound = false;
            }

            // Prepare the piece transaction row
            DataRow pieceRow = pieceTracking.NewInputRow(inID);
            // Copies the part, location, count and dimensions from the deleted row so the piece
            // input row describes the same pieces.
            pieceRow["PART_ID"] = inventoryRow["PART_ID"];
            pieceRow["WAREHOUSE_ID"] = inventoryRow["WAREHOUSE_ID"];
            pieceRow["LOCATION_ID"] = inventoryRow["LOCATION_ID"];
            pieceRow["PIECE_COUNT"] = pieceCount;
            pieceRow["LENGTH"] = inventoryRow["LENGTH"];
            pieceRow["WIDTH"] = inventoryRow["WIDTH"];
            pieceRow["HEIGHT"] = inventoryRow["HEIGHT"];
            pieceRow["DIMENSIONS_UM"] = inventoryRow["DIMENSIONS_UM"];
            pieceRow["OUTBOUND"] = outbound;
            //don't need to look for lot number because original lot number can be different than original lot number for the delete transaction.
        }

        /// <summary>
        /// Removes the distribution rows where this transaction is on the in side or the out side,
        /// then its currency, average and balance rows, and finally the INVENTORY_TRANS row itself,
        /// so dependent rows go before the parent row.
        /// </summary>
        private void Delete(DataRow dataRow)
        {
            int transID = dataRow.ToInt32("TRANSACTION_ID");
            Updater updater = null;
            updater = NewUpdater("VMFG", "INV_TRANS_DIST");
            updater.Prepare("delete from INV_TRANS_DIST where IN_TRANS_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            updater = NewUpdater("VMFG", "INV_TRANS_DIST");
            updater.Prepare("delete from INV_TRANS_DIST where OUT_TRANS_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            updater = NewUpdater("VMFG", "INV_TRANS_CURR");
            updater.Prepare("delete from INV_TRANS_CURR where TRANSACTION_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            updater = NewUpdater("VMFG", "INV_TRANS_AVE");
            updater.Prepare("delete from INV_TRANS_AVE where TRANSACTION_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            updater = NewUpdater("VMFG", "INVENTORY_BALANCE");
            updater.Prepare("delete from INVENTORY_BALANCE where TRANSACTION_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            // This last delete is made only after all the dependent tables above have been cleared
            // for this ID.
            updater = NewUpdater("VMFG", "INVENTORY_TRANS");
            updater.Prepare("delete from INVENTORY_TRANS where TRANSACTION_ID = ?");
            updater.Parameters[0] = transID;
            updater.Execute();
            updater.Close();
            if (updater != null)
            {
                updater.Dispose();
                updater = null;
            }
        }
    }
}
