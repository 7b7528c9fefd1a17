/*
 * Holds a person's id, names and email. GetFullName inserts a space only when both names are
 * non-null.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class Person
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }

        public string GetFullName() => FirstName + (FirstName != null && LastName != null ? " " : null) + LastName;
    }
}
