/*
 * Defines the trace profile business document over the VMFG TRACE_PROFILE table, whose rows are
 * keyed by a site ID and a part ID together. TraceProfile's browse, load, find, exists and save
 * calls forward to the base Invoke methods, passing the two key values as an ordered array. Its
 * type properties point to TraceProfileDataDocument and TraceProfileServicedComponent, and the
 * serviced component points to the same data document. After every load, the data document gives
 * each of the profile's flag columns a default and a list of allowed values.
 */
namespace Bridevel.Vmfg.Inventory
{
	using System;
	using System.IO;
	using System.EnterpriseServices;
	using Bridevel.Data;
	using Bridevel.DataLogic;
	using Bridevel.BusinessLogic;
	using Bridevel.Vmfg.Shared;

    [Serializable]
    internal class TraceProfile : BusinessDocument
    {
        public TraceProfile()
        {
        }

        public TraceProfile(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get
            {
                return typeof(TraceProfileDataDocument);
            }
        }

        public override Type ServicedComponentType
        {
            get
            {
                return typeof(TraceProfileServicedComponent);
            }
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        /// <summary>
        /// startRecord and maxRecords pass through unchanged; the three-argument overload sends 0
        /// for both.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns,
            int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        /// <summary>
        /// Key values go in the order site then part, matching the key column order SITE_ID,
        /// PART_ID declared in TraceProfileDataDocument. Swapping the arguments would pair each
        /// value with the other column.
        /// </summary>
        public virtual void Load(string siteID, string partID)
        {
            InvokeLoad(new Object[]{siteID, partID});
        }

        public virtual void Load(Stream stream, string siteID, string partID)
        {
            InvokeLoad(stream, new Object[]{siteID, partID});
        }
        
        public virtual void Find(string siteID, string partID)
        {
            InvokeFind(new Object[]{siteID, partID});
        }
        
        public virtual bool Exists(string siteID, string partID)
        {
            return InvokeExists(new Object[]{siteID, partID});
        }
        
		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual void Save(Stream stream)
		{
			InvokeSave(stream);
		}

		/// <summary>
		/// Sets both key columns from the arguments, adds the row to this document's TRACE_PROFILE
		/// table and returns it for the caller to fill before Save.
		/// </summary>
		public virtual DataRow NewTraceProfileRow(string siteID, string partID)
		{
			DataRow row = (DataRow) this.Tables["TRACE_PROFILE"].NewRow();
			row["SITE_ID"] = siteID;
			row["PART_ID"] = partID;
			this.Tables["TRACE_PROFILE"].Rows.Add(row);
			return row;
		}
    }

    internal class TraceProfileServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(TraceProfileDataDocument);
            }
        }
    }

    internal class TraceProfileDataDocument : DataDocument
    {
        public TraceProfileDataDocument()
        {
			// The two columns form a composite key, and every Load, Find and Exists overload in
			// TraceProfile passes exactly two values in this order.
			DeclareTable("VMFG", "TRACE_PROFILE", "SITE_ID", "PART_ID");
        }

		protected override void OnBeforeLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnBeforeLoad(dataSet, keyValues);
		}

		protected override void OnAfterLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
			DataColumn column;
			// Each of the four APPLY_TO columns defaults to N and accepts only N or Y, so all four
			// start as N unless the caller sets them.
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APPLY_TO_REC"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APPLY_TO_ISSUE"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APPLY_TO_ADJ"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APPLY_TO_LABOR"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			// PRE_ASSIGN follows the same pattern, with N as the default and N or Y allowed.
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["PRE_ASSIGN"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			// ASSIGN_METHOD is the only column in this method with a three-value list: A, U or B,
			// defaulting to A.
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["ASSIGN_METHOD"];
			column.DefaultValue = "A";
			column.RangeList = "A,U,B";
			// The five APROPERTY and five NPROPERTY REQD columns that follow each default to N and
			// allow N or Y. A flag column added to this list needs both DefaultValue and RangeList
			// set in the same way.
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APROPERTY_1_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APROPERTY_2_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APROPERTY_3_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APROPERTY_4_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["APROPERTY_5_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["NPROPERTY_1_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["NPROPERTY_2_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["NPROPERTY_3_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["NPROPERTY_4_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
			column = (DataColumn)dataSet.Tables["TRACE_PROFILE"].Columns["NPROPERTY_5_REQD"];
			column.DefaultValue = "N";
			column.RangeList = "N,Y";
		}

		/// <summary>
		/// The before-save, save-row and after-save hooks only call the base. Unlike
		/// WarehouseDataDocument, no per-row check runs here for TRACE_PROFILE.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);
		}

        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);
        }

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);
		}
    }
}
