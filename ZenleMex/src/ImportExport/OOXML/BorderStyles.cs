/*
 * Border styles, each tagged with an Element attribute holding its OOXML name, such as
 * "dashDotDot".
 */
namespace ZenleMex.ImportExport.OOXML
{
	public enum BorderStyles
	{
		/// <summary>
		/// Thin takes the value 0, so it is the default of this enum.
		/// </summary>
		[Element("thin")]
		Thin,
		[Element("thick")]
		Thick,
		[Element("hair")]
		Hair,
		[Element("dotted")]
		Dotted,
		[Element("dashDotDot")]
		DashDotDot,
		[Element("dashDot")]
		DashDot,
		[Element("dashed")]
		Dashed,
		[Element("mediumDashDotDot")]
		MediumDashDotDot,
		[Element("slantDashDot")]
		SlantDashDot,
		[Element("mediumDashDot")]
		MediumDashDot,
		[Element("medium")]
		Medium,
		[Element("mediumDashed")]
		MediumDashed,
		[Element("double")]
		Double,
		[Element("none")]
		None
	}
}
