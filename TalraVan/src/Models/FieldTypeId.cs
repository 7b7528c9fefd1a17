/*
 * Lists the field types as fixed integer ids, so the numbers, not the member order, are what gets
 * stored and exchanged. On the data contract only members marked EnumMember take part, and they
 * are written by name. JSON goes through SafeEnumConverter instead. The alias block adds extra
 * names for existing numbers without adding values. The block at -1 and 100 to 106 sits outside
 * the ranges the other ids use.
 */
using Newtonsoft.Json;
using TalraVan.Utils;
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    // Доступные типы полей
    [DataContract(Name = "FieldTypeId")]
    [JsonConverter(typeof(SafeEnumConverter))]
    public enum FieldTypeId
    {
        [EnumMember]
        String = 0,
        [EnumMember]
        Flag = 1,
        [EnumMember]
        Number = 2,
        [EnumMember]
        Money = 3,
        /// <summary>
        /// Date and time together, unlike Date at 7. DateTime, Datetime and datetime all read as 4.
        /// </summary>
        [EnumMember]
        DateTime = 4, //дата и время
        [EnumMember]
        ProjectId = 5,
        [EnumMember]
        UserId = 6,
        [EnumMember]
        Date = 7, //только дата
        [EnumMember]
        Title = 8,
        [EnumMember]
        CreateTaskDate = 9,
        [EnumMember]
        TaskDueDate = 10,
        [EnumMember]
        TaskStatus = 11,
        [EnumMember]
        ApproveTaskDate = 12,
        [EnumMember]
        ApproveTaskUser = 13,
        [EnumMember]
        CreateTaskUser = 14,
        [EnumMember]
        TaskProject = 15,
        [EnumMember]
        ResponsibleTaskUser = 16,
        [EnumMember]
        Time = 17,
        [EnumMember]
        Note = 18,
        [EnumMember]
        Checkmark = 19,
        [EnumMember]
        Phone = 20,
        [EnumMember]
        TaskStep = 21,
        [EnumMember]
        Files = 22,
        /// <summary>
        /// The number jumps from 22 to 24; 23 is skipped.
        /// </summary>
        [EnumMember]
        Email = 24,
        [EnumMember]
        ExternalFormAuthor = 25,
        [EnumMember]
        Catalog = 26,
        /// <summary>
        /// The number jumps from 26 to 30.
        /// </summary>
        [EnumMember]
        RowNumber = 30,
        [EnumMember]
        Divider = 31,
        [EnumMember]
        RadioButton = 32,
        [EnumMember]
        FormLink = 33,
        /// <summary>
        /// Ids 34 to 38 have no known meaning but are kept so that these values still deserialize.
        /// </summary>
        [EnumMember]
        Unknown4 = 34,
        [EnumMember]
        Unknown5 = 35,
        [EnumMember]
        Unknown6 = 36,
        [EnumMember]
        Unknown7 = 37,
        [EnumMember]
        Unknown8 = 38,
        // Other names callers use for the same values.
        Text = String,
        ShortText = String,
        Numeric = Number,
        Numeral = Number,
        Integer = Number,
        Percentage = Number,
        Amount = Money,
        Price = Money,
        Currency = Money,
        /// <summary>
        /// Enum.ToString on a value with several names may return any of them, so 4 can print as
        /// Datetime instead of DateTime; compare values, not names.
        /// </summary>
        Datetime = DateTime,
        datetime = DateTime,
        DueDateTime = DateTime,
        Cost = ProjectId,
        Person = UserId,
        date = Date,
        CreationDate = CreateTaskDate,
        /// <summary>
        /// Some aliases point at members with other meanings, such as date_time and Print at 9. A
        /// switch needs one case per number, since a second label for the same value does not
        /// compile.
        /// </summary>
        date_time = CreateTaskDate,
        Print = CreateTaskDate,
        DueDate = TaskDueDate,
        due_date = TaskDueDate,
        Duration = TaskDueDate,
        ApprovalDate = ApproveTaskDate,
        auditor = ApproveTaskDate,
        ApprovalMark = ApproveTaskUser,
        Author = CreateTaskUser,
        time = Time,
        Label = Note,
        Footnote = Note,
        FullText = Note,
        CheckMark = Checkmark,
        StepId = TaskStep,
        File = Files,
        Attachment = Files,
        catalog = Catalog,
        Catalog7 = Catalog,
        AutoNumber = RowNumber,
        Section = Divider,
        Radio = RadioButton,
        Hyperlink = FormLink,
        // Values no other member stands for (not sent by the cloud service).
        [EnumMember]
        Unknown = -1,
        /// <summary>
        /// None is an alias of -1, not 0. The default value of this enum is String.
        /// </summary>
        None = Unknown,
        [EnumMember]
        Table = 100,
        ItemsList = Table,
        [EnumMember]
        Barcode = 101,
        [EnumMember]
        qrCode = 102,
        [EnumMember]
        Freeze = 103,
        [EnumMember]
        QBDataSource = 104,
        [EnumMember]
        AddressBlock = 105,
        [EnumMember]
        SharedLocation = 106,
    }
}
