/*
 * Client-side entry point for unit-of-measure conversion. It names
 * UnitofMeasureConversionDataService as its data object and a serviced component that points at
 * the same service, and it forwards Prepare and Execute to the base class. Callers add one
 * CONVERT_UM input row per conversion through NewInputRow.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Shared
{
  [Serializable]
  public class UnitofMeasureConversion : BusinessService
  {
    public UnitofMeasureConversion()
    {
    }
    public UnitofMeasureConversion(string databaseInstanceName)
      : base(databaseInstanceName)
    {
    }
    public override Type DataObjectType
    {
      get { return typeof(UnitofMeasureConversionDataService); }
    }
    public override Type ServicedComponentType
    {
      get { return typeof(UnitofMeasureConversionServicedComponent); }
    }
    public virtual void Prepare()
    {
      InvokePrepare();
    }
    public virtual void Execute()
    {
      InvokeExecute();
    }
    public virtual DataRow NewInputRow(int entryNo)
    {
      DataRow r = (DataRow)Tables["CONVERT_UM"].NewRow();
      r["ENTRY_NO"] = entryNo;
      // ROUND_TYPE defaults to REGULAR, so a row the caller leaves alone rounds half up to the
      // target unit's scale. PART_ID, FROM_QTY and both units are left for the caller to fill.
      r["ROUND_TYPE"] = "REGULAR";
      Tables["CONVERT_UM"].Rows.Add((System.Data.DataRow)r);
      return r;
    }
  }

  public class UnitofMeasureConversionServicedComponent : Bridevel.DataLogic.ServicedService
  {
    public override Type DataObjectType
    {
      get { return typeof(UnitofMeasureConversionDataService); }
    }
    public UnitofMeasureConversionServicedComponent()
    {
    }
  }
}
