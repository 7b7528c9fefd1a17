/*
 * Names the five PM transaction document kinds, numbered 1 to 5, with no member at 0.
 */
namespace Connector.Interfaces {
	public enum GP_PMTransactionDocumentType {
		Invoice = 1,					 
		FinanceCharge = 2,				 
		MiscellaneousCharge = 3,		 
		Return = 4, 
		CreditMemo = 5
	}
}
