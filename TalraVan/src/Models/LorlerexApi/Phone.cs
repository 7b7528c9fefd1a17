/*
 * Holds a phone prefix and number, and ToString joins them without a separator.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class Phone
    {
        public string Prefix { get; set; }

        public string Number { get; set; }

        public override string ToString() => Prefix + Number;
    }
}
