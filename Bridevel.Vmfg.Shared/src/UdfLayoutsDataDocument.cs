using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for UdfLayoutsDataDocument.
    /// </summary>
    /// <remarks>
    /// The UdfLayouts is the complete set of data stored for a unit and the object that users
    /// work with directly.
    /// The UdfLayoutDataDocument declares all tables for the UdfLayouts DataSet.
    /// The business object (DataDocument) has all methods that return the standard dataset, based on the single-table
    /// parent (in which the PrimaryKey is defined); however, if you want, you can implement additional methods with
    /// strong-typed parameters, such as an enhanced Load method to get UdfLayouts with the
    /// specific primary key values as specified by your argument list.
    /// The method should call the Load method and pass it the key values (using the InvokeLoad method allows the
    /// changes you make to be made within the business object context).
    /// </remarks>
    class UdfLayoutsDataDocument : DataDocument
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UdfLayoutsDataDocument"/> class.
        /// </summary>
        public UdfLayoutsDataDocument()
        {
            // The table is declared in the constructor rather than in OnBeforeAll, so there is no
            // version check and no extra column.
            DeclareTable("VMFG", TableNames.UDF_LAYOUT, new string[] { "ID" });
        }
    }
}
