using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the HONORIFIC table.
    /// </summary>
    public class HonorificsDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public HonorificsDataDocument()
        {
            // NAME is the only key, so Load, Find and Exists on Honorific take exactly one value.
            DeclareTable("VMFG", "HONORIFIC", "NAME");
        }
    }
}
