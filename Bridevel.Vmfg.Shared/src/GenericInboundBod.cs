using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business document object GenericBOD</summary> 
	/// <remarks>This object is the representation of the business document GenericBOD</remarks>
	[Serializable()]
	class GenericInboundBod : BusinessDocument
	{
		/// <summary>Initializes a new instance of the GenericBod class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public GenericInboundBod()
		{
		}
		
		/// <summary>Initializes a new instance of the GenericBod class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public GenericInboundBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			get
			{
				// The data document clears C_ID and stamps each entry on save, then writes the
				// headers itself.
				return(typeof(GenericInboundBodDataDocument));
			}
		}
		/// <summary>Gets the servicedComponent associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			get
			{
				// Calls are routed through GenericInboundBodServicedComponent.
				return(typeof(GenericInboundBodServicedComponent));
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
			// Loads an empty inbox document, ready for entry and header rows before Save.
			InvokeLoad();
		}

		/// <summary>Read GenericBOD(s).</summary> 
		/// <remarks>
		/// Find() operates as a read one operation, lookup operation or inquiry operation.
		/// If the row cannot be found no exception condition is raised.
		/// This function is equivalent to Load().
		/// </remarks>
		public virtual void Find()
		{
			// This is a keyless find, so the base class decides which rows it returns.
			InvokeFind();
		}
	
		/// <summary>Determine if a row for GenericBOD(s) exists.</summary> 
		/// <param name="id">Id</param>
		/// <returns>True if the row exists</returns> 
		/// <remarks>
		/// This service allows avoiding the traps associated with using exceptions to flow normal behavior detection.
		/// The Exist() service queries the database using the same primary key specification used for obtaining GenericBOD(s).
		/// Is useful for determining is the row exists so that erroneous steps in the client algorithms are avoided.
		/// </remarks>
		public virtual bool Exists(string id)
		{
			// Checks C_ID against the inbox entries.
			return(InvokeExists(id));
		}
						
		/// <summary>Saves changes (GenericBOD(s)).</summary> 
		public virtual void Save()
		{
			// Queues the message: the entry is inserted first, then its headers are linked to the
			// new id.
			InvokeSave();
		}
	}
}
