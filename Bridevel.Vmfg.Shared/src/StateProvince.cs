/*
 * Holds STATE_PROVINCE rows keyed by one CODE value. StateProvince forwards Browse, Load, Find,
 * Exists and Save to the base Invoke methods. It names StateProvincesDataDocument and
 * StateProvincesServicedComponent as its data and server types, and the serviced component names
 * the same data document. All three types are public, unlike the internal integration documents,
 * and none of them overrides a save hook.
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
  #region StateProvince (business object)

	/// <summary>
	/// Business object for a state or province, keyed by a single code.
	/// </summary>
	[Serializable]
	public class StateProvince : BusinessDocument
	{
		//---------------------------------------------------------------------
		public StateProvince()
		{
		}

		//---------------------------------------------------------------------
		public StateProvince(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				// Must be the same type that StateProvincesServicedComponent returns, since both
				// describe one table.
				return typeof(StateProvincesDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(StateProvincesServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Forwards 0 and 0 for start record and maximum records.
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
			// No key is given, unlike Load(code), which names one CODE.
			InvokeLoad();
		}

		//---------------------------------------------------------------------
		public virtual void Load(string code)
		{
			// Loads the one state or province whose CODE matches.
			InvokeLoad(code);
		}

		//---------------------------------------------------------------------
		public virtual void Load(Stream stream, string code)
		{
			// The stream comes first, then the single CODE key.
			InvokeLoad(stream, code);
		}

		//---------------------------------------------------------------------
		public virtual void LoadByIdentity(string recordIdentity)
		{
			// Uses a record identity string in place of the code.
			InvokeLoadByIdentity(recordIdentity);
		}

		//---------------------------------------------------------------------
		public virtual void Find(string code)
		{
			InvokeFind(code);
		}

		//---------------------------------------------------------------------
		public virtual bool Exists(string code)
		{
			// Takes the same single CODE key as Find and returns the base's bool result.
			return InvokeExists(code);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			// StateProvincesDataDocument overrides no save hook, so, unlike StdIndustryCode,
			// saving a state or province touches no code list entry.
			InvokeSave();
		}

		//---------------------------------------------------------------------
		public DataRow NewStateProvinceRow(string code)
		{
			// Only the key is set here; the row is written when Save is called.
			DataRow row = (DataRow)this.Tables["STATE_PROVINCE"].NewRow();
			row["CODE"] = code;
			// The row is added with CODE set and other columns unset; a CODE already in the table
			// is not checked here.
			this.Tables["STATE_PROVINCE"].Rows.Add(row);

			// The row is returned so the caller can fill the remaining columns before Save.
			return row;
		}
	}
  #endregion

  #region StateProvincesServicedComponent
  /// <summary>
  /// Server-side counterpart of StateProvince; it names the same data document type.
  /// </summary>
  public class StateProvincesServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        // Must match StateProvince.DataObjectType.
        return typeof(StateProvincesDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public StateProvincesServicedComponent()
    {
    }
  }
  #endregion

  #region StateProvincesDataDocument
  /// <summary>
  /// Declares its table in the constructor, so no ApplGlobal record is loaded and the layout does
  /// not vary with the dataspace version.
  /// </summary>
  public class StateProvincesDataDocument : DataDocument
  {
    //---------------------------------------------------------------------
    public StateProvincesDataDocument()
    {
      // One table keyed by CODE, with no version-dependent columns or save hooks.
      DeclareTable("VMFG", "STATE_PROVINCE", "CODE");
    }
  }
  #endregion
}
