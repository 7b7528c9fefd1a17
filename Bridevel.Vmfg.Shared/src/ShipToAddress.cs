/*
 * Gives callers a serializable business object for rows of the VMFG SHIPTO_ADDRESS table, keyed by
 * the integer ADDR_NO. ShipToAddress passes every browse, load, find, exists and save call on to
 * the inherited Invoke methods. Its two Type properties tell the base class which serviced
 * component and which data document to use. Both ShipToAddress and
 * ShipToAddressesServicedComponent name ShipToAddressesDataDocument as their data type. That class
 * declares the table and key in its constructor, so this schema has no version test.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
  #region ShipToAddress (business object)

	[Serializable]
	public class ShipToAddress : BusinessDocument
	{
		//---------------------------------------------------------------------
		public ShipToAddress()
		{
		}

		//---------------------------------------------------------------------
		public ShipToAddress(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			// Names the same data document type that ShipToAddressesServicedComponent reports, so
			// both layers work from one table declaration.
			get
			{
				return typeof(ShipToAddressesDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ShipToAddressesServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Passes 0 for both startRecord and maxRecords and leaves InvokeBrowse to decide what
			// those zeros mean.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		//---------------------------------------------------------------------
		public virtual void Load()
		{
			InvokeLoad();
		}

		//---------------------------------------------------------------------
		public virtual void Load(int addrNo)
		{
			// The integer is matched against ADDR_NO, the key column declared in
			// ShipToAddressesDataDocument.
			InvokeLoad(addrNo);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, int addrNo)
		{
			InvokeLoad(stream, addrNo);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(int addrNo)
		{
			InvokeFind(addrNo);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(int addrNo)
		{
			return InvokeExists(addrNo);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewShipToAddrNoRow(int addrNo)
		{
			// Only the ADDR_NO key is set. The row is added to the SHIPTO_ADDRESS table before it
			// is returned, so the caller fills the other columns on the returned row.
			DataRow row = (DataRow)this.Tables["SHIPTO_ADDRESS"].NewRow();
			row["ADDR_NO"] = addrNo;
			this.Tables["SHIPTO_ADDRESS"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region ShipToAddressesServicedComponent
  public class ShipToAddressesServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(ShipToAddressesDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public ShipToAddressesServicedComponent()
    {
    }
  }
  #endregion

  #region ShipToAddressesDataDocument
  public class ShipToAddressesDataDocument : DataDocument
  {
    //---------------------------------------------------------------------
    public ShipToAddressesDataDocument()
    {
      // The argument after the table name, ADDR_NO, is the key column that Load, Find and Exists
      // receive as addrNo.
      DeclareTable("VMFG", "SHIPTO_ADDRESS", "ADDR_NO");
    }
  }
  #endregion
}
