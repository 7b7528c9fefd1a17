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
        /// This constructor leaves ListViewModel, AddedPaths and AddedMappings null and sets no
        /// _model, so members that use them depend on those values.
        /// </summary>
        public XmlImportViewModel(FormViewModel parent) : base(parent, "XML file import")
        {
        }
    }
}
