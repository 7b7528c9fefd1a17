/*
 * Keeps INV_PIECES counts in step with each saved row, keyed by part, warehouse, location, unit
 * and exact length, width and height. OnBeforeSave prepares one select and three statements
 * (insert, update, delete) in fields that SavePieceTrack reuses for every row, so it must run
 * before OnAfterSave. For each row, the select fills workDataSet, PiecesExist looks for matching
 * dimensions, and the row then inserts a new piece row or writes a new absolute QTY. OnAfterSave
 * runs all of this only after every row is saved, then accepts the changes and disposes the
 * prepared objects.
 */
namespace Bridevel.Vmfg.Inventory
{
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Keeps per-dimension piece counts in INV_PIECES: inbound rows add pieces, outbound rows
    /// remove them, and rows whose count falls below 1 are deleted at the end.
    /// </summary>
    internal class _PieceTrackingDataTransaction : DataTransaction
    {
        /// <summary>
        /// Prepared once per save and given new parameters for each row; its results go into
        /// workDataSet under the table name INV_PIECES.
        /// </summary>
        private Query pieceTrackQuery;
        /// <summary>
        /// Insert for a dimension set with no piece row yet; it is used only by inbound rows.
        /// </summary>
        private Updater updaterPieceTrack1;
        /// <summary>
        /// Update that sets QTY to a value computed in memory, not by adding in SQL, so it relies
        /// on the count read just before it.
        /// </summary>
        private Updater updaterPieceTrack2;
        private Updater updaterPieceTrack3;
        /// <summary>
        /// Created with the instance and reused for every row, cleared each time, and disposed at
        /// the end of OnAfterSave.
        /// </summary>
        private DataSet workDataSet = new DataSet();

        public _PieceTrackingDataTransaction()
        {
            // ENTRY_NO is the declared key, and SavePieceTrack also uses it to order the rows.
            TableDefinition table = this.DeclareTransaction("VMFG", "_PIECE_TRACKING", new string[] { 
                "ENTRY_NO"
             });
            table.AddColumn("ENTRY_NO", typeof(int));
            table.AddColumn("PART_ID", typeof(string));
            table.AddColumn("WAREHOUSE_ID", typeof(string));
            table.AddColumn("LOCATION_ID", typeof(string));
            // PIECE_COUNT is a count of pieces, not a signed value; OUTBOUND decides whether it is
            // added or removed.
            table.AddColumn("PIECE_COUNT", typeof(int));
            table.AddColumn("LENGTH", typeof(decimal));
            table.AddColumn("WIDTH", typeof(decimal));
            table.AddColumn("HEIGHT", typeof(decimal));
            table.AddColumn("DIMENSIONS_UM", typeof(string));
            table.AddColumn("OUTBOUND", typeof(bool));
        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            Dbms.GetInstanceInfo(base.databaseInstanceName);
            this.pieceTrackQuery = base.NewQuery();
            // The select narrows rows only by part, warehouse, location and unit. PiecesExist then
            // matches the exact length, width and height in memory.
            this.pieceTrackQuery.Prepare("select  PART_ID,LENGTH,WIDTH,HEIGHT,WAREHOUSE_ID,LOCATION_ID,DIMENSIONS_UM,QTY " + " from VMFG.INV_PIECES where " + " PART_ID = ? and " + "WAREHOUSE_ID = ? and " + "LOCATION_ID = ? " + " and  DIMENSIONS_UM = ?");
            this.updaterPieceTrack1 = base.NewUpdater("INV_PIECES");
            // Parameter order is PART_ID, LENGTH, WIDTH, HEIGHT, WAREHOUSE_ID, LOCATION_ID,
            // DIMENSIONS_UM, QTY, which the indexes 0 to 7 in SavePieceTrack follow.
            this.updaterPieceTrack1.Prepare("insert into INV_PIECES " + " (PART_ID, LENGTH, WIDTH, HEIGHT, WAREHOUSE_ID, LOCATION_ID, DIMENSIONS_UM, QTY)");
            this.updaterPieceTrack2 = base.NewUpdater("INV_PIECES");
            // Parameter 0 is the new QTY; parameters 1 to 7 follow the where clause, so the key
            // order here differs from the insert.
            this.updaterPieceTrack2.Prepare("update INV_PIECES set " + " QTY = ?" + " where PART_ID = ?" + " and WAREHOUSE_ID = ?" + " and LOCATION_ID = ?" + " and DIMENSIONS_UM = ?" + " and LENGTH = ?" + " and WIDTH = ?" + " and HEIGHT = ?");
            this.updaterPieceTrack3 = base.NewUpdater("INV_PIECES");
            this.updaterPieceTrack3.Prepare("delete from INV_PIECES where QTY < 1 ");
        }

        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // If SavePieceTrack throws, the exception leaves this method before AcceptChanges
            // runs.
            this.SavePieceTrack(dataSet);
            dataSet.AcceptChanges();
            if (this.pieceTrackQuery != null)
            {
                this.pieceTrackQuery.Dispose();
            }
            if (this.updaterPieceTrack1 != null)
            {
                this.updaterPieceTrack1.Dispose();
            }
            if (this.updaterPieceTrack2 != null)
            {
                this.updaterPieceTrack2.Dispose();
            }
            if (this.updaterPieceTrack3 != null)
            {
                this.updaterPieceTrack3.Dispose();
            }
            if (this.workDataSet != null)
            {
                this.workDataSet.Dispose();
            }
        }

