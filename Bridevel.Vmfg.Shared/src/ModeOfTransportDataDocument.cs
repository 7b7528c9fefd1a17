using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the MODE_OF_TRANSPORT table.
    /// </summary>
    public class ModeOfTransportDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public ModeOfTransportDataDocument()
        {
            // CODE is the only key, so Load, Find and Exists take one value.
            DeclareTable("VMFG", "MODE_OF_TRANSPORT", "CODE");
        }
    }
}
