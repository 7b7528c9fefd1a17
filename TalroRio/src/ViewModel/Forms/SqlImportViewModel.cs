/*
 * Declares an import view model tagged with a logo and caption that adds no behavior to its base.
 */
namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/Logo_SQLServer.png", "Microsoft SQL Server", false)]
    class SqlImportViewModel : BaseImportExportViewModel
    {
        public SqlImportViewModel(FormViewModel parent) : base(parent, "")
        {
        }
    }
}
