/*
 * Runs a one-off data repair inside the framework's save transaction. Before the save, it opens a
 * log file in the temp folder. After the save, it reads every EXCHANGE.SUBSCRIPTION row and writes
 * that row's ID into SUBSCRIPTION_ID of the ACTIVITY and ACTIVITY_STATS rows whose four publisher
 * and subscriber columns match. The writer and the two updaters are fields shared by Fix1 and
 * FillSubscriptionColumn, so OnBeforeSave has to open the writer before OnAfterSave uses it. Fix1
 * also has to prepare both updaters before any row is filled.
 */
using System;
using System.IO;
using Bridevel.Data;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;


namespace AlviRio
{
	// ServicedComponent
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange105To106ServicedComponent : ServicedTransaction
	{
		#region Properties
		/// <summary>
		/// Tells the serviced component which data transaction class does the work.
		/// </summary>
		public override Type DataObjectType
		{
			get{ return typeof( FixExchange105To106DataTransaction ); }
		}
		
		#endregion

		public FixExchange105To106ServicedComponent()
		{
		}
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange105To106DataTransaction : DataTransaction
	{
		private StreamWriter writer = null;
		private Updater activityUpdater = null;
		private Updater activityStatsUpdater = null;

		#region Transaction
		public FixExchange105To106DataTransaction()
			: base()
		{
			// Registers the transaction under the EXCHANGE schema as FIX105TO106 with an empty
			// name array; no columns are added, since the work runs straight against the database
			// in Fix1.
			DeclareTransaction( "EXCHANGE", "FIX105TO106", new string[] {} );
		}
		#endregion

		#region IDataPersister Members
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);

			// The instance name is part of the file name, so runs against different instances
			// write separate logs; StreamWriter opened on a path overwrites any earlier file of
			// that name.
			string path = Path.Combine( Path.GetTempPath(), "FixExchange105To106 (" + DatabaseInstanceName + ").log" );
			writer = new StreamWriter( path );
			writer.WriteLine( "Begin fix of exchange from 1.0.5 to 1.0.6 on" + DateTime.Now.ToString() );
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);

			// Fix1 runs after the base save and before the writer is closed, because every failure
			// it logs goes through the writer opened in OnBeforeSave.
			Fix1();

			writer.WriteLine( "End fix of exchange from 1.0.5 to 1.0.6 on" + DateTime.Now.ToString() );
			writer.Close();
		}
		#endregion

		/// <summary>
		/// Prepares the two updaters once and reuses them for every subscription row; they are
		/// disposed only after the loop has finished.
		/// </summary>
		private void Fix1 ()
		{
			Query query = NewQuery();
			query.Prepare( "select ID, " +
										"PUB_INSTANCE_NAME, " +
										"PUB_DOCUMENT_ID, " +
										"SUB_INSTANCE_NAME, " +
										"SUB_DOCUMENT_ID " +
										"from EXCHANGE.SUBSCRIPTION" );

			activityUpdater = NewUpdater( "ACTIVITY" );
			activityUpdater.Prepare( "update ACTIVITY set " +
												"SUBSCRIPTION_ID = ? " +
												"where " +
												"PUB_INSTANCE_NAME = ? " +
												"and  PUB_DOCUMENT_ID = ? " +
												"and SUB_INSTANCE_NAME = ? " +
												"and SUB_DOCUMENT_ID = ?" );

			activityStatsUpdater = NewUpdater( "ACTIVITY_STATS" );
			activityStatsUpdater.Prepare( "update ACTIVITY_STATS set " +
												"SUBSCRIPTION_ID = ? " +
												"where " +
												"PUB_INSTANCE_NAME = ? " +
												"and  PUB_DOCUMENT_ID = ? " +
												"and SUB_INSTANCE_NAME = ? " +
												"and SUB_DOCUMENT_ID = ?" );

			DataSet dataSet = new DataSet( DatabaseInstanceName );

			// All subscriptions are loaded into a local data set before any update runs; with no
			// rows, the updaters are prepared but never executed.
			query.FillDataSet( dataSet, "SUBSCRIPTION" );
			foreach( DataRow dr in dataSet.Tables["SUBSCRIPTION"].Rows )
			{
				FillSubscriptionColumn( dr["ID"],
																dr["PUB_INSTANCE_NAME"],
																dr["PUB_DOCUMENT_ID"],
																dr["SUB_INSTANCE_NAME"],
																dr["SUB_DOCUMENT_ID"] );
			}

			dataSet.Dispose();
			query.Dispose();
			activityUpdater.Dispose();
			activityStatsUpdater.Dispose();
		}

		/// <summary>
		/// Both updaters take the same five values in the same order: the new SUBSCRIPTION_ID
		/// first, then the four match keys. Each Execute updates every row whose keys equal those
		/// values, which may be no rows.
		/// </summary>
		private void FillSubscriptionColumn ( object subscriptionID,
												object pubInstanceName,
												object pubDocumentID,
												object subInstanceName,
												object subDocumentID )
		{
			try
			{
				// Each chained assignment puts one value into the same position of both updaters.
				activityUpdater.Parameters[0] = activityStatsUpdater.Parameters[0] = subscriptionID;
				activityUpdater.Parameters[1] = activityStatsUpdater.Parameters[1] = pubInstanceName;
				activityUpdater.Parameters[2] = activityStatsUpdater.Parameters[2] = pubDocumentID;
				activityUpdater.Parameters[3] = activityStatsUpdater.Parameters[3] = subInstanceName;
				activityUpdater.Parameters[4] = activityStatsUpdater.Parameters[4] = subDocumentID;

				activityUpdater.Execute();
				activityStatsUpdater.Execute();
			}
			catch ( Exception ex )
			{
				// The exception is logged and not rethrown, so one failed subscription does not
				// stop the remaining rows; the log line gives the four keys but not the
				// subscription ID.
				writer.WriteLine( "Cannot fill subscription for {0}/{1}/{2}/{3}",
					pubInstanceName,
					pubDocumentID,
					subInstanceName,
					subDocumentID );
				writer.WriteLine( ex.Message );
				writer.WriteLine( ex.StackTrace );
			}
		}
	}
}
