namespace Connector.Interfaces {
	/// <summary>
	/// None = 0 is the default. The other numbers are explicit, so keep them as they are.
	/// </summary>
	public enum GovernmentType  {

		None = 0,

		/// <summary>
		///		ФНС
		/// </summary>
		Nalog = 1,

		/// <summary>
		///		ФСС
		/// </summary>
		FSS = 2,

		/// <summary>
		///		ПФР
		/// </summary>
		PFR = 3,

		/// <summary>
		///		Иное
		/// </summary>
		Other = 4,

		// Other spellings read by callers (same values).
		Unknown = None,
		Inspection = Nalog,
		TaxAuthority = Nalog,
		Funds = FSS,
		SocialSecurity = FSS,
		Pensions = PFR,
		PensionFund = PFR,
		Others = Other
	}
}
