using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
	/// <summary>Provides type-safe access to business document object CurrencyEntity</summary> 
	/// <remarks>This object is the representation of the business document CurrencyEntity</remarks>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	 public class CurrencyEntity : BusinessDocument
	{
		/// <summary>Initializes a new instance of the CurrencyEntity class.</summary> 
		/// <remarks>
		/// The instantiation of a business document initialize all data structures required to deal with the
		/// document data.
		/// Once access to the document methods, a client can set up document data and inquires for relevante information.
		/// Once the document has been successfully saved, the document is unloaded and all its allocated resources
		/// released.
		/// </remarks>
		public CurrencyEntity()
		{
		}
		
		/// <summary>Initializes a new instance of the CurrencyEntity class.</summary> 
		/// <param name="databaseInstanceName">Alternate database instance name</param>
		public CurrencyEntity(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
		
		/// <summary>Gets the data document associated with business object class.</summary> 
		public override System.Type DataObjectType
		{
			get
			{
				// The data document declares CURRENCY_ENTITY with the composite key ENTITY_ID and
				// CURRENCY_ID.
				return(typeof(CurrencyEntityDataDocument));
			}
		}
		/// <summary>Gets the servicedComponent associated with this document</summary> 
		public override System.Type ServicedComponentType
		{
			get
			{
				// Unlike the other documents, currency entities go through a ServicedTransaction
				// component.
				return(typeof(CurrencyEntityServicedComponent));
			}
		}
		
		/// <summary>Browse for a set of CurrencyEntitys.</summary> 
		/// <param name="columnNames">Semicolon separated list of columns to retrieve</param>
		/// <param name="searchCondition">Row filter criteria</param>
		/// <param name="sortColumns">Column list for sorting</param>
		/// <returns>Dataset containing resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Zero start and maximum values ask for the unpaged browse.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}
		
		/// <summary>Browse for a set of CurrencyEntitys.</summary> 
		/// <param name="columnNames">Semicolon separated list of columns to retrieve</param>
		/// <param name="searchCondition">Row filter criteria</param>
		/// <param name="sortColumns">Column list for sorting</param>
		/// <param name="startRecord">Initial record for paging</param>
		/// <param name="maxRecords">Maximum number of records to fecth/param>
		/// <returns>Dataset containing resulting rows</returns> 
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// Paging values are passed straight to the base InvokeBrowse without any check here.
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}
		
		/// <summary>Read CurrencyEntitys.</summary> 
		/// <param name="entityID">EntityID</param>
		/// <param name="currencyID">CurrencyID</param>
		/// <remarks>
		/// Read (find) one or more CurrencyEntitys in the database.
		/// Find() operates as a read one operation, lookup operation or inquiry operation.
		/// If the row cannot be found no exception condition is raised.
		/// </remarks>
		public virtual void Find(string entityID, string currencyID)
		{
			// Both key parts are needed, and they must be given in the declared order: entity
			// first, then currency.
			InvokeFind(entityID, currencyID);
		}
		
		/// <summary>Determine if a row for CurrencyEntity(s) exists.</summary> 
		/// <param name="entityID">EntityID</param>
		/// <param name="currencyID">CurrencyID</param>
		/// <returns>True if the row exists</returns> 
		/// <remarks>
		/// This service allows avoiding the traps associated with using exceptions to flow normal behavior detection.
		/// The Exist() service queries the database using the same primary key specification used for obtaining CurrencyEntitys.
		/// Is useful for determining is the row exists so that erroneous steps in the client algorithms are avoided.
		/// </remarks>
		public virtual bool Exists(string entityID, string currencyID)
		{
			// This checks existence on the full composite key, so one currency under a different
			// entity does not count.
			return(InvokeExists(entityID, currencyID));
		}
		
		/// <summary>Load a CurrencyEntity. Key and additional info parameters.</summary> 
		/// <param name="entityID">EntityID</param>
		/// <param name="currencyID">CurrencyID</param>
		/// <remarks>
		/// This operation load for new one or more CurrencyEntity. The behavior is data object dependent.
		/// Data objects can provide a behavior that loads specific columns defaults and set several foreign key
		/// table relations.
		/// </remarks>
		public virtual void Load(string entityID, string currencyID)
		{
			// Loads the row for this entity and currency pair, in the same key order as Find.
			InvokeLoad(entityID, currencyID);
		}
		
		/// <summary>Load a CurrencyEntity. Key and additional info parameters wrapped in recordIdentity string</summary> 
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
		
		/// <summary>Loads (reads from stream) a set of CurrencyEntitys</summary> 
		/// <param name="stream">Input stream</param>
		/// <param name="entityID">EntityID</param>
		/// <param name="currencyID">CurrencyID</param>
		public virtual void Load(System.IO.Stream stream, string entityID, string currencyID)
		{
			// The stream supplies the data, and the two ids give its composite key.
			InvokeLoad(stream, entityID, currencyID);
		}
		
		
		/// <summary>
		/// Returns null rather than throwing when the table is not loaded yet, so callers must
		/// check the result.
		/// </summary>
		public virtual DataRow NewCurrencyEntityRow(string entityID, string currencyID) {
			if (DataSet.Tables.Contains("CURRENCY_ENTITY")) {
				DataRow row = (DataRow) Tables["CURRENCY_ENTITY"].NewRow();
				row["ENTITY_ID"] = entityID;
				row["CURRENCY_ID"] = currencyID;
			// The row is added at once, so the next Save inserts it.
			Tables["CURRENCY_ENTITY"].Rows.Add(row);
			return row;
			} else {
				return null;
			}
		}
	}
}
