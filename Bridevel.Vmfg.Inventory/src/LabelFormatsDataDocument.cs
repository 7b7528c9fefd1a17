#pragma warning disable 1591

namespace Bridevel.Vmfg.Inventory
{
    using Microsoft.VisualBasic;
    using Bridevel.BusinessLogic;
    using Bridevel.Data;
    using Bridevel.DataLogic;

    /// <summary>
    /// Data component for manipulating LabelFormats data documents.<para/>
    /// The lifetime of instances of this class is bound to activity lifetime.
    /// </summary>
    internal class LabelFormatsDataDocument : DataDocument
    {
        //--
        #region Constructors ---------------------------

        public LabelFormatsDataDocument() : base()
        {
            TableDefinition tableDef1;

            // LABEL_FORMAT is keyed by ID; the child LABEL_FORMAT_FIELD is keyed by
            // LABEL_FORMAT_ID and then COLUMN_ID.
            tableDef1 = DeclareTable("VMFG", "LABEL_FORMAT", "ID");
            // The first child key column links back to the parent ID, so the child rows load and
            // save together with their label format.
            tableDef1.AddChildTable("LABEL_FORMAT_FIELD", "LABEL_FORMAT_ID", "COLUMN_ID");
        }

        #endregion
        //--
    }
}
