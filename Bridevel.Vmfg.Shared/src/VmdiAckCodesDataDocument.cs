/*
 * Declares the single VMFG.VMDI_ACK_CODES table keyed on ACK_ID, with no child tables, related
 * lookups or save hooks.
 */
using Bridevel.Vmfg;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a data document class.
    /// </summary>
    internal class VmdiAckCodesDataDocument : DataDocument
    {
        #region Public Constructors

        public VmdiAckCodesDataDocument()
        {
            DeclareTable("VMFG", "VMDI_ACK_CODES", new string[] { "ACK_ID" });
        }

        #endregion
    }
}
