/*
 * Declares an internal business object, Sync, and its serviced component, and both name
 * SyncDataDocument as their data type. Sync offers only Load, a paged Load and Save, each passed
 * on to the inherited Invoke methods. It takes no key, so a load is not aimed at a single record.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
  #region Sync (business object)

	[Serializable]
	internal class Sync : BusinessDocument
	{
		//---------------------------------------------------------------------
		public Sync()
		{
		}

		//---------------------------------------------------------------------
		public Sync(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		//---------------------------------------------------------------------
		public override Type DataObjectType
		{
			get
			{
				return typeof(SyncDataDocument);
			}
		}

		//---------------------------------------------------------------------
		public override Type ServicedComponentType
		{
			get
			{
				return typeof(SyncServicedComponent);
			}
		}

		//---------------------------------------------------------------------
		public virtual void Load()
		{
			InvokeLoad();
		}

		//---------------------------------------------------------------------
		public virtual void Load(int startRecord, int maxRecords)
		{
			// Passes startRecord and maxRecords straight to InvokeLoad instead of a key value,
			// unlike the Load overloads of the keyed documents.
			InvokeLoad(startRecord, maxRecords);
		}

		//---------------------------------------------------------------------
		public virtual void Save()
		{
			InvokeSave();
		}
	}
  #endregion
  
  #region SyncServicedComponent
  /// <summary>
  /// The serviced layer for Sync only reports the data document type.
  /// </summary>
  internal class SyncServicedComponent : ServicedDocument
  {
    //-----------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        return typeof(SyncDataDocument);
      }
    }

		//---------------------------------------------------------------------
    public SyncServicedComponent()
    {
    }
  }
  #endregion
}
