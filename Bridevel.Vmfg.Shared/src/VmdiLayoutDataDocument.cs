/*
 * Declares a three-level tree under VMFG.VMDI_LAYOUT. Each layout, keyed by KEY, VERSION and
 * DIRECTION, owns VMDI_TABLE rows, which in turn own VMDI_DATA rows, and it also owns VMDI_ASSOC
 * rows. Each child key repeats its parent's key columns and adds its own.
 */
using Bridevel.Vmfg;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a data document class.
    /// </summary>
    internal class VmdiLayoutDataDocument : DataDocument
    {
        #region Public Constructors

        public VmdiLayoutDataDocument()
        {
            TableDefinition layout = DeclareTable("VMFG", "VMDI_LAYOUT", new string[] { "KEY", "VERSION", "DIRECTION" });
            layout.AddChildTable("VMDI_TABLE", new string[] { "LAYOUT_KEY", "LAYOUT_VERSION", "LAYOUT_DIRECTION", "SEGMENT_TYPE", "TABLE_NAME" }).AddChildTable("VMDI_DATA", new string[] { "LAYOUT_KEY", "LAYOUT_VERSION", "LAYOUT_DIRECTION", "SEGMENT_TYPE", "TABLE_NAME", "COLUMN_NAME" });
            layout.AddChildTable("VMDI_ASSOC", new string[] { "LAYOUT_KEY", "LAYOUT_VERSION", "LAYOUT_DIRECTION", "TABLE_NAME", "TABLE_KEY" });
        }

        #endregion
    }

}
