/*
 * Records receipts of purchased goods and services against purchase orders and writes the related
 * receiver, inventory, service, delivery-schedule and currency rows. Transact takes each RECEIPT
 * header row in order ID order and passes it to Receive. Receive loads the order, then either
 * validates the submitted lines or, with RECEIVE_ALL, rebuilds them from the open order lines. It
 * then collects demand links per line and calls SaveReceipt to write everything and possibly close
 * the order. The save hooks must run in sequence: OnBeforeSave builds per-save helpers,
 * OnAfterSave prepares the shared statements, transacts, flushes and disposes, and
 * OnAfterSaveCommitted runs average costing on the collected inventory transaction IDs.
 */
using System;
using System.Collections;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using System.Collections.Generic;
namespace Bridevel.Vmfg.Purchasing {
	
	/// <summary>
	/// Business logic corresponding to VMFG.RECEIPT.xml DataTransaction definition.
	/// </summary>
	public class ReceiptDataTransaction : DataTransaction {
		 
		#region Private Variables
		/// <summary>
		/// Assigned in SetWarehouseLocation each time a part's default warehouse and location are
		/// looked up. OnAfterSave disposes the instance this field holds at that point.
		/// </summary>
		private GetPartDefaultWhseLoc getPartDefaultWhseLoc = null;
     
		/// <summary>
		/// Database instance details, fetched in OnBeforeSave. Its UserID is the fallback when the
		/// header has no USER_ID, and it is the user written on service receipts.
		/// </summary>
		private Instance instance;
		/// <summary>
		/// Set per order in Receive from the loaded PURC_LINE_DEL rows. Validate, PopulateDSLLinks
		/// and SaveReceipt all branch on it.
		/// </summary>
		private bool orderHasDelSched;
		/// <summary>
		/// Set per order in Receive. When true, Validate insists on at least one TRACE row, and
		/// Receive rejects RECEIVE_ALL.
		/// </summary>
		private bool orderHasTracedParts;
		/// <summary>
		/// Receiver line counter. SaveReceipt resets it to 0 for each receiver and increments it
		/// before each line, so lines are numbered from 1. PreparePieceTrack also uses it as the
		/// piece-tracking entry number.
		/// </summary>
		private int receiverLineNo; 
		/// <summary>
		/// Written by GetReceiptSellRate and read right after each call. It falls back to 1.0 when
		/// no exchange rate row is found, so prices pass through unchanged.
		/// </summary>
		private decimal receiverSellRate = 1.0m;
		/// <summary>
		/// Per-save application globals. StandardCosting chooses between the two costing formulas,
		/// and SaveInvTransCurr overwrites EntityID with each order's entity.
		/// </summary>
		private ApplGlobal applGlobal;
		/// <summary>
		/// Buffers trace entries across the whole save. OnAfterSave flushes it with Save only after
		/// every order has been transacted.
		/// </summary>
		private _Trace trace = null;
		/// <summary>
		/// Incremented before each new trace input entry. Entries therefore get distinct numbers
		/// across all lines and orders of one save.
		/// </summary>
		private int traceEntryNo;
		/// <summary>
		/// Buffers piece-tracking entries across the save. Like the trace helper, it is flushed
		/// once in OnAfterSave.
		/// </summary>
		private _PieceTracking pieceTracking = null;
		private DataTable traceTable = null;
        /// <summary>
        /// Scratch holder for the demand-link table most recently fetched in PopulateDSLLinks.
        /// </summary>
        private DataTable dtDemandLinks;
        /// <summary>
        /// Rebuilt for every order. It holds one tagged demand-link table per receipt line, and
        /// SaveReceiptTrans reads it.
        /// </summary>
        private DataSet dsDemandLinks;
		/// <summary>
		/// Maps a purchase-order line number to its running received quantity. LoadPurchaseOrder
		/// seeds it, and SetPurchaseOrderStatus adds this receipt to decide whether the order is
		/// complete.
		/// </summary>
		private Hashtable lineTotReceivedHash = new Hashtable();
        /// <summary>
        /// The order currently being received. It is replaced for each header row by
        /// LoadPurchaseOrder.
        /// </summary>
        private PurchaseOrder purchaseOrder;
        private DataSet purcOrderDataSet;
        /// <summary>
        /// Inventory transaction IDs written during this save. OnBeforeSave clears it, and
        /// OnAfterSaveCommitted costs each entry.
        /// </summary>
        private List<int> transactionIDs = new List<int>();
        /// <summary>
        /// Scratch dataset that SaveServiceTrans fills with service links and open dispatch lines.
        /// </summary>
        private DataSet workDataSet;

        /// <summary>
        /// Statements created once per save by PrepareQueries and PrepareUpdaters in OnAfterSave.
        /// They are reused for every order and line, so only their parameters change between
        /// executions.
        /// </summary>
        private Query queryRequirement;
        private Query queryDslOperation;
		private Query queryPartLocation;
        private Query queryServiceDispLine;
		private Query queryPurcLineDel;
		private Updater updaterInvRecDist;
		private Updater updaterInvTrans1;
		private Updater updaterInvTrans2;
		private Updater updaterPurcOrderLine;
		private Updater updaterPurcLineDel;
        private Updater updaterPurchaseOrder;
		private Updater updaterReceiverLine;
        private Updater updaterInvTransDist;
		private Updater updaterServiceReceipt;
		private Updater updaterServiceRcvrDisp;
		private Updater updaterReceiverLineDel;
		private Updater updaterReceiver;
		/// <summary>
		/// Current user, warehouse, location and date. SaveReceipt and SaveReceiptTrans set them
		/// per header or line, and the insert methods read them instead of taking parameters.
		/// </summary>
		private string userID = "";
		private string warehouseID = "";
		private string locationID = "";
		/// <summary>
		/// Starts as today. SaveReceipt replaces it only when the header row supplies
		/// TRANSACTION_DATE.
		/// </summary>
		private DateTime transactionDate = DateTime.Today;

		/// <summary>
		/// This is the default constructor for this DataTransaction.
		/// </summary>
		public ReceiptDataTransaction() {          
			// Declares the input schema. A RECEIPT header is keyed by order ID. Its RECEIPT_LINE
			// children are keyed by order and line, and each line has DEL_SCHED_LINE and TRACE
			// children. The methods below read these columns by name.
			TableDefinition tableDef1 = base.DeclareTransaction("VMFG","RECEIPT", new string[] {
																			  "PURC_ORDER_ID"
																		  });
			tableDef1.AddColumn("PURC_ORDER_ID",typeof(string));
			tableDef1.AddColumn("TRANSACTION_DATE",typeof(DateTime));
			tableDef1.AddColumn("RECEIVER_ID",typeof(string));
			tableDef1.AddColumn("RECEIVE_ALL",typeof(bool));
			tableDef1.AddColumn("FREE_ON_BOARD",typeof(string));
			tableDef1.AddColumn("SHIP_VIA",typeof(string));
			tableDef1.AddColumn("CLOSE_SHORT",typeof(bool));
			tableDef1.AddColumn("USER_ID",typeof(string));
			tableDef1.AddColumn("SITE_ID",typeof(string));
			// Joins SITE on SITE_ID = ID and exposes ENTITY_ID and SITE_NAME as "SITE:..."
			// columns, which LoadApplicationGlobal reads. An unknown site reports the SiteNotFound
			// message.
			RelatedTableDefinition relTableDef1 = tableDef1.AddRelatedTable("SITE", "VMFG", "SITE", "SITE_ID", "ID", new string[] {
																					"ENTITY_ID",
																					"SITE_NAME"
																				});
			relTableDef1.NotFoundErrorMessageName = "SiteNotFound";
		 
			// USER_QTY is in the purchase unit and STOCK_QTY in the part's stock unit. Validate,
			// Populate and SaveReceipt derive STOCK_QTY, so any caller-supplied value is
			// overwritten.
			TableDefinition tableDef2 = tableDef1.AddChildTable("RECEIPT_LINE",new string[] {
																			  "PURC_ORDER_ID",
																			  "PURC_ORDER_LINE_NO"
																		  });
			tableDef2.AddColumn("PURC_ORDER_ID",typeof(string));
			tableDef2.AddColumn("PURC_ORDER_LINE_NO",typeof(int));
			tableDef2.AddColumn("USER_QTY",typeof(decimal));
			tableDef2.AddColumn("STOCK_QTY",typeof(decimal));
			tableDef2.AddColumn("RECEIVE_TO_INSP",typeof(bool));
			tableDef2.AddColumn("PIECE_COUNT",typeof(int));
			tableDef2.AddColumn("LENGTH",typeof(decimal));
			tableDef2.AddColumn("WIDTH",typeof(decimal));
			tableDef2.AddColumn("HEIGHT",typeof(decimal));
			tableDef2.AddColumn("LOCATION_ID",typeof(string));
			tableDef2.AddColumn("WAREHOUSE_ID",typeof(string));
			tableDef2.AddColumn("HTS_CODE",typeof(string));
			tableDef2.AddColumn("INSPECT_QTY",typeof(decimal));
		 
			// Splits a receipt line across delivery schedule lines. On a scheduled line, these
			// rows replace the line's own quantity with their sum.
			TableDefinition tableDef3 = tableDef2.AddChildTable("DEL_SCHED_LINE",new string[] {
																			  "PURC_ORDER_ID",
																			  "PURC_ORDER_LINE_NO",
																			  "DEL_SCHED_LINE_NO"
																		  });
			tableDef3.AddColumn("PURC_ORDER_ID",typeof(string));
			tableDef3.AddColumn("PURC_ORDER_LINE_NO",typeof(int));
			tableDef3.AddColumn("DEL_SCHED_LINE_NO",typeof(int));
			tableDef3.AddColumn("USER_QTY",typeof(decimal));
			tableDef3.AddColumn("PIECE_COUNT",typeof(int));
			tableDef3.AddColumn("STOCK_QTY",typeof(decimal));
		 
			// Lot, serial and property data. PrepareTrace copies each row into a trace detail and
			// caps each QTY at the quantity still unassigned.
			TableDefinition tableDef4 = tableDef2.AddChildTable("TRACE",new string[] {
																			  "PURC_ORDER_ID",
																			  "PURC_ORDER_LINE_NO",
																			  "TRACE_ID"
																		  });
			tableDef4.AddColumn("PURC_ORDER_ID",typeof(string));
			tableDef4.AddColumn("PURC_ORDER_LINE_NO",typeof(int));
			tableDef4.AddColumn("TRACE_ID",typeof(string));
			tableDef4.AddColumn("ALPHA_PROPERTY_1",typeof(string));
			tableDef4.AddColumn("ALPHA_PROPERTY_2",typeof(string));
			tableDef4.AddColumn("ALPHA_PROPERTY_3",typeof(string));
			tableDef4.AddColumn("ALPHA_PROPERTY_4",typeof(string));
			tableDef4.AddColumn("ALPHA_PROPERTY_5",typeof(string));
			tableDef4.AddColumn("NUMERIC_PROPERTY_1",typeof(decimal));
			tableDef4.AddColumn("NUMERIC_PROPERTY_2",typeof(decimal));
			tableDef4.AddColumn("NUMERIC_PROPERTY_3",typeof(decimal));
			tableDef4.AddColumn("NUMERIC_PROPERTY_4",typeof(decimal));
			tableDef4.AddColumn("NUMERIC_PROPERTY_5",typeof(decimal));
			tableDef4.AddColumn("EXPIRATION_DATE",typeof(DateTime));
			tableDef4.AddColumn("QTY",typeof(decimal));
			tableDef4.AddColumn("COMMENTS",typeof(string));
			tableDef4.AddColumn("DISP_IN_QTY",typeof(decimal));
			tableDef4.AddColumn("DISP_OUT_QTY",typeof(decimal));
			tableDef4.AddColumn("UNAVAILABLE_QTY",typeof(decimal));
			tableDef4.AddColumn("OWNER_ID",typeof(string));
			tableDef4.AddColumn("LOT_ID",typeof(string));
			tableDef4.AddColumn("SERIAL_ID",typeof(string));
			tableDef4.AddColumn("COMMITTED_QTY",typeof(decimal));
			tableDef4.AddColumn("PRODUCTION_DATE",typeof(DateTime));
			tableDef4.AddColumn("RECEIVE_BY_DATE",typeof(DateTime));
			tableDef4.AddColumn("AVAILABLE_DATE",typeof(DateTime));
			tableDef4.AddColumn("SHIP_BY_DATE",typeof(DateTime));

		}

		#endregion

		#region Event Hooks
        /// <summary>
        /// Runs before any row is saved. Everything OnAfterSave relies on is built here: the
        /// instance, the globals and the prepared trace and piece-tracking helpers. IDs left from
        /// an earlier save are dropped.
        /// </summary>
        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet) {
            base.OnBeforeSave(dataSet);

            //Add any logic to be executed before this object is saved.
            this.transactionIDs.Clear();

            instance = Dbms.GetInstanceInfo(this.databaseInstanceName);
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            // Only the first header row is passed, so a save with several orders loads the globals
            // from that first row alone.
            Helpers.LoadApplicationGlobal((DataRow)dataSet.Tables[0].Rows[0], this.databaseInstanceName, this.applGlobal);
            trace = new _Trace(this.DatabaseInstanceName);
            // Both helpers are prepared here because PrepareTrace and PreparePieceTrack call
            // NewInputRow on them during the save.
            this.trace.Prepare();
            pieceTracking = new _PieceTracking(this.DatabaseInstanceName);
            this.pieceTracking.Prepare();
        
            // until we change the dataLogic data transaction, use a working dataset
            workDataSet = new DataSet();
        }

        protected override void OnSaveRow(string tableName, DataRow dataRow) {
            base.OnSaveRow(tableName, dataRow);

            //Add any logic to be executed after each row is saved.
        }

