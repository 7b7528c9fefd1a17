/*
 * Gives access to adjustment reason records. AdjReasons passes each browse, load, find, exists and
 * save call to a base Invoke method, which works through the data object named by DataObjectType
 * and the serviced component named by ServicedComponentType. AdjReasonsDataDocument declares the
 * ADJ_REASON table keyed on ID and links its ADJ_GL_ACCT_ID to an ACCOUNT row, so the account
 * description comes along with each reason.
 */
using System;
using Bridevel;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using System.IO;
using System.EnterpriseServices;


namespace Bridevel.Vmfg.Inventory
{
    [Serializable]
    public class AdjReasons : BusinessDocument 
    {
        public AdjReasons() : base() {}

        public AdjReasons(string databaseInstanceName) : base(databaseInstanceName) {}

        public override System.Type DataObjectType
        {
            get {return typeof(AdjReasonsDataDocument);}
        }

        public override System.Type ServicedComponentType
        {
            get {return typeof(AdjReasonsServicedComponent);}
        }

        /// <summary>
        /// Passes 0 for both startRecord and maxRecords, which is the same as calling the
        /// five-argument overload with those values.
        /// </summary>
        public virtual DataSet Browse(
            string columnNames,
            string searchCondition,
            string sortColumns)
        {
            return InvokeBrowse(
                columnNames,
                searchCondition,
                sortColumns,
                0,0);
        }

        public virtual DataSet Browse(
            string columnNames,
            string searchCondition,
            string sortColumns,
            int startRecord,
            int maxRecords)
        {
            return InvokeBrowse(
                columnNames,
                searchCondition,
                sortColumns,
                startRecord,
                maxRecords);
        }

        public virtual void Load()
        {
            InvokeLoad();
        }

        public virtual void Load(string id)
        {
            InvokeLoad(id);
        }

        public virtual void Load(Stream stream, string id)
        {
            InvokeLoad(stream, id);
        }

        public virtual void Find(string id)
        {
            InvokeFind(id);
        }

        public virtual bool Exists(string id)
        {
            return InvokeExists(id);
        }

        public virtual void Save() 
        {
            InvokeSave();
        }

      	/// <summary>
      	/// The row gets its ID and is added to ADJ_REASON before it is returned, so any values the
      	/// caller sets afterward are already in the document's table.
      	/// </summary>
      	public DataRow NewAdjReasonRow(string id)
      	{
            DataRow dataRow = (DataRow)Tables["ADJ_REASON"].NewRow();
            dataRow["ID"] = id;
	        Tables["ADJ_REASON"].Rows.Add(dataRow);
            return dataRow;
      	}

}

public class AdjReasonsServicedComponent : ServicedDocument
{
    public override System.Type DataObjectType
    {
        get {return typeof(AdjReasonsDataDocument);}
    }

    public AdjReasonsServicedComponent() : base() {}
}

public class AdjReasonsDataDocument : DataDocument
{
    public AdjReasonsDataDocument() : base()
    {
        var table = DeclareTable("VMFG", "ADJ_REASON", new string[] {"ID"});
        // The ACCOUNT row is matched by ADJ_GL_ACCT_ID = ID, and only its DESCRIPTION is taken.
        // The where clause below limits matches to accounts with ACTIVE_FLAG 'Y'. The two message
        // names are the errors the relation reports for its not-available and not-found cases.
        var relation = table.AddRelatedTable(null, "VMFG", "ACCOUNT", "ADJ_GL_ACCT_ID", "ID", new string[] {"DESCRIPTION"});
        relation.AdditionalWhereClause = "ACTIVE_FLAG = 'Y' ";
        relation.NotAvailableErrorMessageName = "GLAcctIDInvalid";
        relation.NotFoundErrorMessageName = "GLAcctIDNotFound";
    }
}
}
