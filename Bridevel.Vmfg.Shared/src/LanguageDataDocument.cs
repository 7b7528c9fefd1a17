using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the LANGUAGE table.
    /// </summary>
    public class LanguageDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public LanguageDataDocument()
        {
            // ID is the single key, so Load, Find and Exists take one value.
            DeclareTable("VMFG", "LANGUAGE", "ID");
        }
        
        override protected void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            // The limits below are set on each load, after the base hook has built the tables.
            base.OnAfterLoad(dataSet, keyValues);
            
            ((DataColumn) dataSet.Tables["LANGUAGE"].Columns["ID"]).MaxLength = 2;
            ((DataColumn) dataSet.Tables["LANGUAGE"].Columns["DESCRIPTION"]).MaxLength = 20;
        }
    }
}
