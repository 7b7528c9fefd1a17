/*
 * Serviced counterpart of PartAliasTypes, reporting the same PartAliasTypesDataDocument type so
 * both sides share one table layout.
 */
#region Using

using System;
using System.EnterpriseServices;

using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

#endregion
namespace Bridevel.Vmfg.Inventory
{
  public class PartAliasTypesServicedComponent: ServicedDocument
  {
  
    #region Constructors

    public PartAliasTypesServicedComponent(): base()
    {
    }

    #endregion

    //------------------------------------------------------------------------
    // Class Identification
    //------------------------------------------------------------------------
    public override Type DataObjectType
    {
      get
      {
        // Kept equal to PartAliasTypes.DataObjectType.
        return typeof(PartAliasTypesDataDocument);
      }
    }

  }
}
