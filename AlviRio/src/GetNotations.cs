/*
 * Business service whose Prepare and Execute forward to the framework's invoke methods, with the
 * work done by GetNotationsDataService through GetNotationsServicedComponent.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using System.ComponentModel;

#pragma warning disable 1591		// Disable XML comment warnings

namespace AlviRio
{
	[EditorBrowsable( EditorBrowsableState.Never )]
	[Serializable]
	public class GetNotations : BusinessService
	{
		#region Construction
		public GetNotations ()
			: base ()
		{}

		public GetNotations ( string databaseInstanceName )
			: base( databaseInstanceName )
		{
		}
		#endregion 

		#region Properties
		public override Type DataObjectType
		{
			get { return typeof( GetNotationsDataService ); }
		}

		public override Type ServicedComponentType
		{
			get { return typeof( GetNotationsServicedComponent ); }
		}

		#endregion

		#region Methods
		public virtual void Prepare ()
		{
			InvokePrepare();
		}

		public virtual void Execute ()
		{
			InvokeExecute();
		}

		/// <summary>
		/// Creates a row in GET_NOTATIONS, sets ENTRY_NO, adds the row to the table and returns it
		/// so the caller can fill the other columns.
		/// </summary>
		public virtual DataRow NewInputRow ( int entryNo )
		{
			DataRow dr = ( DataRow ) base.Tables [ "GET_NOTATIONS" ].NewRow();

			dr [ "ENTRY_NO" ] = entryNo;

			base.Tables [ "GET_NOTATIONS" ].Rows.Add( dr );

			return dr;
		}
		#endregion
	}
}
