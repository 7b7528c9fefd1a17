/*
 * A DataSet whose schema is built from a ReportSchema at construction. For each table with
 * CommandText, a query on the database instance is prepared and its result schema is filled in
 * under the table's name. Declared ReportColumns are then added, and sub-tables are handled
 * recursively into the same flat table list. The instance name is either passed in or taken from
 * DatabaseInstanceType.
 */
using System;
using System.ComponentModel;

using Bridevel.Data;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportDefinitionFromSchema: Bridevel.Data.DataSet
	{
		private ReportSchema reportSchema;
		private string databaseInstanceName;

		public ReportDefinitionFromSchema(ReportSchema reportSchema)
		{
			this.reportSchema=reportSchema;
			this.DataSetName=this.reportSchema.SchemaName;
			// DatabaseInstanceType is virtual. A subclass override runs here, before that
			// subclass's constructor body.
			this.databaseInstanceName=this.DatabaseInstanceType;
			this.LoadSchema();
		}

		public ReportDefinitionFromSchema(string databaseInstanceName, ReportSchema reportSchema)
		{
			this.reportSchema=reportSchema;
			this.DataSetName=this.reportSchema.SchemaName;
			this.databaseInstanceName=databaseInstanceName;
			this.LoadSchema();
		}

		/// <summary>
		/// Takes the second namespace segment of the runtime type, upper-cased. For a type
		/// "Bridevel.Abc.X" this gives "ABC". It gives an empty string when the first segment is
		/// not "Bridevel" or when there is only one segment.
		/// </summary>
		public virtual string DatabaseInstanceType
		{
			get
			{
				string result=String.Empty;

				string[] currentNameSpaceParts=this.GetType().FullName.Split('.');

				if (currentNameSpaceParts[0]=="Bridevel")
				{
					if (currentNameSpaceParts.Length>1)
					{
						result=currentNameSpaceParts[1];
					}
				}

				return result.ToUpper();
			}
		}
		
		public virtual ReportSchema ReportSchema
		{
			get{return this.reportSchema;}
		}

		public virtual void LoadSchema()
		{
			foreach (ReportTable currentReportTable in this.reportSchema.ReportTables)
			{
				this.LoadSchemaHelper(currentReportTable);
			}
		}

		private void LoadSchemaHelper(ReportTable reportTable)
		{
			// A null or empty CommandText skips the query, so the table comes only from its
			// declared columns.
			if (reportTable.CommandText!=null && reportTable.CommandText.Length>0)
			{
				Query currentQuery=Dbms.Query(this.databaseInstanceName);

				try
				{
					currentQuery.Prepare(reportTable.CommandText);
					currentQuery.FillDataSetSchema(this, reportTable.TableName);
				}
				finally
				{
					// The query is disposed in finally, even when Prepare or the schema fill
					// throws.
					currentQuery.Dispose();
				}
			}

			// A table with neither CommandText nor declared columns gets no DataTable here.
			if (reportTable.Columns.Count>0)
			{
				// The table may already exist from the query fill. In that case the declared
				// columns are appended to it instead of creating a new table.
				DataTable currentDataTable=(DataTable)this.Tables[reportTable.TableName];
				if (currentDataTable==null)
				{
					currentDataTable=new DataTable(reportTable.TableName);
					this.Tables.Add(currentDataTable);
				}
				foreach (ReportColumn currentReportColumn in reportTable.Columns)
				{
					currentDataTable.Columns.Add(new DataColumn(currentReportColumn.ColumnName, currentReportColumn.DataType));
				}
			}

			// Sub-tables are processed after their parent, depth first. Each adds its own table by
			// name to this same DataSet.
			foreach (ReportTable currentSubReportTable in reportTable.SubTables)
			{
				this.LoadSchemaHelper(currentSubReportTable);
			}
		}
	}
}
