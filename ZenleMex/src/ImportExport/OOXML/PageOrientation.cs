/*
 * Page orientation options tagged with their OOXML text; Default has the value 0.
 */
namespace ZenleMex.ImportExport.OOXML
{
	[Element("orientation")]
	public enum PageOrientation
	{
		[Element("default")]
		Default,
		[Element("landscape")]
		Landscape,
		[Element("portrait")]
		Portrait
	}
}
