/*
 * Serviced counterpart of _PartLocation, reporting the same _PartLocationDataTransaction type so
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
  internal class _PartLocationServicedComponent : ServicedTransaction
  {
  
    #region Constructors

    public _PartLocationServicedComponent(): base()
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
        // Kept equal to _PartLocation.DataObjectType.
        return typeof(_PartLocationDataTransaction);
      }
    }

  }
}
