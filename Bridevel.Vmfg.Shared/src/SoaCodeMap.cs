/*
 * Holds SOA_CODE_MAP rows, each tying an integration code (SOA_CODE) to a local code (VE_CODE)
 * under a list ID and an agency ID. SoaCodeMap forwards its Browse, Load, Find, Exists and Save
 * calls unchanged to the base Invoke methods. Its two Type properties name SoaCodeMapDataDocument
 * and SoaCodeMapServicedComponent, and the serviced component names the same data document. The
 * four key values must always follow the declared column order.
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
  #region SoaCodeMap (business object)

	/// <summary>
	/// Maps an integration code to a local code within a list and agency, using a four-part key.
	/// </summary>
	[Serializable]
	internal class SoaCodeMap : BusinessDocument
	{
		//---------------------------------------------------------------------
		public SoaCodeMap()
		{
		}

		//---------------------------------------------------------------------
		internal SoaCodeMap(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				// Names the same type that SoaCodeMapServicedComponent returns, so both sides
				// point at one table layout.
				return typeof(SoaCodeMapDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(SoaCodeMapServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Same as calling the five-argument overload with 0 for start record and 0 for maximum
			// records.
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
		public virtual void Load(string listID, string agencyID, string soaCode, string veCode)
		{
			// Key values are matched by position, so Load("L1", "A1", "S1", "V1") looks for
			// LIST_ID L1, AGENCY_ID A1, SOA_CODE S1 and VE_CODE V1; swapping soaCode and veCode
			// would look up a different mapping.
			InvokeLoad(listID, agencyID, soaCode, veCode);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string listID, string agencyID, string soaCode, string veCode)
		{
			// The stream goes ahead of the key values, and the four keys keep the same order as in
			// Load.
			InvokeLoad(stream, listID, agencyID, soaCode, veCode);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string listID, string agencyID, string soaCode, string veCode)
		{
			InvokeFind(listID, agencyID, soaCode, veCode);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string listID, string agencyID, string soaCode, string veCode)
		{
			// Unlike Find, this returns the base's bool result for the same four-part key.
			return InvokeExists(listID, agencyID, soaCode, veCode);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			// SoaCodeMapDataDocument overrides no save hooks, so saving a mapping queues no
			// business message, unlike saving a SoaCodeList row.
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewSoaCodeMapRow(string listID, string agencyID, string soaCode, string veCode)
		{
			// All four key columns are filled; SOA_CODE and VE_CODE are separate columns here,
			// unlike CODE in SOA_CODE_LIST.
			DataRow row = (DataRow)this.Tables["SOA_CODE_MAP"].NewRow();
			// A key already present in the table is not checked here, and the new row reaches the
			// database only when Save runs.
			row["LIST_ID"] = listID;
			row["AGENCY_ID"] = agencyID;
			row["SOA_CODE"] = soaCode;
			row["VE_CODE"] = veCode;
			this.Tables["SOA_CODE_MAP"].Rows.Add(row);

			// The row is handed back so the caller can fill its non-key columns before Save.
			return row;
		}
	}
  #endregion

  #region SoaCodeMapServicedComponent
  /// <summary>
  /// Server-side counterpart of SoaCodeMap; it names the same data document type.
  /// </summary>
  internal class SoaCodeMapServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(SoaCodeMapDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public SoaCodeMapServicedComponent()
    {
    }
  }
  #endregion

  #region SoaCodeMapDataDocument
  /// <summary>
  /// Declares its table in the constructor, not in an OnBeforeAll override as ShipViasDataDocument
  /// and SoaCodeListDataDocument do, so no ApplGlobal record is loaded before the layout is fixed.
  /// </summary>
  internal class SoaCodeMapDataDocument : DataDocument
  {
    //---------------------------------------------------------------------
    public SoaCodeMapDataDocument()
    {
      // Four-part key; Load, Find and Exists take their values in this order, with no
      // version-dependent columns or save hooks.
      DeclareTable("VMFG", "SOA_CODE_MAP", "LIST_ID", "AGENCY_ID", "SOA_CODE", "VE_CODE");
    }
  }
  #endregion
}
