/*
 * Builds the data layer behind Receiver by declaring RECEIVER with its related and child tables,
 * giving new receivers unique IDs and hooking the save cycle. OnBeforeAll loads application
 * globals and chooses the layout by dataspace version, and OnBeforeSave builds a database command
 * line from the instance credentials. OnSaveRow may raise a business document per receiver and
 * runs an external average costing program per line, and OnAfterSave writes cost columns back to
 * SERVICE_RECEIPT. The applGlobal field and the command line string are state that earlier hooks
 * set and later ones read.
 */
using System;
using System.Security.Cryptography;
using System.Diagnostics;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Purchasing
{
	public class ReceiverDataDocument : DataDocument
	{
		/// <summary>
		/// Supplies DataspaceVersion and CostingMethod; it is reassigned in OnBeforeSave, and each
		/// instance is added to disposables.
		/// </summary>
		ApplGlobal                    applGlobal;

		// VMFGNet Average Costing variables
		ApplGlobal7x applGlobal7x;
		/// <summary>
		/// Stays empty unless OnBeforeSave finds a database name, user ID and password, and an
		/// empty value makes PerformAverageCosting skip its work.
		/// </summary>
		string vmfgCommandLine = string.Empty;

		string entityID        = string.Empty;
		string costingMethod   = string.Empty;

		public ReceiverDataDocument()
		{
		}

        protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			this.applGlobal = new ApplGlobal(databaseInstanceName);
			disposables.Add(this.applGlobal);
			this.applGlobal.Load();

			TableDefinition receiver = this.DeclareTable("VMFG", "RECEIVER", new string[]{ "ID" } );
			// For dataspaces where the comparison with 7.1.0 is not -1, the layout adds the site
			// and its accounting entity, so that the costing method can be read per receiver.
			if ( CompareDataspaceVersions( this.applGlobal.DataspaceVersion, "7.1.0" ) != -1 )
			{
				RelatedTableDefinition site = receiver.AddRelatedTable( null, "VMFG", "SITE", "SITE_ID", "ID", 
					new string[]{"ENTITY_ID","SITE_NAME"} );
					site.NotFoundErrorMessageName = "SiteNotFound";

				receiver.AddColumn("ENTITY_ID",DataType.String);
				// The parent column "VMFG:SITE:ENTITY_ID" chains through the SITE relation above,
				// and PerformAverageCosting later reads COSTING_METHOD as
				// "VMFG:ACCOUNTING_ENTITY:COSTING_METHOD".
				RelatedTableDefinition acctEntity = receiver.AddRelatedTable( null, "VMFG", "ACCOUNTING_ENTITY", 
					"VMFG:SITE:ENTITY_ID", "ID", new string[]{ "ENTITY_NAME", "COSTING_METHOD" } );
					acctEntity.NotFoundErrorMessageName = "AccountingEntityNotFound";

				this.applGlobal7x = new ApplGlobal7x(databaseInstanceName);
				disposables.Add(this.applGlobal7x);
				this.applGlobal7x.Load();
			}

			RelatedTableDefinition purchaseOrder = receiver.AddRelatedTable( null, "VMFG", "PURCHASE_ORDER", 
				"PURC_ORDER_ID", "ID", new string[]{} );

			receiver.AddChildTable( "INTRA_RECEIVR_LINE", new string[]{ "RECEIVER_ID","RECEIVER_LINE_NO" } );

			TableDefinition receiverLine = receiver.AddChildTable( "RECEIVER_LINE", new string[]{ "RECEIVER_ID","LINE_NO" } );
			// COSTING_EXE is an extra column on each line that names the program
			// PerformAverageCosting starts, and a null value skips costing for that line.
			receiverLine.AddColumn("COSTING_EXE",typeof(string));

			receiverLine.AddChildTable( "RECEIVER_LINE_DEL", new string[]{ "RECEIVER_ID","RECEIVER_LINE_NO","LINE_NO" } );
			
			TableDefinition serviceReceipt = receiver.AddChildTable( "SERVICE_RECEIPT", new string[]{ "RECEIVER_ID","RECEIVER_LINE_NO" } );
			// SERVICE_RECEIPT is flagged as metadata with its columns declared here, and
			// OnAfterSave writes it back through its own update statement.
			serviceReceipt.IsMetaData = true;
			serviceReceipt.AddColumn("RECEIVER_ID",DataType.String);
			serviceReceipt.AddColumn("RECEIVER_LINE_NO",DataType.String);
			serviceReceipt.AddColumn("UNIT_COST",DataType.Decimal);
			serviceReceipt.AddColumn("ACT_SERVICE_COST",DataType.Decimal);
			serviceReceipt.AddColumn("FIXED_COST",DataType.Decimal);
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			this.applGlobal = new ApplGlobal(databaseInstanceName);
			disposables.Add(this.applGlobal);
			this.applGlobal.Find();

			// The command line is built only when the instance exists and all three credential
			// parts are non-empty; for database "D", user "U" and password "P" it becomes "-DD -UU
			// -PP".
			Instance instance = Dbms.GetInstanceInfo( databaseInstanceName );
			if ( instance != null &&
				instance.DataSourceDatabaseName.Length > 0 && 
				instance.UserID.Length > 0 && 
				instance.Password.Length > 0 )
			{
				vmfgCommandLine = "-D" + instance.DataSourceDatabaseName + 
					" -U" + instance.UserID + 
					" -P" + instance.Password;
			}
		}

		/// <summary>
		/// Assigns RECEIVER IDs only; other tables pass through to the base behaviour.
		/// </summary>
		protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
		{
			base.OnBeforeAutoNumberRow (tableName, dataRow);

			if ( tableName == "RECEIVER" )
			{
				string nextID = "";
				string prefix, suffix;
				int numberLength;
				bool alphaPrefix;
				short precision;
				bool retryNeededForUnique = true;

				Query query = NewQuery();

				// This checks whether the SITE_ID column exists, not whether it holds a value, and
				// the site-specific numbering overload is used when it does.
				if ( dataRow.Table.Columns.Contains( "SITE_ID" ) )
				{
					string siteID = dataRow.ToString( "SITE_ID" );
					query.Prepare( "select ID from VMFG.RECEIVER where ID = ?" );
					try
					{
						// Each pass advances the number sequence and checks the candidate against
						// RECEIVER; if it is already taken, the loop advances again until the
						// query finds no row.
						while ( retryNeededForUnique )
						{
							nextID = Dbms.GetNextNumberAndAdvance( databaseInstanceName, 
								"VMFG", "RECEIVER", "ID",
								"GENERAL", siteID,
								out prefix, out suffix, out numberLength, out alphaPrefix, out precision );

							query.Parameters[0] = nextID;
							query.Execute();
							retryNeededForUnique = query.Read();
						}
					}
					finally
					{
						query.Dispose();
					}
				}
				else
				{

					query.Prepare( "select ID from VMFG.RECEIVER where ID = ?" );
					try
					{
						while ( retryNeededForUnique )
						{
							nextID = Dbms.GetNextNumberAndAdvance( databaseInstanceName, 
								"VMFG", "RECEIVER", "ID",
								"GENERAL",
								out prefix, out suffix, out numberLength, out alphaPrefix, out precision );

							query.Parameters[0] = nextID;
							query.Execute();
							retryNeededForUnique = query.Read();
						}
					}
					finally
					{
						query.Dispose();
					}
				}

				// nextID holds the last candidate that no existing receiver uses.
				dataRow["ID"] = nextID;
			}
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);

			if ( tableName == "RECEIVER" )
			{
				// Business documents are created only when the comparison with 6.5.4 is at least
				// 0.
				if ( CompareDataspaceVersions( this.applGlobal.DataspaceVersion, "6.5.4" ) >= 0 )
				{
					// A single line with a negative RECEIVED_QTY turns the whole receiver into a
					// return shipment document, and a new row is sent as "Add" while an existing
					// one is sent as "Replace".
					if ( dataRow.GetChildRows( "RECEIVER_LINE", "RECEIVED_QTY < 0" ).Length != 0 )
					{
						Helpers.CreateBod( databaseInstanceName, "Shipment", "Purchase Receipt Return",
							dataRow.IsNew ? "Add" : "Replace", new object[] { dataRow.ToString( "ID" ) } );
					}
					else
					{
						Helpers.CreateBod( databaseInstanceName, "ReceiveDelivery", "Purchase Receiver",
							dataRow.IsNew ? "Add" : "Replace", new object[] { dataRow.ToString( "ID" ) } );
					}
				}
			}

			if ( tableName == "RECEIVER_LINE" )
			{
				PerformAverageCosting( dataRow );
			}
		}

		/// <summary>
		/// Runs after the rows are saved. A service receipt row is updated only when UNIT_COST,
		/// ACT_SERVICE_COST and FIXED_COST are all non-null, so a row missing any one of them is
		/// skipped.
		/// </summary>
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);

			// Update service receipt row based on columns set by external mds
			using ( Updater updater = this.NewUpdater( "SERVICE_RECEIPT" ) )
			{
				updater.Prepare("update SERVICE_RECEIPT set UNIT_COST = ?, ACT_SERVICE_COST = ?, FIXED_COST = ? where RECEIVER_ID = ? and RECEIVER_LINE_NO = ?");

				foreach ( DataRow serviceReceiptRow in dataSet.Tables["SERVICE_RECEIPT"].Rows )
				{
					if ( !serviceReceiptRow.IsNull( "UNIT_COST" ) && !serviceReceiptRow.IsNull( "ACT_SERVICE_COST" ) && !serviceReceiptRow.IsNull( "FIXED_COST" ) )
					{
						updater.Parameters[0] = serviceReceiptRow["UNIT_COST"];
						updater.Parameters[1] = serviceReceiptRow["ACT_SERVICE_COST"];
						updater.Parameters[2] = serviceReceiptRow["FIXED_COST"];
						updater.Parameters[3] = serviceReceiptRow["RECEIVER_ID"];
						updater.Parameters[4] = serviceReceiptRow["RECEIVER_LINE_NO"];

						updater.Execute();
					}
				}
			}
		}

		/// <summary>
		/// Runs the external costing program for one receiver line and confirms the run through a
		/// shared setting. A UserException is thrown if the program cannot start or if the setting
		/// does not echo back the generated id.
		/// </summary>
		private void PerformAverageCosting( DataRow dataRow )
		{
			string costingMethod = string.Empty;
			// Older dataspaces take one global costing method; newer ones read it from the
			// accounting entity related to the parent receiver.
			if ( this.CompareDataspaceVersions( this.applGlobal.DataspaceVersion, "7.1.0" ) == -1 )
			{
				costingMethod = this.applGlobal.CostingMethod;
			}
			else
			{
				costingMethod = ( (DataRow)dataRow.GetParentRow("RECEIVER_LINE") ).ToString("VMFG:ACCOUNTING_ENTITY:COSTING_METHOD");
			}

			// Costing runs only when a command line exists, the method is "V" and the line names a
			// program.
			if ( vmfgCommandLine == string.Empty || 
				costingMethod != "V" ||
				dataRow.IsNull("COSTING_EXE") )
			{
				return; // no avg cost sys or lin
			}

			// A line whose TRANSACTION_ID is 0 is also skipped.
			if ( dataRow.ToInt32("TRANSACTION_ID") == 0 )
			{
				return;
			}

			// The id joins the decimal text of 10 random bytes, so bytes 7 and 200 add "7200",
			// giving 10 to 30 digits in all.
			string id = string.Empty;
			byte[] random = new byte[10];

			RandomNumberGenerator provider = RandomNumberGenerator.Create();
			provider.GetBytes(random);
			for (int j=0; j<10; j++)
			{
				id += random[j].ToString();
			}

			Bridevel.Data.DataSet tmpDs = new Bridevel.Data.DataSet();

			Query query = NewQuery();
			try
			{
				query.Prepare("select SETTING_VALUE from VMFG.SETTINGS where NAME = 'VMFGNET_AVGCOSTING'");

				// Arguments are the command line followed by " -O<TRANSACTION_ID>~<id>", so the
				// program receives both the transaction and the token it must write back.
				string arguments = this.vmfgCommandLine +
					" -O" + dataRow.ToString("TRANSACTION_ID") +
					"~" + id; // return id for success

				Process p = new Process();
				p.StartInfo.FileName = dataRow.ToString("COSTING_EXE");
				p.StartInfo.Arguments = arguments;
				p.EnableRaisingEvents = true;
				try
				{
					p.Start();
				}
				catch
				{
					throw new UserException( this, "AvgCost_CannotStartAvgCostExe" );
				}
				// The wait blocks the save until the program exits, and the setting is read only
				// after that.
				p.WaitForExit();
				p.Close();

				query.FillDataSet( tmpDs, "SETTINGS" );
				// A missing VMFGNET_AVGCOSTING row, or a value other than this run's id, is
				// treated as a failed run.
				if ( tmpDs.Tables["SETTINGS"].Rows.Count == 0 || ((DataRow)tmpDs.Tables["SETTINGS"].Rows[0]).ToString("SETTING_VALUE") != id )
				{
					throw new UserException( this, "AvgCost_AvgCostRunError" );
				}
			}
			finally
			{
				query.Dispose();
			}
		}
	}
}
