/*
 * Client-side query object that holds named SQL commands and runs them into its data set through
 * GeneralQueryDataService, or through a RemoteQueryServicer when remoting is requested. Prepare
 * registers a command under a table name and clears the shared parameter list, so parameters have
 * to be added after the last Prepare and before Execute. Execute sends the command, the current
 * data set and the parameter values to the data object. It then replaces the held data set with
 * the one returned and raises the view-changed event.
 */
using System;
using System.Collections;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;


#pragma warning disable 1591		// Disable XML comment warnings

namespace AlviRio
{
	/// <summary>
	/// General Query
	/// </summary>
	[Serializable]
	public class GeneralQuery : BusinessService, IGeneralQuery
	{
		#region Fields

		/// <summary>
		/// Maps table name to SQL text; the unnamed Execute overload needs exactly one entry here.
		/// </summary>
		private SortedList preparedTables = new SortedList();
		/// <summary>
		/// A single parameter list shared by all prepared commands.
		/// </summary>
		private ParameterCollection parameters = new ParameterCollection();
		#endregion

		#region Construcion
		public GeneralQuery()
			: base ()
		{}

		public GeneralQuery( string databaseInstanceName )
			: base( databaseInstanceName )
		{
		}
		#endregion 

		protected override void LoadDefaultSchema()
		{
		}

		#region Properties

		public override Type DataObjectType
		{
			get { return typeof( GeneralQueryDataService ); }
		}

		public ParameterCollection Parameters
		{
			get { return parameters; }
		}

		#endregion

		#region BusinessObject Members
		public override IDataService CreateDataObject ()
		{
			// Without remoting, the data service is created locally from DataObjectType.
			if( !RemotingRequested )
				return ( IDataService ) DataObject.Create ( DataObjectType );
			else
				return new RemoteQueryServicer ();
		}

		#endregion 

		#region Methods

		/// <summary>
		/// Allows multiple query variations to be 'prepared' and used inside of the single data set.
		/// </summary>
		/// <param name="tableName">Conjunction between the query and the data set.</param>
		public virtual void Prepare( string tableName, string sqlCommand )
		{
			// Preparing a name again replaces its command and removes the table already loaded for
			// it, so old rows are not mixed into the next result.
			if( preparedTables.ContainsKey( tableName ) )
				preparedTables.Remove( tableName );

			if( Tables.Contains( tableName ) )
				Tables.Remove( tableName );

			preparedTables.Add( tableName, sqlCommand );

			parameters.Clear();
		}


		public virtual void Execute()
		{
			Execute( 0, 0 );
		}


		public virtual void Execute( string tableName )
		{
			Execute( tableName, 0, 0 );
		}


		public virtual void Execute( int startRecord, int maxRecords )
		{
			// With zero prepared commands, or several, there is no single table to pick, so this
			// overload throws.
			if( preparedTables.Count != 1 )
			{
				throw new Exception( "You must define only one query to GeneralQuery to use this form of Execute()" );
			}

			string tableName = preparedTables.GetKey( 0 ) as string;
			string sqlCommand = preparedTables.GetByIndex( 0 ) as string;

			DataSet set = ((IDataQueryService)CreateDataObject()).Execute( SessionInstanceName( databaseInstanceName ), dataSet, tableName, sqlCommand, parameters.ToArray(), startRecord, maxRecords );

			if( dataSet != null )
				dataSet.Dispose();

			dataSet = set;

			OnViewChanged( EventArgs.Empty );
		}


		public virtual void Execute( string tableName, int startRecord, int maxRecords )
		{
			DataSet set = dataSet;
			// The SortedList indexer returns null for a name that was never prepared, and that
			// null is rejected below.
			string sqlCommand = preparedTables[ tableName ] as string;

			if( sqlCommand == null )
			{
				throw new Exception( "Table name " + tableName + " is not a prepared query" );
			}

			set = ((IDataQueryService)CreateDataObject()).Execute( SessionInstanceName( databaseInstanceName ), dataSet, tableName, sqlCommand, parameters.ToArray(), startRecord, maxRecords );

			if( dataSet != null )
				dataSet.Dispose();

			dataSet = set;

			OnViewChanged( EventArgs.Empty );
		}

		#endregion

		/// <summary>
		/// Explicit interface member that gives IGeneralQuery callers the base data set.
		/// </summary>
		DataSet IGeneralQuery.DataSet
		{
			get
			{
				return base.DataSet;
			}
		}
	}
}
