/*
 * Exposes the service unit cost calculation as a business service. Callers add input rows with
 * NewInputRow, and Prepare and Execute hand off through the base class to
 * ServiceUnitCostDataService, the type named by both DataObjectType and the serviced component.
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
   public class ServiceUnitCost : Bridevel.BusinessLogic.BusinessService
   {
      public ServiceUnitCost()
      {
      }

      public ServiceUnitCost(string databaseInstanceName) : base(databaseInstanceName)
      {
      }

      public override Type DataObjectType
      {
         get{ return typeof(ServiceUnitCostDataService); }
      }

      public override Type ServicedComponentType
      {
         get{ return typeof(ServiceUnitCostServicedComponent); }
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
         // Only ENTRY_NO is filled in and the row is added to SERVICE_UNIT_COST at once, so
         // callers set the remaining input columns on the returned row before Execute.
         DataRow dataRow = (DataRow) this.Tables["SERVICE_UNIT_COST"].NewRow();
         dataRow["ENTRY_NO"] = entryNo;
         this.Tables["SERVICE_UNIT_COST"].Rows.Add (dataRow);
         return dataRow;
      }

   }

   public class ServiceUnitCostServicedComponent : ServicedService
   {
      public override Type DataObjectType
      {
         get{ return typeof(ServiceUnitCostDataService); }
      }
   }
}
