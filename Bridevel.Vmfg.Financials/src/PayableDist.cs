using System;
using System.Data;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// This class represents the payable distribution
	/// </summary>
	internal class _PayableDist : BusinessTransaction
	{
		public _PayableDist()
		{
		}

		public _PayableDist(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		/// <summary>
		/// This is the Data Document type for PayableDist
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return(typeof(_PayableDistDataTransaction));
			}
		}

		/// <summary>
		/// This is the Serviced Component type for PayableDist
		/// </summary>
		public override Type ServicedComponentType
		{
			get
			{
				return(typeof(_PayableDistServicedComponent));
			}
		}

		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// ENTRY_NO is the row count taken before the add, so entries are numbered 0, 1, 2 and so
		/// on in insertion order across the whole table, whatever the voucher or DIST_NO. Deleted
		/// rows are still counted by Rows.Count, and that can produce duplicate or skipped numbers.
		/// </summary>
		public virtual DataRow NewInputRow(string voucherID, int distNo)
		{
			int entryNo = 0;
			DataRow dataRow = (DataRow)Tables["_PAYABLE_DIST"].NewRow();
			entryNo += Tables["_PAYABLE_DIST"].Rows.Count;
			Tables["_PAYABLE_DIST"].Rows.Add(dataRow);
			dataRow["ENTRY_NO"] = entryNo;
			dataRow["DIST_NO"] = distNo;
			dataRow["VOUCHER_ID"] = voucherID;
			return dataRow;
		}
	}

	/// <summary>
	/// This is the Serviced Component class for PayableDist
	/// </summary>
	internal class _PayableDistServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType
		{
			get
			{
				return(typeof(_PayableDistDataTransaction));
			}
		}

		public _PayableDistServicedComponent()
		{
		}
	}

	/// <summary>
	/// _PAYABLE_DIST is a transaction table keyed by VOUCHER_ID, DIST_NO and ENTRY_NO. All its
	/// columns are declared here rather than read from a schema.
	/// </summary>
	internal class _PayableDistDataTransaction : DataTransaction
	{
		public _PayableDistDataTransaction()
		{
			TableDefinition tableDef = DeclareTransaction("VMFG", "_PAYABLE_DIST",
				new string[]{"VOUCHER_ID", "DIST_NO", "ENTRY_NO"});
			tableDef.AddColumn("VOUCHER_ID", typeof(string));
			tableDef.AddColumn("DIST_NO", typeof(int));
			tableDef.AddColumn("ENTRY_NO", typeof(int));
			tableDef.AddColumn("GL_ACCT_ID", typeof(string));
			tableDef.AddColumn("CURRENCY_ID", typeof(string));
			tableDef.AddColumn("ENTITY_ID", typeof(string));
			tableDef.AddColumn("SITE_ID", typeof(string));
			tableDef.AddColumn("TYPE", typeof(string));
			tableDef.AddColumn("AMOUNT", typeof(decimal));
			tableDef.AddColumn("NATIVE_AMOUNT", typeof(decimal));
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		/// <summary>
		/// Called after all rows have been saved, but before the original data set has been updated with saved
		/// changes.
		/// </summary>
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			((System.Data.DataSet)dataSet).AcceptChanges();
		}
	}
}
