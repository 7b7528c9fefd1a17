/*
 * Defines a business document for a GL interface header in GL_INTERFACE and its account rows in
 * GL_INTERFACE_ACCT, which carry a site ID and an interface ID. GLInterface forwards Browse, Load,
 * Find, Exists and Save to inherited Invoke methods, and its row helpers add prefilled rows to the
 * document's tables. GLInterface and GLInterfaceServicedComponent both name
 * GLInterfaceDataDocument as their data object type, so they share the table layout that class
 * declares.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared 
{
    [Serializable]
    public class GLInterface : BusinessDocument 
    {

        public GLInterface() : base() {}

        public GLInterface(string databaseInstanceName) : base(databaseInstanceName) {}

        public override Type DataObjectType
        {
            get { return typeof(GLInterfaceDataDocument); }
        }

        public override Type ServicedComponentType
        {
            get { return typeof(GLInterfaceServicedComponent); }
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            // The short overload passes 0 for both startRecord and maxRecords; the longer one
            // forwards the caller's values unchanged.
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }
        public virtual void Load()
        {
            this.InvokeLoad();
        }
        /// <summary>
        /// Load, Find and Exists take site first, then interface; the header is keyed by the
        /// interface ID alone.
        /// </summary>
        public virtual void Load(string siteID, string interfaceID)
        {
            this.InvokeLoad(interfaceID);
        }
        public virtual void Load(System.IO.Stream stream, string id)
        {
            this.InvokeLoad(stream, id);
        }
        public virtual void LoadByIdentity(string recordIdentity)
        {
            this.InvokeLoadByIdentity(recordIdentity);
        }
        /// <summary>
        /// As with Load, only interfaceID reaches InvokeFind and InvokeExists; siteID is not used
        /// by either method.
        /// </summary>
        public virtual void Find(string siteID, string interfaceID)
        {
            this.InvokeFind(interfaceID);
        }
        public virtual bool Exists(string siteID, string interfaceID)
        {
            return this.InvokeExists(interfaceID);
        }
        public virtual void Save()
        {
            this.InvokeSave();
        }
        public DataRow NewGLInterfaceRow(string id)
        {
            // Only the key column is set, and the row is added to GL_INTERFACE before it is
            // returned, so the caller fills the other columns on a row the document already holds.
            DataRow aRow = (DataRow) this.Tables["GL_INTERFACE"].NewRow();
            aRow["ID"] = id;
            this.Tables["GL_INTERFACE"].Rows.Add(aRow);
            return aRow;
        }
        public DataRow NewGLInterfaceAcctRow(string siteID, string interfaceID)
        {
            // Both values that tie an account row to its header and its site are set here;
            // GL_ACCOUNT_ID is left for the caller to fill.
            DataRow aRow = (DataRow) this.Tables["GL_INTERFACE_ACCT"].NewRow();
            aRow["SITE_ID"] = siteID;
            aRow["INTERFACE_ID"] = interfaceID;
            this.Tables["GL_INTERFACE_ACCT"].Rows.Add(aRow);
            return aRow;
        }
    }
    public class GLInterfaceServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get { return typeof(GLInterfaceDataDocument); }
        }
    }
    public class GLInterfaceDataDocument : DataDocument 
    {
        public GLInterfaceDataDocument() : base()
        {
            // GL_INTERFACE is keyed by ID, and GL_INTERFACE_ACCT is declared as its child through
            // INTERFACE_ID, with SITE_ID also named.
            TableDefinition aTable = this.DeclareTable("VMFG", "GL_INTERFACE", "ID");
            TableDefinition interfaceAcctTable = aTable.AddChildTable("GL_INTERFACE_ACCT", "INTERFACE_ID", "SITE_ID");
            RelatedTableDefinition relatedTable;
            // The one relatedTable variable is reused for two lookups. Each maps a
            // GL_INTERFACE_ACCT column to ID in another table and names the message used when no
            // match is found: GL_ACCOUNT_ID maps to ACCOUNT with GLAcctIDNotFound, and SITE_ID
            // maps to SITE with SiteNotFound.
            relatedTable = interfaceAcctTable.AddRelatedTable(null, "VMFG", "ACCOUNT");
            relatedTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
            relatedTable.ParentColumnNames = DataObject.CreateStringArray("GL_ACCOUNT_ID");
            relatedTable.KeyColumnNames = DataObject.CreateStringArray("ID");
            relatedTable = interfaceAcctTable.AddRelatedTable(null, "VMFG", "SITE");
            relatedTable.NotFoundErrorMessageName = "SiteNotFound";
            relatedTable.ParentColumnNames = DataObject.CreateStringArray("SITE_ID");
            relatedTable.KeyColumnNames = DataObject.CreateStringArray("ID");
        }

    }
}
