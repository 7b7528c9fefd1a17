/*
 * Wraps a list of FieldMetaData entries in one object.
 */
using System.Collections.Generic;

namespace TalraVan.Models
{
	public class FormInformation
	{
		public List<FieldMetaData> Fields { get; set; }
	}
}
