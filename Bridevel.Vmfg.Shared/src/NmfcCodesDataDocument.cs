using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// NmfcCodes are universal freight classification codes.
    /// </summary>
    public class NmfcCodesDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public NmfcCodesDataDocument()
        {
            // ID is the only key, so Load, Find and Exists take one value.
            DeclareTable("VMFG", "NMFC_CODE", "ID");
        }
        
        override protected void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			// The rules below are set on each load, after the base hook has built the tables.
			base.OnAfterLoad (dataSet, keyValues);
	        
			//Set default and range for the HAZARDOUS column.
			DataColumn dc = (DataColumn)dataSet.Tables["NMFC_CODE"].Columns[
			       "HAZARDOUS"];
			// A new row gets N unless the caller sets another value.
			dc.DefaultValue   = 'N';
			// Only N and Y are accepted in HAZARDOUS.
			dc.RangeList      = "N,Y";
		}
	}
}
