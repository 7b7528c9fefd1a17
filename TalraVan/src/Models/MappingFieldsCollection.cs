/*
 * Read-only after construction: a name with an optional image source and an availability flag,
 * which default to null and false.
 */
namespace TalraVan.Models
{
    public class MappingFieldsCollection
    {
        public MappingFieldsCollection(string name, string imageSource = null, bool isAvalible = false)
        {
            Name = name;
            ImageSource = imageSource;
            IsAvalible = isAvalible;
        }

        public string Name { get; private set; }

        public string ImageSource { get; private set; }

        public bool IsAvalible { get; private set; }
    }
}
