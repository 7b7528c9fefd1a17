using System;

namespace OneSConnector.HRM
{
    /// <summary>
    /// ДокументФизическогоЛица (СНИЛС = "ИдентификаторыСНИЛС")
    /// </summary>
	public class PersonDocument
    {
        /// <summary>
        /// СНИЛС.
        /// </summary>
        public string SNILS { get; set; }

        /// <summary>
        /// Серия.
        /// </summary>
        public string Series { get; set; }

        /// <summary>
        /// Номер.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// ДатаВыдачи.
        /// </summary>
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// ДействителенДо.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// КемВыдан.
        /// </summary>
        public string IssueAuthority { get; set; }

        /// <summary>
        /// КодПоДБ (000-001 для паспорта РФ по ОКЗ).
        /// </summary>
        public string IssueAuthorityCode { get; set; }
    }
}
