/*
 * Defines trace numbering as a business document over the VMFG TRACE_NUMBERING table, keyed by a
 * single ID. TraceNumbering is the class callers use. Its Browse, Load, Find, Exists and Save
 * methods forward to the base Invoke methods. Its type properties name TraceNumberingDataDocument
 * as the data object and TraceNumberingServicedComponent as the serviced component, which names
 * the same data document. TraceNumberingDataDocument declares the table and, after each load,
 * gives three columns defaults and allowed values.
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
    internal class TraceNumbering : BusinessDocument
    {
        public TraceNumbering()
        {
        }

        public TraceNumbering(string databaseInstanceName) : base(databaseInstanceName)
        {
        }

        public override Type DataObjectType
        {
            get
            {
                return typeof(TraceNumberingDataDocument);
            }
        }

        public override Type ServicedComponentType
        {
            get
            {
                return typeof(TraceNumberingServicedComponent);
            }
        }

        /// <summary>
        /// Forwards with startRecord and maxRecords both set to 0; use the five-argument overload
        /// to pass other values.
        /// </summary>
        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
        }

        public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns,
            int startRecord, int maxRecords)
        {
            return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
        }

        /// <summary>
        /// The one-element key array lines up with the single key column, ID, declared in
        /// TraceNumberingDataDocument.
        /// </summary>
        public virtual void Load(string traceNumberingID)
        {
            InvokeLoad(new Object[]{traceNumberingID});
        }

        public virtual void Load(Stream stream, string traceNumberingID)
        {
            InvokeLoad(stream, new Object[]{traceNumberingID});
        }
        
        public virtual void Find(string traceNumberingID)
        {
            InvokeFind(new Object[]{traceNumberingID});
        }
        
        public virtual bool Exists(string traceNumberingID)
        {
            return InvokeExists(new Object[]{traceNumberingID});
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
		/// Sets only ID, adds the row to this document's TRACE_NUMBERING table and returns it, so
		/// the caller can fill other columns before Save.
		/// </summary>
		public virtual DataRow NewTraceNumberingRow(string TraceNumberingID)
		{
			DataRow row = (DataRow) this.Tables["TRACE_NUMBERING"].NewRow();
			row["ID"] = TraceNumberingID;
			this.Tables["TRACE_NUMBERING"].Rows.Add(row);
			return row;
		}
    }

    internal class TraceNumberingServicedComponent : ServicedDocument
    {
        public override Type DataObjectType
        {
            get
            {
                return typeof(TraceNumberingDataDocument);
            }
        }
    }

    internal class TraceNumberingDataDocument : DataDocument
    {
        public TraceNumberingDataDocument()
        {
			DeclareTable("VMFG", "TRACE_NUMBERING", "ID");
        }

		protected override void OnBeforeLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnBeforeLoad(dataSet, keyValues);
		}

		protected override void OnAfterLoad(DataSet dataSet, Object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
			DataColumn column;
			// These run after the base load hook, so they apply to the columns of the DataSet that
			// was just loaded. LEADING_ZEROS defaults to Y and accepts only N or Y.
			column = (DataColumn)dataSet.Tables["TRACE_NUMBERING"].Columns["LEADING_ZEROS"];
			column.DefaultValue = "Y";
			column.RangeList = "N,Y";
			// DECIMAL_PLACES defaults to the integer 5, which lies inside the bounds 3 to 7 set
			// below as strings. NEXT_NUMBER then defaults to the string 1.
			column = (DataColumn)dataSet.Tables["TRACE_NUMBERING"].Columns["DECIMAL_PLACES"];
			column.DefaultValue = 5;
			column.RangeHigh = "7";
			column.RangeLow = "3";
			column = (DataColumn)dataSet.Tables["TRACE_NUMBERING"].Columns["NEXT_NUMBER"];
			column.DefaultValue = "1";
		}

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
