/*
 * Holds SOA_DIMENSION rows keyed by an ID and an agency ID. SoaDimension forwards each Browse,
 * Load, Find, Exists and Save call straight to the base Invoke methods. Its two Type properties
 * name SoaDimensionDataDocument and SoaDimensionServicedComponent, and the serviced component
 * names the same data document. The data document fixes the key as ID then AGENCY_ID, so every
 * keyed call passes the dimension ID first.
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
  #region SoaDimension (business object)

	/// <summary>
	/// Integration dimension record keyed by dimension ID and agency ID.
	/// </summary>
	[Serializable]
	internal class SoaDimension : BusinessDocument
	{
		//---------------------------------------------------------------------
		public SoaDimension()
		{
		}

		//---------------------------------------------------------------------
		public SoaDimension(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				// Shares this type with SoaDimensionServicedComponent, so both sides use one
				// two-column key.
				return typeof(SoaDimensionDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(SoaDimensionServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Same as Browse(columnNames, searchCondition, sortColumns, 0, 0).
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
		public virtual void Load(string dimensionID, string agencyID)
		{
			// The dimension ID is matched against the ID column of SOA_DIMENSION, not a column
			// named after the parameter.
			InvokeLoad(dimensionID, agencyID);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string dimensionID, string agencyID)
		{
			// The stream comes before the two key values, which keep the ID-then-agency order.
			InvokeLoad(stream, dimensionID, agencyID);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string dimensionID, string agencyID)
		{
			// Order matters: Find("D1", "A1") looks for ID D1 under AGENCY_ID A1, while Find("A1",
			// "D1") looks for a different row.
			InvokeFind(dimensionID, agencyID);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string dimensionID, string agencyID)
		{
			// Returns the base's answer for the same two-part key that Find and Load take.
			return InvokeExists(dimensionID, agencyID);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			// SoaDimensionDataDocument has no save hook of its own, unlike
			// SoaCodeListDataDocument, which queues a message for each change.
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewSoaDimensionRow(string dimensionID, string agencyID)
		{
			DataRow row = (DataRow)this.Tables["SOA_DIMENSION"].NewRow();
			// The dimension ID goes into the ID column; the agency ID completes the two-part key.
			row["ID"] = dimensionID;
			row["AGENCY_ID"] = agencyID;
			// The row is added with only its key, and other columns stay unset until the caller
			// fills them through the returned row.
			this.Tables["SOA_DIMENSION"].Rows.Add(row);

			return row;
		}
	}
  #endregion

  #region SoaDimensionServicedComponent
  /// <summary>
  /// Server-side counterpart of SoaDimension; it names the same data document type.
  /// </summary>
  internal class SoaDimensionServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        // This is the only override in the class, and it must match SoaDimension.DataObjectType.
        return typeof(SoaDimensionDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public SoaDimensionServicedComponent()
    {
    }
  }
  #endregion

  #region SoaDimensionDataDocument
  /// <summary>
  /// Fixes its layout in the constructor with no ApplGlobal lookup, so the declared columns are the
  /// same for every dataspace version.
  /// </summary>
  internal class SoaDimensionDataDocument : DataDocument
  {
    //---------------------------------------------------------------------
    public SoaDimensionDataDocument()
    {
      // Two-part key in this order; there are no save hooks on this table.
      DeclareTable("VMFG", "SOA_DIMENSION", "ID", "AGENCY_ID");
    }
  }
  #endregion
}
