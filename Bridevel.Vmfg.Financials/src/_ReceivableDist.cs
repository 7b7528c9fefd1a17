namespace Bridevel.Vmfg.Financials
{
	using System;
	using System.Data;

    using Bridevel.BusinessLogic;
	using Bridevel.DataLogic;

	///
	/// <summary>
	/// Business logic that implements the _RECEIVABLE_DIST set of tables.
	/// </summary>
	/// <dbtables>
    /// <dbtable name="_RECEIVABLE_DIST" primaryKey="INVOICE_ID,DIST_NO,ENTRY_NO" />
	/// </dbtables>
	///
	internal class _ReceivableDist : BusinessTransaction
	{
		///
		/// <summary>
		/// Initializes a new instance of the <c>_ReceivableDist</c> class.
		/// </summary>
		///
		public _ReceivableDist()
		{
		}

		///
		/// <summary>
		/// Initializes a new instance of the <c>_ReceivableDist</c> class with a named database instance.
		/// </summary>
		/// <remarks>
		/// A named database instance allows the business logic to access a specific database on the
		/// server, as opposed to the default database.
		/// </remarks>
		/// <param name="databaseInstanceName">The name of the database instance that this business logic will access.</param>
		///
		public _ReceivableDist(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

        ///
		/// <summary>
		/// Gets the concrete type of the <c>DataTransaction</c> that this <c>BusinessTransaction</c> uses.
		/// </summary>
		///
        public override Type DataObjectType
		{
            // The business layer builds this data transaction type to do the actual database work
            // for _RECEIVABLE_DIST.
            get { return typeof(_ReceivableDistDataTransaction); }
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
            // When the logic runs on a remote server, this COM+ component is the one that holds
            // the distributed transaction scope.
            get { return typeof(_ReceivableDistServicedComponent); }
		}

		///
		/// <summary>
		/// Performs the <c>Prepare</c> operation on the business data, executing the business and validation rules
		/// that apply when the business data is entered or edited.
		/// </summary>
		/// <remarks>
		/// The <c>Prepare</c> method is implemented by the type derived from <c>BusinessTransaction.</c>
		/// </remarks>
		/// <seealso cref="Bridevel.DataLogic.DataTransaction.Prepare( System.IO.Stream )" />
		///
        public virtual void Prepare()
		{
			// The base class does the preparing and runs the validation rules of the data
			// transaction.
			InvokePrepare();
		}

		///
		/// <summary>
		/// Performs the <c>Save</c> operation on the business data, executing the business and validation rules
		/// that apply when the business data is being saved.
		/// </summary>
		/// <remarks>
		/// The <c>Save</c> method is implemented by the type derived from <c>BusinessTransaction.</c>
		/// </remarks>
		/// <seealso cref="Bridevel.DataLogic.DataTransaction.Prepare( System.IO.Stream )" />
		///
        public virtual void Save()
		{
			// The base class does the saving, inside whatever transaction scope the serviced
			// component sets.
			InvokeSave();
		}

		#region Table Methods
		///
		/// <summary>
        /// Creates a new row in the <c>_RECEIVABLE_DIST</c> table with default values for each of the columns/properties.
		/// </summary>
		/// <remarks>
		/// The dataRow is added to the table when it is created.
		/// </remarks>
 		///
        public virtual Bridevel.Data.DataRow NewInputRow(string invoiceID, int distNo)
        {
	        // Entry numbers start at zero, so the first entry added to an empty table gets
	        // ENTRY_NO 0.
	        int	iLastEntryNo = 0;
            Bridevel.Data.DataRow dataRow = (Bridevel.Data.DataRow)this.Tables["_RECEIVABLE_DIST"].NewRow();

		    // ENTRY_NO is taken from the row count before this row is added. With three rows
		    // already loaded the new entry gets 3. The count covers every row in the table,
		    // whatever its invoice or distribution number.
		    iLastEntryNo += (int)this.Tables["_RECEIVABLE_DIST"].Rows.Count;
		    // The row is added before its key columns are set, so the column change events see it
		    // as a row already in the table.
		    this.Tables["_RECEIVABLE_DIST"].Rows.Add(dataRow);

            // INVOICE_ID, DIST_NO and ENTRY_NO form the primary key. A number already in use, such
            // as one left behind when rows were deleted, would collide with that key.
            dataRow["ENTRY_NO"] = iLastEntryNo;
	        dataRow["DIST_NO"] = distNo;
	        dataRow["INVOICE_ID"] = invoiceID;

            return dataRow;
        }
		#endregion

	}
}
