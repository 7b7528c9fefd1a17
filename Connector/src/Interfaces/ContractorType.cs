namespace Connector.Interfaces {
	/// <summary>
	/// None = 0 is the default for an unset field. The other values are fixed numbers.
	/// </summary>
	public enum ContractorType {
		None = 0,

		/// <summary>
		///		Отдельные контрагенты
		/// </summary>
		Separate = 1,

		/// <summary>
		///		Гос. учреждения
		/// </summary>
		Government = 2,

		/// <summary>
		///		Структурные единицы
		/// </summary>
		Organization = 3,

		/// <summary>
		///		Физические лица
		/// </summary>
		PrivatePerson = 4,

		/// <summary>
		///		Индивидуальные предприниматели
		/// </summary>
		IndividualEntrepreneur = 5,

		// Other spellings read by callers (same values). Employee and Supplier are the legal-form
		// labels of the contractor switch (OneSConnector's OneSProviderService.AddContractor) beside Person.
		Unknown = None,
		Company = Separate,
		OutletDivision = Separate,
		UL = Organization,
		LegalPerson = Organization,
		LegalEntity = Organization,
		Supplier = Organization,
		FL = PrivatePerson,
		NaturalPerson = PrivatePerson,
		PhysicalPerson = PrivatePerson,
		Person = PrivatePerson,
		PB = IndividualEntrepreneur,
		SoleProprietor = IndividualEntrepreneur,
		Ip = IndividualEntrepreneur,
		Employee = IndividualEntrepreneur
	}
}
