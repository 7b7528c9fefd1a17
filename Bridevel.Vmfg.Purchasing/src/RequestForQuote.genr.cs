using System;
using System.EnterpriseServices;
using System.IO;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class RequestForQuote : BusinessDocument
	{
		public RequestForQuote()
		{
		}

		public RequestForQuote(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		/// <summary>
		/// Must match RequestForQuoteServicedComponent.DataObjectType below.
		/// </summary>
		public override Type DataObjectType
		{
			get
			{
				return typeof(RequestForQuoteDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(RequestForQuoteServicedComponent);
			}
		}

		public virtual DataSet Browse( string columnNames, string searchCondition, string sortColumns )
        {
            return InvokeBrowse( columnNames, searchCondition, sortColumns,0, 0 );
        }

        public virtual DataSet Browse( string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords )
        {
            return InvokeBrowse( columnNames, searchCondition, sortColumns, startRecord, maxRecords );
        }

		public virtual void Load(string rfqID)
		{
			InvokeLoad(new object[]{rfqID});
		}

		public virtual void Load(Stream stream, string rfqID)
		{
			InvokeLoad(stream,new object[]{rfqID});
		}

		public virtual void Find(string rfqID)
		{
			InvokeFind(new object[]{rfqID});
		}

		public virtual bool Exists(string rfqID)
		{
			return InvokeExists(new object[]{rfqID});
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
		/// Key columns are set before Rows.Add, so the row enters the table already keyed and the
		/// caller fills in the rest.
		/// </summary>
		public virtual DataRow NewRfqRow(string rfqID)
		{
			DataRow dataRow = (DataRow) this.Tables["REQUEST_FOR_QUOTE"].NewRow();
			dataRow["ID"] = rfqID;
			this.Tables["REQUEST_FOR_QUOTE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewRfqLineRow(string rfqID, long lineNo)
		{
			DataRow dataRow = (DataRow) this.Tables["RFQ_LINE"].NewRow();
			dataRow["RFQ_ID"] = rfqID;
			dataRow["LINE_NO"] = lineNo;
			this.Tables["RFQ_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Use this method to create a new RfqLine when the Rfq is part of a DataCollection and its tables
		/// are loaded/generated prior to needing to create the row.
		/// <p>
		/// <b>IMPORTANT:</b> This method <b>only</b> guarantees a unique line number for those adds in which the Rfq's tables 
		/// have been loaded/generated <b>prior</b> to the add.
		/// If any other dataObjects with the same rfq_id are also being added, additional 
		/// logic is required to ensure uniqueness.
		/// </p>
		/// </summary>
		/// <param name="rfqID">the rfq ID</param>
		/// <returns>the DataRow</returns>
		public virtual DataRow NewRfqLineRow(string rfqID)
		{
			int lineNo = 1;

			// A header row must already be loaded; without one the line would have no parent, so
			// fail with ParentRecordNotFound.
			if ( this.Tables["REQUEST_FOR_QUOTE"].Rows.Count == 0 )
			{
				throw new UserException(this, "ParentRecordNotFound", new object[]{rfqID});
			}

			// An empty filter selects every current row; sorted descending, the first row holds
			// the highest line number, so the loop stops after it.
			System.Data.DataRow[] childRows = this.Tables["RFQ_LINE"].Select("","LINE_NO DESC");
			for (int i=0; i<childRows.Length; i++)
			{
				lineNo = ((DataRow) childRows[i]).ToInt32("LINE_NO") + 1;
				break;
			}

			DataRow dataRow = (DataRow) this.Tables["RFQ_LINE"].NewRow();
			dataRow["RFQ_ID"] = rfqID;
			dataRow["LINE_NO"] = lineNo;
			this.Tables["RFQ_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewRfqBinaryRow(string rfqID, string binaryType)
		{
			DataRow dataRow = (DataRow) this.Tables["RFQ_BINARY"].NewRow();
			dataRow["RFQ_ID"] = rfqID;
			dataRow["TYPE"] = binaryType;
			this.Tables["RFQ_BINARY"].Rows.Add(dataRow);
			return dataRow;
		}

		/// <summary>
		/// Identified by RFQ_ID, RFQ_LINE_NO and TYPE, linking the binary to one line of the RFQ.
		/// </summary>
		public virtual DataRow NewRfqLineBinaryRow(string rfqID,int rfqLineNo, string binaryType)
		{
			DataRow dataRow = (DataRow) this.Tables["RFQ_LINE_BINARY"].NewRow();
			dataRow["RFQ_ID"] = rfqID;
			dataRow["RFQ_LINE_NO"] = rfqLineNo;
			dataRow["TYPE"] = binaryType;
			this.Tables["RFQ_LINE_BINARY"].Rows.Add(dataRow);
			return dataRow;
		}

		protected override void OnDataColumnChanged(DataRow dataRow, string tableName, string columnName)
		{
			base.OnDataColumnChanged (dataRow, tableName, columnName);
		}
	}

	public class RequestForQuoteServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(RequestForQuoteDataDocument);
			}
		}
	}
}
