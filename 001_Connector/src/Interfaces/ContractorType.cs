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
		IndividualEntrepreneur = 5
	}
}
