/*
 * Adapts a BusinessService as report content. Prepare and Execute are forwarded through
 * IBusinessService, and DataSet is the service's own DataSet. Dispose therefore does not dispose
 * it. After each execute, colons in column names become underscores.
 */
using System;
using System.ComponentModel;

using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportContentFromService: ReportContent
	{
		private BusinessService service;
		
		public ReportContentFromService(BusinessService service)
		{
			this.service=service;
		}

		public override void Dispose()
		{
			base.Dispose();
		}
		
		public virtual BusinessService Service
		{
			get{return this.service;}
		}

		public override DataSet DataSet
		{
			get{return this.service.DataSet;}
		}

		public override void Prepare()
		{
			((IBusinessService)this.Service).Prepare();
		}

		public override void Execute()
		{
			((IBusinessService)this.Service).Execute();

			// Renames columns in place on the service's DataSet, so "Order:Id" becomes "Order_Id".
			// This matches the names ReportDefinitionFromService produces.
			foreach (DataTable currentDataTable in this.Service.DataSet.Tables)
			{
				foreach (DataColumn currentDataColumn in currentDataTable.Columns)
				{
					currentDataColumn.ColumnName=currentDataColumn.ColumnName.Replace(':', '_');
				}
			}
		}

		/// <summary>
		/// The nativeSyntax flag is not passed on; this runs the same steps as Execute().
		/// </summary>
		public override void Execute(bool nativeSyntax)
		{
			((IBusinessService)this.Service).Execute();

			foreach (DataTable currentDataTable in this.Service.DataSet.Tables)
			{
				foreach (DataColumn currentDataColumn in currentDataTable.Columns)
				{
					currentDataColumn.ColumnName=currentDataColumn.ColumnName.Replace(':', '_');
				}
			}
		}
	}
}
