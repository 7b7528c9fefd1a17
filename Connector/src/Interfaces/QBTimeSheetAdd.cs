/*
 * Data contract for adding a timesheet: employee, customer, service item and wage item ids, a
 * start and end date, a note, an optional billable flag, and per-day durations. StartDate and
 * EndDate are not nullable, so an unset value is DateTime.MinValue. DateDurations is never
 * initialized here and can be null.
 */
using System;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBTimesheetAdd
    {
        [DataMember]
        public string EmployeeId { get; set; }
        [DataMember]
        public DateTime StartDate { get; set; }
        [DataMember]
        public DateTime EndDate { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string ItemServiceId { get; set; }
        [DataMember]
        public string PayrollItemWageId { get; set; }
        [DataMember]
        public string Note { get; set; }     
        [DataMember]
        public bool? IsBillable { get; set; }
        [DataMember]
        public DateDuration[] DateDurations { get; set; }
    }

    [DataContract]
    public class DateDuration
    {
        [DataMember]
        public DateTime? Date { get; set; }
        [DataMember]
        public decimal? Duration { get; set; }
    }

    public class TimesheetAddResult : QBResultBase
    {
        public string TxnID { get; set; }
    }

}
