/*
 * Vertical alignment starts at 1 like the horizontal one, and None maps to empty text.
 */
namespace ZenleMex.ImportExport.OOXML
{
	[Element("vertical")]
	public enum VerticalAlignment
	{
		[Element("top")]
		Top = 1,
		[Element("center")]
		Center,
		[Element("bottom")]
		Bottom,
		[Element("")]
		None
	}

	/// <summary>
	/// Border sides tagged with their OOXML element names.
	/// </summary>
	public enum BorderType
	{
		[Element("right")]
		Right,
		[Element("left")]
		Left,
		[Element("top")]
		Top,
		[Element("bottom")]
		Bottom,
		[Element("diagonal")]
		Diagonal
	}
}
