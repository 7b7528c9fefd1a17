/*
 * Field data for one table field of a form, with user and creation date; Data starts as an empty
 * list rather than null.
 */
using System;
using System.Collections.Generic;

namespace TalraVan.Models
{
	public class TableDataParam
	{
		public TableDataParam()
		{
			Data = new List<DraftFieldData>();
		}

		public int FormId { get; set; }

		public int FieldId { get; set; }

		public List<DraftFieldData> Data { get; set; }

		public int UserId { get; set; }

		public DateTime CreationDate { get; set; }
	}
}
