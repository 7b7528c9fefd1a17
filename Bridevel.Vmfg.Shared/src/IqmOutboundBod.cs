/*
 * Exposes outbound entries and their headers through a business document whose browse, load, find,
 * exists and save methods pass straight to the base Invoke calls. The business document and the
 * serviced component both name the data document as their data type. The data document maps the
 * IQM COR_OUTBOX_ENTRY table, with COR_OUTBOX_HEADERS as its child.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	// BUSINESS DOCUMENT

	[Serializable]
	internal class IqmOutboundBod : BusinessDocument
	{
		// constructors

		public IqmOutboundBod() : base()
		{
		}

		public IqmOutboundBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}


		// virtuals

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmOutboundBodsDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(IqmOutboundBodsServicedComponent);
			}
		}


		// business methods

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Passes 0 for both the start record and the maximum record count; callers that need a
			// window of records use the overload below.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Load(string id)
		{
			InvokeLoad(id);
		}

		public virtual void Load(System.IO.Stream stream, string id)
		{
			InvokeLoad(stream, id);
		}

		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		public virtual void Find(string id)
		{
			InvokeFind(id);
		}

		public virtual bool Exists(string id)
		{
			return InvokeExists(id);
		}

		public virtual void Save()
		{
			InvokeSave();
		}
	}

	// SERVICED COMPONENT

	internal class IqmOutboundBodsServicedComponent : ServicedDocument
	{
		// virtual properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmOutboundBodsDataDocument);
			}
		}


		// constructors

		public IqmOutboundBodsServicedComponent() : base()
		{
		}
	}

	// DATA DOCUMENT

	internal class IqmOutboundBodsDataDocument : DataDocument
	{
		public enum Action
		{
			Nothing,
			Insert,
			Update,
			Delete
		}

		// constructors

		public IqmOutboundBodsDataDocument() : base()
		{
			TableDefinition coe;

			coe = DeclareTable("IQM", "COR_OUTBOX_ENTRY", "C_ID");
			
			// Primary key use is turned off for both the entry and header tables, the same setting
			// the inbound document uses.
			coe.UsePrimaryKey = false;

			{
				TableDefinition coh;
				
				// Each header row links to its parent entry through C_OUTBOX_ID matching the
				// entry's C_ID.
				coh = coe.AddChildTable("COR_OUTBOX_HEADERS", "C_OUTBOX_ID", "C_ID");
				
				coh.UsePrimaryKey = false;
			}
		}

		// virtual member functions

		protected override void OnBeforeAll()
		{
		}

		/// <summary>
		/// Both save hooks only defer to the base class, so entries and headers are saved exactly
		/// as the base data document handles them.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}
	}
}
