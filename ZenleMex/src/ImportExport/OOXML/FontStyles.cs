/*
 * Flag values are powers of two, so styles combine: Bold | Italic is 3.
 */
using System;

namespace ZenleMex.ImportExport.OOXML
{
	[Flags]
	public enum FontStyles
	{
		Bold = 1,
		Italic = 2,
		Regular = 4,
		Strikeout = 8,
		Underline = 16,
		DoubleUnderline = 32,
		Superscript = 64,
		Subscript = 128
	}
}
