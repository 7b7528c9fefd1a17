/*
 * Line items held as rows of string values in a jagged array.
 */
namespace TalraVan.Models
{
    public class Order
    {
        public string[][] lineItems { get; set; }
    }
}
