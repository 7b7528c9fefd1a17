/*
 * Exposes unit of measure conversion for a service as a business service, with the work done in
 * ServiceUnitofMeasureConvDataService. As ServiceUnitCostDataService uses it, a caller builds it
 * with a database instance name, calls Prepare, and adds a row with NewInputRow. The caller then
 * fills SERVICE_ID, FROM_UM, TO_UM and FROM_QTY, calls Execute and reads CONVERT_UM_RESULT.
 */
using System;
using System.EnterpriseServices;
using System.Security.Principal;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
   [Serializable]
   public class ServiceUnitofMeasureConv : Bridevel.BusinessLogic.BusinessService
   {
      public ServiceUnitofMeasureConv()
      {
      }

      public ServiceUnitofMeasureConv(string databaseInstanceName) : base(databaseInstanceName)
      {
      }

      public override Type DataObjectType
      {
         get{ return typeof(ServiceUnitofMeasureConvDataService); }
      }

      public override Type ServicedComponentType
      {
         get{ return typeof(ServiceUnitofMeasureConvServicedComponent); }
      }
      public virtual void Prepare()
      {
         InvokePrepare ();
      }

      public virtual void Execute()
      {
         InvokeExecute ();
      }

      public virtual DataRow NewInputRow(int entryNo)
      {
         // Sets only ENTRY_NO and adds the row at once; the caller fills the other input columns
         // on the returned row.
         DataRow dataRow = (DataRow) this.Tables["SERVICE_CONVERT_UM"].NewRow();
         dataRow["ENTRY_NO"] = entryNo;
         this.Tables["SERVICE_CONVERT_UM"].Rows.Add (dataRow);
         return dataRow;
      }

   }

   public class ServiceUnitofMeasureConvServicedComponent : ServicedService
   {
      public override Type DataObjectType
      {
         get{ return typeof(ServiceUnitofMeasureConvDataService); }
      }
   }
}