        /// <summary>
        /// All receipt writing happens here, after the base class has saved the input rows.
        /// Statements are prepared first, every order is transacted, the buffered helpers are
        /// flushed, and then every disposable field is released.
        /// </summary>
        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet) {
            base.OnAfterSave(dataSet);

            //Add any logic to be executed after this object is saved.

            // Prepare needs to be done after before and in save row
            this.PrepareQueries();
            this.PrepareUpdaters();

            // Do the transactions.
            this.Transact(dataSet);

            // Flush piece tracking and trace because they buffer calls and must be flushed.
            pieceTracking.Save();
            // The trace flush follows the piece-tracking flush. Both must come after Transact
            // because entries are only buffered until then.
            trace.Save();

            // Values written back into the input rows, such as RECEIVER_ID, USER_ID, FREE_ON_BOARD
            // and STOCK_QTY, are marked unchanged here.
            dataSet.AcceptChanges();

            // Each field is checked for null because fields are only assigned along some paths,
            // for example getPartDefaultWhseLoc only when a default location was needed.
            if (getPartDefaultWhseLoc != null) {
				getPartDefaultWhseLoc.Dispose();
			}
			if (trace != null) {
				trace.Dispose();
			}
			if (pieceTracking != null) {
				pieceTracking.Dispose();
			}
			if (traceTable != null) {
				traceTable.Dispose();
			}
            if (workDataSet != null) {
                workDataSet.Dispose();
            }
            if (purchaseOrder != null) {
                purchaseOrder.Dispose();
            }
            if (purcOrderDataSet != null) {
                purcOrderDataSet.Dispose();
            }
            if (dtDemandLinks != null) {
                dtDemandLinks.Dispose();
            }

            // Release prepared queries and updaters.
            if (queryRequirement != null) {
			    queryRequirement.Dispose();
            }
            if (queryDslOperation != null) {
                queryDslOperation.Dispose();
            }
            if (queryPartLocation != null) {
                queryPartLocation.Dispose();
            }
            if (queryServiceDispLine != null) {
                queryServiceDispLine.Dispose();
            }
            if (queryPurcLineDel != null) {
                queryPurcLineDel.Dispose();
            }
            if (updaterInvRecDist != null) {
                updaterInvRecDist.Dispose();
            }
            if (updaterInvTrans1 != null) {
                updaterInvTrans1.Dispose();
            }
            if (updaterInvTrans2 != null) {
                updaterInvTrans2.Dispose();
            }
            if (updaterPurcOrderLine != null) {
                updaterPurcOrderLine.Dispose();
            }
            if (updaterPurcLineDel != null) {
                updaterPurcLineDel.Dispose();
            }
            if (updaterPurchaseOrder != null) {
                updaterPurchaseOrder.Dispose();
            }
            if (updaterReceiverLine != null) {
                updaterReceiverLine.Dispose();
            }
            if (updaterInvTransDist != null) {
                updaterInvTransDist.Dispose();
            }
            if (updaterServiceReceipt != null) {
                updaterServiceReceipt.Dispose();
            }
            if (updaterServiceRcvrDisp != null) {
                updaterServiceRcvrDisp.Dispose();
            }
            if (updaterReceiverLineDel != null) {
                updaterReceiverLineDel.Dispose();
            }
            if (updaterReceiver != null) {
                updaterReceiver.Dispose();
            }
		}

        /// <summary>
        /// Average costing runs per inventory transaction after the save has committed. The first
        /// error empties the caller's dataset and throws, so later IDs are not costed.
        /// </summary>
        protected override void OnAfterSaveCommitted(Bridevel.Data.DataSet dataSet) {
            base.OnAfterSaveCommitted(dataSet);

            //Add any logic to be executed after this object is saved successfully.
            foreach (int invTransId in this.transactionIDs) {
                try {
                    // An empty message means success. Any other text becomes the exception
                    // message.
                    string errorMsg = Helpers.PerformAverageCosting(applGlobal, invTransId, this.databaseInstanceName);
                    if (errorMsg.Length > 0) {
                        dataSet.Clear();
                        throw new Exception(errorMsg);
                    }
                } catch (Exception ex) {
                    dataSet.Clear();
                    throw ex;
                }
            }
            
        }
		#endregion

        /// <summary>
        /// Resolves the entity from the joined SITE:ENTITY_ID. When that is empty and SITE_ID is
        /// set, it loads the Site directly. Loading the globals comes before setting EntityID, so
        /// the resolved entity is the value that remains.
        /// </summary>
        private void LoadApplicationGlobal(Bridevel.Data.DataRow dataRow) {
            string entityID = dataRow.ToString("SITE:ENTITY_ID");
            if (entityID.Length == 0 && dataRow.IsNotNull("SITE_ID")) {
                using (Site site = new Site(this.DatabaseInstanceName)) {
                    site.Load(dataRow.ToString("SITE_ID"));
                    if (site.Row != null) {
                        entityID = site.Row.ToString("ENTITY_ID");
                    }
                }
            }

            applGlobal.Load();
            applGlobal.EntityID = entityID;
        }
        /// <summary>
        /// Header rows are handled one at a time in ascending PURC_ORDER_ID order. Each order is
        /// fully written before the next is loaded, because the per-order fields are overwritten.
        /// </summary>
        private void Transact(DataSet dataSet) {
            System.Data.DataRow[] dataRows = dataSet.Tables[0].Select(null, "PURC_ORDER_ID ASC");
            foreach (DataRow dataRow in dataRows) {
                this.traceTable = (DataTable)dataSet.Tables["TRACE"];
                this.Receive(dataRow);
            }
        }

        /// <summary>
        /// Steps for one order. The order must be loaded first because both flags and Validate read
        /// purcOrderDataSet. Demand links are gathered after Validate because GetDemandLinks uses
        /// the STOCK_QTY that Validate computes.
        /// </summary>
        private void Receive(DataRow inputRow) {

            this.LoadPurchaseOrder(inputRow);

            orderHasDelSched = this.OrderHasDelSchedule();
            orderHasTracedParts = this.OrderHasTracedParts();

            // Receive-all is refused for scheduled or traced orders because Populate creates lines
            // without DEL_SCHED_LINE or TRACE children. Validate still checks the header and any
            // submitted lines, and Populate then replaces those lines with freshly computed ones.
            if (inputRow.ToBoolean("RECEIVE_ALL")) {
                if (orderHasDelSched) {
                    throw new UserException(this, "ReceiptPOHasDelSchedRecvAllNotAllowed", new object[] {inputRow.ToString("PURC_ORDER_ID")});
                }
                if (orderHasTracedParts) {
                    throw new UserException(this, "ReceiptPOHasTraceRecvAllNotAllowed", new object[] {inputRow.ToString("PURC_ORDER_ID")});
                }
                
                this.Validate(inputRow);
                this.Populate(inputRow);
            } else {
                this.Validate(inputRow);
            }
            // populate the demand links
            this.PopulateDSLLinks(inputRow);

            // Validate is done before demand, so that invalid records do not see to modify the remaining qty.
            this.SaveReceipt(inputRow);
        }

		/// <summary>
		/// True as soon as the loaded order has any PURC_LINE_DEL row, on any line.
		/// </summary>
		private bool OrderHasDelSchedule() {
			DataTable purcLineDelTable;
			bool orderHasDelSched; 

			purcLineDelTable = (DataTable) this.purcOrderDataSet.Tables["PURC_LINE_DEL"];
			if (purcLineDelTable.Rows.Count > 0) {
				orderHasDelSched = true;
			} else {
				orderHasDelSched = false;
			}
			return orderHasDelSched;
		}

		/// <summary>
		/// Checks whether any order line's part has a trace profile that applies to receipts at
		/// that line's site. Lines without a part are skipped. The loop stops at the first match,
		/// so only one profile needs to exist for the whole order to count as traced.
		/// </summary>
		private bool OrderHasTracedParts() {
            bool rtn = false;
            string tracePartId = string.Empty;

		    Query query = base.NewQuery();
		    // Parameters are part ID and site. A row is returned only when APPLY_TO_REC is 'Y'.
		    query.Prepare("select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ? and APPLY_TO_REC = 'Y' and SITE_ID = ? ");
		    foreach (DataRow dataRow in this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Rows) {
		        if (rtn) {
		            break;
		        }
		        if (dataRow.IsNull("VMFG:PART:ID"))
		            continue;
		        query.Parameters[0] = dataRow["VMFG:PART:ID"];
		        query.Parameters[1] = dataRow["SITE_ID"];
		        query.Execute();
		        rtn = query.Read();
		    }
		    query.CloseReader();
            return rtn;
		}

		/// <summary>
		/// Builds one demand-link table per receipt line, named "order_line" and tagged with order
		/// and line, so SaveReceiptTrans can find it. With a delivery schedule the links of all
		/// schedule rows of the line are combined.
		/// </summary>
		private void PopulateDSLLinks(DataRow inputRow) {
			this.dsDemandLinks = new DataSet();
		    this.dtDemandLinks = new DataTable();
		    DataRow[] receiptLineDataRow = inputRow.GetChildRows("RECEIPT_LINE");
			string tableName = "";
			foreach(DataRow drReceiptLine in receiptLineDataRow) {
				tableName = drReceiptLine.ToString("PURC_ORDER_ID") + "_" + drReceiptLine["PURC_ORDER_LINE_NO"].ToString();
				DataTable dtDemandLinksCopy;
                // A scheduled line gets links for supply type PD, one request per DEL_SCHED_LINE
                // row, merged into one table. Other lines use supply type PO for the whole line.
                // Validate has already rejected a scheduled line without schedule rows.
                if (orderHasDelSched && OrderLineHasDelSched(drReceiptLine)) {
					DataRow[] delSchedLineDataRow = drReceiptLine.GetChildRows("DEL_SCHED_LINE");
					DataTable schedLinks = null;
					foreach(DataRow drdel in delSchedLineDataRow) {
                        DataTable dtSched = GetDemandLinks(drdel, "PD");
                        if (schedLinks == null) {
                            schedLinks = (DataTable)dtSched.Copy();
                        } else {
                            schedLinks.Merge(dtSched);
                        }
					}
					if (schedLinks != null) {
						dtDemandLinks = schedLinks;
					}
				} else {
                    dtDemandLinks = GetDemandLinks(drReceiptLine, "PO");
				}
				// The copy is renamed "order_line" and tagged with PURC_ORDER_ID and LINE_NO.
				// SaveReceiptTrans finds it by matching those extended properties, not by name.
				dtDemandLinksCopy = new DataTable();
				dtDemandLinksCopy = (DataTable)dtDemandLinks.Copy();
				dtDemandLinksCopy.TableName = tableName;
				dtDemandLinksCopy.ExtendedProperties.Add("PURC_ORDER_ID",drReceiptLine.ToString("PURC_ORDER_ID"));
				dtDemandLinksCopy.ExtendedProperties.Add("LINE_NO",drReceiptLine["PURC_ORDER_LINE_NO"].ToString());
                this.dsDemandLinks.Tables.Add(dtDemandLinksCopy);
			}
		}

        /// <summary>
        /// Runs a GetDemandLinks transaction for the row's STOCK_QTY. PO supply is identified by
        /// order and line. PD supply also needs DEL_SCHED_LINE_NO, so only delivery-schedule rows
        /// can be passed with "PD". The returned table supplies DEMAND_TYPE, QTY_TO_BE_ISSUED,
        /// DSL_ID and the DEMAND_* keys.
        /// </summary>
        private DataTable GetDemandLinks(DataRow inputRow, string supplyType) {
            // Get inventory Qty entered from inputRow
            GetDemandLinks demadLinkForWO = new GetDemandLinks(this.DatabaseInstanceName);
            demadLinkForWO.Prepare();
            DataRow inputRowDemandLinkWO = demadLinkForWO.NewInputRow(1);

            inputRowDemandLinkWO["TRANSACTION_QTY"] = inputRow["STOCK_QTY"];
            if (supplyType.Equals("PD")) {
                inputRowDemandLinkWO["SUPPLY_TYPE"] = supplyType;
                inputRowDemandLinkWO["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
                inputRowDemandLinkWO["SUPPLY_SEQ_NO"] = inputRow["PURC_ORDER_LINE_NO"];
                inputRowDemandLinkWO["SUPPLY_NO"] = inputRow["DEL_SCHED_LINE_NO"];
            } else {
                inputRowDemandLinkWO["SUPPLY_TYPE"] = supplyType;
                inputRowDemandLinkWO["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
                inputRowDemandLinkWO["SUPPLY_SEQ_NO"] = inputRow["PURC_ORDER_LINE_NO"];
            }
            demadLinkForWO.Execute();
            return (DataTable)demadLinkForWO.Tables["DEMAND_LINKS_RESULT"];
        }

		/// <summary>
		/// Loads the order into purchaseOrder and purcOrderDataSet, which most other methods read.
		/// An empty header table raises PurcOrderNotFound.
		/// </summary>
		private void LoadPurchaseOrder(DataRow inputRow) {
			this.purchaseOrder = new PurchaseOrder(this.DatabaseInstanceName);
			this.purchaseOrder.Load(inputRow.ToString("PURC_ORDER_ID"));
			this.purcOrderDataSet = this.purchaseOrder.DataSet;

			if (this.purcOrderDataSet.Tables[0].Rows.Count == 0) {
				throw new UserException(this, "PurcOrderNotFound", new object[] {inputRow.ToString("PURC_ORDER_ID")});
			}

			decimal totalUserRcvdQty;
            // Cleared first because Hashtable.Add throws on a key already present, and the
            // previous order's line numbers would otherwise collide.
            this.lineTotReceivedHash.Clear();
			foreach (DataRow poLine in this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Rows) {
				int lineNo = poLine.ToInt32("LINE_NO");
				// Seeded from TOTAL_RECEIVED_QTY. SetPurchaseOrderStatus adds this receipt's
				// STOCK_QTY and compares the total with ORDER_QTY.
				totalUserRcvdQty = poLine.ToDecimal("TOTAL_RECEIVED_QTY");
				this.lineTotReceivedHash.Add(lineNo, totalUserRcvdQty);
			}
		}

		/// <summary>
		/// Builds receive-all lines. Submitted lines and their children are removed. Then each
		/// order line with status "A" and a positive remainder gets one new line. Example:
		/// USER_ORDER_QTY 10 and TOTAL_USR_RECD_QTY 4 give USER_QTY 6, with STOCK_QTY converted
		/// from that.
		/// </summary>
		private void Populate(DataRow inputRow) {
			DataRow receiptLineRow;
			DataRow purLineRow;
			DataTable receiverLineTable;
            decimal userOrderQty;
            decimal totalReceivedQty;
            string lineStatus;
            int lineNo;

			receiverLineTable = (DataTable) inputRow.Table.DataSet.Tables["RECEIPT_LINE"];
			// Child rows are removed before their parent line. GetChildRows returns arrays, so
			// removing rows while looping does not disturb the enumeration.
			foreach (DataRow oldReceiptLineRow in inputRow.GetChildRows("RECEIPT_LINE")) {
				foreach (DataRow childRow in oldReceiptLineRow.GetChildRows("DEL_SCHED_LINE")) {
					childRow.Table.Rows.Remove(childRow);
				}
				foreach (DataRow childRow in oldReceiptLineRow.GetChildRows("TRACE")) {
					childRow.Table.Rows.Remove(childRow);
				}
				receiverLineTable.Rows.Remove(oldReceiptLineRow);
			}
			
			foreach (DataRow dataRow in this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Rows) {

				purLineRow = dataRow;

                userOrderQty = purLineRow.ToDecimal("USER_ORDER_QTY");
                totalReceivedQty = purLineRow.ToDecimal("TOTAL_USR_RECD_QTY");
                lineStatus = purLineRow.ToString("LINE_STATUS");
                lineNo = purLineRow.ToInt32("LINE_NO");

                // Lines that are fully received, have a non-positive order quantity, or have a
                // status other than "A" are skipped entirely.
                if (userOrderQty > 0 && userOrderQty > totalReceivedQty && lineStatus.Equals("A")) {
                    // No warehouse or location is set on generated lines. SaveReceiptTrans later
                    // fills both from the part's defaults.
                    receiptLineRow = (DataRow)receiverLineTable.NewRow();
                    receiptLineRow["PURC_ORDER_ID"] = inputRow["PURC_ORDER_ID"];
                    receiptLineRow["PURC_ORDER_LINE_NO"] = lineNo;
                    receiptLineRow["USER_QTY"] = userOrderQty - totalReceivedQty;
                    receiptLineRow["STOCK_QTY"] = receiptLineRow["USER_QTY"];

                    // Parts flagged for inspection are received to inspection, which later
                    // requires a hold ("H") part location.
                    if (purLineRow.ToString("VMFG:PART:INSPECTION_REQD").Equals("Y")) {
                        receiptLineRow["RECEIVE_TO_INSP"] = true;
                    }
                    // For piece-tracked parts the quantity is recomputed from the order line's
                    // PIECE_COUNT and dimensions, replacing the remaining quantity computed above.
                    // A missing dimension counts as 1 in the product but stays null on the receipt
                    // line.
                    if (purLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y")) {
                        decimal length = 1.0M;
                        decimal width = 1.0M;
                        decimal height = 1.0M;

                        receiptLineRow["LENGTH"] = System.DBNull.Value;
                        receiptLineRow["WIDTH"] = System.DBNull.Value;
                        receiptLineRow["HEIGHT"] = System.DBNull.Value;
                        int pieceCount = purLineRow.ToInt32("PIECE_COUNT");

                        if (!purLineRow.IsNull("LENGTH")) {
                            length = purLineRow.ToDecimal("LENGTH");
                            receiptLineRow["LENGTH"] = length;

                        }
                        if (!purLineRow.IsNull("WIDTH")) {
                            width = purLineRow.ToDecimal("WIDTH");
                            receiptLineRow["WIDTH"] = width;
                        }
                        if (!purLineRow.IsNull("HEIGHT")) {
                            height = purLineRow.ToDecimal("HEIGHT");
                            receiptLineRow["HEIGHT"] = height;
                        }
                        // Example: 5 pieces, LENGTH 2, WIDTH 3 and no HEIGHT give 5 × 2 × 3 × 1 =
                        // 30.
                        decimal qty = pieceCount * length * width * height;
                        receiptLineRow["PIECE_COUNT"] = pieceCount;
                        receiptLineRow["USER_QTY"] = qty;
                        receiptLineRow["STOCK_QTY"] = receiptLineRow["USER_QTY"];
                    }
                    // Lines without a part keep STOCK_QTY equal to USER_QTY. Parts whose purchase
                    // and stock units differ are converted by a UnitofMeasureConversion call.
                    if (!purLineRow.IsNull("VMFG:PART:ID")) {
                        string stockUM = purLineRow.ToString("VMFG:PART:STOCK_UM");
                        string purcUM = purLineRow.ToString("PURCHASE_UM");
                        if (!purcUM.Equals(stockUM)) {
                            UnitofMeasureConversion conv = new UnitofMeasureConversion(this.DatabaseInstanceName);
                            conv.Prepare();
                            DataRow inputRowConv = conv.NewInputRow(1);
                            inputRowConv["PART_ID"] = purLineRow.ToString("VMFG:PART:ID");
                            inputRowConv["FROM_UM"] = purcUM;
                            inputRowConv["TO_UM"] = stockUM;
                            // The quantity being received is converted, so STOCK_QTY matches
                            // USER_QTY.
                            inputRowConv["FROM_QTY"] = receiptLineRow["USER_QTY"];
                            conv.Execute();
                            decimal convTotalReceivedQty = ((DataRow)((DataTable)conv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
                            receiptLineRow["STOCK_QTY"] = convTotalReceivedQty;
                        }
                    }
                    receiverLineTable.Rows.Add(receiptLineRow);
                }
			}
		}

		/// <summary>
		/// Rejects the order when the transaction date's accounting period is not "A" or the order
		/// status is not "R". For each line it checks that the order line exists, requires
		/// dimensions where the part needs them, and derives USER_QTY and STOCK_QTY, including
		/// totals over delivery-schedule rows.
		/// </summary>
		private void Validate(DataRow inputRow) {

            // check accounting period of dates
            string siteId = inputRow.ToString("SITE_ID");
            // The header's SITE_ID wins. Otherwise the order's SITE_ID is used when that column
            // exists.
            if (siteId.Length == 0 && this.purchaseOrder.Tables["PURCHASE_ORDER"].Columns.Contains("SITE_ID"))
                siteId = purchaseOrder.Tables["PURCHASE_ORDER"].Rows[0]["SITE_ID"].ToString();
            DateTime dt = DateTime.Today;
            if (!inputRow.IsNull("TRANSACTION_DATE"))
                dt = inputRow.ToDateTime("TRANSACTION_DATE");
            string status = Bridevel.Vmfg.Shared.Helpers.GetAccountPeriodStatus(databaseInstanceName, siteId, dt);
            if (!status.Equals("A"))
                throw new Bridevel.DataLogic.UserException(this, "ReceiptTransactionDateClosedPeriod", new object[] { dt.ToShortDateString() });

			if (this.purcOrderDataSet.Tables[0].Rows[0]["STATUS"].ToString() != "R") {
				throw new UserException(this,"ReceiptInvalidPOStatusForReceipt", new object[] {});
			}    

			// traceFound is set once any receipt line carries trace rows.
			bool traceFound = false;
			// A single TRACE row on any one line satisfies this check for the whole order.
			if (this.orderHasTracedParts) {
				foreach(DataRow drReceiptLine in inputRow.GetChildRows("RECEIPT_LINE")) {
					DataRow[] frows = drReceiptLine.GetChildRows("TRACE");
					if (frows.Length != 0) {
						traceFound = true;
					}
				}
				if (!traceFound) {
					throw new UserException(this,"TraceReqdForThisTrans", new object[] {});
				}
			}

			foreach (DataRow receiptLine in inputRow.GetChildRows("RECEIPT_LINE")) {
				decimal length = 1.0M;
				decimal width = 1.0M;
				decimal height = 1.0M;
				bool pieceTrack = false;

				int lineNo = receiptLine.ToInt32("PURC_ORDER_LINE_NO");
				// The filter is built from an integer, so it needs no quoting.
				System.Data.DataRow[] rows = this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select("LINE_NO = " + lineNo.ToString());
				if (rows.Length == 0) {
					throw new UserException(this,"PurcOrderLineNotFound", new object[] {inputRow.ToString("PURC_ORDER_ID") + "/" + lineNo.ToString()});
				}
				DataRow dataRow = (DataRow)rows[0];
				// Applies only to piece-tracked parts that require length. All three dimensions
				// must then be supplied, and USER_QTY becomes pieces × L × W × H converted from
				// the dimension unit to the purchase unit. Example: 4 pieces at 2 × 1.5 × 1 give
				// 12 before conversion.
				if (!dataRow.IsNull("PART_ID")
                    && dataRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y")
                    && dataRow.ToString("VMFG:PART:LENGTH_REQD").Equals("Y")) {
					if (receiptLine.IsNull("LENGTH")) {
						throw new UserException(this,"LengthRequired", new object[] {});
					} else {
						length = receiptLine.ToDecimal("LENGTH");
					}
					if (receiptLine.IsNull("WIDTH")) {
						throw new UserException(this,"WidthRequired", new object[] {});
					} else {
						width = receiptLine.ToDecimal("WIDTH");
					}
					if (receiptLine.IsNull("HEIGHT")) {
						throw new UserException(this,"HeightRequired", new object[] {});
					} else {
						height = receiptLine.ToDecimal("HEIGHT");
					}
					pieceTrack = true;
					receiptLine["USER_QTY"] = ConvertDimUM(dataRow,(receiptLine.ToInt32("PIECE_COUNT") * length * width * height));
				}
				// The branch taken depends on whether the order has any schedule and whether this
				// particular line has one.
				if (this.orderHasDelSched) {
					if (OrderLineHasDelSched(receiptLine)) {
						bool delSchedLineExists = false;
						decimal userQty = 0;
						decimal stockQty = 0;
						int totalPieceCount = 0;
						// Piece-tracked rows need PIECE_COUNT, and their quantities are derived
						// from pieces. Other rows keep their entered USER_QTY, gain a converted
						// STOCK_QTY, and are summed.
						foreach (DataRow drow in receiptLine.GetChildRows("DEL_SCHED_LINE")) {
							delSchedLineExists = true;
							if (pieceTrack) {
								if (drow.IsNull("PIECE_COUNT")) {
									throw new UserException(this,"PieceCountReqd", new object[] {});
								}
                                totalPieceCount += drow.ToInt32("PIECE_COUNT");
								drow["USER_QTY"] = ConvertDimUM(dataRow, (drow.ToInt32("PIECE_COUNT")) * length * width * height);
								drow["STOCK_QTY"] = ConvertUM(dataRow,drow.ToDecimal("USER_QTY"));
							} else {
								userQty += drow.ToDecimal("USER_QTY");
								drow["STOCK_QTY"] = ConvertUM(dataRow,drow.ToDecimal("USER_QTY"));
								stockQty += drow.ToDecimal("STOCK_QTY");
							}
						}
						// A line that has a delivery schedule on the order must carry at least one
						// DEL_SCHED_LINE row.
						if (!delSchedLineExists) {
							throw new UserException(this,"PurcOrderDelSchedLineReqd", new object[] {receiptLine.ToString("PURC_ORDER_ID"),receiptLine.ToString("PURC_ORDER_LINE_NO") });
						}
						// The line's own quantities are replaced by the schedule totals. Example:
						// rows with USER_QTY 3 and 5 give the line USER_QTY 8. Piece-tracked lines
						// are re-derived from total pieces rather than by adding the per-row
						// results.
						if (pieceTrack) {
							receiptLine["PIECE_COUNT"] = totalPieceCount;
							receiptLine["USER_QTY"] = ConvertDimUM(dataRow, (totalPieceCount * length * width * height));
							receiptLine["STOCK_QTY"] = ConvertUM(dataRow,receiptLine.ToDecimal("USER_QTY"));
						} else {
							receiptLine["USER_QTY"] = userQty;
							receiptLine["STOCK_QTY"] = ConvertUM(dataRow,receiptLine.ToDecimal("USER_QTY"));
						}
					} else {
						// Unscheduled lines keep the entered USER_QTY and only gain a converted
						// STOCK_QTY.
						receiptLine["STOCK_QTY"] = ConvertUM(dataRow,receiptLine.ToDecimal("USER_QTY"));
					}
				} else {
					receiptLine["STOCK_QTY"] = ConvertUM(dataRow,receiptLine.ToDecimal("USER_QTY"));
				}
				decimal currentRcvdQty = receiptLine.ToDecimal("USER_QTY");
				decimal totalRcvdQty = System.Convert.ToDecimal(rows[0]["TOTAL_RECEIVED_QTY"].ToString());
				string stts = rows[0]["LINE_STATUS"].ToString();
			}
		}

		/// <summary>
		/// Converts a purchase-unit quantity to the part's stock unit. The input is returned
		/// unchanged when the line has no part or the two units are equal. Otherwise TO_QTY is read
		/// from the first CONVERT_UM_RESULT row.
		/// </summary>
		private decimal ConvertUM(DataRow purcOrderLineRow, decimal fromQty) {
			decimal convQty = fromQty;
			if (!purcOrderLineRow.IsNull("VMFG:PART:ID")) {
				string stockUM = purcOrderLineRow.ToString("VMFG:PART:STOCK_UM");
				string purcUM = purcOrderLineRow.ToString("PURCHASE_UM");
				if (!purcUM.Equals(stockUM)) {
					UnitofMeasureConversion conv = new UnitofMeasureConversion(this.DatabaseInstanceName);
					conv.Prepare();
					DataRow inputRow = conv.NewInputRow(1);
					inputRow["PART_ID"] = purcOrderLineRow.ToString("VMFG:PART:ID");
					inputRow["FROM_UM"] = purcUM;
					inputRow["TO_UM"] = stockUM;
					inputRow["FROM_QTY"] = fromQty;
					conv.Execute();
					convQty = ((DataRow)((DataTable)conv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
				}
			}
			return convQty;
		}

		/// <summary>
		/// Converts a dimension-based quantity from DIMENSIONS_UM into the purchase unit, the
		/// reverse direction from ConvertUM. Here the local stockUM holds DIMENSIONS_UM. Equal
		/// units, or a line without a part, return the input unchanged.
		/// </summary>
		private decimal ConvertDimUM(DataRow purcOrderLineRow, decimal fromQty) {
			decimal convQty = fromQty;
			if (!purcOrderLineRow.IsNull("VMFG:PART:ID")) {
				string stockUM = purcOrderLineRow.ToString("DIMENSIONS_UM");
				string purcUM = purcOrderLineRow.ToString("PURCHASE_UM");
				if (!stockUM.Equals(purcUM)) {
					UnitofMeasureConversion conv = new UnitofMeasureConversion(this.DatabaseInstanceName);
					conv.Prepare();
					DataRow inputRow = conv.NewInputRow(1);
					inputRow["PART_ID"] = purcOrderLineRow.ToString("VMFG:PART:ID");
					inputRow["FROM_UM"] = stockUM;
					inputRow["TO_UM"] = purcUM;
					inputRow["FROM_QTY"] = fromQty;
					conv.Execute();
					convQty = ((DataRow)((DataTable)conv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
				}
			}
			return convQty;
		}

		/// <summary>
		/// Reads PURC_ORDER_LINE_NO, so it accepts receipt lines. It looks only in the loaded
		/// order's PURC_LINE_DEL table, which holds a single order.
		/// </summary>
		private bool OrderLineHasDelSched(DataRow dataRow) {
			System.Data.DataRow[] purcLineDelRows;
			bool orderLineHasDelSched; 
			string lineNo = dataRow.ToString("PURC_ORDER_LINE_NO");
			orderLineHasDelSched = false;
			purcLineDelRows = this.purcOrderDataSet.Tables["PURC_LINE_DEL"].Select("PURC_ORDER_LINE_NO = " + lineNo);
			if (purcLineDelRows.Length > 0) {
				orderLineHasDelSched = true;
			} else {
				orderLineHasDelSched = false;
			}
			return orderLineHasDelSched;
		}

		/// <summary>
		/// Returns true when either ID names an account whose ACTIVE_FLAG is 'N'. IDs that match no
		/// account do not count as inactive.
		/// </summary>
		private bool CheckGLAccountStatus(string partGLAcctID,string expenseGLAcctID) {
			bool glAccountNotActive;

			glAccountNotActive = false;

            Bridevel.Data.Query query = NewQuery();
            query.Prepare("select ID from VMFG.ACCOUNT where ACTIVE_FLAG = 'N' and ID in (?,?)");
            query.Parameters[0] = partGLAcctID;
            query.Parameters[1] = expenseGLAcctID;
            query.Execute();
            glAccountNotActive = query.Read();
            query.CloseReader();
            if (query != null) {
                query.Dispose();
            }
            return glAccountNotActive;
		}

		/// <summary>
		/// Creates every insert and update used while saving. Insert statements list only their
		/// columns. Callers fill Parameters by position in these lists, so adding or reordering a
		/// column means renumbering every assignment for that updater.
		/// </summary>
		private void PrepareUpdaters() {
			string sql;
			this.updaterInvTrans1 = base.NewUpdater("INVENTORY_TRANS");
			// Receipt transaction written by SaveReceiptTrans, one per inventory receipt line.
			sql = "insert into  INVENTORY_TRANS (TRANSACTION_ID, PURC_ORDER_ID, PURC_ORDER_LINE_NO, TYPE, CLASS, QTY, TRANSACTION_DATE, PART_ID, WAREHOUSE_ID, LOCATION_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, USER_ID, POSTING_CANDIDATE, PIECE_COUNT, LENGTH, WIDTH, HEIGHT, DIMENSIONS_UM, SITE_ID)";
			this.updaterInvTrans1.Prepare(sql);
			this.updaterInvRecDist = base.NewUpdater("INV_RECEIPT_DIST");
			// Links a receipt transaction to each demand it supplies, with the quantity.
			sql = "insert into  INV_RECEIPT_DIST (INV_TRANS_ID, DEMAND_SUPPLY_ID, QTY)";
			this.updaterInvRecDist.Prepare(sql);
			this.updaterInvTrans2 = base.NewUpdater("INVENTORY_TRANS");
			// Issue transaction to a work-order requirement, written once per demand-link row in
			// SaveReceiptTrans.
			sql = "insert into  INVENTORY_TRANS (TRANSACTION_ID, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, OPERATION_SEQ_NO, REQ_PIECE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO,TYPE, CLASS, QTY, TRANSACTION_DATE, PART_ID, WAREHOUSE_ID, LOCATION_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, USER_ID, POSTING_CANDIDATE, ADD_BURDEN, PIECE_COUNT, LENGTH, WIDTH, HEIGHT,DIMENSIONS_UM, SITE_ID)"; 
			this.updaterInvTrans2.Prepare(sql);
			this.updaterPurcOrderLine = base.NewUpdater("PURC_ORDER_LINE");
			sql = "update PURC_ORDER_LINE set LINE_STATUS = ? where PURC_ORDER_ID = ? and LINE_NO = ?";
			this.updaterPurcOrderLine.Prepare(sql);
			this.updaterPurcLineDel = base.NewUpdater("PURC_LINE_DEL");
			// Adds this receipt to a delivery schedule line's totals and stamps the receive date.
			sql  = "update PURC_LINE_DEL set RECEIVED_QTY = ?, USER_RECEIVED_QTY = ?, ACTUAL_RECV_DATE = ? where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? and DEL_SCHED_LINE_NO = ?";
			this.updaterPurcLineDel.Prepare(sql);
			this.updaterReceiverLine = base.NewUpdater("RECEIVER_LINE");
		    sql = "insert into  RECEIVER_LINE (RECEIVER_ID, LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO,RECEIVED_QTY, INSPECT_QTY, USER_RECEIVED_QTY, ACT_FREIGHT, WAREHOUSE_ID, LOCATION_ID, TRANSACTION_ID, SERV_TRANS_ID, PIECE_COUNT, LENGTH, HEIGHT, WIDTH, DIMENSIONS_UM,HTS_CODE, ORIG_COUNTRY_ID, UNIT_PRICE)";
			this.updaterReceiverLine.Prepare(sql);
			this.updaterReceiver = base.NewUpdater("RECEIVER");
			sql = "insert into  RECEIVER (ID,PURC_ORDER_ID,RECEIVED_DATE,USER_ID,MARKED_FOR_PURGE,SHIP_REASON_CD,SITE_ID)";
			this.updaterReceiver.Prepare(sql);
			this.updaterInvTransDist = base.NewUpdater("INV_TRANS_DIST");
			// Pairs the receipt (in) transaction with each issue (out) transaction and the costs
			// moved.
			sql = "insert into  INV_TRANS_DIST (IN_TRANS_ID, OUT_TRANS_ID, DIST_QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, DEMAND_SUPPLY_ID)";
			this.updaterInvTransDist.Prepare(sql);
			this.updaterServiceReceipt = base.NewUpdater("SERVICE_RECEIPT");
			sql = "insert into  SERVICE_RECEIPT (TRANSACTION_ID, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, OPERATION_SEQ_NO, RECEIVER_ID, RECEIVER_LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO, GOOD_QTY, BAD_QTY, TRANSACTION_DATE, SERVICE_ID, SERVICE_PART_ID, UNIT_COST, FIXED_COST, USER_ID, SITE_ID)";
			this.updaterServiceReceipt.Prepare(sql);
			this.updaterServiceRcvrDisp = base.NewUpdater("SERVICE_RCVR_DISP");
			sql = "insert into  SERVICE_RCVR_DISP (RECEIVER_ID, RECEIVER_LINE_NO, DISPATCH_ID, DISPATCH_LINE_NO, QTY)";
			this.updaterServiceRcvrDisp.Prepare(sql);
			this.updaterReceiverLineDel = base.NewUpdater("RECEIVER_LINE_DEL");
			sql = "insert into  RECEIVER_LINE_DEL (RECEIVER_ID, RECEIVER_LINE_NO, LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO, PURC_DEL_LINE_NO, USER_RECEIVED_QTY, RECEIVED_QTY, PIECE_COUNT)";
			this.updaterReceiverLineDel.Prepare(sql);
			this.updaterPurchaseOrder = base.NewUpdater("PURCHASE_ORDER");
			sql = "update PURCHASE_ORDER set STATUS = ? where ID =  ?";
			this.updaterPurchaseOrder.Prepare(sql);
		}

		/// <summary>
		/// Prepared once per save alongside the updaters.
		/// </summary>
		private void PrepareQueries() {
			string sql;
			this.queryRequirement = base.NewQuery();
			sql = "select BURDEN_PERCENT, BURDEN_PER_UNIT from VMFG.REQUIREMENT  where WORKORDER_TYPE = 'W' and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ? and PIECE_NO = ?";
			this.queryRequirement.Prepare(sql);
			this.queryDslOperation = base.NewQuery();
			// Finds work-order operations that this order line supplies through PO or PD demand
			// links, excluding operations with status 'X'. Parameters are order ID and line
			// number, and SaveServiceTrans walks the results.
			sql = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, SEQUENCE_NO, CALC_END_QTY, COMPLETED_QTY, RUN_COST_PER_UNIT, SERVICE_BASE_CHG, O.ALLOCATED_QTY AS ALLOCATED_QTY, O.FULFILLED_QTY AS FULFILLED_QTY from VMFG.DEMAND_SUPPLY_LINK as L, VMFG.OPERATION as O where L.SUPPLY_TYPE in ('PO', 'PD') and L.SUPPLY_BASE_ID = ?  and L.SUPPLY_SEQ_NO = ? and O.WORKORDER_TYPE = 'W'  and L.DEMAND_TYPE = 'OP' and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID and L.DEMAND_SEQ_NO = O.SEQUENCE_NO and O.STATUS != 'X'";
			this.queryDslOperation.Prepare(sql);
			this.queryPartLocation = base.NewQuery();
			sql = "select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?";
			this.queryPartLocation.Prepare(sql);
			this.queryServiceDispLine = base.NewQuery();
			// Returns dispatch lines for the order line that still have more dispatched than
			// received.
			sql = "select  DISPATCH_ID, LINE_NO, DISPATCH_QTY, RECEIVED_QTY from VMFG.SERVICE_DISP_LINE where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ?  and DISPATCH_QTY > RECEIVED_QTY";
			this.queryServiceDispLine.Prepare(sql);
			this.queryPurcLineDel = base.NewQuery();
			sql = " select USER_RECEIVED_QTY, RECEIVED_QTY from VMFG.PURC_LINE_DEL where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? and DEL_SCHED_LINE_NO = ?";
			this.queryPurcLineDel.Prepare(sql);
		}

		/// <summary>
		/// Writes one receiver for the header. It defaults FOB, ship-via, user and date from the
		/// order or instance, checks the period, and generates a receiver ID when none is given.
		/// Then each line runs through its inventory or service transaction, the RECEIVER_LINE
		/// insert and its schedule rows, and finally the order status is updated.
		/// </summary>
		private void SaveReceipt(DataRow headerRow) {
			DataRow purcHeaderRow;
			DataRow purcLineRow;
			string receiverId = headerRow.ToString("RECEIVER_ID");
			string purcOrderId = headerRow.ToString("PURC_ORDER_ID");
			// Apostrophes are doubled so the order ID can sit inside the single-quoted literals of
			// the Select filters below.
			string filterOrderId = purcOrderId.Replace("'", "''");
			decimal totalOrderQty = 0.0M;
			string select1 = "ID = '" + filterOrderId + "'";
			string select2 = "PURC_ORDER_ID = '" + filterOrderId + "'";
			// The order header is known to exist because LoadPurchaseOrder threw otherwise.
			purcHeaderRow = (DataRow)this.purcOrderDataSet.Tables["PURCHASE_ORDER"].Select(select1)[0];

			System.Data.DataRow[] rows = this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select(select2);
			// Values that fail conversion, such as DBNull, are caught and add nothing to the sum.
			for (int i = 0;i < rows.Length;i++) {
				try {
					totalOrderQty += System.Convert.ToDecimal(rows[i]["USER_ORDER_QTY"]);
				}
				catch {}
			}
            string vendorId = purcHeaderRow.ToString("VENDOR_ID");
			string lineNo;
			string siteId = headerRow.ToString("SITE_ID");
			if (siteId.Trim().Length == 0)
				siteId = purcHeaderRow.ToString("SITE_ID");
			
			// Missing FOB and ship-via are copied from the order into the input row, so the caller
			// sees them after the save.
			if (headerRow.IsNull("FREE_ON_BOARD")) {
				headerRow["FREE_ON_BOARD"] = purcHeaderRow["FREE_ON_BOARD"];
			}
			if (headerRow.IsNull("SHIP_VIA")) {
				headerRow["SHIP_VIA"] = purcHeaderRow["SHIP_VIA"];
			}
			// An empty USER_ID falls back to the instance user and is written back to the header
			// row.
			userID = headerRow.ToString("USER_ID");
			if (userID.Length == 0) {
				userID = this.instance.UserID;
				headerRow["USER_ID"] = userID;
			}
			if (!headerRow.IsNull("TRANSACTION_DATE")) {
				this.transactionDate = headerRow.ToDateTime("TRANSACTION_DATE");
			}

			bool globalFinInstalled = Helpers.IsGlobalFinancialsInstalled(databaseInstanceName);
			bool stdFinInstalled = Helpers.IsStandardFinancialsInstalled(databaseInstanceName);

			// A second period check that runs only when either financials option is installed. It
			// fails only when a period covering the date exists with a status other than "A". A
			// date with no matching period passes.
			if(globalFinInstalled || stdFinInstalled) {
				Bridevel.Data.Query query;
				query = this.NewQuery();
				query.Prepare("select STATUS from VMFG.ACCOUNT_PERIOD where ? between BEGIN_DATE and END_DATE and SITE_ID = ?");
				query.Parameters[0] = this.transactionDate;
                query.Parameters[1] = siteId;
				query.Execute();
				if (query.Read() && query["STATUS"].ToString() != "A") {
					throw new UserException(this, "AccountingPeriodClosed", new object[0]);
				}
				query.CloseReader();
				if (query != null) {
					query.Dispose();
				}
			}

			bool nonInvOrder = true;
			// The loop keeps drawing and advancing numbers while checkQuery finds a RECEIVER with
			// that ID. idNotFound is true exactly when the ID is already taken.
			if (receiverId.Length == 0) {
				bool idNotFound = true;
				while (idNotFound) {
					string nextNumberMask;
					string presentNumberMask;
					int presentNumber;
					bool autoAdvance;
					short increment;
					receiverId = Dbms.GetNextNumberAndAdvance(databaseInstanceName, "VMFG", "RECEIVER", "ID", "GENERAL", siteId, out nextNumberMask, out presentNumberMask, out presentNumber, out autoAdvance, out increment);
					Bridevel.Data.Query checkQuery = this.NewQuery();
					checkQuery.Prepare("select ID from VMFG.RECEIVER where ID = ?");
					checkQuery.Parameters[0] = receiverId;
					checkQuery.Execute();
					idNotFound = checkQuery.Read();
					checkQuery.CloseReader();
				}
				headerRow["RECEIVER_ID"] = receiverId;
			}

			// The receiver header is inserted before its lines. MARKED_FOR_PURGE is "N" and
			// SHIP_REASON_CD is null.
			this.updaterReceiver.Parameters[0] = receiverId;
			this.updaterReceiver.Parameters[1] = purcOrderId;
			this.updaterReceiver.Parameters[2] = this.transactionDate;
			this.updaterReceiver.Parameters[3] = this.userID;
			this.updaterReceiver.Parameters[4] = "N";
			this.updaterReceiver.Parameters[5] = System.DBNull.Value;
			this.updaterReceiver.Parameters[6] = siteId;
			this.updaterReceiver.Execute();
			// Receiver lines are numbered from 1 within each receiver.
			this.receiverLineNo = 0;
			decimal headerStockQty = 0.0M;
			foreach (DataRow drline in headerRow.GetChildRows("RECEIPT_LINE")) {
                string aPartGL = "";
                string aExpGL = "";
				lineNo = drline.ToString("PURC_ORDER_LINE_NO");
				string select3 = "PURC_ORDER_ID = '" + filterOrderId + "' and LINE_NO = " + lineNo;
				purcLineRow = (DataRow)this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select(select3)[0];

				this.receiverLineNo++;
				// Empty warehouse or location values make SaveReceiptTrans look up the part's
				// defaults and overwrite these fields before SaveReceiptLine reads them.
				this.warehouseID = drline.ToString("WAREHOUSE_ID");
				this.locationID = drline.ToString("LOCATION_ID");

				decimal currentRcvdQty = drline.ToDecimal("USER_QTY");
				headerStockQty += currentRcvdQty;

				aPartGL = purcLineRow.ToString("PART_GL_ACCOUNT");
				aExpGL = purcLineRow.ToString("GL_EXPENSE_ACCT_ID");
				
				// An inactive part or expense account stops the save with an error that names the
				// receiver line number.
				if(CheckGLAccountStatus(aPartGL,aExpGL)) {
					throw new UserException(this, "GLAcctIDNotActiveLine", new object[] {receiverLineNo});
				}

				if(this.orderHasDelSched) {
					bool orderLineHasDelSched = this.OrderLineHasDelSched(drline);
				}
				// nonInvOrder is true when the order line has no SERVICE_ID, and such lines take
				// the inventory path.
				if (purcLineRow.IsNull("SERVICE_ID")) {
					nonInvOrder = true;
				} else {
					nonInvOrder = false;
				}
				// STOCK_QTY is recomputed from USER_QTY here for every line, right before the
				// transaction methods read it.
				drline["STOCK_QTY"] = this.ConvertUM(purcLineRow,currentRcvdQty);
				int invTransId = 0;
				if (nonInvOrder) {
					// Service lines leave invTransId at 0, and 0 is what their receiver line
					// records.
					invTransId = this.SaveReceiptTrans(drline ,purcLineRow ,receiverId ,receiverLineNo);
				} else {
					int serviceTransId = this.SaveServiceTrans(drline ,purcLineRow ,receiverId ,receiverLineNo);
				}
				// The receiver line comes after the transaction so it can store the transaction ID
				// and the INSPECT_QTY, warehouse and location that SaveReceiptTrans may have set.
				this.SaveReceiptLine(drline,purcLineRow,receiverId,receiverLineNo,invTransId);
				this.SaveReceiptLineDelSched(drline,purcLineRow,receiverId,receiverLineNo);
			}
			// Runs once, after every line and schedule row of the order has been written.
			this.SetPurchaseOrderStatus(headerRow,headerStockQty,totalOrderQty, purcOrderId);
		}

		/// <summary>
		/// Inserts one RECEIVER_LINE. SERV_TRANS_ID is always 0, and HTS_CODE and ORIG_COUNTRY_ID
		/// are null. The unit price is taken from the order line and converted by the sell rate.
		/// </summary>
		private void SaveReceiptLine(DataRow receiverLineRow,DataRow purcOrderLineRow,string receiverID,int receiverLineNo,int transID) {

			this.updaterReceiverLine.Parameters[0] = receiverID;
			this.updaterReceiverLine.Parameters[1] = receiverLineNo;
			this.updaterReceiverLine.Parameters[2] = purcOrderLineRow["PURC_ORDER_ID"];
			this.updaterReceiverLine.Parameters[3] = purcOrderLineRow["LINE_NO"];
			this.updaterReceiverLine.Parameters[4] = receiverLineRow["STOCK_QTY"];
			this.updaterReceiverLine.Parameters[5] = receiverLineRow.ToDecimal("INSPECT_QTY");
			this.updaterReceiverLine.Parameters[6] = receiverLineRow["USER_QTY"];
			this.updaterReceiverLine.Parameters[7] = purcOrderLineRow["TOTAL_ACT_FREIGHT"];
			this.updaterReceiverLine.Parameters[8] = this.warehouseID;
			this.updaterReceiverLine.Parameters[9] = this.locationID;
			this.updaterReceiverLine.Parameters[10] = transID;
			this.updaterReceiverLine.Parameters[11] = 0;
			this.updaterReceiverLine.Parameters[12] = receiverLineRow["PIECE_COUNT"];
			this.updaterReceiverLine.Parameters[13] = receiverLineRow["LENGTH"];
			this.updaterReceiverLine.Parameters[14] = receiverLineRow["WIDTH"];
			this.updaterReceiverLine.Parameters[15] = receiverLineRow["HEIGHT"];
			this.updaterReceiverLine.Parameters[16] = purcOrderLineRow["DIMENSIONS_UM"];
			this.updaterReceiverLine.Parameters[17] = DBNull.Value;
			this.updaterReceiverLine.Parameters[18] = DBNull.Value;
			
			// GetParentRow through the "PURC_ORDER_LINE" relation yields the order header, which
			// holds CURRENCY_ID and ENTITY_ID for the rate lookup.
			DataRow purcOrderRow = (DataRow)purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
			decimal convertedRate;
			// Unit price is stored converted by the order's sell rate and rounded to 4 places.
			// Example: 3.125 at 1.1 gives 3.4375.
			this.GetReceiptSellRate(purcOrderRow, this.transactionDate);
			convertedRate = MathExtensions.DecimalRound((purcOrderLineRow.ToDecimal("UNIT_PRICE") * this.receiverSellRate), 4);

			this.updaterReceiverLine.Parameters[19] = convertedRate;
			this.updaterReceiverLine.Execute();
		}

		/// <summary>
		/// Closes the PO when CLOSE_SHORT is set, or when each line's prior received plus this
		/// receipt reaches ORDER_QTY. Scheduled lines are counted from their schedule rows, other
		/// lines from the receipt line.
		/// </summary>
		private void SetPurchaseOrderStatus(DataRow dataRow,decimal userRecvQty,decimal userOrderQty,string purcOrderID) {
			bool compPO;
			decimal totalLineOrdQty;
			if (dataRow.ToBoolean("CLOSE_SHORT")) {
				string status = "C";
				this.updaterPurchaseOrder.Parameters[0] = status;
				this.updaterPurchaseOrder.Parameters[1] = purcOrderID;
				this.updaterPurchaseOrder.Execute();
			} else {
				// First, each DEL_SCHED_LINE row of the input for this order adds its STOCK_QTY to
				// its line's running total. Example: 6 already received plus 4 now gives 10.
				foreach (DataRow drow in dataRow.Table.DataSet.Tables["DEL_SCHED_LINE"].Select("PURC_ORDER_ID = '" + purcOrderID.Replace("'", "''") + "'")) {
					int lineNo = drow.ToInt32("PURC_ORDER_LINE_NO");
					decimal totalLineRcvdQty = drow.ToDecimal("STOCK_QTY");
					if (this.lineTotReceivedHash.Contains(lineNo)) {
						decimal totalRcvd = System.Convert.ToDecimal(this.lineTotReceivedHash[lineNo]) + totalLineRcvdQty;
						this.lineTotReceivedHash[lineNo] = totalRcvd;
					} else {
						this.lineTotReceivedHash.Add(lineNo, totalLineRcvdQty);
					}
				}
				// Receipt lines with schedule rows are skipped so their quantity is not counted a
				// second time.
				foreach (DataRow drow in dataRow.GetChildRows("RECEIPT_LINE")) {
					if (drow.GetChildRows("DEL_SCHED_LINE").Length > 0) {
						continue;
					}
					int lineNo = drow.ToInt32("PURC_ORDER_LINE_NO");
					decimal totalLineRcvdQty = drow.ToDecimal("STOCK_QTY");
					if (this.lineTotReceivedHash.Contains(lineNo)) {
						decimal totalRcvd = System.Convert.ToDecimal(this.lineTotReceivedHash[lineNo]) + totalLineRcvdQty;
						this.lineTotReceivedHash[lineNo] = totalRcvd;
					} else {
						this.lineTotReceivedHash.Add(lineNo, totalLineRcvdQty);
					}
				}
				compPO = true;
				// The order closes only if every order line has a total at or above ORDER_QTY.
				// Example: ORDER_QTY 10 and total 10 passes, but 9.5 blocks closing. Each line was
				// seeded in LoadPurchaseOrder, so the lookup finds a value.
				foreach (DataRow purcLineRow in this.purchaseOrder.Tables["PURC_ORDER_LINE"].Rows) {
					int lineNo = purcLineRow.ToInt32("LINE_NO");
					decimal totalLineRcvdQty = System.Convert.ToDecimal(this.lineTotReceivedHash[lineNo]);
					totalLineOrdQty = purcLineRow.ToDecimal("ORDER_QTY");
					if (totalLineRcvdQty < totalLineOrdQty) {
						compPO = false;
						break;
					}
				}
				if (compPO) {
					string status = "C";
					this.updaterPurchaseOrder.Parameters[0] = status;
					this.updaterPurchaseOrder.Parameters[1] = purcOrderID;
					this.updaterPurchaseOrder.Execute();
				}
			}
		}

		/// <summary>
		/// For each schedule row, the matching PURC_LINE_DEL must exist. The method inserts a
		/// RECEIVER_LINE_DEL numbered from 1 within the receiver line and adds this row's
		/// quantities to the schedule line's received totals.
		/// </summary>
		private void SaveReceiptLineDelSched(DataRow receiverLineRow, DataRow purcOrderLineRow,string receiverID,int receiverLineNo) {
			int delSchedReceiverLineNo = 0;
			foreach (DataRow drow in receiverLineRow.GetChildRows("DEL_SCHED_LINE")) {
				int lineNo = receiverLineRow.ToInt32("PURC_ORDER_LINE_NO");
				int delSchedLineNo = drow.ToInt32("DEL_SCHED_LINE_NO");
				string select1 = "PURC_ORDER_LINE_NO = " + lineNo.ToString() + " and DEL_SCHED_LINE_NO = " + delSchedLineNo.ToString();
				System.Data.DataRow[] rows = this.purcOrderDataSet.Tables["PURC_LINE_DEL"].Select(select1);
				if (rows.Length == 0) {
					throw new UserException(this,"PurcOrderLineDelSchedNotFound", new object[] {receiverLineRow.ToString("PURC_ORDER_ID"),lineNo.ToString(),delSchedLineNo.ToString()});
				}
				DataRow purcLineDelRow = (DataRow)rows[0];
				decimal receivedUserQty = purcLineDelRow.ToDecimal("USER_RECEIVED_QTY");
                decimal receivedStockQty = purcLineDelRow.ToDecimal("RECEIVED_QTY");
				this.updaterReceiverLineDel.Parameters[0] = receiverID;
				this.updaterReceiverLineDel.Parameters[1] = receiverLineNo;
				this.updaterReceiverLineDel.Parameters[2] = ++delSchedReceiverLineNo;
				this.updaterReceiverLineDel.Parameters[3] = purcOrderLineRow["PURC_ORDER_ID"];
				this.updaterReceiverLineDel.Parameters[4] = lineNo;
				this.updaterReceiverLineDel.Parameters[5] = delSchedLineNo;
				this.updaterReceiverLineDel.Parameters[6] = drow["USER_QTY"];
				this.updaterReceiverLineDel.Parameters[7] = drow["STOCK_QTY"];
				this.updaterReceiverLineDel.Parameters[8] = drow["PIECE_COUNT"];
				this.updaterReceiverLineDel.Execute();
				// The new totals are the values loaded with the order plus this row. Example:
				// RECEIVED_QTY 20 and STOCK_QTY 5 write 25.
				this.updaterPurcLineDel.Parameters[0] = receivedStockQty + drow.ToDecimal("STOCK_QTY");
				this.updaterPurcLineDel.Parameters[1] = receivedUserQty + drow.ToDecimal("USER_QTY");
				this.updaterPurcLineDel.Parameters[2] = this.transactionDate;
				this.updaterPurcLineDel.Parameters[3] = purcOrderLineRow["PURC_ORDER_ID"];
				this.updaterPurcLineDel.Parameters[4] = lineNo;
				this.updaterPurcLineDel.Parameters[5] = delSchedLineNo;
				this.updaterPurcLineDel.Execute();
			}
		}

		/// <summary>
		/// Does nothing unless the part is piece-tracked. It queues one entry with the dimensions
		/// and unit. outbound is false for the receipt itself and true for each issue to a work
		/// order.
		/// </summary>
		private void PreparePieceTrack(DataRow receiverLineRow, DataRow purcOrderLineRow, int pieceCount, bool outbound) {
			if (purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y")) {
				DataRow inputRow = this.pieceTracking.NewInputRow(this.receiverLineNo);
				inputRow["PART_ID"] = purcOrderLineRow["PART_ID"];
				inputRow["WAREHOUSE_ID"] = this.warehouseID;
				inputRow["LOCATION_ID"] = this.locationID;
				inputRow["PIECE_COUNT"] = pieceCount;
				inputRow["LENGTH"] = receiverLineRow["LENGTH"];
				inputRow["WIDTH"] = receiverLineRow["WIDTH"];
				inputRow["HEIGHT"] = receiverLineRow["HEIGHT"];
				inputRow["DIMENSIONS_UM"] = purcOrderLineRow["DIMENSIONS_UM"];
				inputRow["OUTBOUND"] = outbound;
			}
		}

		/// <summary>
		/// Keeps the most recent sell rate effective on or before the date. If no rate is found,
		/// 1.0 is used.
		/// </summary>
		private void GetReceiptSellRate(DataRow purcOrderRow, DateTime transactionDate) {
			// Reset before the lookup so a rate from an earlier order or line does not carry over.
			this.receiverSellRate = 1.0m;
			DataSet sellRateDataSet = new DataSet();
            using (Query query = base.NewQuery()) {
                // Sorted newest first, so the first row is the latest rate effective on or before
                // the date.
                query.Prepare("select  SELL_RATE  from VMFG.CURRENCY_EXCHANGE  where CURRENCY_ID = ? and ENTITY_ID = ? and  EFFECTIVE_DATE <= ?  ORDER BY EFFECTIVE_DATE DESC");
                query.Parameters[0] = purcOrderRow["CURRENCY_ID"];
                query.Parameters[1] = purcOrderRow["ENTITY_ID"];
                query.Parameters[2] = transactionDate;
                query.FillDataSet(sellRateDataSet, "SELL_RATE");
                if (sellRateDataSet.Tables.Contains("SELL_RATE") && sellRateDataSet.Tables["SELL_RATE"].Rows.Count > 0) {
                    this.receiverSellRate = System.Convert.ToDecimal(sellRateDataSet.Tables["SELL_RATE"].Rows[0]["SELL_RATE"]);
                }
            }
		}

		/// <summary>
		/// Writes INV_TRANS_CURR rows for a receipt transaction. It returns early when the
		/// dataspace version compares lower than the one given, the order has no entity, or the
		/// order is in the system currency. Costs are multiplied by BUY_RATE and rounded to 2
		/// places. Example: 100 at 1.2345 gives 123.45.
		/// </summary>
		private void SaveInvTransCurr(DataRow receiverLineRow,DataRow purcOrderLineRow,string receiverID,int receiverLineNo,int invTransID,decimal actMatCost,decimal actLabCost,decimal actBurCost,decimal actSerCost, DateTime transactionDate) {
			if (this.CompareDataspaceVersions(this.applGlobal.DataspaceVersion, "7.1.0") < 0)
					return;

			DataRow purcOrderRow = (DataRow)purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
			string entityID = purcOrderRow.ToString("ENTITY_ID");
			if (entityID.Length == 0) {
				return;
			}
			// Side effect: applGlobal keeps this entity as its EntityID after the method returns.
			this.applGlobal.EntityID = entityID;
			string systemCurrencyID = this.applGlobal.SystemCurrencyID;
			string currencyID = purcOrderRow.ToString("CURRENCY_ID");

			if (systemCurrencyID == currencyID) {
				return;
			}

			DataSet invTransCurrDs = new DataSet();
			DataTable CurrSummaryDt = null;
			DataTable CurrSummaryDt1 = null;

            using (Bridevel.Data.Query query = NewQuery()) {
                query.Prepare("select CE.CURRENCY_ID as CURRENCY_ID, CEX.BUY_RATE AS BUY_RATE, CEX.SELL_RATE AS SELL_RATE,   CEX.SELL_RATE AS CONVERTED_MAT_AMT, CEX.SELL_RATE AS CONVERTED_LAB_AMT, CEX.SELL_RATE AS CONVERTED_BUR_AMT, CEX.SELL_RATE AS CONVERTED_SER_AMT,  CEX.EFFECTIVE_DATE AS EFFECTIVE_DATE  from VMFG.CURRENCY_ENTITY CE  left outer join VMFG.CURRENCY_EXCHANGE CEX  ON CE.CURRENCY_ID = CEX.CURRENCY_ID and CE.ENTITY_ID = CEX.ENTITY_ID  where TRACKING_CURRENCY = 'N' and CE.CURRENCY_ID = ? and CE.ENTITY_ID = ? and  CEX.EFFECTIVE_DATE <= ?  ORDER BY CEX.EFFECTIVE_DATE DESC");
                query.Parameters[0] = currencyID;
                query.Parameters[1] = purcOrderRow["ENTITY_ID"];
                query.Parameters[2] = transactionDate;
                query.FillDataSet(invTransCurrDs, "CURRENCY_NON_TRACKING");
                if (invTransCurrDs.Tables.Contains("CURRENCY_NON_TRACKING") && invTransCurrDs.Tables["CURRENCY_NON_TRACKING"].Rows.Count > 0) {
                    CurrSummaryDt = (DataTable)invTransCurrDs.Tables["CURRENCY_NON_TRACKING"].Clone();
                    // Only the newest row is imported, so the loops over CurrSummaryDt below
                    // handle one row at most.
                    CurrSummaryDt.ImportRow(invTransCurrDs.Tables["CURRENCY_NON_TRACKING"].Rows[0]);
                }
            }
            if (CurrSummaryDt != null) {            
                DataRow[] dr = CurrSummaryDt.Select("", "EFFECTIVE_DATE DESC");
                for(int i = 0; i < dr.Length; i++) {
                    DataRow dataRow = dr[i];
                    decimal buyRate = dataRow.ToDecimal("BUY_RATE"); // note - buy rate is used.
                    decimal convertedAmt;
                    convertedAmt = actMatCost * buyRate;
                    dataRow["CONVERTED_MAT_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
                    convertedAmt = actLabCost * buyRate;
                    dataRow["CONVERTED_LAB_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
                    convertedAmt = actBurCost * buyRate;
                    dataRow["CONVERTED_BUR_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
                    convertedAmt = actSerCost * buyRate;
                    dataRow["CONVERTED_SER_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
                    break;
                }
                CurrSummaryDt.AcceptChanges();
            }

			using (Bridevel.Data.Query query = NewQuery()) {
                query.Prepare(" select CE.CURRENCY_ID as CURRENCY_ID, CEX.BUY_RATE AS BUY_RATE, CEX.SELL_RATE AS SELL_RATE, CEX.EFFECTIVE_DATE,   CEX.SELL_RATE AS CONVERTED_MAT_AMT, CEX.SELL_RATE AS CONVERTED_LAB_AMT, CEX.SELL_RATE AS CONVERTED_BUR_AMT, CEX.SELL_RATE AS CONVERTED_SER_AMT  from VMFG.CURRENCY_ENTITY CE  left outer join VMFG.CURRENCY_EXCHANGE CEX  ON CE.CURRENCY_ID = CEX.CURRENCY_ID and Ce.ENTITY_ID = CEX.ENTITY_ID  where TRACKING_CURRENCY = 'Y'  and CE.ENTITY_ID = ?  and   CEX.EFFECTIVE_DATE <= ?  order by CE.CURRENCY_ID, CEX.EFFECTIVE_DATE DESC");
                query.Parameters[0] = purcOrderRow["ENTITY_ID"];
                query.Parameters[1] = transactionDate;
                query.FillDataSet(invTransCurrDs, "CURRENCY_TRACKING");
                if (invTransCurrDs.Tables.Contains("CURRENCY_TRACKING") && invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows.Count > 0) {
                    CurrSummaryDt1 = (DataTable)invTransCurrDs.Tables["CURRENCY_TRACKING"].Clone();
                    // Rows arrive sorted by currency and then newest date. A row is kept when its
                    // currency differs from the previous row, which leaves the newest rate per
                    // tracking currency. Example: EUR newest, EUR older, GBP newest keeps the two
                    // newest rows.
                    for (int j = 0; j < invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows.Count; j++) {
                        if (j == 0) {
                            CurrSummaryDt1.ImportRow(invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows[j]);
                        } else if (j > 0 && !(invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows[j - 1]["CURRENCY_ID"].ToString() == invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows[j]["CURRENCY_ID"].ToString())) {
                            CurrSummaryDt1.ImportRow(invTransCurrDs.Tables["CURRENCY_TRACKING"].Rows[j]);
                        }
                    }
                    CurrSummaryDt1.AcceptChanges();
                }
            }
			if (CurrSummaryDt1 != null) {
				foreach(DataRow dataRow in CurrSummaryDt1.Rows) {
                    decimal buyRate = dataRow.ToDecimal("BUY_RATE");
					decimal convertedAmt;
					convertedAmt = actMatCost * buyRate;
					dataRow["CONVERTED_MAT_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
					convertedAmt = actLabCost * buyRate;
					dataRow["CONVERTED_LAB_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
					convertedAmt = actBurCost * buyRate;
					dataRow["CONVERTED_BUR_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
					convertedAmt = actSerCost * buyRate;
					dataRow["CONVERTED_SER_AMT"] = MathExtensions.DecimalRound(convertedAmt, 2);
				}
				CurrSummaryDt1.AcceptChanges();
			}
			// The order-currency row is written first, then one row per tracking currency, all
			// with the same transaction ID.
			using (Updater updInvTransCurr = base.NewUpdater("INV_TRANS_CURR")) {
                updInvTransCurr.Prepare("insert into INV_TRANS_CURR  (TRANSACTION_ID, CURRENCY_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, SELL_RATE, BUY_RATE) ");
                if (CurrSummaryDt != null) {
                    DataRow[] dr = CurrSummaryDt.Select("", "EFFECTIVE_DATE DESC");
                    for (int i = 0; i < dr.Length; i++) {
                        DataRow dataRow = dr[i];
                        updInvTransCurr.Parameters[0] = invTransID;
                        updInvTransCurr.Parameters[1] = dataRow["CURRENCY_ID"];
                        updInvTransCurr.Parameters[2] = dataRow["CONVERTED_MAT_AMT"];
                        updInvTransCurr.Parameters[3] = dataRow["CONVERTED_LAB_AMT"];
                        updInvTransCurr.Parameters[4] = dataRow["CONVERTED_BUR_AMT"];
                        updInvTransCurr.Parameters[5] = dataRow["CONVERTED_SER_AMT"];
                        updInvTransCurr.Parameters[6] = dataRow["SELL_RATE"];
                        updInvTransCurr.Parameters[7] = dataRow["BUY_RATE"];
                        updInvTransCurr.Execute();
                        break;
                    }
                }

                if (CurrSummaryDt1 != null) {
                    foreach (DataRow dataRow in CurrSummaryDt1.Rows) {
                        updInvTransCurr.Parameters[0] = invTransID;
                        updInvTransCurr.Parameters[1] = dataRow["CURRENCY_ID"];
                        updInvTransCurr.Parameters[2] = dataRow["CONVERTED_MAT_AMT"];
                        updInvTransCurr.Parameters[3] = dataRow["CONVERTED_LAB_AMT"];
                        updInvTransCurr.Parameters[4] = dataRow["CONVERTED_BUR_AMT"];
                        updInvTransCurr.Parameters[5] = dataRow["CONVERTED_SER_AMT"];
                        updInvTransCurr.Parameters[6] = dataRow["SELL_RATE"];
                        updInvTransCurr.Parameters[7] = dataRow["BUY_RATE"];
                        updInvTransCurr.Execute();
                    }
                }
			}
		}

		/// <summary>
		/// Writes the receipt transaction for a non-service line and returns its ID, or 0 when
		/// USER_QTY is not positive. It checks the part location, computes costs, records currency,
		/// piece and trace data, then issues the stock to each "RQ" demand by required date with
		/// distribution rows.
		/// </summary>
		private int SaveReceiptTrans(DataRow receiverLineRow, DataRow purcOrderLineRow, string receiverID, int receiverLineNo) {
			DataRow requirement = null;
			// Settings are looked up for the line's site, falling back to the order's site. Lines
			// without a part keep requirement null, which skips the location checks and counts as
			// not consumable.
			if (!purcOrderLineRow.IsNull("PART_ID")) {
				DataRow purcOrderRow = (DataRow)purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
				string siteID = "";

				if (this.purchaseOrder.Tables["PURC_ORDER_LINE"].Columns.Contains("SITE_ID") || purcOrderRow.Table.Columns.Contains("SITE_ID")) {
					siteID = purcOrderLineRow.ToString("SITE_ID");
					if (siteID.Length == 0)
						siteID = purcOrderRow.ToString("SITE_ID");
				}
				requirement = Helpers.GetPartSiteSettings(this.databaseInstanceName, purcOrderLineRow.ToString("PART_ID"), siteID, new string[0]);
			}
			 
			int tranId = 0;
			int newTranId = 0;
			bool consumable = false;
			bool receiveToInsp = receiverLineRow.ToBoolean("RECEIVE_TO_INSP");            
            string instanceName = this.instance.InstanceName;
			InventoryTransactionDataTransaction invTrans = new InventoryTransactionDataTransaction();
			if (requirement != null) {
				consumable = requirement.ToString("CONSUMABLE") == "Y";
			}
			// A non-positive quantity writes no inventory rows, and the receiver line is stored
			// with transaction ID 0.
			if (receiverLineRow.ToDecimal("USER_QTY") <= 0) {
				return 0;
			}

			decimal userOrderQty = purcOrderLineRow.ToDecimal("USER_ORDER_QTY");
			decimal stockQty = receiverLineRow.ToDecimal("STOCK_QTY");
			string partId = purcOrderLineRow.ToString("PART_ID");
			string purcOrderId = purcOrderLineRow.ToString("PURC_ORDER_ID");
			int lineNo = purcOrderLineRow.ToInt32("LINE_NO");

			// The part must not be inventory-locked. Missing warehouse or location is filled from
			// defaults. A matching PART_LOCATION must then exist with status "H" for inspection
			// receipts, or any other status otherwise.
			if (partId.Length > 0 && requirement != null) { // non-part orders do not have location
				if (requirement.ToString("INVENTORY_LOCKED").Equals("Y")) {
					throw new UserException(this, "PartInventoryLocked", new object[] {partId});
				}
				if (this.warehouseID.Length == 0 || this.locationID.Length == 0) {
					this.SetWarehouseLocation(purcOrderLineRow, receiveToInsp);
				}
				Bridevel.Data.Query pqQuery = this.NewQuery();
				string sqlWhereClause = "";
				if (receiveToInsp) {
					sqlWhereClause = " and STATUS = 'H' ";
					// Inspection receipts record the full USER_QTY as INSPECT_QTY, which
					// SaveReceiptLine later writes.
					receiverLineRow["INSPECT_QTY"] = receiverLineRow.ToDecimal("USER_QTY");
				} else {
					sqlWhereClause = " and STATUS <> 'H' ";
				}
				pqQuery.Prepare("select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and LOCATION_ID = ? and WAREHOUSE_ID = ? " + sqlWhereClause);
				pqQuery.Parameters[0] = partId;
				pqQuery.Parameters[1] = this.locationID;
				pqQuery.Parameters[2] = this.warehouseID;
				try {
					pqQuery.Execute();
					if (!pqQuery.Read()) {
						if (!receiveToInsp) {
							throw new UserException(this, "ReceiptPartLocInventoryNotActive", new object[] {partId, this.warehouseID, this.locationID});
						} else {
							throw new UserException(this, "ReceiptPartLocInventoryNotHold", new object[] {partId, this.warehouseID, this.locationID});
						}
					}
				}
				finally {
					pqQuery.CloseReader();
				}
			}
			// Consumable parts are written with an empty PART_ID on every transaction from here
			// on.
			if (consumable == true) {
				partId = "";
			}

			decimal actMatCost = 0.0M;
			decimal actLabCost = 0.0M;
			decimal actBurCost = 0.0M;
			decimal actSerCost = 0.0M;
			decimal purcBurPerc = 0.0M;
			decimal purcBurPerUnit = 0.0M;
			decimal burdPerc = 0.0M;
			decimal burdPerUnit = 0.0M;
			decimal matUnitCost = 0.0M;
			decimal labUnitCost= 0.0M;
			decimal burUnitCost = 0.0M;
			decimal serUnitCost = 0.0M;
			
			decimal totalTranQty = receiverLineRow.ToDecimal("STOCK_QTY");
			
			this.CostPurchaseReceipt(ref actMatCost, ref actLabCost, ref actBurCost, ref actSerCost, ref purcBurPerc, ref purcBurPerUnit, ref burdPerc, ref burdPerUnit, receiverLineRow, purcOrderLineRow, requirement);
			// Unit costs come from the rounded totals divided by the stock quantity. Example:
			// 150.00 over 4 gives 37.5. A STOCK_QTY of zero would throw DivideByZeroException
			// here.
			matUnitCost = MathExtensions.DecimalRound(actMatCost, 2) / totalTranQty;
			labUnitCost = MathExtensions.DecimalRound(actLabCost, 2) / totalTranQty;
			burUnitCost = MathExtensions.DecimalRound(actBurCost, 2) / totalTranQty;
			serUnitCost = MathExtensions.DecimalRound(actSerCost, 2) / totalTranQty;

			// When ExecuteInventory returns false, the ID is raised by one and the insert is
			// repeated. The loop ends only on success, with tranId holding the ID actually
			// written.
			tranId = this.GetNextInvTransID();

			this.updaterInvTrans1.Parameters[0] = tranId;
			this.updaterInvTrans1.Parameters[1] = purcOrderId; 
			this.updaterInvTrans1.Parameters[2] = lineNo;
			this.updaterInvTrans1.Parameters[3] = "I";
			this.updaterInvTrans1.Parameters[4] = "R";
			this.updaterInvTrans1.Parameters[5] = totalTranQty;
			this.updaterInvTrans1.Parameters[6] = this.transactionDate;
			this.updaterInvTrans1.Parameters[7] = partId;
			this.updaterInvTrans1.Parameters[8] = this.warehouseID;
			this.updaterInvTrans1.Parameters[9] = this.locationID;
			this.updaterInvTrans1.Parameters[10] = MathExtensions.DecimalRound(actMatCost, 2);
			this.updaterInvTrans1.Parameters[11] = MathExtensions.DecimalRound(actLabCost, 2);
			this.updaterInvTrans1.Parameters[12] = MathExtensions.DecimalRound(actBurCost, 2);
			this.updaterInvTrans1.Parameters[13] = MathExtensions.DecimalRound(actSerCost, 2);
			this.updaterInvTrans1.Parameters[14] = this.userID;
			this.updaterInvTrans1.Parameters[15] = "N";
			this.updaterInvTrans1.Parameters[16] = receiverLineRow["PIECE_COUNT"];
			this.updaterInvTrans1.Parameters[17] = receiverLineRow["LENGTH"];
			this.updaterInvTrans1.Parameters[18] = receiverLineRow["WIDTH"];
			this.updaterInvTrans1.Parameters[19] = receiverLineRow["HEIGHT"];
			this.updaterInvTrans1.Parameters[20] = purcOrderLineRow["DIMENSIONS_UM"];
			this.updaterInvTrans1.Parameters[21] = purcOrderLineRow["SITE_ID"];
			for (; ; ) {
                if (invTrans.ExecuteInventory(updaterInvTrans1, instanceName)) {
                    if (!this.transactionIDs.Contains(tranId))
                        this.transactionIDs.Add(tranId);
					break;
				} else {
					tranId = tranId + 1;
					this.updaterInvTrans1.Parameters[0] = tranId;
				}
			}
			// Currency rows use the unrounded totals and the final tranId.
			this.SaveInvTransCurr(receiverLineRow, purcOrderLineRow, receiverID, receiverLineNo, tranId, actMatCost, actLabCost, actBurCost, actSerCost, this.transactionDate);
			
			// Inbound piece tracking uses the line's full PIECE_COUNT, and the trace entry covers
			// the full stock quantity.
			this.PreparePieceTrack(receiverLineRow,purcOrderLineRow, receiverLineRow.ToInt32("PIECE_COUNT"),false);
			this.PrepareTrace(receiverLineRow,purcOrderLineRow,totalTranQty,tranId);
			string tableName = "";
			// Finds the demand-link table tagged with this order and line. If none matches,
			// tableName stays empty.
			foreach(DataTable dataTableDl in this.dsDemandLinks.Tables) {
				string dlPurcOrderId =  dataTableDl.ExtendedProperties["PURC_ORDER_ID"].ToString();
				int dlLineNo = System.Convert.ToInt32(dataTableDl.ExtendedProperties["LINE_NO"]);
				if(dlPurcOrderId == purcOrderId && lineNo == dlLineNo) {
					tableName = dataTableDl.TableName;
					break;
				}
			}
			decimal qtyLeft = 0;			
			// Each "RQ" demand gets an INV_RECEIPT_DIST row for its QTY_TO_BE_ISSUED, in
			// required-date order. The loop stops at the first demand with nothing left to issue.
			System.Data.DataRow[] rows = this.dsDemandLinks.Tables[tableName].Select("DEMAND_TYPE = 'RQ'", "DEMAND_REQUIRED_DATE");

			foreach(DataRow row in rows) {
				qtyLeft = row.ToDecimal("QTY_TO_BE_ISSUED");
				if (qtyLeft <= 0) {
					break;
				}
				this.updaterInvRecDist.Parameters[0] = tranId;
				this.updaterInvRecDist.Parameters[1] = row["DSL_ID"];
				this.updaterInvRecDist.Parameters[2] = qtyLeft;
				this.updaterInvRecDist.Execute();
			}

			decimal usedUnitQty = 0.0M;
			int usedPieceCount = 0;
			rows = this.dsDemandLinks.Tables[tableName].Select("DEMAND_TYPE = 'RQ'", "DEMAND_REQUIRED_DATE");

			// Each demand is also issued. Costs are unit cost × quantity, and added burden is qty
			// × burden per unit + total cost × burden% / 100, rounded to 2. Example: 2 units at
			// 37.5 material with 1 per unit and 10% give 2 + 7.5 = 9.50.
			foreach(DataRow row in rows) {
				usedUnitQty = row.ToDecimal("QTY_TO_BE_ISSUED");
                if (usedUnitQty <= 0) {
                    break;
                }

                decimal addBurden;
				actMatCost = matUnitCost * usedUnitQty;
				actLabCost = labUnitCost * usedUnitQty;
				actBurCost = burUnitCost * usedUnitQty;
				actSerCost = serUnitCost * usedUnitQty;
				addBurden = (usedUnitQty * burdPerUnit) + ((actMatCost + actLabCost + actBurCost + actSerCost) * (burdPerc / 100));
				addBurden = MathExtensions.DecimalRound(addBurden, 2);
				newTranId = this.GetNextInvTransID();
				this.updaterInvTrans2.Parameters[0] = newTranId;
				this.updaterInvTrans2.Parameters[1] = "W";
				this.updaterInvTrans2.Parameters[2] = row["DEMAND_BASE_ID"];
				this.updaterInvTrans2.Parameters[3] = row["DEMAND_LOT_ID"];
				this.updaterInvTrans2.Parameters[4] = row["DEMAND_SPLIT_ID"];
				this.updaterInvTrans2.Parameters[5] = row["DEMAND_SUB_ID"];
				this.updaterInvTrans2.Parameters[6] = row["DEMAND_SEQ_NO"];
				this.updaterInvTrans2.Parameters[7] = row["DEMAND_NO"];
				this.updaterInvTrans2.Parameters[8] = purcOrderId;
				this.updaterInvTrans2.Parameters[9] = lineNo;
				this.updaterInvTrans2.Parameters[10] = "O";
				this.updaterInvTrans2.Parameters[11] = "I";
				this.updaterInvTrans2.Parameters[12] = usedUnitQty;
				this.updaterInvTrans2.Parameters[13] = this.transactionDate;
				this.updaterInvTrans2.Parameters[14] = partId;
				this.updaterInvTrans2.Parameters[15] = this.warehouseID;
				this.updaterInvTrans2.Parameters[16] = this.locationID;
				this.updaterInvTrans2.Parameters[17] = actMatCost;
				this.updaterInvTrans2.Parameters[18] = actLabCost;
				this.updaterInvTrans2.Parameters[19] = actBurCost;
				this.updaterInvTrans2.Parameters[20] = actSerCost;
				this.updaterInvTrans2.Parameters[21] = this.userID;
				this.updaterInvTrans2.Parameters[22] = "N";
				this.updaterInvTrans2.Parameters[23] = addBurden;
				// The piece count is derived from the issued quantity and the receipt line's
				// dimensions. It is 0 for parts that are not piece-tracked.
				usedPieceCount = this.ConvertQtyToPieces(receiverLineRow, purcOrderLineRow,usedUnitQty);
				this.updaterInvTrans2.Parameters[24] = usedPieceCount;
				this.updaterInvTrans2.Parameters[25] = receiverLineRow["LENGTH"];
				this.updaterInvTrans2.Parameters[26] = receiverLineRow["WIDTH"];
				this.updaterInvTrans2.Parameters[27] = receiverLineRow["HEIGHT"];
				this.updaterInvTrans2.Parameters[28] = purcOrderLineRow["DIMENSIONS_UM"];
				this.updaterInvTrans2.Parameters[29] = purcOrderLineRow["SITE_ID"];
				// Same retry rule as the receipt insert: newTranId is raised until the insert
				// succeeds.
				for (; ; ) {
                    if (invTrans.ExecuteInventory(updaterInvTrans2, instanceName)) {
                        if (!this.transactionIDs.Contains(tranId))
                            this.transactionIDs.Add(tranId);
						break;
					} else {
						newTranId = newTranId + 1;
						this.updaterInvTrans2.Parameters[0] = newTranId;
					}
				}
				// Links the receipt (in) transaction to this issue (out) transaction with the
				// moved quantity, costs and demand link ID.
				this.updaterInvTransDist.Parameters[0] = tranId;
				this.updaterInvTransDist.Parameters[1] = newTranId;
				this.updaterInvTransDist.Parameters[2] = usedUnitQty;
				this.updaterInvTransDist.Parameters[3] = actMatCost;
				this.updaterInvTransDist.Parameters[4] = actLabCost;
				this.updaterInvTransDist.Parameters[5] = actBurCost;
				this.updaterInvTransDist.Parameters[6] = actSerCost;
				this.updaterInvTransDist.Parameters[7] = row["DSL_ID"];
				this.updaterInvTransDist.Execute();
                // Outbound piece and trace entries for the issue use the receipt's tranId, not
                // newTranId.
                this.PreparePieceTrack(receiverLineRow, purcOrderLineRow, usedPieceCount, true);
                this.PrepareTrace(receiverLineRow, purcOrderLineRow, usedUnitQty, tranId);
            }
			return tranId;
		}

        /// <summary>
        /// Returns true when the insert succeeds. It returns false when the message shows a
        /// duplicate key (SqlServer) or a violated unique constraint (Oracle), so the caller can
        /// retry with the next ID. Every other error is rethrown.
        /// </summary>
        public bool ExecuteServiceReceipt(Bridevel.Data.Updater updater) {
            try {
                updater.Execute();
                return true;
            }
            catch (Exception exception) {
                Instance instance = Dbms.GetInstanceInfo(this.databaseInstanceName);
                string s = exception.Message;
                if (instance.DbmsType == DbmsType.SqlServer) {
                    if (s.IndexOf("duplicate key") > -1) {
                        /* It is already in the DB so return false. */
                        return false;
                    }
                }
                else if (instance.DbmsType == DbmsType.Oracle) {
                    if (s.IndexOf("unique constraint") > -1 && s.IndexOf("violated") > -1) {
                        /* It is already in the DB so return false. */
                        return false;
                    }
                }
                throw exception;
            }
        }

		/// <summary>
		/// Handles service lines. The received quantity is spread over linked work-order
		/// operations, writing a SERVICE_RECEIPT for each one. The same quantity is then spread
		/// over outstanding dispatch lines. Returns the last service transaction ID, or 0 when the
		/// quantity is not positive or no operation is linked.
		/// </summary>
		private int SaveServiceTrans(DataRow receiverLineRow, DataRow purcOrderLineRow, string receiverID, int receiverLineNo) {
			Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility(databaseInstanceName);

			int serviceTransId = 0;
			decimal receivedQty;
			receivedQty = receiverLineRow.ToDecimal("USER_QTY");
			if (receivedQty <= 0) {
				return 0;
			}
			string purcOrderId = purcOrderLineRow.ToString("PURC_ORDER_ID");
			int lineNo  = purcOrderLineRow.ToInt32("LINE_NO");
			string usageUM = purcOrderLineRow.ToString("VMFG:SERVICE:USAGE_UM");
			string purcUM = purcOrderLineRow.ToString("PURCHASE_UM");
			string serviceId = purcOrderLineRow.ToString("SERVICE_ID");
			string partId = purcOrderLineRow.ToString("PART_ID");
			decimal orderCost = purcOrderLineRow.ToDecimal("UNIT_PRICE");

			decimal receiptUnitCost = 0.0M;
			decimal fixedCost = purcOrderLineRow.ToDecimal("FIXED_CHARGE");
			// Since receivedQty is positive here, this yields UNIT_PRICE.
			receiptUnitCost = (orderCost * receivedQty) / receivedQty;

			// The scratch dataset is emptied so the fills below do not mix with rows from the
			// previous line.
			this.workDataSet.Clear();
            this.queryDslOperation.Parameters[0] = purcOrderId;
            this.queryDslOperation.Parameters[1] = lineNo;
			this.queryDslOperation.FillDataSet(this.workDataSet,"SERVICE_LINKS");
			int i = 0;
			int lastOne = this.workDataSet.Tables["SERVICE_LINKS"].Rows.Count;
			decimal qtyLeftToCost = receivedQty;
			decimal orderQty = 0.0M;
			decimal completedQty = 0.0M;
			decimal transactionQty = 0.0M;
			foreach (DataRow drow in this.workDataSet.Tables["SERVICE_LINKS"].Rows) {
				if (qtyLeftToCost <= 0) {
					break;
				}
				i++;
				orderQty = drow.ToDecimal("CALC_END_QTY");
				completedQty = drow.ToDecimal("COMPLETED_QTY");
				transactionQty = orderQty - completedQty;
				// Each operation takes its open quantity. The last operation, or one that has more
				// open than remains, takes everything that remains. Example: 10 received over open
				// quantities 4 and 8 gives 4 and then 6.
				if ((i == lastOne) || (transactionQty > qtyLeftToCost)) {
						transactionQty = qtyLeftToCost;
				}
				qtyLeftToCost = System.Math.Max(qtyLeftToCost - transactionQty, 0m);

				// The quantity is converted to the service's usage unit only for the insert. The
				// remainder above has already been reduced in purchase units.
				if (purcUM.Length > 0 && usageUM.Length > 0) {
					if (!purcUM.Equals(usageUM)) {
						ServiceUnitofMeasureConv uConv = new ServiceUnitofMeasureConv(this.DatabaseInstanceName);
						uConv.Prepare();
						DataRow inputRow= uConv.NewInputRow(1);
						inputRow["SERVICE_ID"] = serviceId;
						inputRow["FROM_UM"] = purcUM;
						inputRow["TO_UM"] = usageUM;
						inputRow["FROM_QTY"] = transactionQty;
						uConv.Execute();
						decimal convertedTransQty = ((DataRow)((DataTable)uConv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
						transactionQty = convertedTransQty;
					}
				}
				// Under standard costing, the operation's run cost and base charge replace the
				// order price and fixed charge.
				if (this.applGlobal.StandardCosting) {
					receiptUnitCost = drow.ToDecimal("RUN_COST_PER_UNIT");
					fixedCost = drow.ToDecimal("SERVICE_BASE_CHG");
				}
				// An operation already at or past its end quantity gets no fixed cost.
				if (completedQty >= orderQty) {
					fixedCost = 0.0m;
				}
				// Same duplicate-key retry pattern as the inventory inserts, using
				// ExecuteServiceReceipt.
				serviceTransId = utility.NextTransID("SERVICE_RECEIPT");
				this.updaterServiceReceipt.Parameters[0] = serviceTransId;
				this.updaterServiceReceipt.Parameters[1] = drow["WORKORDER_TYPE"];
				this.updaterServiceReceipt.Parameters[2] = drow["WORKORDER_BASE_ID"];
				this.updaterServiceReceipt.Parameters[3] = drow["WORKORDER_LOT_ID"];
				this.updaterServiceReceipt.Parameters[4] = drow["WORKORDER_SPLIT_ID"];
				this.updaterServiceReceipt.Parameters[5] = drow["WORKORDER_SUB_ID"];
				this.updaterServiceReceipt.Parameters[6] = drow["SEQUENCE_NO"];
				this.updaterServiceReceipt.Parameters[7] = receiverID;
				this.updaterServiceReceipt.Parameters[8] = receiverLineNo;
				this.updaterServiceReceipt.Parameters[9] = purcOrderId;
				this.updaterServiceReceipt.Parameters[10] = lineNo;
				this.updaterServiceReceipt.Parameters[11] = transactionQty;
				this.updaterServiceReceipt.Parameters[12] = 0;
				this.updaterServiceReceipt.Parameters[13] = this.transactionDate;
				this.updaterServiceReceipt.Parameters[14] = serviceId;
				this.updaterServiceReceipt.Parameters[15] = partId;
				this.updaterServiceReceipt.Parameters[16] = receiptUnitCost;
				this.updaterServiceReceipt.Parameters[17] = fixedCost;
				this.updaterServiceReceipt.Parameters[18] = this.instance.UserID;
				this.updaterServiceReceipt.Parameters[19] = purcOrderLineRow["SITE_ID"];
				for (; ; ) {
					if (this.ExecuteServiceReceipt(this.updaterServiceReceipt)) {
						break;
					} else {
						serviceTransId = serviceTransId + 1;
						this.updaterServiceReceipt.Parameters[0] = serviceTransId;
					}
				}
			}
			// The dispatch allocation restarts from the full received quantity in purchase units.
			qtyLeftToCost = receivedQty;
			queryServiceDispLine.Parameters[0] = purcOrderId;
			queryServiceDispLine.Parameters[1] = lineNo;
			queryServiceDispLine.FillDataSet(this.workDataSet, "SERVICE_DISP_LINE");
			string dispatchID = "";
			int dispatchLineNo = 0;
			decimal dispQty = 0.0M;
			decimal recvQty = 0.0M;
			decimal remQty = 0.0M;
			foreach (DataRow drow in this.workDataSet.Tables["SERVICE_DISP_LINE"].Rows) {
				if (qtyLeftToCost <= 0) {
					break;
				}
				dispatchID = drow.ToString("DISPATCH_ID");
				dispatchLineNo = drow.ToInt32("LINE_NO");
				dispQty = drow.ToDecimal("DISPATCH_QTY");
				recvQty = drow.ToDecimal("RECEIVED_QTY");
				// Each dispatch line takes at most its outstanding quantity. Example: dispatched
				// 6, received 2 and 3 still to place gives 3.
				remQty = dispQty - recvQty;
				if (remQty > qtyLeftToCost)
						remQty = qtyLeftToCost;
				qtyLeftToCost = System.Math.Max(qtyLeftToCost - remQty, 0m);

				this.updaterServiceRcvrDisp.Parameters[0] = receiverID;
				this.updaterServiceRcvrDisp.Parameters[1] = receiverLineNo;
				this.updaterServiceRcvrDisp.Parameters[2] = dispatchID;
				this.updaterServiceRcvrDisp.Parameters[3] = dispatchLineNo;
				this.updaterServiceRcvrDisp.Parameters[4] = remQty;
				this.updaterServiceRcvrDisp.Execute();
			}
			return serviceTransId;
		}

		/// <summary>
		/// For piece-tracked parts, returns qty divided by L × W × H, truncated toward zero, with a
		/// missing dimension counting as 1. Example: 25 / (2 × 3 × 1) = 4.17 gives 4. Other parts
		/// return 0.
		/// </summary>
		private int ConvertQtyToPieces(DataRow receiverLineRow, DataRow purcOrderLineRow, decimal qty) {
			int stockCount = 0;
			decimal stockLength = 1.0M;
			decimal stockWidth = 1.0M;
			decimal stockHeight = 1.0M;
			if (purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y")) {
				if (!receiverLineRow.IsNull("LENGTH")) {
					stockLength = receiverLineRow.ToDecimal("LENGTH");
				}
				if (!receiverLineRow.IsNull("WIDTH")) {
					stockWidth = receiverLineRow.ToDecimal("WIDTH");
				}
				if (!receiverLineRow.IsNull("HEIGHT")) {
					stockHeight = receiverLineRow.ToDecimal("HEIGHT");
				}

				stockCount = System.Convert.ToInt32(System.Decimal.Truncate(qty / (stockLength * stockWidth * stockHeight)));
			}
			return stockCount;
		}


        /// <summary>
        /// Computes the line's total actual costs into the ref parameters and returns the part's
        /// burden rates for SaveReceiptTrans. Standard costing uses part-site unit costs, while
        /// actual costing uses the converted order price with trade discount and fixed charge.
        /// Purchase burden is added only under actual costing.
        /// </summary>
        private void CostPurchaseReceipt(ref decimal actMatCost, ref decimal actLabCost, ref decimal actBurCost,
                                         ref decimal actSerCost, ref decimal purcBurPercent, ref decimal purcBurPerUnit,
                                         ref decimal burdenPercent, ref decimal burdenPerUnit, DataRow receiverLineRow,
                                         DataRow purcOrderLineRow, DataRow partSiteRow) {
            decimal matCost = 0.0m;
            decimal labCost = 0.0m;
            decimal burCost = 0.0m;
            decimal serCost = 0.0m;
            decimal fixedCost = 0.0m;
            decimal actBurden = 0.0m;
            decimal numDecPlaces = 1.0m;

            bool recomputeCost = true;
            decimal actFixedCharge = purcOrderLineRow.ToDecimal("FIXED_CHARGE");
            DataRow purcOrderRow = (DataRow)purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
            // The parent of the receipt line is the header, so the rate date is the header's
            // TRANSACTION_DATE or today.
            DataRow receiptLineRow = (DataRow)receiverLineRow.GetParentRow("RECEIPT_LINE");
            DateTime transactionDate = DateTime.Today;
            if (receiptLineRow.IsNotNull("TRANSACTION_DATE"))
                transactionDate = receiptLineRow.ToDateTime("TRANSACTION_DATE");

            GetReceiptSellRate(purcOrderRow, transactionDate);
            // numDecPlaces holds the exchange rate and multiplies the order price below.
            numDecPlaces = this.receiverSellRate;

            decimal tempfixedCost;
            tempfixedCost = MathExtensions.DecimalRound(actFixedCharge, 2);

            purcBurPercent = 0.0m;
            purcBurPerUnit = 0.0m;
            burdenPercent = 0.0m;
            burdenPerUnit = 0.0m;

            decimal materialCost = 0.0m;
            decimal tradeDiscount = purcOrderLineRow.ToDecimal("TRADE_DISC_PERCENT");
            decimal userTotalReceivedQty = purcOrderLineRow.ToDecimal("TOTAL_RECEIVED_QTY");
            decimal userReceivedQty = receiverLineRow.ToDecimal("USER_QTY");
            decimal stockQty = receiverLineRow.ToDecimal("STOCK_QTY");

            // Once anything has been received on the order line, neither the order's fixed charge
            // nor the part's fixed cost is charged again.
            if (userTotalReceivedQty > 0) {
                tempfixedCost = 0;
                recomputeCost = false;
            }
            bool inv = true;
            string consumable = "N";
            if (partSiteRow != null) {
                consumable = partSiteRow.ToString("CONSUMABLE");
            }
            if (consumable.Equals("Y")) {
                inv = false;
            }
            // Only non-consumable parts read part-site unit costs and burden rates. Consumables
            // leave all four rates at 0.
            if (inv) {
                matCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_MATERIAL_COST");
                labCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_LABOR_COST");
                burCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_BURDEN_COST");
                serCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_SERVICE_COST");
                if (recomputeCost) {   // only do fixed charge once
                    fixedCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:FIXED_COST");
                } else {
                    fixedCost = 0;
                }

                purcBurPercent = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:PURC_BUR_PERCENT");
                purcBurPerUnit = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:PURC_BUR_PER_UNIT");
                burdenPercent = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:BURDEN_PERCENT");
                burdenPerUnit = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:BURDEN_PER_UNIT");
            }
            // Under actual costing, or for consumables, material per stock unit is price ×
            // USER_QTY × rate / STOCK_QTY. Example: price 3, 10 units, rate 1.1 and 20 stock units
            // give 1.65.
            if (!this.applGlobal.StandardCosting || !inv) {
                materialCost = purcOrderLineRow.ToDecimal("UNIT_PRICE") * userReceivedQty * numDecPlaces;
                matCost = materialCost / stockQty;
                labCost = 0.0m;
                burCost = 0.0m;
                serCost = 0.0m;
            }
            if (this.applGlobal.StandardCosting) {
                tempfixedCost = (matCost * stockQty) + fixedCost;
                actMatCost = tempfixedCost;
                tempfixedCost = (labCost * stockQty);
                actLabCost = tempfixedCost;
                tempfixedCost = (burCost * stockQty);
                actBurCost = tempfixedCost;
                tempfixedCost = (serCost * stockQty);
                actSerCost = tempfixedCost;
            } else {
                // Actual costing multiplies the summed unit costs by STOCK_QTY, applies the trade
                // discount and adds the fixed charge. Example: 1.65 × 20 × 0.95 + 10 = 41.35, all
                // booked as material.
                tempfixedCost = (matCost + labCost + burCost + serCost) * stockQty * (1 - tradeDiscount / 100) + tempfixedCost;
                actMatCost = tempfixedCost;
                actLabCost = 0.0m;
                actBurCost = 0.0m;
                actSerCost = 0.0m;
            }
            materialCost = actMatCost + actLabCost + actBurCost + actSerCost;

            if (!this.applGlobal.StandardCosting) {
                // Example: 41.35 at 2% plus 20 × 0.1 gives 2.827, which is added to the burden
                // cost.
                tempfixedCost = (materialCost * (purcBurPercent / 100)) + (stockQty * purcBurPerUnit);
                actBurden = tempfixedCost;
                actBurCost = actBurCost + actBurden;
            }
        }

        /// <summary>
        /// Creates one trace entry per call, only when the line has TRACE rows. Each row becomes a
        /// detail whose QTY is capped at the quantity still unassigned, and rows after qty is used
        /// up are ignored. Example: qty 10 with rows 6, 6 and 3 gives 6 and 4.
        /// </summary>
        private void PrepareTrace(DataRow receiverLineRow, DataRow purcOrderLineRow, decimal qty, int invTransID) {

            DataRow inputTraceRow = null;
            decimal remainingQty = qty;
            decimal traceQty = 0.0m;

            foreach (DataRow row in receiverLineRow.GetChildRows("TRACE")) {

                if (inputTraceRow == null) {
                    // The entry takes the next traceEntryNo, and every detail in this call
                    // attaches to that number.
                    inputTraceRow = trace.NewInputRow(++traceEntryNo);

                    inputTraceRow["PART_ID"] = purcOrderLineRow["PART_ID"];
                    inputTraceRow["TRANSACTION_CLASS"] = "R";
                    inputTraceRow["TRANSACTION_TYPE"] = "I";
                    inputTraceRow["TRANSACTION_QTY"] = qty;
                }

                if (remainingQty <= 0) {
                    break;
                }

                String traceID = row.ToString("TRACE_ID");
                DataRow rowTrace = trace.NewDetailRow(traceEntryNo, traceID);
                rowTrace["ALPHA_PROPERTY_1"] = row["ALPHA_PROPERTY_1"];
                rowTrace["ALPHA_PROPERTY_2"] = row["ALPHA_PROPERTY_2"];
                rowTrace["ALPHA_PROPERTY_3"] = row["ALPHA_PROPERTY_3"];
                rowTrace["ALPHA_PROPERTY_4"] = row["ALPHA_PROPERTY_4"];
                rowTrace["ALPHA_PROPERTY_5"] = row["ALPHA_PROPERTY_5"];
                rowTrace["NUMERIC_PROPERTY_1"] = row["NUMERIC_PROPERTY_1"];
                rowTrace["NUMERIC_PROPERTY_2"] = row["NUMERIC_PROPERTY_2"];
                rowTrace["NUMERIC_PROPERTY_3"] = row["NUMERIC_PROPERTY_3"];
                rowTrace["NUMERIC_PROPERTY_4"] = row["NUMERIC_PROPERTY_4"];
                rowTrace["NUMERIC_PROPERTY_5"] = row["NUMERIC_PROPERTY_5"];
                rowTrace["EXPIRATION_DATE"] = row["EXPIRATION_DATE"];
                rowTrace["COMMENTS"] = row["COMMENTS"];
                // Details point at the receipt transaction, including those written for an issue.
                rowTrace["INV_TRANSACTION_ID"] = invTransID;
                rowTrace["DISP_IN_QTY"] = row["DISP_IN_QTY"];
                rowTrace["DISP_OUT_QTY"] = row["DISP_OUT_QTY"];
                rowTrace["UNAVAILABLE_QTY"] = row["UNAVAILABLE_QTY"];
                rowTrace["OWNER_ID"] = row["OWNER_ID"];
                rowTrace["LOT_ID"] = row["LOT_ID"];
                rowTrace["SERIAL_ID"] = row["SERIAL_ID"];
                rowTrace["COMMITTED_QTY"] = row["COMMITTED_QTY"];
                rowTrace["PRODUCTION_DATE"] = row["PRODUCTION_DATE"];
                rowTrace["RECEIVE_BY_DATE"] = row["RECEIVE_BY_DATE"];
                rowTrace["AVAILABLE_DATE"] = row["AVAILABLE_DATE"];
                rowTrace["SHIP_BY_DATE"] = row["SHIP_BY_DATE"];

                traceQty = row.ToDecimal("QTY");
                if (traceQty > remainingQty) {
                    traceQty = remainingQty;
                }
                rowTrace["QTY"] = traceQty;
                remainingQty -= traceQty;
            }
        }

		/// <summary>
		/// Returns at once when both are already set. A missing warehouse is taken from the order
		/// line. For parts, the default lookup then replaces both warehouse and location with its
		/// result, requesting status "I" for inspection or "A" otherwise.
		/// </summary>
		private void SetWarehouseLocation(DataRow purcOrderLineRow, bool inspection) {
			if (this.warehouseID.Length > 0 && this.locationID.Length > 0) {
				return;
			}

			string partId = purcOrderLineRow.ToString("PART_ID");
			string purcOrderWareHouseID = purcOrderLineRow.ToString("WAREHOUSE_ID");
			if  (this.warehouseID.Length == 0) {
				this.warehouseID = purcOrderWareHouseID;
			}
			if (partId.Length > 0) {
				this.getPartDefaultWhseLoc = new GetPartDefaultWhseLoc(this.DatabaseInstanceName);
				getPartDefaultWhseLoc.Prepare();
				DataRow inputRow = getPartDefaultWhseLoc.NewInputRow(1);
				inputRow["PART_ID"] = partId;
				inputRow["INSPECTION"] = inspection;
				inputRow["WAREHOUSE_ID"] = this.warehouseID;
				inputRow["SITE_ID"] = purcOrderLineRow["SITE_ID"];
				if (inspection) {
					inputRow["REQUESTED_STATUS"] = "I";
				} else {
					inputRow["REQUESTED_STATUS"] = "A";
				}
				this.getPartDefaultWhseLoc.Execute();
				DataRow defWhseAndLoc = (DataRow)((DataTable)getPartDefaultWhseLoc.Tables["GET_DEF_WHSE_LOC_RESULT"]).Rows[0];
				this.warehouseID = defWhseAndLoc.ToString("WAREHOUSE_ID");
				this.locationID = defWhseAndLoc.ToString("LOCATION_ID");
			}
		}

		/// <summary>
		/// A new Utility is created per call. Callers handle a taken ID by counting upward from the
		/// returned value.
		/// </summary>
		private int GetNextInvTransID() {
			Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility(databaseInstanceName);
			return utility.NextTransID("INVENTORY_TRANS");
		}
	}
}
