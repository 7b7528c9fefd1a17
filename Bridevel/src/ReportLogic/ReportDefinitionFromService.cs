/*
 * A DataSet whose schema copies that of a prepared BusinessService. The service is prepared, and
 * its DataSet schema is written as XML into an in-memory string with WriteBridevelSchema. That
 * text is read back into this DataSet with ReadBridevelSchema. Colons in column names are then
 * replaced with underscores, matching the names ReportContentFromService gives at run time.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.ComponentModel;

using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportDefinitionFromService: Bridevel.Data.DataSet
	{
		private BusinessService service;

		public ReportDefinitionFromService(BusinessService service)
		{
			this.service=service;
			this.LoadSchema();
		}
		
		public virtual string DatabaseInstanceType
		{
			get{return this.service.DatabaseInstanceType;}
		}

		public virtual BusinessService Service
		{
			get{return this.service;}
		}

		public virtual void LoadSchema()
		{
			string databaseInstanceName=this.service.DatabaseInstanceName;

			((IBusinessService)this.Service).Prepare();

			StringBuilder xmlWriteStringBuilder=new StringBuilder();
			StringWriter xmlWriteStringWriter=new StringWriter(xmlWriteStringBuilder);
			XmlTextWriter xmlWriteWrapperXmlTextWriter=new XmlTextWriter(xmlWriteStringWriter);

			this.Service.DataSet.WriteBridevelSchema(xmlWriteWrapperXmlTextWriter);

			// Reads back the text accumulated in the builder by the writer above; this is a copy
			// of the schema only.
			StringReader xmlReadStringReader=new StringReader(xmlWriteStringBuilder.ToString());
			XmlTextReader xmlReadWrapperXmlTextReader=new XmlTextReader(xmlReadStringReader);

			this.ReadBridevelSchema(xmlReadWrapperXmlTextReader);
			foreach (DataTable currentDataTable in this.Tables)
			{
				foreach (DataColumn currentDataColumn in currentDataTable.Columns)
				{
					currentDataColumn.ColumnName=currentDataColumn.ColumnName.Replace(':', '_');
				}
			}
		}
	}
}
