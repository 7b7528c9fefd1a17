// Stand-in for the Lorlerex cloud API client library (v4 task/form/field models), for builds and tests here.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorlerexApiClient
{
    public class Person
    {
        public Person() { }
        public Person(int id) { Id = id; }
        [JsonProperty("id")] public int? Id { get; set; }
        [JsonProperty("first_name")] public string FirstName { get; set; }
        [JsonProperty("last_name")] public string LastName { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    public class File
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("md5")] public string MD5 { get; set; }
        [JsonProperty("url")] public string Url { get; set; }
    }

    /// <summary>A file already uploaded (its guid from the upload call) to attach to a new field value.</summary>
    public class NewFile
    {
        public NewFile() { }
        public NewFile(string guid) { Guid = guid; }
        [JsonProperty("guid")] public string Guid { get; set; }
    }

    public class Catalog
    {
        [JsonProperty("item_ids")] public int[] ItemIds { get; set; }
        [JsonProperty("headers")] public List<string> Headers { get; set; }
        [JsonProperty("rows")] public string[][] Rows { get; set; }
    }

    public class MultipleChoice
    {
        [JsonProperty("choice_ids")] public int[] ChoiceIds { get; set; }
        [JsonProperty("choice_names")] public string[] ChoiceNames { get; set; }
    }

    public class FormLink
    {
        [JsonProperty("task_ids")] public int[] TaskIds { get; set; }
    }

    public class TableRow
    {
        [JsonProperty("row_id")] public int RowId { get; set; }
        [JsonProperty("cells")] public List<FormField> Cells { get; set; }
    }

    public class ChoiceOption
    {
        [JsonProperty("choice_id")] public int? ChoiceId { get; set; }
        [JsonProperty("choice_value")] public string ChoiceValue { get; set; }
    }

    /// <summary>Field metadata of a form (v4 "info").</summary>
    public class FormFieldInfo
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("catalog_id")] public int? CatalogId { get; set; }
        [JsonProperty("options")] public List<ChoiceOption> Options { get; set; }
        [JsonProperty("columns")] public List<FormField> Columns { get; set; }
        [JsonProperty("fields")] public List<FormField> Fields { get; set; }
    }

    public class TaskHeader
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("create_date")] public DateTime CreateDate { get; set; }
        [JsonProperty("last_modified_date")] public DateTime LastModifiedDate { get; set; }
        [JsonProperty("close_date")] public DateTime? CloseDate { get; set; }
        [JsonProperty("author")] public Person Author { get; set; }
    }

    public class Task : TaskHeader
    {
        [JsonProperty("form_id")] public int? FormId { get; set; }
        [JsonProperty("current_step")] public int? CurrentStep { get; set; }
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("fields")] public List<FormField> Fields { get; set; }

        /// <summary>Top-level fields followed, for each table, by its cells (RowId and ParentId set).</summary>
        [JsonIgnore]
        public List<FormField> FlatFields => FormField.Flatten(Fields).ToList();
    }

    public class TaskComment
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("create_date")] public DateTime CreateDate { get; set; }
        [JsonProperty("author")] public Person Author { get; set; }
        [JsonProperty("approval_choice")] public ApprovalChoiceType? ApprovalChoice { get; set; }
    }

    public class Subscriber
    {
        [JsonProperty("person")] public Person Person { get; set; }
        [JsonProperty("approval_choice")] public ApprovalChoiceType? ApprovalChoice { get; set; }
    }

    public class TaskWithComments : Task
    {
        [JsonProperty("comments")] public List<TaskComment> Comments { get; set; }
        [JsonProperty("subscribers")] public List<Subscriber> Subscribers { get; set; }
    }

    public class ResponseBase
    {
        [JsonProperty("error")] public string Error { get; set; }
        [JsonProperty("error_code")] public ErrorCodeType? ErrorCode { get; set; }
    }

    public class TaskResponse : ResponseBase
    {
        [JsonProperty("task")] public TaskWithComments Task { get; set; }
    }

    public class FormResponse : ResponseBase
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("fields")] public List<FormField> Fields { get; set; }
        [JsonProperty("business_owners")] public int[] BusinessOwners { get; set; }

        [JsonIgnore]
        public List<FormField> FlatFields => FormField.Flatten(Fields, true).ToList();
    }

    public class FormRegisterResponse : ResponseBase
    {
        [JsonProperty("tasks")] public List<Task> Tasks { get; set; }
    }

    public class TaskCommentRequest
    {
        [JsonProperty("formatted_text")] public string FormattedText { get; set; }
        [JsonProperty("subscribers_added")] public List<Person> SubscribersAdded { get; set; }
        [JsonProperty("subscribers_rerequested")] public List<Person> SubscribersRerequested { get; set; }
    }
}
