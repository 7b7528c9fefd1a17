using TalraVan.DataContract;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Item with text description for TaskAction enum
    /// </summary>
    public class TaskActionDescription
    {
        /// <summary>
        /// TaskAction value
        /// </summary>
        public TaskAction TaskAction { get; set; }

        /// <summary>
        /// Display name of the enum value
        /// </summary>
        public string Name { get; set; }
    }
}
