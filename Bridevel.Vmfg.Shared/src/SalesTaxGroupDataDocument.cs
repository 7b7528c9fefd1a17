/*
 * Declares the SALES_TAX_GROUP table with its SLS_TAX_GRP_TAX child and blocks saves when
 * Helpers.IsGlobalFinancialsInstalled reports true for the database instance. A data set whose
 * SYNCHRONIZING property is true skips that check.
 */
using System.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
   //
   // DataDocument
   //
   public class SalesTaxGroupDataDocument : DataDocument
   {
      public SalesTaxGroupDataDocument()
      {
         this.DeclareTable("VMFG", "SALES_TAX_GROUP", 
            new string[]{"ID"}).AddChildTable("SLS_TAX_GRP_TAX", new
            string[]{
               "SALES_TAX_GROUP_ID",
               "SALES_TAX_ID"});
      }

      protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
      {
         base.OnBeforeSave (dataSet);

         object objSyncValue =
            dataSet.ExtendedProperties["SYNCHRONIZING"];
         // A missing SYNCHRONIZING property counts as not synchronizing, so the install check
         // still runs.
         if (objSyncValue == null || !((bool) objSyncValue))
         {
             if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
                throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", 
                   new object[] {typeof (SalesTaxGroup).Name} );
          }

      }
   }
}
