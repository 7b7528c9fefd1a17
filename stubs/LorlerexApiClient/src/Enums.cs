// Stand-in for the Lorlerex cloud API client library (v4 task/form/field models), for builds and tests here.
// Written from the service's callers; the JSON names are the ones the stand-in server (stubs/LorlerexCloud) speaks.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace LorlerexApiClient
{
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum FormFieldType
    {
        Text,
        Money,
        Number,
        Date,
        Time,
        Checkmark,
        DueDate,
        DueDateTime,
        Email,
        Phone,
        Flag,
        Step,
        Status,
        CreationDate,
        /// <summary>Same value as CreationDate (the callers use both names).</summary>
        CreateDate = CreationDate,
        Note,
        Catalog,
        File,
        Person,
        Author,
        Table,
        Title,
        Project,
        FormLink,
        MultipleChoice
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum Checkmark
    {
        Unchecked,
        Checked
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum Status
    {
        Work,
        Done
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum ApprovalChoiceType
    {
        Waiting,
        Approved,
        Rejected,
        Revoked,
        Acknowledged
    }

    /// <summary>Error codes of the v4 API ("error_code" in an error answer).</summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public enum ErrorCodeType
    {
        ServerError,
        InvalidCredentials,
        AuthorizationError,
        AccessDenied,
        NotFound,
        InvalidRequest
    }
}
