using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business service object GetCostingSource</summary> 
	/// <remarks>This object is the representation of the business document GetCostingSource</remarks>
	[Serializable()]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	class GetCostingSource : BusinessService
	{
		/// <summary>Initializes a new instance of the GetCostingSource class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public GetCostingSource()
		{
		}
		
		/// <summary>Initializes a new instance of the GetCostingSource class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public GetCostingSource(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			// This service uses GetCostingSourceDataService to define its tables and compute its
			// results.
			get
			{
				return(typeof(GetCostingSourceDataService));
			}
		}
		/// <summary>Gets the servicedComponent associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			get
			{
				// The service runs through GetCostingSourceServicedComponent.
				return(typeof(GetCostingSourceServicedComponent));
			}
		}
		
		/// <summary>Prepares the service data structures.</summary> 
		public virtual void Prepare()
		{
			// Builds the input and result tables, which must exist before NewInputRow can be
			// called.
			InvokePrepare();
		}
		
		/// <summary>Executes the service.</summary> 
		public virtual void Execute()
		{
			// Every input row yields one GET_COSTING_SOURCE_RESULT row.
			InvokeExecute();
		}
		
		/// <summary>
		/// Add one row per entity to be looked up; this throws if Prepare has not run.
		/// </summary>
		public virtual DataRow NewInputRow(string entityID) {
			DataRow row = (DataRow) Tables["GET_COSTING_SOURCE"].NewRow();
			row["ENTITY_ID"] = entityID;
			Tables["GET_COSTING_SOURCE"].Rows.Add(row);
			return row;
		}
	}
}
