/*
 * Names a report schema and holds its table collection, which ReportContentFromDataSet and
 * ReportDefinitionFromSchema read to build DataSets. The collection has no setter, so callers add
 * tables to the existing one.
 */
using System.ComponentModel;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportSchema
	{
		private string schemaName="ReportSchema";
		private ReportTableCollection reportTableCollection=new ReportTableCollection();

		public ReportSchema()
		{
		}

		public virtual ReportTableCollection ReportTables
		{
			get{return this.reportTableCollection;}
		}

		public virtual string SchemaName
		{
			get{return this.schemaName;}
			set{this.schemaName=value;}
		}
	}
}
