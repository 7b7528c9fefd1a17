using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business document object GenericBOD</summary> 
	/// <remarks>This object is the representation of the business document GenericBOD</remarks>
	[Serializable()]
	class GenericSyncBod : BusinessDocument
	{
		/// <summary>Initializes a new instance of the GenericSyncBod class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public GenericSyncBod()
		{
		}
		
		/// <summary>Initializes a new instance of the GenericSyncBod class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public GenericSyncBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			get
			{
				// The data document implements IDataDocument directly and supports only
				// LoadSchema, Load and Save.
				return(typeof(GenericSyncBodDataDocument));
			}
		}
		/// <summary>Gets the serviced component associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			get
			{
				// Calls are routed through GenericSyncBodServicedComponent.
				return(typeof(GenericSyncBodServicedComponent));
			}
		}
						
		/// <summary>Load a new GenericBOD.</summary> 
		/// <remarks>
		/// This operation load for new one or more new GenericBOD. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load()
		{
			// With no key values, only the single entry with the highest unprocessed C_ID is
			// returned.
			InvokeLoad();
		}
		
		/// <summary>Load a new GenericBOD.</summary> 
		/// <param name="startRecord">StartRecord</param>
		/// <param name="maxRecords">MaxRecords</param>
		/// <remarks>
		/// This operation load for new one or more new GenericBOD. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load(int startRecord, int maxRecords)
		{
			// Two key values also cap the maximum lookup at 1000 rows. A start value of -1 selects
			// the single highest entry; any other value returns all unprocessed entries.
			InvokeLoad(startRecord, maxRecords);
		}
	}
}
