using System;
using System.IO;
using System.Xml.Serialization;
using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Inventory
{
	/// <summary>
	/// Business document for maintaining ISSUE_REASON rows by ID. Loads and saves go through
	/// IssueReasonsServicedComponent and IssueReasonsDataDocument.
	/// </summary>
	[Serializable()]
    public class IssueReasons : Bridevel.BusinessLogic.BusinessDocument
    {
        // This constructor is requred for serializatoin. If you add any
		// class level variables, you must modify the GetObjectData() and
		// the serialization constructor (ISerializable consructor) accordingly.

		public IssueReasons() : base()
		{
		}
        
		// This constructor is used by the middle tier.
		public IssueReasons(string databaseInstanceName) : base(databaseInstanceName)
		{
		}
        
        public override Type DataObjectType
		{
			get {return typeof(IssueReasonsDataDocument); }
		}
        
		public override Type ServicedComponentType
		{
			get {return typeof(IssueReasonsServicedComponent);}
		}
        
        #region Utility Methods
		// These methods are called from the client
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
			// Passing 0, 0 for the start record and maximum record count leaves paging to
			// InvokeBrowse's defaults.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}
           
		public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		public virtual void Load()
        {
			InvokeLoad();
		}

		public virtual void Load(string id)
        {
			InvokeLoad(id);
		}

		// This method is used to load an un-modified document from
		// locally stored xml or by the middle tier.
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
        /// Adds a new ISSUE_REASON row with the given ID to the loaded table and returns it so the
        /// caller can fill in the other columns. The row is only stored when Save is called.
        /// </summary>
        public DataRow NewIssueReasonRow(string id)
        {
            DataRow dataRow = (DataRow)Tables["ISSUE_REASON"].NewRow();
            dataRow["ID"] = id;
            Tables["ISSUE_REASON"].Rows.Add(dataRow);
            return dataRow;
        }

		#endregion
	}
}
