/*
 * Shapes the JSON of an HRM person update request and its reply, with snake_case names fixed by
 * JsonProperty. A request carries the list of persons, switches for syncing vacation days and
 * employee cards, a mapping that places person attributes into fields of one form, and an optional
 * timeout. The reply adds counts and message lists to the common v4 error fields.
 */
using Newtonsoft.Json;
using System;

namespace ZenleMex.Api.Requests
{
	public class HRMPersonsUpdate
	{
		[JsonProperty("persons")]
		public HRMPersonInfo[] Persons { get; set; }
		
		[JsonProperty("sync_vacation_days")]
		public bool SyncVacationDays { get; set; }

		[JsonProperty("sync_employee_card")]
		public bool SyncEmployeeCard { get; set; }

		[JsonProperty("employee_card_mapping")]
		public EmployeeCardMappingInfo EmployeeCardMapping { get; set; }

		/// <summary>
		/// Nullable, unlike the bool switches, so the timeout can be left unset instead of being
		/// forced to 0.
		/// </summary>
		[JsonProperty("sync_timeout")]
		public int? SyncTimeout { get; set; }
	}

	/// <summary>
	/// One person record; a full Name and separate first, last and middle names are each sent as
	/// their own fields.
	/// </summary>
	public class HRMPersonInfo
	{
		[JsonProperty("personnel_number")]
		public string PersonnelNumber { get; set; }

		[JsonProperty("national_id")]
		public string NationalId { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("first_name")]
		public string FirstName { get; set; }

		[JsonProperty("last_name")]
		public string LastName { get; set; }

		[JsonProperty("middle_name")]
		public string MiddleName { get; set; }

		/// <summary>
		/// Date and DaysCount are plain value types, so an unset record still sends
		/// DateTime.MinValue and 0; IdDocIssueDate is the only nullable date.
		/// </summary>
		[JsonProperty("date")]
		public DateTime Date { get; set; }

		[JsonProperty("days_count")]
		public int DaysCount { get; set; }

		/// <summary>
		/// BirthDateInfo holds only day and month, for example day 14 and month 3, with no year.
		/// </summary>
		[JsonProperty("birth_date")]
		public BirthDateInfo Birthday { get; set; }

		[JsonProperty("contract_title")]
		public string ContractTitle { get; set; }

		[JsonProperty("department")]
		public string Department { get; set; }

		[JsonProperty("contract_title_with_department")]
		public string ContractTitleWithDepartment { get; set; }

		/// <summary>
		/// Sent as address rather than under the property name; the mapping's
		/// RegistrationAddressFieldId likewise goes out as address_field_id.
		/// </summary>
		[JsonProperty("address")]
		public string RegistrationAddress { get; set; }

		[JsonProperty("id_doc_number")]
		public string IdDocNumber { get; set; }

		[JsonProperty("id_doc_issue_date")]
		public DateTime? IdDocIssueDate { get; set; }

		[JsonProperty("id_doc_authority")]
		public string IdDocAuthority { get; set; }

		[JsonProperty("id_doc_authority_code")]
		public string IdDocAuthorityCode { get; set; }

		[JsonProperty("work_calendar_name")]
		public string WorkCalendarName { get; set; }
	}

	public class BirthDateInfo
	{
		[JsonProperty("day")]
		public int Day { get; set; }

		[JsonProperty("month")]
		public int Month { get; set; }
	}

	/// <summary>
	/// Field ids in the form FormId, one per HRMPersonInfo attribute. FormId is a plain int, while
	/// each field id is nullable so that an unmapped attribute can be left null.
	/// </summary>
	public class EmployeeCardMappingInfo
	{
		[JsonProperty("form_id")]
		public int FormId { get; set; }

		[JsonProperty("last_name_field_id")]
		public int? LastNameFieldId { get; set; }

		[JsonProperty("first_name_field_id")]
		public int? FirstNameFieldId { get; set; }

		[JsonProperty("middle_name_field_id")]
		public int? MiddleNameFieldId { get; set; }

		[JsonProperty("national_id_field_id")]
		public int? NationalIdFieldId { get; set; }

		[JsonProperty("job_title_field_id")]
		public int? JobTitleFieldId { get; set; }

		[JsonProperty("department_field_id")]
		public int? DepartmentFieldId { get; set; }

		[JsonProperty("job_title_with_department_field_id")]
		public int? JobTitleWithDepartmentFieldId { get; set; }

		[JsonProperty("address_field_id")]
		public int? RegistrationAddressFieldId { get; set; }

		[JsonProperty("id_doc_number_field_id")]
		public int? IdDocNumberFieldId { get; set; }

		[JsonProperty("id_doc_issue_date_field_id")]
		public int? IdDocIssueDateFieldId { get; set; }

		[JsonProperty("id_doc_authority_field_id")]
		public int? IdDocAuthorityFieldId { get; set; }

		[JsonProperty("id_doc_authority_code_field_id")]
		public int? IdDocAuthorityCodeFieldId { get; set; }
	}

	/// <summary>
	/// IsSuccessResponse still depends only on the inherited Error and ErrorCode, not on
	/// ErrorCount.
	/// </summary>
	public class HRMPersonsUpdateResponse : ApiV4ResponseBase
	{
		[JsonProperty("error_count")]
		public int ErrorCount { get; set; }

		[JsonProperty("skip_count")]
		public int SkipCount { get; set; }

		[JsonProperty("person_count")]
		public int PersonCount { get; set; }

		[JsonProperty("employee_card_count")]
		public int EmployeeCardsCount { get; set; }

		[JsonProperty("employee_card_messages")]
		public string[] EmployeeCardsMessages { get; set; }

		[JsonProperty("employee_card_processed")]
		public string[] EmployeeCardsProcessed { get; set; }
	}
}
