/*
 * Holds a sheet's print settings, starting at default orientation, A4 paper and no fit-to-page.
 */
namespace ZenleMex.ImportExport.OOXML
{
	public class PageSetup
	{
		public PageSetup()
		{
			Orientation = PageOrientation.Default;
			PaperSize = PaperSize.A4;
			FitToPage = false;
		}

		public PaperSize PaperSize { get; set; }

		public PageOrientation Orientation { get; set; }

		public bool FitToPage { get; set; }
	}
}
