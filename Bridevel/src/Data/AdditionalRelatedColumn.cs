using System;
using System.Data.Common;
using System.ComponentModel;

namespace Bridevel.Data
{
	/// <summary>A designtime definition of an additional related column to be generated on interface.
	/// <para>An AdditionalRelatedColumn object is created within the <see cref="Bridevel.Data.VirtualDataSet"/> 
	/// AdditionalRelatedColumns property, to define an additional column for an interface.</para></summary>
	[System.Serializable]
	[System.ComponentModel.DesignTimeVisible (false)]
	[System.ComponentModel.ToolboxItem(false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class AdditionalRelatedColumn: Component
	{
		/// <summary>
		/// Fields start as empty strings so a designer-created instance never returns null until a
		/// caller assigns null explicitly.
		/// </summary>
		private string parentTableName = string.Empty;
		private string relationshipName = string.Empty;
		private string columnName = string.Empty;

		/// <summary>Constructor.</summary>
		public AdditionalRelatedColumn()
		{
		}

		/// <summary>Constructor to create an AdditionalRelatedColumn object.
		/// <para>This is equivalent to creating an AdditionalRelatedColumn object 
		/// then setting the properties of this object.</para></summary>
		/// <param name="parentTableName">Sets the <see cref="ParentTableName"/> property of this object.</param>
		/// <param name="relationshipName">Sets the <see cref="RelationshipName"/> property of this object.</param>
		/// <param name="columnName">Sets the <see cref="ColumnName"/> property of this object.</param>
		public AdditionalRelatedColumn(string parentTableName, string relationshipName, string columnName)
		{
			// Values are stored as given with no validation; null is accepted here.
			this.parentTableName = parentTableName;
			this.relationshipName = relationshipName;
			this.columnName =	columnName;
		}

		/// <summary>Name of the parent table of the relationship.</summary>
		public string ParentTableName
		{
			get
			{
				return parentTableName;
			}
			set
			{
				parentTableName = value;
			}
		}

		/// <summary>Name of the relationship to be used.</summary>
		public string RelationshipName
		{
			get
			{
				return relationshipName;
			}
			set
			{
				relationshipName = value;
			}
		}

		/// <summary>Name of the column to retrieve for each row and to pass to the calculator.</summary>
		public string ColumnName
		{
			get
			{
				return columnName;
			}
			set
			{
				columnName = value;
			}
		}
	}
}
