/*
 * Pairs a person with an approval choice.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class PersonApproval
    {
        public Person Person { get; set; }
        public ApprovalChoice Choice { get; set; }
    }
}
