using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business document object AccountingEntity</summary> 
	/// <remarks>This object is the representation of the business document AccountingEntity</remarks>
	[Serializable()]
	public class AccountingEntity : BusinessDocument
	{
		/// <summary>Initializes a new instance of the AccountingEntity class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public AccountingEntity()
		{
		}
		
		/// <summary>Initializes a new instance of the AccountingEntity class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public AccountingEntity(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			// The business layer uses this type to build the table, key and column-rule
			// definitions for an accounting entity.
			get
			{
				return(typeof(AccountingEntitiesDataDocument));
			}
		}
		/// <summary>Gets the servicedComponent associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			// Calls from this document are routed through this component, which points at the same
			// data document.
			get
			{
				return(typeof(AccountingEntitiesServicedComponent));
			}
		}
		
		/// <summary>Browse for a set of AccountingEntitys.</summary> 
		/// <param name="columnNames">Semicolon separated list of columns to retrieve</param>
		/// <param name="searchCondition">Row filter criteria</param>
		/// <param name="sortColumns">Column list for sorting</param>
		/// <returns>Dataset containing resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Zero for both start record and maximum records asks for the unpaged form of the
			// browse.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}
		
		/// <summary>Browse for a set of AccountingEntitys.</summary> 
		/// <param name="columnNames">Semicolon separated list of columns to retrieve</param>
		/// <param name="searchCondition">Row filter criteria</param>
		/// <param name="sortColumns">Column list for sorting</param>
		/// <param name="startRecord">Initial record for paging</param>
		/// <param name="maxRecords">Maximum number of records to fecth/param>
		/// <returns>Dataset containing resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// startRecord and maxRecords are passed through unchanged, so paging rules are those
			// of the base InvokeBrowse.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}
				
		/// <summary>Load a new AccountingEntity.</summary> 
		/// <remarks>
		/// This operation load for new one or more new AccountingEntity. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load()
		{
			// With no key, this loads an empty document whose column defaults come from
			// AccountingEntitiesDataDocument.OnAfterLoad.
			InvokeLoad();
		}
		
		/// <summary>Load a new AccountingEntity.</summary> 
		/// <param name="id">Id</param>
		/// <remarks>
		/// This operation load for new one or more new AccountingEntity. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load(string id)
		{
			// The id is the single key column ID declared on ACCOUNTING_ENTITY.
			InvokeLoad(id);
		}
		
		/// <summary>Loads (reads from stream) a set of AccountingEntitys</summary> 
		/// <param name="stream">Input stream</param>
		/// <param name="id">Id</param>
		public virtual void Load(System.IO.Stream stream, string id)
		{
			// The document is read from the stream, and the id supplies its ACCOUNTING_ENTITY key.
			InvokeLoad(stream, id);
		}
		
		/// <summary>Load AccountingEntity(s) by special Record Identity</summary> 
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
			// The record identity string is passed as is; only the base class reads its format.
			InvokeLoadByIdentity(recordIdentity);
		}
		
		/// <summary>Read AccountingEntitys.</summary> 
		/// <param name="id">Id</param>
		/// <remarks>
		/// Read (find) one or more AccountingEntitys in the database.
		/// Find() operates as a read one operation, lookup operation or inquiry operation.
		/// If the row cannot be found no exception condition is raised.
		/// </remarks>
		public virtual void Find(string id)
		{
			// Find reports a missing row by leaving the tables empty, not by raising an exception.
			InvokeFind(id);
		}
		
		/// <summary>Determine if a row for AccountingEntity(s) exists.</summary> 
		/// <param name="id">Id</param>
		/// <returns>True if the row exists</returns> 
		/// <remarks>
		/// This service allows avoiding the traps associated with using exceptions to flow normal behavior detection.
		/// The Exist() service queries the database using the same primary key specification used for obtaining AccountingEntitys.
		/// Is useful for determining is the row exists so that erroneous steps in the client algorithms are avoided.
		/// </remarks>
		public virtual bool Exists(string id)
		{
			// Use this before Load or Find when a missing id must be told apart from an empty
			// result.
			return(InvokeExists(id));
		}
				
		/// <summary>Saves changes (AccountingEntitys).</summary> 
		public virtual void Save()
		{
			// Only changes held in the loaded tables are written, so Load or
			// NewAccountingEntityRow must come first.
			InvokeSave();
		}
				
		/// <summary>Create new row in ACCOUNTING_ENTITY table</summary> 
		public DataRow NewAccountingEntityRow(string id)
		{
			// Tables["ACCOUNTING_ENTITY"] exists only after a load, so this throws if no Load has
			// run.
			DataRow row = (DataRow) Tables["ACCOUNTING_ENTITY"].NewRow();
			// Only the key is set here; the other columns take the defaults set in OnAfterLoad,
			// such as STATUS "A".
			row["ID"] = id;
			// The row is added to the table before it is returned, so the next Save inserts it
			// even if the caller changes nothing.
			Tables["ACCOUNTING_ENTITY"].Rows.Add(row);
			return row;
		}
	}
}
