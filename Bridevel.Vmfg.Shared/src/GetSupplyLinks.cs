using System;
using System.Data.SqlClient;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Returns  supply links for item(s) input, based on the V_SUPPLY_LINKS view. If optional inputs are not valid,
    /// no rows are returned.
    /// </summary>
    [Serializable]
    public class GetSupplyLinks : BusinessService
    {
        public GetSupplyLinks()
        {
        }
        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="databaseInstanceName"></param>
        public GetSupplyLinks(string databaseInstanceName) : base(databaseInstanceName){}

        /// <summary>
        /// Specifies the type that we use as a data service.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(GetSupplyLinksDataService); }
        }
        
        /// <summary>
        /// Specifies the type that we use as a serviced component.
        /// </summary>
        public override Type ServicedComponentType
        {
            get { return typeof(GetSupplyLinksServicedComponent); }
        }

        /// <summary>
        /// Calls the stored procedure so that users can use the general BusinessObject.BizOp* objects 
        /// to edit the input table. This first transfers data from the outside into the workspace.
        /// This method is used when it is desired that the user be able to edit the inputs. This also
        /// allows the user to edit the output tables, but that is useless.
        /// </summary>
        public virtual void Prepare() { base.InvokePrepare(); }

        /// <summary>
        /// Executes the stored procedure all at once. This method is used when it is desired to load all inputs 
        /// from the outside and no edits are needed via BizOp objects. This is much more efficient.
        /// </summary>
        public virtual void Execute() { base.InvokeExecute(); }

        /// <summary>
        /// Adds one input row keyed by entryNo to SUPPLY_LINKS. The caller sets the remaining
        /// inputs before Execute.
        /// </summary>
        public virtual DataRow NewInputRow(int entryNo)
        {
            DataRow dataRow;

            dataRow = (DataRow)Tables["SUPPLY_LINKS"].NewRow();
            dataRow["ENTRY_NO"] = entryNo;
            Tables["SUPPLY_LINKS"].Rows.Add(dataRow);
            return dataRow;
        }
    }

    /// <summary>
    /// ServicedService components are derived from the DataService class. ICancellable is implemented by a BusinessObject's manage 
    /// component so that the ICancellable interface on the proxy implementation is passed up to the parent which goes up 
    /// until it finds the first class that implements ICancellable (usually the serviced component).
    /// </summary>
    public class GetSupplyLinksServicedComponent: ServicedService
    {
        /// <summary>
        /// This must name the same data service type as GetSupplyLinks.DataObjectType, so the
        /// serviced component and the business service build the same table definitions.
        /// </summary>
        public override Type DataObjectType
        {
            get { return typeof(GetSupplyLinksDataService); }
        }
        public GetSupplyLinksServicedComponent()
        {
        }
    }
}
