/*
 * Relationship target modes tagged with their OOXML text, External or Internal.
 */
namespace ZenleMex.ImportExport.OOXML
{
	[Element("TargetMode")]
	public enum TargetMode
	{
		[Element("External")]
		External,
		[Element("Internal")]
		Internal
	}

}
