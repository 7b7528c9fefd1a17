/*
 * Wraps the VMFG INVENTORY_TRANS table as a document keyed by TRANSACTION_ID. Its browse, load,
 * existence, find and save calls each hand their arguments to the base class's Invoke methods. The
 * key value is always passed as a one-element object array, matching the single declared key
 * column.
 */
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using System;
using System.IO;

namespace Bridevel.Vmfg.Inventory
{
	internal class InventoryTrans : BusinessDocument
	{
		public InventoryTrans()
		{
		}

		public InventoryTrans(string databaseInstanceName) : base(databaseInstanceName)
		{
		}


		public override Type DataObjectType
		{
			get { return typeof(InventoryTransDataDocument);}
		}

		public override Type ServicedComponentType
		{
			get { return typeof(InventoryTransServicedComponent);}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Zero start and maximum record values are passed on as given, and this overload
			// applies no paging of its own.
			return InvokeBrowse(columnNames, searchCondition, sortColumns,0 ,0);
		}
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns,startRecord,maxRecords);
		}

		public virtual void Load(string transactionID)
		{
			InvokeLoad(new object[] {transactionID});
		}

		/// <summary>
		/// Builds the same one-element key array as the other Load and passes the stream alongside
		/// it.
		/// </summary>
		public virtual void Load(Stream stream, string transcationID)
		{
			InvokeLoad(stream, new object[]{transcationID});
		}


		public virtual bool Exists(string transcationID)
		{
			return InvokeExists(new object[] { transcationID });
		}

		public virtual void Find(string transcationID)
		{
			InvokeFind(new object[] {transcationID});
		}

		public virtual void Save()
		{
			InvokeSave();
		}
	}
	internal class InventoryTransServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get { return typeof(InventoryTransDataDocument);}
		}
	}
	internal class InventoryTransDataDocument : DataDocument
	{
		public InventoryTransDataDocument()
		{
			DeclareTable("VMFG", "INVENTORY_TRANS", new string[] {"TRANSACTION_ID"});
		}
	}

}