        /// <summary>
        /// Returns the QTY of the first row with exactly equal dimensions. Decimal equality ignores
        /// trailing zeros, so 2.50 matches 2.5. An empty table gives false with a count of 0.
        /// </summary>
        private bool PiecesExist(DataSet workDataSet, decimal length, decimal width, decimal height, out int existingPieceCount)
        {
            existingPieceCount = 0;
            if (workDataSet.Tables["INV_PIECES"].Rows.Count == 0)
            {
                return false;
            }
            foreach (Bridevel.Data.DataRow row in workDataSet.Tables["INV_PIECES"].Rows)
            {
                decimal rowLength = row.ToDecimal("LENGTH");
                decimal rowWidth = row.ToDecimal("WIDTH");
                decimal rowHeight = row.ToDecimal("HEIGHT");
                // The first row with equal dimensions wins; the query's units already match, so
                // only the three sizes are compared.
                if (((rowLength == length) && (rowWidth == width)) && (rowHeight == height))
                {
                    existingPieceCount = row.ToInt32("QTY");
                    return true;
                }
            }
            return false;
        }

        private void SavePieceTrack(DataSet pieceTracking)
        {
            // Rows run in ENTRY_NO order, and each row queries again, so it sees counts written by
            // earlier rows. For example, on an empty location an inbound 3 followed by an outbound
            // 2 inserts 3 and then updates the count to 1.
            foreach (System.Data.DataRow row in pieceTracking.Tables[0].Select(null, "ENTRY_NO ASC"))
            {
                Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)row;
                string partId = dataRow.ToString("PART_ID");
                string warehouseId = dataRow.ToString("WAREHOUSE_ID");
                string locationId = dataRow.ToString("LOCATION_ID");
                decimal length = dataRow.ToDecimal("LENGTH");
                decimal width = dataRow.ToDecimal("WIDTH");
                decimal height = dataRow.ToDecimal("HEIGHT");
                string dimensionsUm = dataRow.ToString("DIMENSIONS_UM");
                int pieceCount = dataRow.ToInt32("PIECE_COUNT");
                int existingPieceCount = 0;
                bool outbound = dataRow.ToBoolean("OUTBOUND");
                // The work set is cleared before each row, so the match is made only against this
                // row's part, location and unit.
                this.workDataSet.Clear();
                this.pieceTrackQuery.Parameters[0] = partId;
                this.pieceTrackQuery.Parameters[1] = warehouseId;
                this.pieceTrackQuery.Parameters[2] = locationId;
                this.pieceTrackQuery.Parameters[3] = dimensionsUm;
                // The table name must be INV_PIECES, because PiecesExist reads the table by that
                // name.
                this.pieceTrackQuery.FillDataSet(this.workDataSet, "INV_PIECES");
                bool piecesExist = this.PiecesExist(this.workDataSet, length, width, height, out existingPieceCount);
                // Inbound rows never throw here; a new dimension set simply gets its own piece
                // row.
                if (!outbound)
                {
                    if (!piecesExist)
                    {
                        // The new row's QTY is this row's PIECE_COUNT as given.
                        this.updaterPieceTrack1.Parameters[0] = partId;
                        this.updaterPieceTrack1.Parameters[1] = length;
                        this.updaterPieceTrack1.Parameters[2] = width;
                        this.updaterPieceTrack1.Parameters[3] = height;
                        this.updaterPieceTrack1.Parameters[4] = warehouseId;
                        this.updaterPieceTrack1.Parameters[5] = locationId;
                        this.updaterPieceTrack1.Parameters[6] = dimensionsUm;
                        this.updaterPieceTrack1.Parameters[7] = pieceCount;
                        this.updaterPieceTrack1.Execute();
                    }
                    else
                    {
                        // Inbound rows add to the existing count. For example, 4 existing plus 3
                        // gives an update to 7.
                        this.updaterPieceTrack2.Parameters[0] = existingPieceCount + pieceCount;
                        this.updaterPieceTrack2.Parameters[1] = partId;
                        this.updaterPieceTrack2.Parameters[2] = warehouseId;
                        this.updaterPieceTrack2.Parameters[3] = locationId;
                        this.updaterPieceTrack2.Parameters[4] = dimensionsUm;
                        this.updaterPieceTrack2.Parameters[5] = length;
                        this.updaterPieceTrack2.Parameters[6] = width;
                        this.updaterPieceTrack2.Parameters[7] = height;
                        this.updaterPieceTrack2.Execute();
                    }
                }
                else
                {
                    // Outbound rows must find a matching piece row with at least as many pieces.
                    // For example, 4 existing minus 3 leaves 1, while taking 5 from 4 throws.
                    if (!piecesExist)
                    {
                        // Throws when no row matches this part, location, unit and all three
                        // sizes; the message carries the dimensions that were looked up.
                        throw new UserException(this, "PieceTrackingNoPiecesFound", new object[] { warehouseId, locationId, partId, length, width, height });
                    }
                    // An equal count is allowed: taking 4 from 4 passes and writes 0.
                    if (pieceCount > existingPieceCount)
                    {
                        throw new UserException(this, "PieceTrackingNotEnoughPieces", new object[] { warehouseId, locationId, partId, length, width, height });
                    }
                    // Taking every piece leaves a count of 0. The row stays until the final
                    // delete.
                    this.updaterPieceTrack2.Parameters[0] = existingPieceCount - pieceCount;
                    this.updaterPieceTrack2.Parameters[1] = partId;
                    this.updaterPieceTrack2.Parameters[2] = warehouseId;
                    this.updaterPieceTrack2.Parameters[3] = locationId;
                    this.updaterPieceTrack2.Parameters[4] = dimensionsUm;
                    this.updaterPieceTrack2.Parameters[5] = length;
                    this.updaterPieceTrack2.Parameters[6] = width;
                    this.updaterPieceTrack2.Parameters[7] = height;
                    this.updaterPieceTrack2.Execute();
                }
            }
            // Runs once after all rows. It removes every INV_PIECES row with QTY below 1,
            // including rows this save did not touch.
            this.updaterPieceTrack3.Execute();
        }
    }
}
