/*
 * Declares the COUNTRY table in the VMFG schema, keyed on ID, and after every load gives two flag
 * columns, INTRASTAT_REQD and esl_country, a default of N and the range list Y,N.
 */
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
 public class /*Data*/CountryDataDocument : DataDocument
 {
  public /*Data*/CountryDataDocument()
  {
   base.DeclareTable("VMFG", "COUNTRY", "ID");
  }

  #region protected virtual void OnAfterLoad(DataSet dataSet, object[] keyValues)
  protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
  {
   // Base load handling runs first, before these column defaults are applied.
   base.OnAfterLoad(dataSet, keyValues);

   // set defaults
   DataColumn dataColumn;

   dataColumn = (DataColumn)dataSet.Tables["COUNTRY"].Columns["INTRASTAT_REQD"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "Y,N";

   dataColumn = (DataColumn)dataSet.Tables["COUNTRY"].Columns["esl_country"];
   dataColumn.DefaultValue = "N";
   dataColumn.RangeList = "Y,N";
  }
  #endregion
 }
}
