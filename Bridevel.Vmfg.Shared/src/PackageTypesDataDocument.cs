using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the PACKAGE_TYPE table and its related unit of measure.
    /// </summary>
    public class PackageTypesDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public PackageTypesDataDocument()
        {
            // UNIT_OF_MEASURE is matched against UNITS.UNIT_OF_MEASURE under the name UOM; when no
            // unit matches, UnitOfMeasureNotFound is raised.
            DeclareTable("VMFG", "PACKAGE_TYPE", "CODE").
                            AddRelatedTable("UOM", "VMFG", "UNITS",
                            "UNIT_OF_MEASURE", "UNIT_OF_MEASURE").
				NotFoundErrorMessageName = "UnitOfMeasureNotFound"; 
        }
    }
}
