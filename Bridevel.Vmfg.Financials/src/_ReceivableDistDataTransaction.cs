namespace Bridevel.Vmfg.Financials
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	using Bridevel.DataLogic;
	
	///
	/// <summary>
	/// Implements the data access logic for the _RECEIVABLE_DIST set of tables.
	/// </summary>
	/// <dbtables>
    ///		<dbtable name="_RECEIVABLE_DIST" primaryKey="INVOICE_ID,DIST_NO,ENTRY_NO">
    ///			<column
    ///				name		=	"INVOICE_ID"
    ///				properType  =	"System.String"
    ///				dbType		=	"Any"
    ///				length		=	"10"
    ///				nullable	=	"True"
    ///				storage		=	"Table"
    ///				localeSkip	=	""
    ///				duplicates	=	""
    ///				caseType	=	"Mixed"
    ///				direction	=	"Input" 
 	///				descRef		=	"Invoice ID"
   /// />
    ///		</dbtable>
	/// </dbtables>
	///
	internal class _ReceivableDistDataTransaction : DataTransaction
	{
		///
		///<summary>
		/// Initializes a new instance of the <c>_ReceivableDistDataTransaction</c> class.
		///</summary>
		///
        public _ReceivableDistDataTransaction()
		{
            // The key columns given here must match the primary key in the dbtables header, and
            // NewInputRow fills exactly these three.
            TableDefinition dataTransaction = DeclareTransaction( "VMFG", "_RECEIVABLE_DIST", new string[]{
                                                    "INVOICE_ID", "DIST_NO", "ENTRY_NO"
                                                });

            dataTransaction.AddColumn( "INVOICE_ID", typeof(string) );
            dataTransaction.AddColumn( "DIST_NO", typeof(int) );
            dataTransaction.AddColumn( "ENTRY_NO", typeof(int) );
            dataTransaction.AddColumn( "GL_ACCT_ID", typeof(string) );
            dataTransaction.AddColumn( "CURRENCY_ID", typeof(string) );
            dataTransaction.AddColumn( "ENTITY_ID", typeof(string) );
            dataTransaction.AddColumn( "TYPE", typeof(string) );
            // AMOUNT and NATIVE_AMOUNT are both stored as decimal, so no rounding happens in the
            // data layer.
            dataTransaction.AddColumn( "AMOUNT", typeof(decimal) );
            dataTransaction.AddColumn( "NATIVE_AMOUNT", typeof(decimal) );
        }

		///
		/// <summary>
		/// Called by the base class to handle the saving of individual rows after checking their <c>RowState</c>.
		/// </summary>
		///
        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			// No per-row handling is added here; every row state is left to the base class.
			base.OnSaveRow(tableName, dataRow);
		}

		///
		/// <summary>
		/// Called immediately after <c>OnSave</c> to accept the saved changes.
		/// </summary>
		///
        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
            // Accepting changes after the base save clears the row states, so saving again writes
            // nothing twice. It also means the pending edits can no longer be told apart after a
            // save.
            dataSet.AcceptChanges();
		}
	}
}
