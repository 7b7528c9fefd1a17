/*
 * Points the serviced-document layer at ShiftsDataDocument, the data type Shift also names.
 */
using System;

using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
  public class ShiftsServicedComponent : ServicedDocument
  {
    public override Type DataObjectType
    {
      get{ return typeof(ShiftsDataDocument); }
    }
  }
}
