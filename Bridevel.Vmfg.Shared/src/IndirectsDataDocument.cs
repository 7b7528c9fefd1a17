using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Data document for the INDIRECT table and its related GL account.
    /// </summary>
    public class IndirectsDataDocument : DataDocument
    {
        /// <summary>
        /// Declare the data document as part of the configuration and construction process.
        /// </summary>
        public IndirectsDataDocument()
        {
            // The related ACCOUNT row is looked up through INDIRECT.GL_ACCOUNT_ID matched against
            // ACCOUNT.ID.
            RelatedTableDefinition ga = DeclareTable("VMFG", "INDIRECT", "ID").
                AddRelatedTable(null, "VMFG", "ACCOUNT");
            // This message is raised when no ACCOUNT row matches.
            ga.NotFoundErrorMessageName = "GLAcctIDNotFound";
            ga.ParentColumnNames = DataObject.CreateStringArray("GL_ACCOUNT_ID");
            ga.KeyColumnNames = DataObject.CreateStringArray("ID");
        }

		/// <summary>
		/// Column rules are set after each load, because that is when the schema exists.
		/// </summary>
		override protected void OnAfterLoad(Data.DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad (dataSet, keyValues);
            
            //Set default and range for the INDIRECT_CODE column.
			DataColumn dc = (DataColumn)dataSet.Tables["INDIRECT"].Columns[
				   "INDIRECT_CODE"];
			// A new row gets M unless the caller sets another code.
			dc.DefaultValue   = "M";
            // Only M, V, S and H are accepted in INDIRECT_CODE.
            dc.RangeList      = "M,V,S,H";
        }
        
		/// <summary>
		/// Every new or changed INDIRECT row must have a GL account.
		/// </summary>
		override protected void OnSaveRow(string tableName, Data.DataRow dataRow)
        {
			base.OnSaveRow (tableName, dataRow);
            // Rows of the related table are not checked.
            if ((tableName == "INDIRECT")) {
		       	foreach (DataColumn dc in dataRow.Table.Columns) {
			       	string colName = dc.ColumnName;;
			       	if (colName == "GL_ACCOUNT_ID") 
					{
						// Unchanged rows pass even when the account is null.
						if (dataRow.IsNewOrModified) 
						{
							// A null GL_ACCOUNT_ID stops the save with GLAccountIDReqd.
							if (dataRow.IsNull(dc.ColumnName)) 
				                throw new UserException(this, "GLAccountIDReqd");
						}
					}			         		
		       	}
            }
		}
	}
}
