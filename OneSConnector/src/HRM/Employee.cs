using System;

namespace OneSConnector.HRM
{
    /// <summary>
    /// Сотрудник по текущим кадровым данным (РегистрыСведений.ТекущиеКадровыеДанныеСотрудников).
    /// </summary>
    public class Employee
    {
        /// <summary>Код сотрудника.</summary>
        public string Code { get; set; }

        /// <summary>Наименование сотрудника.</summary>
        public string Name { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string MiddleName { get; set; }

        /// <summary>Дата рождения; null, если не заполнена.</summary>
        public DateTime? Birthday { get; set; }

        /// <summary>СНИЛС.</summary>
        public string SNILS { get; set; }

        public string INN { get; set; }

        public string Organization { get; set; }

        public string Department { get; set; }

        public string Position { get; set; }

        /// <summary>Сотрудник в архиве.</summary>
        public bool IsArchived { get; set; }

        /// <summary>Дата увольнения; null, если не уволен.</summary>
        public DateTime? FireDate { get; set; }

        public DateTime? HireDate { get; set; }

        /// <summary>Основное место работы в организации.</summary>
        public bool IsMainWorkplace { get; set; }

        /// <summary>Оформлен по трудовому договору.</summary>
        public bool IsContract { get; set; }

        /// <summary>Адрес физического лица (представление).</summary>
        public string RegistrationAddress { get; set; }

        /// <summary>
        /// Полное наименование должности: должность и подразделение в скобках, например
        /// "Бухгалтер (Бухгалтерия)"; без подразделения - только должность.
        /// </summary>
        public string BuildPositionFullName()
        {
            if (string.IsNullOrWhiteSpace(Department))
                return Position;
            if (string.IsNullOrWhiteSpace(Position))
                return Department;
            return $"{Position} ({Department})";
        }
    }
}
