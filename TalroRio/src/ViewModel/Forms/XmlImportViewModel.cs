using TalraVan.Models;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// An XML import reuses all of the Valtevo import behavior under a different title.
    /// </summary>
    [Description("pack://application:,,,/Images/logo_xml.png", "XML file", true)]
    class XmlImportViewModel : ValtevoImportViewModel
    {
        /// <summary>
        /// The named base constructor sets up the mapping list, the paths and the model just as
        /// the Valtevo import does.
        /// </summary>
        public XmlImportViewModel(FormViewModel parent) : base(parent, "XML file import")
        {
        }
    }
}
