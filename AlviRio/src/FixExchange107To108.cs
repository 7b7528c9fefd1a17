/*
 * Copies notification addresses from EXCHANGE.TEMP_TABLE into ERROR_REPORTING as one
 * SUBSCRIPTION/ALL entry per row, then logs what was copied. FixExchange107To108 forwards Prepare
 * and Save to the framework. The work happens in the data transaction's OnAfterSave: Fix loads
 * TEMP_TABLE into the LOG table of the given data set and inserts from those rows, and then Log
 * reports the same rows.
 */
using System;
using System.IO;
using Bridevel.Data;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;


namespace AlviRio
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange107To108 : BusinessTransaction
	{
		public FixExchange107To108( string databaseInstanceName )
			: base( databaseInstanceName )
		{ }

		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public override Type DataObjectType
		{
			get { return typeof( FixExchange107To108DataTransaction ); }
		}

		public override Type ServicedComponentType
		{
			get { return typeof( FixExchange107To108ServicedComponent ); }
		}
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange107To108ServicedComponent : ServicedTransaction
	{
		#region Properties
		public override Type DataObjectType
		{
			get { return typeof( FixExchange107To108DataTransaction ); }
		}
		#endregion
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange107To108DataTransaction : DataTransaction
	{
		public FixExchange107To108DataTransaction()
			: base()
		{
			// LOG holds ID and NOTIFY_ADDR as strings, the same two columns that Fix selects from
			// TEMP_TABLE.
			TableDefinition td = DeclareTransaction( "EXCHANGE", "LOG", new string[] { "ID" } );

			td.AddColumn( "ID", DataType.String );
			td.AddColumn( "NOTIFY_ADDR", DataType.String );
		}

		protected override void OnAfterSave ( DataSet dataSet )
		{
			base.OnAfterSave( dataSet );

			// Fix has to run first, because Log only reports the rows that Fix loaded into LOG.
			Fix( dataSet );
			Log( dataSet );
		}

		private void Fix ( DataSet dataSet )
		{
			using( Query query = base.NewQuery() )
			{
				query.Prepare( @"
					select ID, NOTIFY_ADDR
					from EXCHANGE.TEMP_TABLE" );
				// Rows go into the caller's data set rather than a local one, so Log can read them
				// afterwards.
				query.FillDataSet( dataSet, "LOG" );
				query.Close();
			}

			using( Updater errorReporting = base.NewUpdater( "EXCHANGE", "ERROR_REPORTING" ) )
			{
				errorReporting.Prepare( @"
					insert into ERROR_REPORTING (OBJECT_TYPE, OBJECT_ID, ERROR_TYPE, NOTIFY_ADDR)
					values (?, ?, ?, ?)" );

				foreach ( DataRow dr in dataSet.Tables ["LOG"].Rows )
				{
					// OBJECT_TYPE and ERROR_TYPE are fixed for every insert; only the subscription
					// ID and the address vary. An empty TEMP_TABLE inserts nothing.
					errorReporting.Parameters [ 0 ] = "SUBSCRIPTION";
					errorReporting.Parameters [ 1 ] = dr ["ID"];
					errorReporting.Parameters [ 2 ] = "ALL";
					errorReporting.Parameters [ 3 ] = dr ["NOTIFY_ADDR"];
					errorReporting.Execute();
				}
			}
		}

		/// <summary>
		/// Writes one line per LOG row to a temp file named after the instance, replacing any
		/// earlier file of that name.
		/// </summary>
		private void Log ( DataSet dataSet )
		{
			StreamWriter writer = new StreamWriter(
				Path.Combine( Path.GetTempPath(), string.Format( "FixExchange107to108 ({0}).log", base.DatabaseInstanceName ) ) );

			writer.WriteLine( string.Format( "Begin fix of Exchange from 107 to 108 on {0}", DateTime.Now ) );
			writer.WriteLine( string.Empty );

			foreach ( DataRow dr in dataSet.Tables ["LOG"].Rows )
				writer.WriteLine( string.Format( "Notification for subscription '{0}', sent to '{1}' successfully transferred",
					dr ["ID"], dr ["NOTIFY_ADDR"] ) );

			writer.WriteLine( string.Format( "End fix of Exchange from 107 to 108 on {0}", DateTime.Now ) );
			writer.WriteLine( string.Empty );

			writer.Close();
		}
	}
}
