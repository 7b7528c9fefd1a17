/*
 * Members start at 1, so the default of 0 matches no member; None maps to empty text.
 */
namespace ZenleMex.ImportExport.OOXML
{
	[Element("horizontal")]
	public enum HorizontalAlignment
	{
		[Element("left")]
		Left = 1,
		[Element("center")]
		Center,
		[Element("right")]
		Right,
		[Element("")]
		None
	}
}
