/*
 * Declares the PhysicalCount data layout: a PHYSICAL_COUNT root keyed by ID, with count locations
 * and count tags beneath it and two more tables beneath each tag. Tag rows also link to PART, to
 * USER_DIMENSION twice and to CUSTOMER_ORDER, each with a not-found message name. The layout is
 * built in OnBeforeAll after the base setup, and the load and save hooks only forward to
 * DataDocument.
 */
#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using System;
    using System.Data;
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Data component for manipulating PhysicalCount data documents.<para/>
    /// The lifetime of instances of this class is bound to activity lifetime.
    /// </summary>
    internal class PhysicalCountDataDocument : DataDocument
    {
        //--
        #region Constructors ---------------------------

        public PhysicalCountDataDocument() : base()
        {}

        protected override void OnBeforeAll()
        {
            // The tag definition and the two dimension links are kept in variables because each
            // one is configured further after it is created.
            TableDefinition tableDef1;
            TableDefinition tableDef2;
            RelatedTableDefinition dim1Def;
            RelatedTableDefinition dim2Def;

            base.OnBeforeAll();

            tableDef1 = DeclareTable("VMFG", "PHYSICAL_COUNT", "ID");
            tableDef1.AddChildTable("PHYS_COUNT_LOC", "PHYS_COUNT_ID", "WAREHOUSE_ID", "LOCATION_ID");
            // Kept in tableDef2 because tags get their own child tables and related tables below.
            tableDef2 = tableDef1.AddChildTable("PHYS_COUNT_TAG", "PHYS_COUNT_ID", "TAG_NO");
            
            // Child keys repeat the tag's full key first, PHYS_COUNT_ID then TAG_NO, before their
            // own columns.
            tableDef2.AddChildTable("PHYS_INV_PIECES", "PHYS_COUNT_ID", "TAG_NO", "PART_ID", "QTY", "LENGTH", "WIDTH", "HEIGHT", "WAREHOUSE_ID", "LOCATION_ID");
            tableDef2.AddChildTable("PHYS_TRACE_COUNT", "PHYS_COUNT_ID", "TAG_NO", "SUB_TAG_NO");

            // Besides pairing PART_ID with PART.ID, this link is also passed five more PART column
            // names.
            tableDef2.
                AddRelatedTable(null, "VMFG", "PART", "PART_ID", "ID", "PIECE_TRACKED", "LENGTH_REQD", "WIDTH_REQD", "HEIGHT_REQD", "DIMENSIONS_UM").
                NotFoundErrorMessageName = "PartNotFound";
            // USER_DIMENSION is linked twice, so each link gets its own name, DIM1 or DIM2, and an
            // extra where clause on DIMENSION that tells the two lookups apart.
            dim1Def = tableDef2.AddRelatedTable("DIM1", "VMFG", "USER_DIMENSION", "USER_DIMENSION_1", "ID");
            dim1Def.AdditionalWhereClause = "DIMENSION = 1";
            dim1Def.NotFoundErrorMessageName = "UserDimension1NotFound";
            dim2Def = tableDef2.AddRelatedTable("DIM2", "VMFG", "USER_DIMENSION", "USER_DIMENSION_2", "ID");
            dim2Def.AdditionalWhereClause = "DIMENSION = 2";
            dim2Def.NotFoundErrorMessageName = "UserDimension2NotFound";
            tableDef2.
                AddRelatedTable(null, "VMFG", "CUSTOMER_ORDER", "CUST_ORDER_ID", "ID").
                NotFoundErrorMessageName = "CustOrderNotFound";
        }
        #endregion
        //--

        #region Public Types ---------------------------

        public enum Action
        {
            /// <summary>
            /// The values are explicit, and Nothing is 0, so an unset Action field reads as
            /// Nothing.
            /// </summary>
            Nothing = 0,
            Insert = 1,
            Update = 2,
            Delete = 3
        }
        #endregion
        //--

        #region Public Events --------------------------

        protected override void OnBeforeLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
        {
            base.OnBeforeLoad(dataSet, keyValues);
        }

        protected override void OnAfterLoad(Bridevel.Data.DataSet dataSet, object[] keyValues)
        {   
            base.OnAfterLoad(dataSet, keyValues);
        }

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
        }

        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }
        #endregion
        //--
    }
}
