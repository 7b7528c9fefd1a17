using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business document object GenericBOD</summary> 
	/// <remarks>This object is the representation of the business document GenericBOD</remarks>
	[Serializable()]
	class GenericOutboundBod : BusinessDocument
	{
		/// <summary>Initializes a new instance of the GenericBod class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public GenericOutboundBod()
		{
		}
		
		/// <summary>Initializes a new instance of the GenericBod class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public GenericOutboundBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			get
			{
				// The data document reads COR_OUTBOX_ENTRY together with its COR_OUTBOX_HEADERS
				// child rows.
				return(typeof(GenericOutboundBodsDataDocument));
			}
		}
		/// <summary>Gets the servicedComponent associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			get
			{
				// Calls are routed through GenericOutboundBodsServicedComponent.
				return(typeof(GenericOutboundBodsServicedComponent));
			}
		}

		/// <summary>Read GenericBOD(s).</summary> 
		/// <remarks>
		/// Browse for one or more GenericBOD(s) in the database.
		/// Load() operates as a query operation. Allows writing application-domain where to a select query
		/// and test for more than one found records.
		/// If the row cannot be found no exception condition is raised.
		/// </remarks>
		/// <returns>Dataset containing the resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Zero start and maximum values ask for the unpaged browse.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}
	
		/// <summary>Browse for a set of GenericBOD(s).</summary> 
		/// <param name="columnNames">Semicolon separated list of columns to retrieve</param>
		/// <param name="searchCondition">Row filter criteria</param>
		/// <param name="sortColumns">Column list for sorting</param>
		/// <param name="startRecord">Initial record for paging</param>
		/// <param name="maxRecords">Maximum number of records to fecth/param>
		/// <returns>Dataset containing resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// startRecord and maxRecords are passed straight to the base class.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}
						
		/// <summary>Load a new GenericBOD.</summary> 
		/// <remarks>
		/// This operation load for new one or more new GenericBOD. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load()
		{
			// With no key, this loads an empty document.
			InvokeLoad();
		}
		
		/// <summary>Load a new GenericBOD.</summary> 
		/// <param name="id">Id</param>
		/// <remarks>
		/// This operation load for new one or more new GenericBOD. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load(string id)
		{
			// The id matches C_ID, the only column declared as the key of COR_OUTBOX_ENTRY.
			InvokeLoad(id);
		}
		
		/// <summary>Load a GenericBOD.</summary> 
		/// <param name="stream">Input stream</param>
		/// <param name="id">Id</param>
		/// <remarks>Load a GenericBOD from a stream</remarks> 
		public virtual void Load(System.IO.Stream stream, string id)
		{
			// Reads the document from the stream, with the id as the C_ID key.
			InvokeLoad(stream, id);
		}
		
		/// <summary>Load GenericBOD(s) by special Record Identity</summary> 
		/// <param name="recordIdentity">Record identity</param>
		/// <remarks>
		/// LoadByIdentity is a very special operation, where the key parameter encodes enough information to locate the
		/// specific record.
		/// This special key is not normally addressed in the application domain, is typically seen and used during
		/// service invocation, where
		/// accessing several documents is not convenient with the regular keys.
		/// The record identity is a document/service independenet key that can be used with any Bridevel.FrameWork component
		/// that manipulates
		/// business entities, in general provides a mechanism to internal algorithms inside the framework components.
		/// It should be used sparingly by application-domain components.
		/// </remarks>
		public virtual void LoadByIdentity(string recordIdentity)
		{
			// The identity string is handed to the base class unparsed.
			InvokeLoadByIdentity(recordIdentity);
		}

		/// <summary>Read GenericBOD(s).</summary> 
		/// <param name="id">Id</param>
		/// <remarks>
		/// Find() operates as a read one operation, lookup operation or inquiry operation.
		/// If the row cannot be found no exception condition is raised.
		/// This function is equivalent to Load().
		/// </remarks>
		public virtual void Find(string id)
		{
			// A missing id leaves the tables empty and raises no exception.
			InvokeFind(id);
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
			// Checks C_ID against the outbox entries.
			return(InvokeExists(id));
		}
						
		/// <summary>Saves changes (GenericBOD(s)).</summary> 
		public virtual void Save()
		{
			// Writes the entry rows and header rows that the document holds.
			InvokeSave();
		}
	}
}
