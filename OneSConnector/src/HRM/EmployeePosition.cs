namespace OneSConnector.HRM
{
    /// <summary>
    /// Действующая позиция сотрудника (РегистрыСведений.ДанныеДляПодбораСотрудников).
    /// </summary>
    public class EmployeePosition
    {
        /// <summary>Код сотрудника.</summary>
        public string Code { get; set; }

        /// <summary>Позиция штатного расписания.</summary>
        public string PositionFullName { get; set; }

        public string Organization { get; set; }

        public string Position { get; set; }

        public string Department { get; set; }
    }
}
