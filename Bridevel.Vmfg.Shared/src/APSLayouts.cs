/*
 * Wraps the VMFG.APS_LAYOUT table, keyed on its KEY column, as a business document. APSLayouts
 * hands each browse, load, find, exists and save call to the base Invoke methods. It names
 * APSLayoutsDataDocument and APSLayoutsServicedComponent as the types behind it, and the data
 * document declares the table and its key.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{


	[System.Serializable]
	internal class APSLayouts : BusinessDocument
	{


		/// <summary>
		/// Class constructor.
		/// </summary>
		public APSLayouts() : base()
		{
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name.</param>
		public APSLayouts(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(APSLayoutsDataDocument);
			}
		}

		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(APSLayoutsServicedComponent);
			}
		}


		public virtual DataSet Browse
			(string columnNames, string searchCondition, string sortColumns)
		{
			// Same as the paged overload with startRecord and maxRecords both zero.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse
			(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}


		public virtual void Load()
		{
			InvokeLoad();
		}




		public virtual void Load(string key)
		{
			// The key goes in as a one-element array because the table is declared with the single
			// key column KEY.
			InvokeLoad(new object[] {key} );
		}

		public virtual void Load(System.IO.Stream stream, string key)
		{
			InvokeLoad(stream, new object[] {key} );
		}

		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}




		public virtual void Find(string key)
		{
			InvokeFind(new object[] {key} );
		}


		public virtual bool Exists(string key)
		{
			return InvokeExists(new object[] {key} );
		}


		public virtual void Save()
		{
			InvokeSave();
		}



		public DataRow NewAPSLayoutRow(string key)
		{
			// NewRow builds a row with the table's columns. The row is added to the table only
			// after KEY is set, and the same row is returned so the caller can fill its other
			// columns.
			DataRow row = (DataRow) Tables["APS_LAYOUT"].NewRow();

			row["KEY"] = key;

			Tables["APS_LAYOUT"].Rows.Add(row);

			return row;
		}




		#endregion
	}

	internal class APSLayoutsServicedComponent : ServicedDocument
	{
		#region Auto-generated methods

		public override System.Type DataObjectType
		{
			get
			{
				return typeof(APSLayoutsDataDocument);
			}
		}

		#endregion
	}

	internal class APSLayoutsDataDocument : DataDocument
	{
		/// <summary>
		/// Class constructor.
		/// </summary>
		public APSLayoutsDataDocument() : base()
		{
			DeclareTable("VMFG", "APS_LAYOUT", "KEY" );
		}
	}
}
