/*
 * Builds a DataSet from a ReportSchema when the object is constructed. The DataSet has one table
 * for each top-level ReportTable and one typed column for each ReportColumn. This instance owns
 * the DataSet and disposes it in Dispose.
 */
using System.ComponentModel;

using Bridevel.Data;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportContentFromDataSet: ReportContent
	{
		private ReportSchema reportSchema;
		protected DataSet dataSet;

		public ReportContentFromDataSet(ReportSchema reportSchema)
		{
			this.reportSchema=reportSchema;
			// LoadSchema is virtual and runs from this constructor. An override in a subclass
			// therefore runs before the subclass's own constructor body has set its fields.
			this.LoadSchema();
		}

		public override void Dispose()
		{
			if (this.dataSet!=null)
			{
				this.dataSet.Dispose();
			}
			base.Dispose();
		}
		
		public ReportSchema ReportSchema
		{
			get{return this.reportSchema;}
		}

		public override DataSet DataSet
		{
			get{return this.dataSet;}
		}

		protected virtual void LoadSchema()
		{
			this.dataSet=new DataSet();
			// The DataSet takes the schema's name, which defaults to "ReportSchema".
			this.dataSet.DataSetName=this.reportSchema.SchemaName;

			// Only the top-level ReportTables are read here; SubTables are not visited.
			foreach (ReportTable currentReportTable in this.reportSchema.ReportTables)
			{
				DataTable currentDataTable=new DataTable(currentReportTable.TableName);
				foreach (ReportColumn currentReportColumn in currentReportTable.Columns)
				{
					currentDataTable.Columns.Add(new DataColumn(currentReportColumn.ColumnName, currentReportColumn.DataType));
				}
				this.dataSet.Tables.Add(currentDataTable);
			}
		}
	}
}
