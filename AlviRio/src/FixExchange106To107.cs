/*
 * Renames every exchange subscription to an ID built from its publisher and subscriber instance
 * names, each cut to 15 characters, plus the document part of its old ID. The new ID is carried
 * into each table that holds SUBSCRIPTION_ID. FixExchange106To107 forwards Prepare and Save to the
 * framework, which runs FixExchange106To107DataTransaction through its serviced component. Fix
 * runs in OnBeforeSave and adds each old/new pair to the transaction's LOG table. Log reads that
 * table in OnAfterSave, so the LOG table is the only state passed between the two.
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
	public class FixExchange106To107 : BusinessTransaction
	{
		public FixExchange106To107( string databaseInstanceName )
			: base( databaseInstanceName )
		{
		}

		/// <summary>
		/// Both wrappers only forward to the base class's invoke methods.
		/// </summary>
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
			get
			{
				return typeof( FixExchange106To107DataTransaction );
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof( FixExchange106To107ServicedComponent );
			}
		}
	}

	// ServicedComponent
	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange106To107ServicedComponent : ServicedTransaction
	{
		#region Properties
		public override Type DataObjectType
		{
			get{ return typeof( FixExchange106To107DataTransaction ); }
		}
		#endregion

		public FixExchange106To107ServicedComponent()
		{
		}
	}


	[EditorBrowsable( EditorBrowsableState.Never )]
	public class FixExchange106To107DataTransaction : DataTransaction
	{
		public FixExchange106To107DataTransaction ()
			: base()
		{
			// Declares EXCHANGE.LOG with OLD_ID and NEW_ID as string columns; Fix fills them and
			// Log reads them back.
			TableDefinition td = DeclareTransaction( "EXCHANGE", "LOG", new string[] { "OLD_ID", "NEW_ID" } );

			td.AddColumn( "OLD_ID", DataType.String );
			td.AddColumn( "NEW_ID", DataType.String );
		}

		protected override void OnBeforeSave ( DataSet dataSet )
		{
			base.OnBeforeSave( dataSet );

			Fix( dataSet );
		}

		protected override void OnAfterSave ( DataSet dataSet )
		{
			base.OnAfterSave( dataSet );

			Log( dataSet );
		}

		private void Fix ( DataSet dataSet )
		{
			// Subscriptions are read in full into a separate local data set, so the updates issued
			// below do not touch the rows being walked.
			DataSet subscriptionDataSet = new DataSet( this.databaseInstanceName );

			using( Query query = base.NewQuery() )
			{
				query.Prepare ( @"
					select *
					from EXCHANGE.SUBSCRIPTION " );

				query.FillDataSet( subscriptionDataSet, "SUBSCRIPTION" );
				query.Close();
			}

			// The four nested using blocks dispose every updater when the loop ends or throws.
			// Each updater takes the new ID as parameter 0 and the old ID as parameter 1.
			using( Updater activityStatsUpdater = base.NewUpdater( "EXCHANGE", "ACTIVITY_STATS" ) )
			{
				activityStatsUpdater.Prepare ( @"
					update ACTIVITY_STATS set SUBSCRIPTION_ID = ?
					where SUBSCRIPTION_ID = ? " );

				using( Updater activityUpdater = base.NewUpdater( "EXCHANGE", "ACTIVITY" ) )
				{
					activityUpdater.Prepare ( @"
						update ACTIVITY set SUBSCRIPTION_ID = ?
						where SUBSCRIPTION_ID = ? " );

					using( Updater taskUpdater = base.NewUpdater( "EXCHANGE", "TASK" ) )
					{
						taskUpdater.Prepare ( @"
							update TASK set SUBSCRIPTION_ID = ?
							where SUBSCRIPTION_ID = ? " );

						using( Updater subscriptionUpdater = base.NewUpdater( "EXCHANGE", "SUBSCRIPTION" ) )
						{
							subscriptionUpdater.Prepare ( @"
								update SUBSCRIPTION set ID = ?
								where ID = ? " );


							foreach( DataRow dr in subscriptionDataSet.Tables ["SUBSCRIPTION"].Rows )
							{
								string oldID = dr.ToString( "ID" );

								// Names longer than 15 characters are cut; for example,
								// PUBLISHER_INSTANCE_A (20 characters) becomes PUBLISHER_INSTA.
								string pubInst = dr.ToString( "PUB_INSTANCE_NAME" ).Length > 15
									? dr.ToString( "PUB_INSTANCE_NAME" ).Substring( 0, 15 )
									: dr.ToString( "PUB_INSTANCE_NAME" );

								string subInst = dr.ToString( "SUB_INSTANCE_NAME" ).Length > 15
									? dr.ToString( "SUB_INSTANCE_NAME" ).Substring( 0, 15 )
									: dr.ToString( "SUB_INSTANCE_NAME" );

								string docId = string.Empty;
								int cnt = 0;
								// skip counts the underscore parts of the full, uncut names. For
								// example, A_B and C give 2 + 1 = 3, so old ID A_B_C_DOC_7 keeps
								// DOC_7.
								int skip = dr.ToString( "PUB_INSTANCE_NAME" ).Split( '_' ).Length
									+ dr.ToString( "SUB_INSTANCE_NAME" ).Split( '_' ).Length;

								// Drops the underscore-separated parts of the old ID that make up the
								// publisher and subscriber instance names and rejoins the rest with
								// underscores, so "A_B_DOC_7" gives "DOC_7".
								// An ID with no more parts than that gives an empty document part.
								foreach( string str in dr.ToString( "ID" ).Split( '_' ) )
								{
									if( cnt >= skip )
										docId += docId.Length > 0
											? string.Format( "_{0}", str )
											: str;

									cnt++;
								}

								// With an empty document part, the new ID ends in an underscore;
								// for example, P and S give P_S_.
								string newID = string.Format( "{0}_{1}_{2}", pubInst, subInst, docId );

								// ACTIVITY_STATS, ACTIVITY and TASK are updated before
								// SUBSCRIPTION itself, and all four match on the same old ID taken
								// from the loaded row.
								activityStatsUpdater.Parameters[ 0 ] = newID;
								activityStatsUpdater.Parameters[ 1 ] = oldID;
								activityStatsUpdater.Execute();

								activityUpdater.Parameters[ 0 ] = newID;
								activityUpdater.Parameters[ 1 ] = oldID;
								activityUpdater.Execute();

								taskUpdater.Parameters[ 0 ] = newID;
								taskUpdater.Parameters[ 1 ] = oldID;
								taskUpdater.Execute();

								subscriptionUpdater.Parameters[ 0 ] = newID;
								subscriptionUpdater.Parameters[ 1 ] = oldID;
								subscriptionUpdater.Execute();

								// Each rename goes into the LOG table of the transaction's own
								// data set, which Log reads after the save.
								DataRow logRow = ( DataRow ) dataSet.Tables ["LOG"].NewRow();

								logRow ["OLD_ID"] = oldID;
								logRow ["NEW_ID"] = newID;

								dataSet.Tables [ "LOG" ].Rows.Add ( logRow );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes a header, one line per LOG row and a footer, all formatted through ExtractMessage
		/// keys, to a temp file named after the instance. Any earlier file of that name is
		/// replaced.
		/// </summary>
		private void Log ( DataSet dataSet )
		{
			ExtractMessage message = new ExtractMessage( this );

			StreamWriter writer = new StreamWriter( Path.Combine( Path.GetTempPath(), string.Format( "FixExchange106to107 ({0}).log", base.DatabaseInstanceName ) ) );

			writer.WriteLine( message.FormatMessage( "VxcFixExchange101to102_LogHeader", DateTime.Now ) );
			writer.WriteLine( string.Empty );

			foreach( DataRow dr in dataSet.Tables ["LOG"].Rows )
			{
				writer.WriteLine( message.FormatMessage( "VxcFixExchange101to102_LogMessage", dr ["OLD_ID"], dr ["NEW_ID"] ) );
			}
			
			writer.WriteLine( message.FormatMessage( "VxcFixExchange101to102_LogFooter", DateTime.Now ) );
			writer.WriteLine( string.Empty );

			writer.Close();
		}
	}
}
