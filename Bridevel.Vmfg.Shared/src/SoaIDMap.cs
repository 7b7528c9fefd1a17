/*
 * Gives code in this assembly a business object for the VMFG SOA_ID_MAP table, whose key has four
 * string parts: NOUN_ID, SYS_KEY_ID, SYS_ENTITY_ID and SYS_AGENCY_ID. Each keyed SoaIDMap method
 * passes those four values, in that order, to the matching inherited Invoke method. Both the
 * business object and SoaIDMapServicedComponent name SoaIDMapDataDocument as their data type.
 * Unlike the code list, this table is declared in the data document's constructor, with no version
 * test and no save hooks, and the business object offers no Browse.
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
  #region SoaIDMap (business object)

	/// <summary>
	/// Every keyed method takes the four parts in the declared order, so swapping two of them, say
	/// sysEntityID and sysAgencyID, looks up a different key.
	/// </summary>
	[Serializable]
	internal class SoaIDMap : BusinessDocument
	{
		//---------------------------------------------------------------------
		public SoaIDMap()
		{
		}

		//---------------------------------------------------------------------
		public SoaIDMap(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				return typeof(SoaIDMapDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(SoaIDMapServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual void Load()
		{
			InvokeLoad();
		}

		//---------------------------------------------------------------------
		public virtual void Load(string nounID, string sysKeyID, string sysEntityID, string sysAgencyID)
		{
			// Hands the four key parts to InvokeLoad in table order.
			InvokeLoad(nounID, sysKeyID, sysEntityID, sysAgencyID);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string nounID, string sysKeyID, string sysEntityID, string sysAgencyID)
		{
			InvokeLoad(stream, nounID, sysKeyID, sysEntityID, sysAgencyID);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string nounID, string sysKeyID, string sysEntityID, string sysAgencyID)
		{
			InvokeFind(nounID, sysKeyID, sysEntityID, sysAgencyID);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string nounID, string sysKeyID, string sysEntityID, string sysAgencyID)
		{
			return InvokeExists(nounID, sysKeyID, sysEntityID, sysAgencyID);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewSoaIDMapRow(string nounID, string sysKeyID, string sysEntityID, string sysAgencyID)
		{
			// Fills all four key columns, in the same order as Load, and adds the row to
			// SOA_ID_MAP; any other columns are left to the caller.
			DataRow row = (DataRow)this.Tables["SOA_ID_MAP"].NewRow();
			row["NOUN_ID"] = nounID;
			row["SYS_KEY_ID"] = sysKeyID;
			row["SYS_ENTITY_ID"] = sysEntityID;
			row["SYS_AGENCY_ID"] = sysAgencyID;
			this.Tables["SOA_ID_MAP"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region SoaIDMapServicedComponent
  /// <summary>
  /// The serviced layer only supplies the data document type.
  /// </summary>
  internal class SoaIDMapServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(SoaIDMapDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public SoaIDMapServicedComponent()
    {
    }
  }
  #endregion

  #region SoaIDMapDataDocument
  internal class SoaIDMapDataDocument : DataDocument
  {
    //---------------------------------------------------------------------
    public SoaIDMapDataDocument()
    {
      // The four columns after the table name form the key matched by the parameters of Load,
      // Find, Exists and NewSoaIDMapRow.
      DeclareTable("VMFG", "SOA_ID_MAP", "NOUN_ID", "SYS_KEY_ID", "SYS_ENTITY_ID", "SYS_AGENCY_ID");
    }
  }
  #endregion
}
