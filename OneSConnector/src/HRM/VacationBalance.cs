using System;

namespace OneSConnector.HRM
{
    /// <summary>
    /// Остаток отпуска.
    /// </summary>
	public class VacationBalance
    {
        /// <summary>
        /// Код сотрудника.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Имя сотрудника.
        /// </summary>
        public string Name { get; set; }

		/// <summary>
		/// День рождения.
		/// </summary>
		public DateTime? Birthday { get; set; }

		/// <summary>
		/// СНИЛС.
		/// </summary>
		public string SNILS { get; set; }

        /// <summary>
        /// На дату.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Начало рабочего года.
        /// </summary>
        public DateTime BeginWorkYear { get; set; }

        /// <summary>
        /// Окончание рабочего года.
        /// </summary>
        public DateTime EndWorkYear { get; set; }


        /// <summary>
        /// Остаток дней.
        /// </summary>
		public int DaysCount { get; set; }

	}
}
