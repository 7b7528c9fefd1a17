using System;

namespace OneSConnector.HRM
{
    /// <summary>
    /// График работы
    /// </summary>
    public class EmployeeWorkSchedule
    {
        /// <summary>
        /// Код сотрудника.
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// На дату.
        /// </summary>
        public DateTime Period { get; set; }

        /// <summary>
        /// График работы.
        /// </summary>
        public string WorkScheduleName { get; set; }

        /// <summary>
        /// Производственный календарь.
        /// </summary>
        public string WorkCalendarName { get; set; }
    }
}
