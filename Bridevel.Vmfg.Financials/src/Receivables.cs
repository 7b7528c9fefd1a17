namespace Bridevel.Vmfg.Financials
{
	using System;
	using System.Data;
    using System.IO;

    using Bridevel.BusinessLogic;
    using Bridevel.Data;
	using Bridevel.DataLogic;

	///
	/// <summary>
	/// Business logic that implements the <c>Receivable</c> <c>BusinessDocument</c>.
	/// </summary>
	/// <dbtables>
    /// <dbtable name="RECEIVABLE" primaryKey="INVOICE_ID" />
    /// <dbtable name="RECEIVABLE_LINE" primaryKey="INVOICE_ID,LINE_NO" />
	/// </dbtables>
	///
	[ Serializable ]
	internal class Receivables : BusinessDocument
	{
		#region Construction
		///
		/// <summary>
		/// Initializes a new instance of the <c>Receivables</c> class.
		/// </summary>
        ///
        public Receivables()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <c>Receivables</c> class with a named database instance.
        /// </summary>
        /// <remarks>
        /// A named database instance allows the business logic to access a specific database on the
        /// server, as opposed to the default database.
        /// </remarks>
        /// <param name="databaseInstanceName">The name of the database instance that this business logic will access.</param>
        ///
        public Receivables(string databaseInstanceName)
			: base(databaseInstanceName)
		{
        }
		#endregion

		#region Properties
		///
		/// <summary>
        /// Gets the concrete type of the data transaction.
		/// </summary>
        /// <seealso cref="ReceivablesDataDocument" />
		///
        public override Type DataObjectType
		{
            get { return typeof(ReceivablesDataDocument); }
		}

		///
		/// <summary>
		/// Gets the concrete type of the <c>ServicedComponent</c> that enforces the transaction scope for the
		/// <c>BusinessLogic</c> that is executing on a remote server.
		/// </summary>
		/// <seealso cref="Bridevel.BusinessLogic" />
		///
        public override Type ServicedComponentType
		{
            get { return typeof(ReceivablesServicedComponent); }
		}
		#endregion

		#region Data Access
		///
		/// <summary>
		/// Returns a user selectable subset of the columns in the <c>Receivable</c>, usually to populate a lookup list for selecting a single row.
		/// </summary>
		///
		/// <param name="columnNames">The database column names to include in the returned rowset.</param>
		/// <param name="searchCondition">The search condition to filter the returned rowset, can be null for no filtering.</param>
		/// <param name="sortColumns">The database column names to sort the returned rowset, can be null for no sorting.</param>
		///
		/// <returns>Returns a data-bound ADO.NET <c>DataSet</c> containing the subset of columns for the <c>Receivable</c>.</returns>
		///
        /// <seealso cref="ReceivablesDataDocument.Browse( string, string, string, int, int )" />
		///
		public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// Zero for both the start record and the page size selects the unpaged browse.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		///
		/// <summary>
		/// Returns a user selectable subset of the columns in the <c>Receivable</c>, usually to populate a lookup list for selecting a single row.
		/// </summary>
		///
		/// <param name="columnNames">The database column names to include in the returned rowset.</param>
		/// <param name="searchCondition">The search condition to filter the returned rowset, can be null for no filtering.</param>
		/// <param name="sortColumns">The database column names to sort the returned rowset, can be null for no sorting.</param>
		/// <param name="startRecord">The 1 based recordset number to begin at for paging.</param>
		/// <param name="maxRecords">The maximum number of records a page can contain.</param>
		///
		/// <returns>Returns a data-bound ADO.NET <c>DataSet</c> containing the subset of columns for the <c>Receivable</c>.</returns>
		///
        /// <seealso cref="ReceivablesDataDocument.Browse( string, string, string, int, int )" />
		///
        public virtual Bridevel.Data.DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// startRecord counts from one, and maxRecords sets the page size.
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		///
		/// <summary>
		/// Populates the <c>Receivable</c> <c>DataSet</c> with the data that is identified by the primary key of the <c>Receivable</c>.
		/// </summary>
		///
        /// <param name="invoiceID">Unique identifier.</param>
		///
		/// <seealso cref="ReceivablesDataDocument.OnLoad( DataSet, Int32 )" />
		///
        public virtual void Load(string invoiceID)
		{
            // The key array has to list its values in primary key order, which here is just
            // INVOICE_ID.
            InvokeLoad(new object[] {invoiceID });
		}

		///
		/// <summary>
		/// Populates the <c>Receivable</c> <c>DataSet</c> with the data that is identified by the primary key of the <c>Receivable</c>.
		/// </summary>
		///
        /// <param name="invoiceID">Unique identifier.</param>
		///
		/// <seealso cref="ReceivablesDataDocument.OnLoad( DataSet, Int32 )" />
		///
        public virtual void Load(Stream stream, string invoiceID)
		{
            InvokeLoad(stream, new object[] {invoiceID });
		}

		///
		/// <summary>
		/// Provides an alternate implementation for the <c>Load</c> method that traps a record not found exception.
		/// </summary>
		///
        /// <param name="invoiceID">Unique identifier.</param>
		///
        public virtual void Find(string invoiceID)
		{
            // Find traps the record-not-found case that Load would raise.
            InvokeFind(new object[] { invoiceID });
		}

		///
		/// <summary>
        /// Determines if the specified <c>Receivable</c> exists in the underlying database.
		/// </summary>
		///
        /// <param name="invoiceID">Unique identifier.</param>
		///
        /// <returns>
        /// <c>true</c> if the specified <c>Receivable</c> exists; <c>false</c> if it does not exist.
		/// </returns>
		///
        public virtual bool Exists(string invoiceID)
		{
            return InvokeExists(new object[] { invoiceID });
		}

		///
		/// <summary>
		/// Performs the <c>Save</c> operation on the business data, executing the business and validation rules
		/// that apply when the business data is being saved.
		/// </summary>
		/// <remarks>
		/// The <c>Save</c> method is implemented by the type derived from <c>BusinessDocument.</c>
		/// </remarks>
		/// <seealso cref="Bridevel.DataLogic.DataTransaction.Prepare( System.IO.Stream )" />
		///
        public virtual void Save()
		{
			// Saving the document saves the RECEIVABLE header together with its RECEIVABLE_LINE
			// rows.
			InvokeSave();
		}
		#endregion

		#region Table Methods
		///
		/// <summary>
        /// Creates a new row in the <c>RECEIVABLE</c> table with default values for each of the columns/properties,
        /// and values for the columns/properties that comprise the <c>Receivable</c>.
		/// </summary>
		/// <remarks>
		/// The <c>dataRow</c> is added to the table when it is created.
		/// </remarks>
		///
		public virtual Bridevel.Data.DataRow NewReceivableRow(string invoiceID)
        {
            Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)this.Tables["RECEIVABLE"].NewRow();

            // The key is set before the row is added, so the protected-column check in
            // OnDataColumnChangingReceivable does not apply when INVOICE_ID is set.
            dataRow["INVOICE_ID"] = invoiceID;

			this.Tables["RECEIVABLE"].Rows.Add(dataRow);

            return dataRow;
        }

		///
		/// <summary>
        /// Creates a new row in the <c>RECEIVABLE</c> table with default values for each of the columns/properties,
        /// and values for the columns/properties that comprise the <c>Receivable</c>.
		/// </summary>
		/// <remarks>
		/// The <c>dataRow</c> is added to the table when it is created.
		/// </remarks>
		///
		public virtual Bridevel.Data.DataRow NewReceivableRow(string invoiceID, string siteID, string customerID)
        {
            // The site and customer are filled in before the row joins the table, so a row is
            // never added with no customer.
            Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)this.Tables["RECEIVABLE"].NewRow();

            dataRow["INVOICE_ID"] = invoiceID;
            dataRow["SITE_ID"] = siteID;
            dataRow["CUSTOMER_ID"] = customerID;

			this.Tables["RECEIVABLE"].Rows.Add(dataRow);

            return dataRow;
        }

		#endregion

        #region Line Methods
		///
		/// <summary>
        /// Creates a new row in the <c>RECEIVABLE_LINE</c> table with default values for each of the columns/properties, and
        /// values for the columns/properties that comprise the <c>Receivable_Line</c>.
		/// </summary>
		/// <remarks>
		/// The <c>dataRow</c> is added to the table when it is created.
		/// </remarks>
		///
		public virtual Bridevel.Data.DataRow NewReceivableLineRow(string invoiceID, int lineNo)
        {
            Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)this.Tables["RECEIVABLE_LINE"].NewRow();

            dataRow["INVOICE_ID"] = invoiceID;
            dataRow["LINE_NO"] = lineNo;

			this.Tables["RECEIVABLE_LINE"].Rows.Add(dataRow);

            return dataRow;
        }

		/// <summary>
		/// This overload numbers the line itself, one higher than the largest LINE_NO already in
		/// the table. With an empty table it starts at 1.
		/// </summary>
		public virtual Bridevel.Data.DataRow NewReceivableLineRow(string invoiceID)
        {
            int	iNewLineNo  = 1;

            // A line can only be numbered once a header row has been loaded or created. The
            // invoiceID argument is not compared with that header.
            if(this.Tables["RECEIVABLE"].Rows.Count == 0)
            {
                    throw new UserException(this, //...This business object.
                        "ParentRecordNotFound",  //...Displayed when error occurs.
                        new object[] {invoiceID}); //...Arguments pass to message.
            }

            System.Data.DataRow[] foundRows1;
            // Sorting descending puts the highest LINE_NO first. The loop reads only that first
            // row and then stops. Deleted rows are left out of Select by default, so their numbers
            // can be used again.
            foundRows1 = this.Tables["RECEIVABLE_LINE"].Select("", "LINE_NO DESC");
            for (int i = 0; i < foundRows1.Length; i++)
            {
                iNewLineNo = ((Bridevel.Data.DataRow)foundRows1 [i]).ToInt32("LINE_NO") + 1;
                break;
            }

            Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)this.Tables["RECEIVABLE_LINE"].NewRow();

            dataRow["INVOICE_ID"] = invoiceID;
	        dataRow["LINE_NO"] = iNewLineNo;

			this.Tables["RECEIVABLE_LINE"].Rows.Add(dataRow);

            return dataRow;
        }

		#endregion
		#region DataSet Events
		///
		/// <summary>
		/// Called by the base class when the <c>DataColumn.ColumnChanging</c> event of a related <c>DataTable
		/// </c><c>DataColumn</c> instance is raised.
		/// </summary>
		///
		/// <param name="dataRow">
		/// The specific row in the <c>DataTable</c> that caused the <c>ColumnChanging</c> event to be raised.
		/// </param>
		/// <param name="columnName">The column name of the <c>DataColumn</c> that is being changed.</param>
		/// <param name="proposedValue">The new value that has been proposed for the column being changed.</param>
		///
		/// <remarks>
		/// The <c>OnDataColumnChanging</c> method provides the business logic layer with an opportunity to
		/// intercept changes to a <c>DataColumn</c> within a related <c>DataTable</c>.
		/// </remarks>
		///
        protected override void OnDataColumnChanging(Bridevel.Data.DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
            base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

			// The protected-column rule applies only to the header table. Line columns can change
			// freely.
			if(tableName == "RECEIVABLE")
			{
                OnDataColumnChangingReceivable(dataRow, columnName);
			}
		}

        private void OnDataColumnChangingReceivable(Bridevel.Data.DataRow dataRow, string columnName)
		{
            string	sProtectedColumn = "";
            switch ( columnName )
            {
                // Payment, discount, print and zero dates are kept by other processes. Any attempt
                // to change them through this document raises a ColumnProtected error.
                case "PAID_AMOUNT":
                case "DISCOUNT_GIVEN":
                case "LAST_PAID_DATE":
                case "PRINTED_DATE":
                case "ZERO_DATE":
                    sProtectedColumn = columnName;
                    break;
            }

            // An empty name means the column is not protected, so the change goes ahead.
            if (sProtectedColumn.Length > 0)
            {
                string sMessage;
                // The message names the column with its table in front, for example
                // RECEIVABLE.PAID_AMOUNT.
                sMessage = sProtectedColumn.Insert( 0, dataRow.Table.TableName + "." );
                throw new UserException( this, "ColumnProtected", new object[] {sMessage} );
            }
		}
		#endregion

	}
}
