/*
 * Carries one value of a form field. Only one of its typed slots (text, number, date, amount,
 * rows, catalog item, project, person, choice, files, tasks) is normally meaningful, and FieldId
 * and optional RowId place it. Value equality and hashing cover most slots; FileFormField has its
 * own equality, which FilesEquals applies element by element. SequencesEqual compares whole arrays
 * of values position by position.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TalraVan.Models.LorlerexApi;

namespace TalraVan.Models
{
    public class FormFieldValue
    {
        public int FieldId { get; set; }
        public string Text { get; set; }  
        public decimal? Number { get; set; }  
        public DateTime? Date { get; set; }
        public decimal? Amount { get; set; }
        public DateTime? DueDate { get; set; }
        public int? RowId { get; set; }
        public RowInfo[] Rows { get; set; }
        public long? CatalogItem { get; set; }
        public int? ProjectId { get; set; }
        public int[] ProjectIds { get; set; }
        public Checkmark? CheckMark { get; set; }
        public FileFormField[] Files { get; set; } 
        public int? PersonId { get; set; }
        public int? ChoiceValue { get; set; }
        public Phone Phone { get; set; }

        /// <summary>
        /// Id задач, приаттаченных в поле справочника
        /// </summary>
        public int[] TaskIds { get; set; }

        /// <summary>
        /// Each later non-null slot overwrites the earlier ones, so the printed value comes from
        /// the last set slot in this order. For example, a value with both Text and ChoiceValue set
        /// prints "ChoiceValue=…".
        /// </summary>
        public override string ToString()
        {
            string value = "";
            if ( Text != null )
                value = Text;
            if ( Number != null)
                value = Number.Value.ToString();
            // The pattern puts literal spaces between digit groups and always shows two decimals.
            if (Amount != null)
                value = Amount.Value.ToString("# ### ##0.00");
            if ( Date != null)
                value = Date.Value.ToString("yyyy-MM-dd HH:mm:ss");
            if ( Rows != null)
                value = string.Join(", ", Rows.Select(x => x.Id));
            if (CatalogItem != null)
                value = $"CatalogItem={CatalogItem}";
            if (ProjectId != null)
                value = $"Project={ProjectId}";
            if (PersonId != null)
                value = $"PersonId={PersonId}";
            if (ChoiceValue != null)
                value = $"ChoiceValue={ChoiceValue}";
            if (TaskIds != null)
                value = $"Tasks=" + string.Join(", ", TaskIds.Select(x =>x.ToString()));
            return $"FieldId: {FieldId}, RowId: {RowId}: {value}";
        }

        /// <summary>
        /// Rows and ProjectIds go through object.Equals, which for arrays is true only for the same
        /// array instance or both null. Files are compared element by element instead. PersonId,
        /// Phone and TaskIds are not part of this check.
        /// </summary>
        private bool Equals(FormFieldValue other)
        {
            return 
                FieldId == other.FieldId &&
                string.Equals(Text, other.Text) &&
                Number == other.Number &&
                CheckMark == other.CheckMark &&
                Date.Equals(other.Date) &&
                Amount == other.Amount &&
                DueDate.Equals(other.DueDate) &&
                RowId == other.RowId &&
                Equals(Rows, other.Rows) &&
                CatalogItem == other.CatalogItem &&
                ProjectId == other.ProjectId &&
                Equals(ProjectIds, other.ProjectIds) &&
                FilesEquals(Files, other.Files) &&
                ChoiceValue == other.ChoiceValue; 
        }

        /// <summary>
        /// Two null arrays are equal, and one null array is not. Otherwise the lengths must match,
        /// and each pair at the same index must be equal by FileFormField's != operator.
        /// </summary>
        protected bool FilesEquals(FileFormField[] arr1, FileFormField[] arr2)
        {
            if (arr1 == null)
            {
                return arr2 == null;
            }
            if (arr2 == null)
                return false;

            if (arr1.Length != arr2.Length)
                return false;
            
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                    return false;
            }

            return true;
        }
        
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) 
                return false;
            if (ReferenceEquals(this, obj)) 
                return true;
            // Requires the exact same runtime type, so an instance of a subclass never equals a
            // base-class instance.
            if (obj.GetType() != this.GetType()) 
                return false;
            return Equals((FormFieldValue) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-by-397 and XOR steps wrap on overflow instead of
            // throwing. A nullable with no value hashes to 0.
            unchecked
            {
                var hashCode = FieldId;
                hashCode = (hashCode * 397) ^ (Text != null ? Text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Number.GetHashCode();
                hashCode = (hashCode * 397) ^ CheckMark.GetHashCode();
                hashCode = (hashCode * 397) ^ Date.GetHashCode();
                hashCode = (hashCode * 397) ^ Amount.GetHashCode();
                hashCode = (hashCode * 397) ^ DueDate.GetHashCode();
                hashCode = (hashCode * 397) ^ RowId.GetHashCode();
                hashCode = (hashCode * 397) ^ (Rows != null ? Rows.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CatalogItem.GetHashCode();
                hashCode = (hashCode * 397) ^ ProjectId.GetHashCode();
                hashCode = (hashCode * 397) ^ (ProjectIds != null ? ProjectIds.GetHashCode(): 0);
                hashCode = (hashCode * 397) ^ ( Files != null ? Files.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PersonId.HasValue ? PersonId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ChoiceValue.HasValue ? ChoiceValue.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(FormFieldValue left, FormFieldValue right)
        {
            // static object.Equals handles nulls: both null gives true, one null gives false, and
            // otherwise it calls the Equals(object) override.
            return Equals(left, right);
        }

        public static bool operator !=(FormFieldValue left, FormFieldValue right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Unlike FilesEquals, a null array on either side, or any null element, makes the result
        /// false, even when both arrays are null.
        /// </summary>
        public static bool SequencesEqual(FormFieldValue[] left, FormFieldValue[] right)
        {
            if (left == null || right == null)
                return false;
            if (left.Length != right.Length) 
                return false;
            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] == null || right[i] == null || !left[i].Equals(right[i]))
                    return false;
            }
            return true;
        }
    }

    public class RowInfo
    {
        public int Id { get; set; }
    }
    
    /// <summary>
    /// Identifies an attached file either by its upload Guid and ExistingId or, locally, by path
    /// and content hash. FilePath and MD5Hash are excluded from JSON.
    /// </summary>
    public class FileFormField
    {
        public string Guid { get; set; }
        public int? ExistingId { get; set; }

        /// <summary>
        /// Temporary propertie, to specify path for file
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; set; }
    
        /// <summary>
        /// Temporary propertie, to save file md5 hash by file content
        /// </summary>
        [JsonIgnore]
        public string MD5Hash { get; set; }
    
        /// <summary>
        /// This instance decides the mode. When it has both FilePath and MD5Hash, both are compared
        /// ignoring case. Otherwise Guid is compared by ordinal comparison and ExistingId by value,
        /// and a null other counts as having nulls.
        /// </summary>
        protected bool Equals(FileFormField other)
        {
            // равенство по имени файла
            if (FilePath != null && MD5Hash != null)
                return
                    string.Equals(FilePath, other?.FilePath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(MD5Hash, other?.MD5Hash, StringComparison.OrdinalIgnoreCase);

            // равенство по Guid / ExistingId 
            return
                string.Equals(Guid, other?.Guid) &&
                ExistingId == other?.ExistingId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) 
                return false;
            if (ReferenceEquals(this, obj)) 
                return true;
            if (obj.GetType() != this.GetType()) 
                return false;
            return Equals((FileFormField) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Built only from ExistingId (0 when null) and Guid, whatever the mode Equals
                // uses.
                var hashCode = ExistingId.GetValueOrDefault();
                hashCode = (hashCode * 397) ^ (Guid != null ? Guid.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(FileFormField left, FileFormField right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FileFormField left, FileFormField right)
        {
            return !Equals(left, right);
        }
    }
}
