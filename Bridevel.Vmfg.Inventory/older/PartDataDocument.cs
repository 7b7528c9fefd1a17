/*
 * Describes the table layout of Part data documents, which Part and PartServicedComponent both
 * name as their DataObjectType. The PART root is keyed by ID and fourteen child tables hang from
 * it, each linked through a PART_ID column followed by its own key columns. The NewPart...Row
 * helpers in Part set these same key columns when they add rows.
 */
#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using Microsoft.VisualBasic;
    using Bridevel.Common.Stdutils;
    using Bridevel.Baseline;
    using Bridevel.Baseline.Metadata;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Data component for manipulating Part data documents.<para/>
    /// The lifetime of instances of this class is bound to activity lifetime.
    /// </summary>
    public class PartDataDocument : DataDocument
    {
        //--
        #region Constructors ---------------------------
        protected override void OnBeforeAll()
        {
            // Runs the base setup before any table is declared here.
            base.OnBeforeAll();

            TableDefinition tableDef1;

            tableDef1 = DeclareTable("VMFG", "PART", "ID");

            // Each child key list starts with PART_ID, the parent's ID; for example, PART_LOCATION
            // rows are told apart by PART_ID, WAREHOUSE_ID and LOCATION_ID together.
            tableDef1.AddChildTable("PART_SITE", "PART_ID", "SITE_ID");
            tableDef1.AddChildTable("PART_SHIPPING", "PART_ID", "CUSTOMER_ID", "SHIPTO_ID");
            tableDef1.AddChildTable("PART_BINARY", "PART_ID", "TYPE");
            tableDef1.AddChildTable("PART_CO_BINARY", "PART_ID", "TYPE");
            tableDef1.AddChildTable("PART_PO_BINARY", "PART_ID", "TYPE");
            tableDef1.AddChildTable("PART_MFG_BINARY", "PART_ID", "TYPE");
            tableDef1.AddChildTable("PART_ALIAS", "PART_ID", "ID");
            tableDef1.AddChildTable("PART_SUBSTITUTE", "PART_ID", "SUBSTITUTE_PART_ID");
            tableDef1.AddChildTable("PART_CROSS_SELLING", "PART_ID", "CROSS_SELL_PART_ID");
            tableDef1.AddChildTable("PART_LOCATION", "PART_ID", "WAREHOUSE_ID", "LOCATION_ID");
            tableDef1.AddChildTable("PART_WAREHOUSE", "PART_ID", "WAREHOUSE_ID");
            tableDef1.AddChildTable("CYCLE_COUNT_PART", "PART_ID", "WAREHOUSE_ID");
            tableDef1.AddChildTable("PART_UNITS_CONV", "PART_ID", "FROM_UM", "TO_UM");
            tableDef1.AddChildTable("DEMAND_FORECAST", "PART_ID", "WAREHOUSE_ID", "REQUIRED_DATE");
        }
        #endregion
        //--
    }
}
