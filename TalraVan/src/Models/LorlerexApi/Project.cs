/*
 * Holds a project's id and name, plus a reference to a parent project.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class Project
    {
        public Project Parent { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
